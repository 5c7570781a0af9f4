/*
 * One entry in the command trace, holding the command's source, its raw and normalized text,
 * optional usage, success and details.
 */
namespace AlbeDor.Diagnostics.Contracts;

public sealed class CommandExecutionSnapshot
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string Source { get; set; } = string.Empty;

    public string RawCommand { get; set; } = string.Empty;

    public string NormalizedCommand { get; set; } = string.Empty;

    public string? Usage { get; set; }

    /// <summary>
    /// Null means the outcome was not recorded, for example on a start record.
    /// </summary>
    public bool? Success { get; set; }

    public string? Details { get; set; }
}
