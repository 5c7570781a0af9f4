namespace FeishuDocViewer
{
    /// <summary>
    /// One page request: a normalized document URL and an optional section title (null opens the
    /// page without scrolling to a section).
    /// </summary>
    internal sealed class ViewerNavigationRequest
    {
        public ViewerNavigationRequest(string url, string section)
        {
            Url = url;
            Section = section;
        }

        public string Url { get; }

        public string Section { get; }
    }
}
