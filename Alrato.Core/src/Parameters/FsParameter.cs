namespace Alrato.Core.Parameters
{
    /// <summary>
    /// One parameter entry in the Data list of the region and multi-node parameter configs.
    /// </summary>
    public class FsParameter
    {
    }
}
