/*
 * Represents a 3D work plane as a document element: a WorkPlane frame whose matrix is mirrored
 * into Transform3d, a 2D Bound rectangle, three display materials, and role strings and flags
 * marking it as a reference or sketch plane. Role state comes from the constructor flag or from
 * ApplyDriveGraphMetadata. That method merges a string dictionary, resolves roles from arguments
 * or dictionary keys, recomputes IsReferencePlane and IsSketchPlane, and writes the resolved
 * source kind and primary role back. Copy, ToDictionary and FromDictionary carry the same
 * properties, and FromDictionary ends by running ApplyDriveGraphMetadata. Static factories return
 * the three named built-in planes.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text;
using ThreeJs4Net;

namespace AlbeDor.Core.Elements
{
    public class LcWorkPlane3d : LcElement, IElement3d
    {
        /// <summary>
        /// Names that GetXYBasePlane, GetXZBasePLane and GetYZBasePLane give the built-in planes.
        /// </summary>
        public const string BASE_WP_NAME_XY = "内建XY";
        public const string BASE_WP_NAME_XZ = "内建XZ";
        public const string BASE_WP_NAME_YZ = "内建YZ";

        public string Name { get; set; }

        /// <summary>
        /// Stored on the WorkPlane object rather than on this element, so WorkPlane must be set
        /// first and the value follows whichever WorkPlane is assigned later; the constructors
        /// assign WorkPlane before this flag for that reason.
        /// </summary>
        public bool IsRefWorkPlane
        {
            get { return workPlane.IsRefWorkPlane; }
            set 
            {
                workPlane.IsRefWorkPlane = value;
            }
        }

        /// <summary>
        /// Recomputed from the role strings and SketchPlaneElementId each time
        /// ApplyDriveGraphMetadata runs, so a value set directly here can be replaced by the next
        /// call; the same holds for IsReferencePlane.
        /// </summary>
        public bool IsSketchPlane { get; set; }

        public bool IsReferencePlane { get; set; }

        public string WorkPlaneSourceKind { get; set; }

        public string WorkPlanePrimaryRole { get; set; }

        public string SketchPlaneRole { get; set; }

        public string ReferencePlaneRole { get; set; }

        public string SketchHostKey { get; set; }

        public string GeometryHostKey { get; set; }

        /// <summary>
        /// When set, this alone makes ApplyDriveGraphMetadata mark the element as a sketch plane,
        /// and it is written back into ReferencePlaneMetadata as text.
        /// </summary>
        public long? SketchPlaneElementId { get; set; }

        /// <summary>
        /// String map read and updated by ApplyDriveGraphMetadata; Copy gives each element its own
        /// instance.
        /// </summary>
        public Dictionary<string, string> ReferencePlaneMetadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Looked up lazily from LcDocument.Element3dActions by element Type and cached; if no
        /// entry exists the field stays null and the lookup runs again on the next read.
        /// </summary>
        public object Rt3DAction
        {
            get
            {
                if (_action == null)
                {
                    LcDocument.Element3dActions.TryGetValue(this.Type, out _action);
                }

                return _action;
            }
        }

        private object _action;

        /// <summary>
        /// Returns the snap3dPoints list itself, so callers that add or remove points change this
        /// element's list.
        /// </summary>
        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                var cn = snap3dPoints.Count;
                return snap3dPoints;
            }
        }
        public Transform3d Transform3d { get; set; }

        /// <summary>
        /// The setter stores the new plane, copies its matrix into Transform3d through
        /// UpdateTransform, then raises the change notification with the old and new values;
        /// Transform3d must already exist, which is why the constructor creates it first.
        /// </summary>
        public WorkPlane WorkPlane
        {
            get { return workPlane; }
            set 
            { 
                var o = workPlane;
                workPlane = value;
                UpdateTransform();
                OnPropertyChangedAfter("WorkPlane", o, value);
            }
        }

        public Rect2d Bound { get; set; }

        private WorkPlane workPlane;
        private MeshBasicMaterial frontMat;
        private MeshBasicMaterial backMat;
        private LineBasicMaterial edgeMat;

        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();

        /// <summary>
        /// Order matters: Transform3d is created before WorkPlane because the WorkPlane setter
        /// calls UpdateTransform, and WorkPlane comes before IsRefWorkPlane because that flag is
        /// stored on it. With length 100000 the bound runs from (-50000, -50000) to (50000, 50000).
        /// </summary>
        public LcWorkPlane3d()
        {
            Type = BuiltinElementType.WorkPlane;
            IsBaseElement = true;
            Transform3d = new Transform3d();
            WorkPlane = new WorkPlane();
            double length = 100000; //工作平面初始尺寸，这里希望把视野全部覆盖
            double height = 100000;
            Rect2d boundRect = new Rect2d(new Vector2(-length / 2, -height / 2), new Vector2(length / 2, height / 2));
            Bound = boundRect;  

            IsRefWorkPlane = false;
            IsSketchPlane = false;
            IsReferencePlane = false;
            WorkPlaneSourceKind = null;
            WorkPlanePrimaryRole = null;
            InitMaterials();
        }

        /// <summary>
        /// With true, both reference flags are set and the source kind and primary role become
        /// "ReferencePlane"; with false the nulls from the default constructor are kept. Materials
        /// are rebuilt because the edge colour is read from IsRefWorkPlane.
        /// </summary>
        public LcWorkPlane3d(bool isRefWorkPlane)
            : this()
        {
            IsRefWorkPlane = isRefWorkPlane;
            IsReferencePlane = isRefWorkPlane;

            WorkPlaneSourceKind = isRefWorkPlane ? "ReferencePlane" : WorkPlaneSourceKind;
            WorkPlanePrimaryRole = isRefWorkPlane ? "ReferencePlane" : WorkPlanePrimaryRole;
            InitMaterials();
        }

        /// <summary>
        /// Repeats the chained constructor's flag and role assignments, then replaces the default
        /// bound with the given one.
        /// </summary>
        public LcWorkPlane3d(Rect2d bound, bool isRefWorkPlane = false)
            : this(isRefWorkPlane)
        {
            Bound = bound;
            IsRefWorkPlane = isRefWorkPlane;
            IsReferencePlane = isRefWorkPlane;
            WorkPlaneSourceKind = isRefWorkPlane ? "ReferencePlane" : WorkPlaneSourceKind;
            WorkPlanePrimaryRole = isRefWorkPlane ? "ReferencePlane" : WorkPlanePrimaryRole;
            InitMaterials();
        }

        /// <summary>
        /// Merges metadata into ReferencePlaneMetadata and resolves the roles. A non-blank
        /// sourceKind or primaryRole argument wins; otherwise a non-blank value under the matching
        /// key is used; otherwise the current value stays. The other role strings and the element
        /// id change only when the dictionary holds a usable value. For example, metadata
        /// {ReferencePlaneRole: "A"} with no arguments and no existing roles makes IsReferencePlane
        /// true and IsSketchPlane false, and stores empty strings under WorkPlaneSourceKind and
        /// WorkPlanePrimaryRole.
        /// </summary>
        public void ApplyDriveGraphMetadata(Dictionary<string, string> metadata, string sourceKind = null, string primaryRole = null)
        {
            if (ReferencePlaneMetadata == null)
            {
                ReferencePlaneMetadata = new Dictionary<string, string>();
            }

            if (metadata != null)
            {
                // A key already present is overwritten; keys absent from metadata are kept.
                foreach (var pair in metadata)
                {
                    ReferencePlaneMetadata[pair.Key] = pair.Value;
                }
            }

            if (!string.IsNullOrWhiteSpace(sourceKind))
            {
                WorkPlaneSourceKind = sourceKind;
            }
            else if (ReferencePlaneMetadata.TryGetValue("WorkPlaneSourceKind", out var metaSource) && !string.IsNullOrWhiteSpace(metaSource))
            {
                WorkPlaneSourceKind = metaSource;
            }

            if (!string.IsNullOrWhiteSpace(primaryRole))
            {
                WorkPlanePrimaryRole = primaryRole;
            }
            else if (ReferencePlaneMetadata.TryGetValue("WorkPlanePrimaryRole", out var metaRole) && !string.IsNullOrWhiteSpace(metaRole))
            {
                WorkPlanePrimaryRole = metaRole;
            }

            if (ReferencePlaneMetadata.TryGetValue("ReferencePlaneRole", out var refRole) && !string.IsNullOrWhiteSpace(refRole))
            {
                ReferencePlaneRole = refRole;
            }

            if (ReferencePlaneMetadata.TryGetValue("ReferencePlaneSketchRole", out var sketchRole) && !string.IsNullOrWhiteSpace(sketchRole))
            {
                SketchPlaneRole = sketchRole;
            }

            if (ReferencePlaneMetadata.TryGetValue("SketchHostKey", out var sketchHostKey) && !string.IsNullOrWhiteSpace(sketchHostKey))
            {
                SketchHostKey = sketchHostKey;
            }

            if (ReferencePlaneMetadata.TryGetValue("GeometryHostKey", out var geometryHostKey) && !string.IsNullOrWhiteSpace(geometryHostKey))
            {
                GeometryHostKey = geometryHostKey;
            }

            // A missing or non-numeric value leaves the previous SketchPlaneElementId unchanged.
            if (ReferencePlaneMetadata.TryGetValue("SketchPlaneElementId", out var elementIdText) && long.TryParse(elementIdText, out var elementId))
            {
                SketchPlaneElementId = elementId;
            }

            // Role names are compared ignoring case, so "referenceplane" also counts; a non-blank
            // ReferencePlaneRole marks a reference plane whatever the primary role is.
            IsReferencePlane = string.Equals(WorkPlanePrimaryRole, "ReferencePlane", StringComparison.OrdinalIgnoreCase)
                               || !string.IsNullOrWhiteSpace(ReferencePlaneRole);

            // Any one of three signals makes a sketch plane: primary role "SketchPlane", a
            // non-blank SketchPlaneRole, or a SketchPlaneElementId.
            IsSketchPlane = string.Equals(WorkPlanePrimaryRole, "SketchPlane", StringComparison.OrdinalIgnoreCase)
                            || !string.IsNullOrWhiteSpace(SketchPlaneRole)
                            || SketchPlaneElementId.HasValue;

            // Nulls are written as empty strings, which the whitespace checks above skip, so a
            // later call does not read them back as roles.
            ReferencePlaneMetadata["WorkPlaneSourceKind"] = WorkPlaneSourceKind ?? string.Empty;
            ReferencePlaneMetadata["WorkPlanePrimaryRole"] = WorkPlanePrimaryRole ?? string.Empty;
            if (SketchPlaneElementId.HasValue)
            {
                ReferencePlaneMetadata["SketchPlaneElementId"] = SketchPlaneElementId.Value.ToString();
            }
        }
        /// <summary>
        /// 根据当前工作平面更新对象变换
        /// </summary>
        public void UpdateTransform()
        {
            // Takes a clone so Transform3d keeps its own matrix instead of sharing the
            // WorkPlane's.
            Transform3d.Matrix = WorkPlane.TransMat.Clone();
        }

        /// <summary>
        /// Uses a default WorkPlane and the same 100000 by 100000 bound as the constructor, setting
        /// only the name.
        /// </summary>
        public static LcWorkPlane3d GetXYBasePlane()
        {
            double length = 100000; //工作平面初始尺寸，这里希望把视野全部覆盖
            double height = 100000;
            Rect2d boundRect = new Rect2d(new Vector2(-length / 2, -height / 2), new Vector2(length / 2, height / 2));

            LcWorkPlane3d wp = new LcWorkPlane3d() { Bound = boundRect,Name=BASE_WP_NAME_XY };

            return wp;
        }

        public static LcWorkPlane3d GetXZBasePLane()
        {
            // Starts from the XY factory's bound and defaults, then assigns a new WorkPlane
            // through the setter so Transform3d is refreshed to match.
            LcWorkPlane3d wp = GetXYBasePlane();
            var workPlane = new WorkPlane(new Vector3(0, 0, 0), Vector3.XAxis, Vector3.ZAxis, -Vector3.YAxis);
            wp.WorkPlane = workPlane;
            wp.Name = BASE_WP_NAME_XZ;
            return wp;
        }

        public static LcWorkPlane3d GetYZBasePLane()
        {
            // Same pattern as GetXZBasePLane with a different set of axes.
            LcWorkPlane3d wp = GetXYBasePlane();
            var workPlane = new WorkPlane(new Vector3(0, 0, 0), Vector3.YAxis, Vector3.ZAxis, Vector3.XAxis);
            wp.WorkPlane = workPlane;
            wp.Name = BASE_WP_NAME_YZ;
            return wp;
        }

        public override Box2 GetBoundingBox()
        {
            // Clones the corners so callers cannot move this element's Bound through the returned
            // box.
            return new Box2(Bound.Min.Clone(), Bound.Max.Clone());
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // All four corners are transformed, so the result encloses the whole rectangle.
            return new Box2(Bound.Min, Bound.Max).ToPolygon(matrix).BoundingBox;
        }

        /// <summary>
        /// Front face is white at opacity 0.1, the back face gray at 0.5 drawn on the back side
        /// only, and the edge is dashed at scale 0.05, green when IsRefWorkPlane is true and gray
        /// otherwise; the colour comes from the property, so the flag must be set before this runs.
        /// </summary>
        public void InitMaterials(bool isRefWorkPlane = false)
        {
            frontMat = new MeshBasicMaterial
            {
                color = AlbeDor.MathLib.Color.White,
                transparent = true,
                opacity = 0.1,
            };

            backMat = new MeshBasicMaterial
            {
                color = AlbeDor.MathLib.Color.Gray,
                transparent = true,
                opacity = 0.5,
                side = Side.BackSide,
            };

            edgeMat = new LineDashedMaterial
            {
                color = IsRefWorkPlane? AlbeDor.MathLib.Color.Green : AlbeDor.MathLib.Color.Gray,
                scale = 0.05,
            };
        }

        /// <summary>
        /// GrayPlane and LightPlane both set edge opacity 0.5 and differ only in the edge
        /// material's transparent flag.
        /// </summary>
        public void GrayPlane()
        {
            edgeMat.opacity = 0.5;
            edgeMat.transparent = true;
        }

        public void LightPlane()
        {
            edgeMat.opacity = 0.5;
            edgeMat.transparent = false;
        }

        /// <summary>
        /// Returns the material objects themselves, so later changes from GrayPlane, LightPlane or
        /// a caller are shared.
        /// </summary>
        public (MeshBasicMaterial frontMat, MeshBasicMaterial backMat, LineBasicMaterial edgeMat) GetMaterials()
        {
            return (frontMat, backMat, edgeMat);
        }

        /// <summary>
        /// WorkPlane is cloned and assigned through its setter, so Transform3d is rebuilt from the
        /// copy; the metadata dictionary is duplicated so source and copy do not share it.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var lv = src as LcWorkPlane3d;
            Name = lv.Name;
            WorkPlane = lv.WorkPlane.Clone();
            Bound = lv.Bound.Clone() as Rect2d;
            IsRefWorkPlane = lv.IsRefWorkPlane;
            IsSketchPlane = lv.IsSketchPlane;
            IsReferencePlane = lv.IsReferencePlane;
            WorkPlaneSourceKind = lv.WorkPlaneSourceKind;
            WorkPlanePrimaryRole = lv.WorkPlanePrimaryRole;
            SketchPlaneRole = lv.SketchPlaneRole;
            ReferencePlaneRole = lv.ReferencePlaneRole;
            SketchHostKey = lv.SketchHostKey;
            GeometryHostKey = lv.GeometryHostKey;
            SketchPlaneElementId = lv.SketchPlaneElementId;
            ReferencePlaneMetadata = lv.ReferencePlaneMetadata != null
                ? new Dictionary<string, string>(lv.ReferencePlaneMetadata)
                : new Dictionary<string, string>();
        }

        public override LcElement Clone()
        {
            // Constructing with the source's flag gives the new element matching edge materials
            // before Copy fills in the rest.
            var element = new LcWorkPlane3d(IsRefWorkPlane);
            element.Copy(this);
            return element;
        }

        /// <summary>
        /// Name, WorkPlane, Bound and the two booleans are always written; role strings only when
        /// non-blank, the element id only when set, and the metadata only when it has entries.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Name", Name);
            dict.Add("WorkPlane", this.WorkPlane);
            dict.Add("Bound", this.Bound);
            dict.Add("IsSketchPlane", IsSketchPlane);
            dict.Add("IsReferencePlane", IsReferencePlane);
            if (!string.IsNullOrWhiteSpace(WorkPlaneSourceKind))
            {
                dict.Add("WorkPlaneSourceKind", WorkPlaneSourceKind);
            }
            if (!string.IsNullOrWhiteSpace(WorkPlanePrimaryRole))
            {
                dict.Add("WorkPlanePrimaryRole", WorkPlanePrimaryRole);
            }
            if (!string.IsNullOrWhiteSpace(SketchPlaneRole))
            {
                dict.Add("SketchPlaneRole", SketchPlaneRole);
            }
            if (!string.IsNullOrWhiteSpace(ReferencePlaneRole))
            {
                dict.Add("ReferencePlaneRole", ReferencePlaneRole);
            }
            if (!string.IsNullOrWhiteSpace(SketchHostKey))
            {
                dict.Add("SketchHostKey", SketchHostKey);
            }
            if (!string.IsNullOrWhiteSpace(GeometryHostKey))
            {
                dict.Add("GeometryHostKey", GeometryHostKey);
            }
            if (SketchPlaneElementId.HasValue)
            {
                dict.Add("SketchPlaneElementId", SketchPlaneElementId.Value);
            }
            if (ReferencePlaneMetadata != null && ReferencePlaneMetadata.Count > 0)
            {
                dict.Add("ReferencePlaneMetadata", ReferencePlaneMetadata);
            }
            return dict;
        }

        /// <summary>
        /// Absent keys load as null or false. The closing ApplyDriveGraphMetadata call recomputes
        /// IsSketchPlane and IsReferencePlane from the loaded roles and metadata, so a record with
        /// IsReferencePlane true but no roles and no role metadata loads with it false.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Name = props.GetString("Name");
            WorkPlane = props.GetWorkPlane("WorkPlane");
            Bound = props.GetCurve2d("Bound") as Rect2d;
            IsSketchPlane = props.ContainsKey("IsSketchPlane") && props.GetBool("IsSketchPlane");
            IsReferencePlane = props.ContainsKey("IsReferencePlane") && props.GetBool("IsReferencePlane");
            WorkPlaneSourceKind = props.ContainsKey("WorkPlaneSourceKind") ? props.GetString("WorkPlaneSourceKind") : null;
            WorkPlanePrimaryRole = props.ContainsKey("WorkPlanePrimaryRole") ? props.GetString("WorkPlanePrimaryRole") : null;
            SketchPlaneRole = props.ContainsKey("SketchPlaneRole") ? props.GetString("SketchPlaneRole") : null;
            ReferencePlaneRole = props.ContainsKey("ReferencePlaneRole") ? props.GetString("ReferencePlaneRole") : null;
            SketchHostKey = props.ContainsKey("SketchHostKey") ? props.GetString("SketchHostKey") : null;
            GeometryHostKey = props.ContainsKey("GeometryHostKey") ? props.GetString("GeometryHostKey") : null;
            SketchPlaneElementId = props.ContainsKey("SketchPlaneElementId") ? (long?)props.GetLong("SketchPlaneElementId") : null;
            ReferencePlaneMetadata = new Dictionary<string, string>();
            if (props.ContainsKey("ReferencePlaneMetadata"))
            {
                foreach (var pair in props.GetDictionary("ReferencePlaneMetadata"))
                {
                    // Values are stored as text, with null becoming an empty string.
                    ReferencePlaneMetadata[pair.Key] = pair.Value?.ToString() ?? string.Empty;
                }
            }
            ApplyDriveGraphMetadata(ReferencePlaneMetadata, WorkPlaneSourceKind, WorkPlanePrimaryRole);
        }

        public void ResetCache()
        {

        }

        public void OnModelCreateAfter(ModelObject node)
        {
        }

        public void OnNodeRenderAfter(ModelNode node)
        {
        }

        public void OnModelRemoveAfter(ModelObject node)
        {
        }

        public void OnModelChangeAfter(ModelObject node)
        {
        }

        /// <summary>
        /// Hands batched model changes to the shared default handling in IElement3dExtensions.
        /// </summary>
        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            IElement3dExtensions.DefaultOnModelBatchNotify(this, groupedNodes);
        }
    }
}
