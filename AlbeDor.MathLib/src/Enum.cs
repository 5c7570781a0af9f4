 
/*
 * Small option enums used across the library. WrapType members start at 1000, so
 * default(WrapType), which is 0, matches no named member.
 */
namespace AlbeDor.MathLib
{
    public enum PolyType { ptSubject, ptClip };
    public enum IslandMode {normal, outside , ignore };
    public enum PolygonType
    {
        Top,
        Center,
        Bottom,
        Other,
        Section,
        Curve
    }
    public enum LineTypeRotateType 
    {
        U,
        R,
        A
    }
    public enum ParameterType { Chord,Square,Unify};
    public enum  JoinType{ jtSquare,jtRound,jtMiter };
    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative };
    public enum WrapType
    {
        RepeatWrapping = 1000,
        ClampToEdgeWrapping = 1001,
    }
}
