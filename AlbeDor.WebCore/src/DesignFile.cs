namespace RalnonoModel.DesignFile
{
    /// <summary>
    /// A design file on the app server: logicId names the file across its versions, storeId the
    /// stored version and lockId the user who holds it for editing.
    /// </summary>
    public class DesignFile
    {
        public string logicId { get; set; }
        public string storeId { get; set; }
        public string lockId { get; set; }
    }
}
