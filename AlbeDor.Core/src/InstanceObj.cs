/*
 * Declares how component geometry is classified and produced: whether it is a 2D shape or a 3D
 * solid, and where its source lives. It also gives the delegate signatures that build shapes,
 * solids, per-solid materials and solid names from a definition and its parameters.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public enum GeometryType
    {
        Shape2d = 0,
        Solid3d = 1
    }

    public enum GeometrySouceType
    {
        None = 0,
        EmbedDoc = 1,
        EmbedScript = 2,
        ExternalDll = 3,
        System = 4,
        Standard = 5,
    }

    //创建2D平面曲线的接口创建函数
    public delegate Curve2dGroupCollection CreateShape(LcParameterSet properties, ShapeCreator creator);

    //创建3D实体的接口创建函数
    public delegate Solid3dCollection CreateSolid(LcComponentDefinition definition, LcParameterSet properties, Core.Component.SolidCreator creator);

    public delegate AlbeDor.MathLib.MaterialInfo[] GetSolidMaterial(LcComponentDefinition definition, LcParameterSet properties, Core.Component.SolidCreator creator, AlbeDor.MathLib.Solid3d solid);

    public delegate string[] GetSolidNames(IComponentInstance comInstance);
}
