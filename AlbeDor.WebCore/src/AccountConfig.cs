namespace AlbeDor.WebDtos
{
    /// <summary>
    /// One account setting as GetSysAccountConfig returns it; value is its text.
    /// </summary>
    public class AccountConfig
    {
        public string value { get; set; }
    }
}
