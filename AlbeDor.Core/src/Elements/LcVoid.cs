/*
 * Models a void element placed by a 2D outline polyline, with a height and a bottom elevation,
 * where Bottom reads and writes the Z of the Transform3d position. The outline drives the bounding
 * box and the selection tests. Translating moves only the outline and then raises change
 * notifications on each host listed in EmbedAssociations. ToDictionary and FromDictionary write
 * and read the same keys, and GetEmbedHoles turns a horizontal void's outline into a hole profile.
 * LcVoidElementDef supplies default 2D and 3D geometry provider entries.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;


namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// An embeddable component whose links to host elements are kept in EmbedAssociations;
    /// CanChangeHost is always true.
    /// </summary>
    public class LcVoidElement : DirectComponent, IEmbed
    {
        public WorkPlane WorkPlane { get; set; }
        public VoidTypeEnum VoidType { get; set; } = VoidTypeEnum.Horizontal;

        public Polyline2d Outloop
        {
            get => this.BaseCurve as Polyline2d;
            set => this.BaseCurve = value;
        }
        public double Height { get; set; }
        /// <summary>
        /// No backing field: Bottom is the Z of Transform3d.Position, so it needs Transform3d to be
        /// set, and replacing Transform3d also changes Bottom.
        /// </summary>
        public double Bottom
        {
            get => this.Transform3d.Position.Z;
            set => this.Transform3d.Position.Z = value;
        }
        public const int PN_EmbedAssociation = 100111;
        public LcList<EmbedAssociation> EmbedAssociations
        {
            get
            {
                return this.embedAssociations;
            }
            set
            {
                this.SetProps(
                    (PN_EmbedAssociation, value)
                );
            }
        }

        public bool CanChangeHost => true;


        /// <summary>
        /// Starts as an empty list, so EmbedAssociations is not null until something assigns null.
        /// </summary>
        LcList<EmbedAssociation> embedAssociations = new LcList<EmbedAssociation>();

        #region 构造函数
        public LcVoidElement(LcVoidElementDef def) : base(def)
        {
            this.Type = BuiltinElementType.VoidElement;
            // Transform3d is created here so that Bottom can be read and written right after
            // construction.
            this.Transform3d = new Transform3d();
        }
        public LcVoidElement(Polyline2d outloop, WorkPlane workPlane, LcVoidElementDef def) : this(def)
        {
            this.Outloop = outloop;
            this.WorkPlane = workPlane;
        }
        #endregion 构造函数

        /// <summary>
        /// src must be an LcVoidElement; any other type makes temp null and the first access
        /// throws. Host is assigned by reference and EmbedAssociations is not copied. Bottom is
        /// written after Transform3d, so it sets the new transform's Z to the source's Bottom.
        /// </summary>
        public override void Copy(LcElement src)
        {
            LcVoidElement temp = src as LcVoidElement;
            this.Host = temp.Host;
            this.Transform3d = temp.Transform3d.Clone();
            this.WorkPlane = temp.WorkPlane?.Clone();
            this.Outloop = temp.Outloop?.Clone() as Polyline2d;
            this.VoidType = temp.VoidType;
            this.Height = temp.Height;
            this.Bottom = temp.Bottom;
        }

        /// <summary>
        /// Builds an element on the same definition, then lets Copy fill in the host, transform and
        /// geometry.
        /// </summary>
        public override LcElement Clone()
        {
            var def = this.Definition as LcVoidElementDef;
            LcVoidElement temp = new LcVoidElement(def);
            temp.Copy(this);
            return temp;
        }

        /// <summary>
        /// The own id is checked before the base here, unlike SetProp, which lets the base try
        /// first.
        /// </summary>
        protected override object GetProp(int propId)
        {
            if (propId == PN_EmbedAssociation)
            {
                return this.embedAssociations;
            }

            return base.GetProp(propId);
        }

        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            if (propId == PN_EmbedAssociation)
            {
                var temp = this.embedAssociations;
                this.OnPropertyChangedBefore(nameof(EmbedAssociations), temp, propVal);
                this.embedAssociations = (LcList<EmbedAssociation>)propVal;
                // The new list is given the document getter, the property name and this element
                // before ResetCache runs; a null list skips this call.
                this.embedAssociations?.Set(GetDocument, nameof(EmbedAssociations), this);
                this.ResetCache();
                this.OnPropertyChangedAfter(nameof(EmbedAssociations), temp, propVal);

                return true;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty box when there is no outline; otherwise the box grows over the points
        /// of every outline curve, so an arc contributes whatever points its GetPoints yields.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            if (this.Outloop == null)
            {
                return Box2.Empty;
            }

            return new Box2(null, null).ExpandByPoints(this.Outloop?.Curve2ds?.SelectMany(n => n.GetPoints()).ToArray());
        }

        /// <summary>
        /// Same as GetBoundingBox, but the matrix is applied to clones of the points rather than to
        /// the points GetPoints returns.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            if (this.Outloop == null)
            {
                return Box2.Empty;
            }

            return new Box2(null, null).ExpandByPoints(this.Outloop?.Curve2ds.SelectMany(n => n.GetPoints().Select(p => p.Clone().ApplyMatrix3(matrix))).ToArray());
        }

        #region 平移
        /// <summary>
        /// Moves the outline in place between before and after notifications, then notifies each
        /// host in EmbedAssociations, using that host's own EmbedAssociations as both the old and
        /// new value. Entries with no host, or whose host is not an LcElement, are skipped.
        /// Transform3d and Bottom are left unchanged.
        /// </summary>
        public override void Translate(double dx, double dy)
        {
            this.OnPropertyChangedBefore(nameof(Outloop), this.Outloop, Outloop);
            this.Outloop.Translate(dx, dy);
            this.OnPropertyChangedAfter(nameof(Outloop), this.Outloop, this.Outloop);

            if (EmbedAssociations != null && EmbedAssociations.Count > 0)
            {
                //如果是从属内嵌对象，修改所在墙对象的内嵌关联数据
                foreach (var item in EmbedAssociations)
                {
                    var host = item.Host;
                    if (host == null)
                    {
                        continue;
                    }

                    var hostElement = host as LcElement;
                    if (hostElement == null)
                    {
                        continue;
                    }

                    hostElement.OnPropertyChangedBefore(nameof(EmbedAssociations), host.EmbedAssociations, host.EmbedAssociations);
                    hostElement.OnPropertyChangedAfter(nameof(EmbedAssociations), host.EmbedAssociations, host.EmbedAssociations);
                }
            }
        }
        /// <summary>
        /// Delegates to the component form so that both overloads notify hosts the same way.
        /// </summary>
        public override void Translate(Vector2 vec)
        {
            Translate(vec.X, vec.Y);
        }
        #endregion
        /// <summary>
        /// Rejects early only when the boxes neither intersect nor does this box contain the
        /// selection box. After that, the result depends only on whether an outline line or arc
        /// crosses the selection polygon; other curve types are ignored.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            var selfBox = this.BoundingBox;
            if (!selfBox.IntersectsBox(testPoly.BoundingBox) && !selfBox.ContainsBox(testPoly.BoundingBox))
            {
                return false;
            }

            foreach (var curve in this.Outloop?.Curve2ds)
            {
                if (curve is Line2d line)
                {
                    if (Intersect2d.IsPolygonWithLine(testPoly.Points, line.Start, line.End))
                    {
                        return true;
                    }

                }
                else if (curve is Arc2d arc)
                {
                    if (Intersect2d.IsPolygonWithArc(testPoly.Points, arc))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The outcome is decided by bounding-box containment: false when the selection's box does
        /// not contain this element's box, and true when it does.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            var selfBox = this.BoundingBox;
            if (!testPoly.BoundingBox.ContainsBox(selfBox))
            {
                return false;
            }
            if(testPoly.BoundingBox.ContainsBox(selfBox))
            {
                return true;
            }
            foreach (var curve in this.Outloop?.Curve2ds)
            {
                if (curve is Line2d line)
                {
                    if (Intersect2d.IsPolygonWithLine(testPoly.Points, line.Start, line.End))
                    {
                        return true;
                    }

                }
                else if (curve is Arc2d arc)
                {
                    if (Intersect2d.IsPolygonWithArc(testPoly.Points, arc))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// VoidType is written as its enum name and FromDictionary parses it back by that name.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The base may return null, in which case a fresh dictionary is used; Dictionary.Add
            // throws ArgumentException if the base already wrote one of these keys.
            dict = base.ToDictionary(dict) ?? new Dictionary<string, PropertyObject>();

            dict.Add(nameof(Transform3d), Transform3d);
            dict.Add(nameof(WorkPlane), WorkPlane);
            dict.Add(nameof(Outloop), this.Outloop);
            dict.Add(nameof(VoidType), VoidType.ToString());
            dict.Add(nameof(Height), Height);
            dict.Add(nameof(Bottom), Bottom);

            return dict;
        }

        /// <summary>
        /// Reads the keys that ToDictionary writes. Transform3d is restored before Bottom because
        /// Bottom writes into the position of Transform3d.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            this.Transform3d = props.GetTransform3(nameof(Transform3d));
            this.Outloop = props.GetCurve2d<Polyline2d>(nameof(Outloop));
            this.WorkPlane = props.GetWorkPlane(nameof(WorkPlane));
            this.VoidType = props.GetValue<VoidTypeEnum>(nameof(VoidType));
            this.Height = props.GetDouble(nameof(Height));
            this.Bottom = props.GetDouble(nameof(Bottom));
        }

        /// <summary>
        /// Returns an empty array when there are no outline curves; otherwise it returns exactly
        /// one profile. That profile's OutLoop is the outline only for horizontal voids, and for
        /// other void types it is left as Profile2 created it.
        /// </summary>
        public Profile2[] GetEmbedHoles()
        {
            if (this.Outloop == null || this.Outloop.Curve2ds == null || this.Outloop.Curve2ds.Count == 0)
            {
                return System.Array.Empty<Profile2>();
            }

            Profile2 holeProfile = new Profile2();

            if (this.VoidType == VoidTypeEnum.Horizontal)
            {
                holeProfile.OutLoop = Outloop;
            }

            return new Profile2[] { holeProfile };
        }
    }

    /// <summary>
    /// Each new definition registers one 2D and one 3D provider source, both of system type.
    /// </summary>
    public class LcVoidElementDef : LcComponentDefinition
    {
        public LcVoidElementDef()
        {
            this.Shape2dProviders.Add(new Shape2dProviderSource() { Name = "默认", SourceType = GeometrySouceType.System });
            this.Solid3dProviders.Add(new Solid3dProviderSource() { Name = "默认", SourceType = GeometrySouceType.System });
        }
    }
}
