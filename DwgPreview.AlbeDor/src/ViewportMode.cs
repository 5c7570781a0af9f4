/*
 * Names the four viewport modes: rectangle, report row, entity and model object.
 */
namespace DwgPreview.AlbeDor
{
    public enum ViewportMode { Rectangle, ReportRow, Entity, ModelObject }
}
