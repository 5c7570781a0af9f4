// Stand-in for the QQ group library the client's QQ login uses (Alrato.Core.StdDot.Qqun, not in the tree):
// a QQ group as the group list gives it.
namespace Alrato.Core.StdDot.Qqun.Models;

/// <summary>A QQ group: its number and name.</summary>
public sealed class QunMsg
{
    public string Number { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
