/*
 * Exception that keeps the id of the failing group and puts it in front of the message;
 * GroupTracker passes "unknown" or "multiple" when no single id applies.
 */
namespace ThreeJs4Net.MassiveModeManager
{
    public class GroupHierarchyException : MassiveModelManagerException
    {
        public string GroupId { get; }

        public GroupHierarchyException(string groupId, string message) 
            : base($"Group hierarchy error for '{groupId}': {message}")
        {
            this.GroupId = groupId;
        }

        public GroupHierarchyException(string groupId, string message, System.Exception innerException) 
            : base($"Group hierarchy error for '{groupId}': {message}", innerException)
        {
            this.GroupId = groupId;
        }
    }

}
