/*
 * Registers one project drawing: its id, DWG path and config path.
 */
namespace SoldaTor.Infrastructure.Projects;

public sealed class ProjectDrawing
{
    public string DrawingId { get; set; } = string.Empty;

    public string DwgRelativePath { get; set; } = string.Empty;

    public string ConfigRelativePath { get; set; } = string.Empty;
}
