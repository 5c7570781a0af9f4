/*
 * Declares the contracts shared by placed components: stretch editing, and the component instance
 * with its definition, parameters, 2D shapes, 3D solids, materials, wipe curves and references. It
 * also covers per-axis scaling and dictionary round-tripping, plus two extension helpers for
 * reading named parameters on an instance.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;

using System.Collections.Generic;
using System.IO.Compression;

namespace AlbeDor.Core
{
    public interface IComponentEdit
    {
        LcElement Stretch(Box2 box, Vector2 vector);
    }

    //备注：以前是Symbol或Group, 现在为Component
    /// <summary>Named parameter lookups on a component instance's Properties.</summary>
    public static class ComponentInstanceExt
    {
        /// <summary>
        /// Returns false when Properties or its Definition is null, so an absent parameter set
        /// reads as having no such property instead of throwing.
        /// </summary>
        public static bool HasProperty(this IComponentInstance instance, string name)
        {
            return instance.Properties?.Definition != null && instance.Properties.Definition.Contains(name);
        }

        /// <summary>
        /// Returns null when Properties is null. Otherwise the result is whatever the
        /// LcParameterSet indexer gives for name, so check HasProperty first if the name may be
        /// absent.
        /// </summary>
        public static object GetProperty(this IComponentInstance instance, string name)
        {
            return instance.Properties?[name];
        }
    }

    public interface IComponentInstance : IElement3d, ISolidMaterialObj
    {
        string Major { get; set; }
        bool CrossLevelProjection { get; set; }  //是否跨视图投影
        void Invoke(string methodName, InvokeToken token);

        /// <summary>
        /// The setter is internal, so only code in this assembly can replace an instance's
        /// definition.
        /// </summary>
        LcComponentDefinition Definition { get; internal set; }
        string Name { get; set; }
        string NumberType { get; set; }
        Solid3dCollection GetSolids(AlbeDor.Core.Component.ModelOptions options = null);
        AlbeDor.MathLib.MaterialInfo[] GetSolidMaterials(AlbeDor.MathLib.Solid3d solid);   //获取实体的材质
        Curve2dGroupCollection GetShapes();
        Curve2dGroupCollection GetShapesToDraw();
        LcParameterSet Properties { get; set; }
        double CuttingHeight { get; set; }   //二维生成时的建模的切割高度
        int ViewScale { get; set; }
        WipeCurveCollection WipeCurves { get; set; }
        List<long> FusionMarkingIds {  get; set; }
        List<long> OcclusionMarkingIds { get; set; }
        ProjectionMode Missing2DProjection {  get; set; }
        Dictionary<string, ReferencedManager> ReferencedManagers { get; set; }
        void SetReferencedManager(List<(ModelNode, LcReference, string)> referencedEqupts);
        /// <summary>
        /// One overload receives the surfaces as they were before a reference changed, keyed by int
        /// in the same shape GetSurfaces returns. The other overload receives a 2D vector instead.
        /// </summary>
        void OnReferenceChanged(Dictionary<int, Surface3d> oldFaces);
        void OnReferenceChanged(Vector2 moeVec);
        void AddWipeCurves(IEnumerable<Curve2d> curves);
        void ClearWipeCurves();
        MaterialInfo2d GetSolidMaterial2d(string solidName);
        (MaterialFrom MaterialFrom, MaterialInfo MaterialInfo) GetSolidMaterial3d(string solidName);
        List<LcReference> GetReferences(ModelNode node);
        Dictionary<int, Surface3d> GetSurfaces();
    }

    public interface IComponentScale3d : IElement3d
    {
        double ScaleX { get; set; }
        double ScaleY { get; set; }
        double ScaleZ { get; set; }

        double GetXYZScale();
        void SetXYZScale(double scale);
    }

    public interface IConvertDictionary
    {
        /// <summary>
        /// The dict parameter is optional and defaults to null. FromDictionary is the counterpart
        /// that reads the same string-keyed PropertyObject map.
        /// </summary>
        Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null);
        void FromDictionary(Dictionary<string, PropertyObject> props);
    }
}
