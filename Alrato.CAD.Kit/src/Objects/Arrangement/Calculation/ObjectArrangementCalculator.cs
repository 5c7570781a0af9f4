/*
 * Pure calculations for arranging objects, with no state kept between calls. Align turns each
 * input bounding box into a shift along Y only, so that the chosen edge or the centre lands on Y =
 * 0. Array and Divide return lists of displacement vectors for new copies of a group. Every method
 * checks its input before building results and returns a read-only list; Align checks its options
 * through the public Validate, and the copy methods share ValidateCount and ValidateVector, with
 * Scale re-checking each scaled vector.
 */
using System.Collections.ObjectModel;
using Alrato.CAD.Kit.Objects.Arrangement.Models;

namespace Alrato.CAD.Kit.Objects.Arrangement.Calculation;

public static class ObjectArrangementCalculator
{
    /// <summary>
    /// Cap on copies times sources, which is the number of top-level entities a copy would create;
    /// ValidateCount multiplies in long, so two large ints cannot overflow past this check.
    /// </summary>
    public const int MaximumCreatedEntities = 100000;

    public static ReadOnlyCollection<ObjectAlignmentChange> Align(IEnumerable<ObjectAlignmentInput> inputs,
        ObjectAlignmentOptions options)
    {
        if (inputs is null) throw new ArgumentNullException(nameof(inputs));
        Validate(options);
        // Keys are compared ordinally, so keys differing only in case both count as distinct.
        // Inputs are handled in order, so one bad input throws and discards every change already
        // built.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var changes = new List<ObjectAlignmentChange>();
        foreach (var input in inputs)
        {
            if (input is null || string.IsNullOrEmpty(input.Key) || !keys.Add(input.Key))
                throw new ArgumentException("对象键不能为空或重复。");
            var bounds = input.Bounds;
            if (bounds is null || !Finite(bounds.MinX) || !Finite(bounds.MinY) || !Finite(bounds.MinZ) ||
                !Finite(bounds.MaxX) || !Finite(bounds.MaxY) || !Finite(bounds.MaxZ) ||
                bounds.MinX > bounds.MaxX || bounds.MinY > bounds.MaxY || bounds.MinZ > bounds.MaxZ)
                throw new ArgumentException("对象包围框无效。");
            // Near takes whichever Y bound is closer to zero, with ties going to MinY; Far takes
            // the one farther from zero, with ties going to MaxY; Center halves each bound before
            // adding so a huge sum cannot overflow. For MinY = 2 and MaxY = 5, Near gives 2, Far 5
            // and Center 3.5.
            double current = options.Mode == ObjectAlignmentMode.Center ? bounds.MinY / 2 + bounds.MaxY / 2 :
                options.Mode == ObjectAlignmentMode.Near
                    ? Math.Abs(bounds.MinY) <= Math.Abs(bounds.MaxY) ? bounds.MinY : bounds.MaxY
                    : Math.Abs(bounds.MaxY) >= Math.Abs(bounds.MinY) ? bounds.MaxY : bounds.MinY;
            // The shift is the negative of the chosen value so that it lands on 0, and anything
            // within tolerance counts as already aligned and gets 0. With Near and Y from 2 to 5,
            // dy = -2 and the moved box spans 0 to 3.
            double dy = Math.Abs(current) <= options.PositionTolerance ? 0 : -current;
            var moved = bounds with { MinY = bounds.MinY + dy, MaxY = bounds.MaxY + dy };
            // Adding dy to extreme but finite coordinates can still reach infinity.
            if (!Finite(moved.MinY) || !Finite(moved.MaxY))
                throw new ArgumentException("结果坐标溢出。");
            changes.Add(new ObjectAlignmentChange(input.Key, bounds, moved, dy));
        }
        return changes.AsReadOnly();
    }

    public static ReadOnlyCollection<ArrangementVector> Array(ArrangementVector step, int additionalCopies, int sourceCount)
    {
        ValidateCount(additionalCopies, sourceCount);
        ValidateVector(step);
        var result = new List<ArrangementVector>(additionalCopies);
        // Copy i sits at i times the step, so step (1,0,0) with 3 copies gives (1,0,0), (2,0,0)
        // and (3,0,0).
        for (int i = 1; i <= additionalCopies; i++) result.Add(Scale(step, i));
        return result.AsReadOnly();
    }

    public static ReadOnlyCollection<ArrangementVector> Divide(ArrangementVector displacement, int totalCount,
        int sourceCount)
    {
        // totalCount includes the original group, so only totalCount - 1 new copies are created
        // and counted below.
        if (totalCount < 2) throw new ArgumentOutOfRangeException(nameof(totalCount));
        ValidateCount(totalCount - 1, sourceCount);
        ValidateVector(displacement);
        var result = new List<ArrangementVector>(totalCount - 1);
        for (int i = 1; i < totalCount; i++)
            result.Add(i == totalCount - 1 ? displacement : Scale(displacement, (double)i / (totalCount - 1)));
        return result.AsReadOnly();
    }

    public static void Validate(ObjectAlignmentOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // The tolerance must be finite and strictly positive, and the mode must be a declared enum
        // value.
        if (!Enum.IsDefined(typeof(ObjectAlignmentMode), options.Mode) ||
            !Finite(options.PositionTolerance) || options.PositionTolerance <= 0)
            throw new ArgumentOutOfRangeException(nameof(options));
    }

    private static void ValidateCount(int copies, int sources)
    {
        if (copies < 1 || sources < 1 || (long)copies * sources > MaximumCreatedEntities)
            throw new ArgumentOutOfRangeException(nameof(copies), "创建数量必须为正且不超过十万顶层实体。");
    }

    private static void ValidateVector(ArrangementVector vector)
    {
        if (vector is null || !Finite(vector.X) || !Finite(vector.Y) || !Finite(vector.Z) ||
            vector.X == 0 && vector.Y == 0 && vector.Z == 0)
            throw new ArgumentException("位移必须有限且非零。");
    }

    private static ArrangementVector Scale(ArrangementVector v, double scale)
    {
        var value = new ArrangementVector(v.X * scale, v.Y * scale, v.Z * scale);
        // A scaled vector can underflow to zero or overflow to infinity even when the input was
        // valid, so it is checked again.
        ValidateVector(value);
        return value;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
