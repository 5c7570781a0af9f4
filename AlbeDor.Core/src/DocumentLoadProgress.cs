/*
 * Holds a mutable progress snapshot with stage and section text plus current and total counts.
 */
namespace AlbeDor.Core
{
    public sealed class DocumentLoadProgress
    {
        public string Stage { get; set; }

        public string SectionName { get; set; }

        public int Current { get; set; }

        public int Total { get; set; }
    }
}
