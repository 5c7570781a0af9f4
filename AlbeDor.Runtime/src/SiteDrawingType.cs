/*
 * Two plain data holders, each pairing a display name with a code: drawing types and site phases.
 */
namespace AlbeDor.Runtime
{
    public class SiteDrawingType
    {
        public string TypeName { get; set; }
        public string TypeCode { get; set; }
    }
    public class SitePhase
    {
        public string PhaseName { get; set; }
        public string PhaseCode { get; set; }
    }
}
