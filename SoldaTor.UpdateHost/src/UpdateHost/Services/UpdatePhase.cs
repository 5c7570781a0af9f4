/*
 * Names the update phases, declared from preparation through completion.
 */
namespace SoldaTor.UpdateHost.Services;

public enum UpdatePhase
{
    Preparing,
    Installing,
    VerifyingFiles,
    Completed,
}
