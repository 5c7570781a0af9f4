/*
 * Defines status values for joining an existing drawing to a project and for rebinding one, each
 * pinned to an explicit number.
 */
namespace SoldaTor.Infrastructure.Projects
{
    public enum ExistingDrawingJoinStatus
    {
        ProjectNotFound = 0,
        ReadyToJoin = 1,
        AlreadyRegistered = 2
    }

    public enum ExistingDrawingRebindStatus
    {
        ProjectNotFound = 0,
        SourceDrawingNotFound = 1,
        AlreadyCurrent = 2,
        ReadyToRebind = 3,
        TargetConflict = 4
    }
}
