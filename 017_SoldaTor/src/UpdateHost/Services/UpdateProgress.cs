namespace SoldaTor.UpdateHost.Services
{
    /// <summary>
    /// An immutable progress snapshot; a null Percent means no percentage is known.
    /// </summary>
    public sealed class UpdateProgress
    {
        public UpdateProgress(string status, string detail, int? percent = null)
        {
            Status = status;
            Detail = detail;
            Percent = percent;
        }

        public string Status { get; }
        public string Detail { get; }
        public int? Percent { get; }
    }
}
