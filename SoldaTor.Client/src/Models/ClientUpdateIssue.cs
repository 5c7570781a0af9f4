/*
 * Pairs the update-flow stage where something went wrong (check, handoff or preparation) with a
 * free-text detail, fixed at construction.
 */
namespace SoldaTor.Client.Models;

public enum ClientUpdateIssueStage
{
    Check,
    Handoff,
    Preparation
}

public sealed class ClientUpdateIssue
{
    public ClientUpdateIssue(ClientUpdateIssueStage stage, string detail)
    {
        Stage = stage;
        Detail = detail;
    }

    public ClientUpdateIssueStage Stage { get; }

    public string Detail { get; }
}
