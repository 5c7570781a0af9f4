/*
 * Holds a fixed snapshot for a range capture. The constructor reads the database's current space,
 * copies the frame and tolerances out of the options, and copies the contours into a read-only
 * array.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

public sealed class RangeBoundaryCapture
{
    internal RangeBoundaryCapture(
        Database database, CreationPoint seed,
        RangeDimensionCreationOptions options,
        IEnumerable<RangeDimensionContour> contours, RangeCaptureContext context)
    {
        Database = database;
        // Read once here, so a later switch of the current space does not change the stored value.
        Space = database.CurrentSpaceId;
        Seed = seed;
        Frame = options.Frame;
        LengthTolerance = options.LengthTolerance;
        AngularTolerance = options.AngularTolerance;
        // Copied into an array so that later changes to the passed sequence do not affect the
        // snapshot.
        Contours = Array.AsReadOnly(contours.ToArray());
        Context = context;
    }

    internal Database Database { get; }
    internal ObjectId Space { get; }
    internal RangeCaptureContext Context { get; }
    public CreationPoint Seed { get; }
    public CreationFrame Frame { get; }
    public double LengthTolerance { get; }
    public double AngularTolerance { get; }
    public IReadOnlyList<RangeDimensionContour> Contours { get; }
    /// <summary>
    /// Read from the context on every access rather than stored.
    /// </summary>
    public int SourceContextCount => Context.SourceMemberCount;
}
