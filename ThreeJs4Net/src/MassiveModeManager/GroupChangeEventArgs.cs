/*
 * Payload for GroupTracker.GroupChanged; Child is set only for child add or remove, and Timestamp
 * is the local time when the args are created.
 */
namespace ThreeJs4Net.MassiveModeManager
{
    public class GroupChangeEventArgs : EventArgs
    {
        public Group Group { get; set; }
        public Object3D Child { get; set; }
        public GroupChangeType ChangeType { get; set; }
        public System.DateTime Timestamp { get; set; } = System.DateTime.Now;
    }        
}
