/*
 * Switches for an apply run; by default it includes unopened documents, saves changed ones and
 * forces overwrite patch mode.
 */
namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasureApplyOptions
    {
        public bool IncludeUnopenedDocuments { get; set; } = true;

        public bool SaveChangedDocuments { get; set; } = true;

        public bool ForceOverwritePatchMode { get; set; } = true;

        public bool DryRun { get; set; }

        public bool StopOnFirstFileFailure { get; set; }
    }
}
