namespace ThreeJs4Net
{
    /// <summary>
    /// A plain container with no geometry of its own. Only the type tag is set.
    /// </summary>
    public class Group : Object3D
    {
        public Group()
        {
            type = "Group";
        }
    }
}
