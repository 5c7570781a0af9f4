namespace AlbeDor.Core
{
    /// <summary>Marks the parameter model of an arc element.</summary>
    public interface IParamArc
    {
    }

    /// <summary>Marks the parameter model of a line element.</summary>
    public interface IParamLine
    {
    }

    /// <summary>Marks the parameter model of a polyline or rectangle element.</summary>
    public interface IParamPolyline
    {
    }
}
