/*
 * Defines a mass component and its definition. LcMassDef registers one system-sourced 2D shape
 * provider and one 3D solid provider. LcMass stores its outline as the base curve, its bottom as
 * the Z of its transform position and its height in a field, and keeps a list of embed
 * associations whose hosts are notified when the mass moves. Height and the association list
 * change via SetProp, which resets cached state and raises change notifications; Copy, Clone and
 * the dictionary methods carry transform, outline, height, bottom and mass type.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System.Linq;


namespace AlbeDor.Core
{
    public class LcMassDef : LcComponentDefinition
    {
        public LcMassDef()
        {
            // Each new definition adds one entry to each provider list, both marked as system
            // geometry.
            Shape2dProviders.Add(new Shape2dProviderSource() { Name = "默认", SourceType = GeometrySouceType.System });
            Solid3dProviders.Add(new Solid3dProviderSource() { Name = "默认", SourceType = GeometrySouceType.System });
        }
    }
    public class LcMass : DirectComponent
    {
        public const int PN_EmbedAssociation = 100111;
        public const int PN_Height = 100112;
        public const int PN_Boyyom = 100113;
        private double height;

        /// <summary>
        /// Starts as an empty list, so a new or cloned mass has associations to iterate before any
        /// are assigned.
        /// </summary>
        private LcList<EmbedAssociation> embedAssociations = new LcList<EmbedAssociation>();
        public Masstype Masstype { get; set; } = Masstype.ClearHeightControl;

        /// <summary>
        /// Unlike the LcMassDef overload, this one assigns neither Type nor Transform3d itself.
        /// </summary>
        public LcMass(LcComponentDefinition comDef) : base(comDef)
        {
        }

        /// <summary>
        /// 底标高
        /// </summary>
        public double Bottom
        {
            // Bottom has no storage of its own: it reads and writes the transform's position Z, so
            // Transform3d must be set first and writes raise no change event.
            get => Transform3d.Position.Z;
            set => Transform3d.Position.Z = value;
        }

        /// <summary>
        /// 质量面
        /// </summary>
        public Polyline2d Outloop
        {
            // A base curve of any other type reads back as null here.
            get => this.BaseCurve as Polyline2d;
            set => this.BaseCurve = value;
        }
        /// <summary>
        /// 镶嵌关系
        /// </summary>
        public LcList<EmbedAssociation> EmbedAssociations
        {
            get
            {
                return embedAssociations;
            }
            set
            {
                SetProps([(PN_EmbedAssociation, value)]);
            }
        }
        /// <summary>
        /// 质量体高度
        /// </summary>
        public double Height
        {
            get
            {
                return height;
            }
            set
            {
                SetProps([(PN_Height, value)]);
            }
        }
        public LcMass(LcMassDef def):base(def)
        {
            Type = BuiltinElementType.Mass;
            Transform3d = new Transform3d();
        }

        public LcMass(Polyline2d outloop, LcMassDef def):this(def)
        {
            Outloop = outloop;
        }

        // 直接复制数据，不做其它处理
        public override void Copy(LcElement src)
        {
            // There is no base.Copy call, only the listed members are copied, and embed
            // associations are not among them.
            var src1 = src as LcMass;
            Host = src1.Host;
            // Transform3d is replaced before Bottom is set, because Bottom writes into whatever
            // transform is current.
            Transform3d = src1.Transform3d.Clone();
            Outloop = src1.Outloop.Clone() as Polyline2d;
            // Height goes through its setter, so the copy resets its cache and raises change
            // events.
            Height = src1.Height;
            Bottom = src1.Bottom;
            Masstype = src1.Masstype;
        }
        public override LcElement Clone()
        {
            // The LcMassDef-typed argument selects the LcMassDef constructor, which sets Type and
            // a fresh transform before Copy replaces it.
            var clnEle = new LcMass(Definition as LcMassDef);
            clnEle.Copy(this);
            return clnEle;
        }
        protected override object GetProp(int propId)
        {
            switch (propId)
            {
                case PN_EmbedAssociation: return embedAssociations;
                case PN_Height: return height;
                default:
                    return base.GetProp(propId);
            }
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets first claim; own ids are handled only when the base declines.
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_EmbedAssociation)
                {
                    var oldEmbedAssociation = embedAssociations;
                    OnPropertyChangedBefore(nameof(EmbedAssociations), oldEmbedAssociation, propVal);
                    this.embedAssociations = (LcList<EmbedAssociation>)propVal;
                    // The new list is bound to this element's document under the property name
                    // before caches reset; a null list skips the binding.
                    embedAssociations?.Set(GetDocument, nameof(EmbedAssociations), this);
                    ResetCache();
                    OnPropertyChangedAfter(nameof(EmbedAssociations), oldEmbedAssociation, propVal);
                }
                if (propId == PN_Height)
                {
                    double lastHeight = Height;
                    OnPropertyChangedBefore(nameof(Height), lastHeight, propVal);
                    height = (double)propVal;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(Height), lastHeight, propVal);
                }
            }
            return true;
        }
        public override Box2 GetBoundingBox()
        {
            if (Outloop == null) return Box2.Empty;
            var box2 = new Box2();
            // The box spans every point of every segment in the outline; a null outline gives
            // Box2.Empty.
            return box2.ExpandByPoints(Outloop?.Curve2ds?.SelectMany(n=>n.GetPoints()).ToArray());
        }
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            if (Outloop == null) return Box2.Empty;
            var box2 = new Box2();
            // Each point is cloned before ApplyMatrix3, so the matrix is applied to the clone and
            // not to the point returned by GetPoints.
            return box2.ExpandByPoints(Outloop?.Curve2ds?.SelectMany(n => n.GetPoints().Select(p=>p.Clone().ApplyMatrix3(matrix))).ToArray());
        }
        public override void Translate(double dx, double dy)
        {
            // Only the outline moves; Transform3d, and so Bottom, is left unchanged.
            Outloop.Translate(dx, dy);
            if (EmbedAssociations != null && EmbedAssociations.Count > 0)
            {
                foreach (var association in EmbedAssociations)
                {
                    var host = association.Host;
                    if (host != null && host is LcElement element)
                    {
                        // A before/after pair with identical old and new values is raised on each
                        // host, so its listeners react to the move though the list itself is
                        // unchanged.
                        element.OnPropertyChangedBefore(nameof(EmbedAssociations), host.EmbedAssociations, host.EmbedAssociations);
                        element.OnPropertyChangedAfter(nameof(EmbedAssociations), host.EmbedAssociations, host.EmbedAssociations);
                    }
                }
            }
        }
        public override void Translate(Vector2 vec)
        {
            Translate(vec.X, vec.Y);
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return Outloop.IntersectBox(testPoly);
        }
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            return Outloop.IncludedBox(testPoly);
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // A null from the base is replaced with a fresh dictionary so the adds below still
            // work.
            dict = base.ToDictionary(dict)??new Dictionary<string, PropertyObject>();
            dict.Add(nameof(Transform3d), Transform3d);
            dict.Add(nameof(Outloop), Outloop);
            dict.Add(nameof(Height), Height);
            dict.Add(nameof(Bottom), Bottom);
            // Mass type is saved by enum name, so renaming a member breaks loading saved data
            // while reordering members does not.
            dict.Add(nameof(Masstype), Enum.GetName(typeof(Masstype), this.Masstype));
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Transform3d = props.GetTransform3(nameof(Transform3d));
            Outloop = props.GetCurve2d<Polyline2d>(nameof(Outloop));
            Height = props.GetDouble(nameof(Height));
            // Bottom is applied after Transform3d is loaded; the other order would let the loaded
            // transform overwrite the stored bottom.
            Bottom = props.GetDouble(nameof(Bottom));
            string typeString = props.GetString(nameof(Masstype));
            // Enum.Parse throws on a null or unknown name, so a dictionary without a valid
            // Masstype entry fails to load.
            Masstype = (Masstype)Enum.Parse(typeof(Masstype), typeString);
        }
    }
}
