namespace AlbeDor.Runtime
{
    /// <summary>
    /// The main window's cloud solution panel (IMainWindow.CloudSolutionForm); the host's UI
    /// implements it.
    /// </summary>
    public interface ICloudSolutionControl : ISolutionControl
    {
    }
}
