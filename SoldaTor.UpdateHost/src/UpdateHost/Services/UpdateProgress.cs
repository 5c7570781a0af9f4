namespace SoldaTor.UpdateHost.Services
{
    /// <summary>
    /// An immutable progress snapshot; a null Percent means no percentage is known. The 3-argument
    /// form reports the Preparing phase.
    /// </summary>
    public sealed class UpdateProgress
    {
        public UpdateProgress(string status, string detail, int? percent = null)
            : this(UpdatePhase.Preparing, status, detail, percent)
        {
        }

        public UpdateProgress(UpdatePhase phase, string status, string detail, int? percent)
        {
            Phase = phase;
            Status = status;
            Detail = detail;
            Percent = percent;
        }

        public UpdatePhase Phase { get; }
        public string Status { get; }
        public string Detail { get; }
        public int? Percent { get; }
    }
}
