namespace Alrato.Core.StdDot.Qqun.Models;

/// <summary>A QQ group: its number and name.</summary>
public sealed class QunMsg
{
    public string Number { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
