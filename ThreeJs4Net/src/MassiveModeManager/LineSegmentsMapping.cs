/*
 * Mapping for LineSegments; SourceLineSegments is just another name for the inherited
 * SourceObject.
 */
namespace ThreeJs4Net.MassiveModeManager
{
    public sealed class LineSegmentsMapping : ObjectMapping<LineSegments>
    {
        public LineSegments SourceLineSegments
        {
            get => SourceObject;
            set => SourceObject = value;
        }
    }
}
