/*
 * Provides shared helpers for the quantity-statistics services in an AutoCAD drawing. Guard and
 * Resolve check the database and turn hex handle strings into object ids. State and
 * TraceBoundaryKey build a text fingerprint of an object together with everything it owns, walking
 * the ownership tree depth-first. SupportedCurve and OrdinaryBlock accept only built-in curve and
 * block reference types. Length measures those curves, and Hash turns any text into a SHA-256 hex
 * digest.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Alrato.CAD.Kit.Statistics.Quantities.Services;

internal static class StatisticsCad
{
    internal const int MaximumBlockDepth = 256;

    internal static void Guard(Database database)
    {
        if (database == null) throw new ArgumentNullException(nameof(database));
        // The services start and commit their own top-level transaction, so they must not run
        // inside a caller's open transaction.
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("统计服务须在外层事务结束后调用。");
    }

    internal static ObjectId Resolve(Database database, string handle)
    {
        // The handle is read as hexadecimal, so "1A3" becomes 419.
        if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long raw))
            throw new ArgumentException("对象 Handle 无效：" + handle);
        var id = database.GetObjectId(false, new Handle(raw), 0);
        // The UnmanagedObject comparison rejects an id that resolves inside a different open
        // database.
        if (id.IsNull || !id.IsValid || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject)
            throw new InvalidOperationException("来源对象已删除或不属于指定图纸：" + handle);
        return id;
    }

    internal static string State(DBObject obj, Transaction transaction, CancellationToken token)
    {
        return State(obj, transaction, token, new HashSet<ObjectId>());
    }

    internal static string TraceBoundaryKey(Curve curve, Transaction transaction, CancellationToken token)
    {
        // The RX class name is mixed into the hash, so two curves of different kinds with equal
        // stored state get different keys.
        return "trace-" + Hash(curve.GetRXClass().Name + "|" + State(curve, transaction, token,
            new HashSet<ObjectId>(), true));
    }

    private static string State(DBObject obj, Transaction transaction, CancellationToken token,
        HashSet<ObjectId> seen, bool transientIdentity = false)
    {
        token.ThrowIfCancellationRequested();
        // The seen set stops cycles in the ownership graph, and an object already visited adds
        // only an empty string. Null ids, such as unsaved objects, are never recorded.
        if (!obj.ObjectId.IsNull && !seen.Add(obj.ObjectId))
            return "";
        var result = new StringBuilder(transientIdentity
            ? StoredStateFiler.Canonical(obj, TraceIds, true)
            : StoredStateFiler.Read(obj));
        // Owned objects are sorted by handle so that the same tree always gives the same string.
        // In trace mode each one is tagged "owned" rather than by its handle.
        foreach (var owned in StoredStateFiler.ReadOwned(obj).OrderBy(x => x.Handle.Value))
        {
            token.ThrowIfCancellationRequested();
            if (owned.IsErased || !owned.IsValid) throw new InvalidOperationException("来源拥有对象不可读。");
            result.Append('|').Append(transientIdentity ? "owned" : owned.Handle.ToString())
                .Append(State(transaction.GetObject(owned, OpenMode.ForRead), transaction, token, seen,
                    transientIdentity));
        }
        return result.ToString();
    }

    internal static bool SupportedCurve(Curve curve)
    {
        // The assembly test rejects managed subclasses from other assemblies. The RX name test
        // rejects custom objects that present as a built-in managed type.
        return curve is Line or Arc or Circle or Polyline or Polyline2d or Polyline3d or Ellipse or Spline
            && curve.GetType().Assembly == typeof(Curve).Assembly
            && curve.GetRXClass().Name == Autodesk.AutoCAD.Runtime.RXObject.GetClass(curve.GetType())?.Name;
    }

    internal static bool OrdinaryBlock(BlockReference reference)
    {
        // An exact type match excludes subclasses such as attribute-bearing or dynamic wrappers
        // defined elsewhere.
        return reference.GetType() == typeof(BlockReference)
               && reference.GetRXClass().Name ==
               Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference))?.Name;
    }

    internal static double Length(Curve curve, double tolerance = 1e-10,
        CancellationToken token = default)
    {
        if (!SupportedCurve(curve)) throw new ArgumentException("不支持的原生曲线类型。");
        double result;
        if (curve is Spline spline)
        {
            double start = spline.StartParam, end = spline.EndParam;
            // The range is cut at each knot strictly inside it, plus both ends. For knots
            // 0,0,0,0.5,1,1,1 and range 0..1 this gives [0, 0.5, 1]: two spans, each integrated
            // with tolerance/2.
            var parameters = spline.NurbsData.GetKnots().Cast<double>()
                .Where(x => x > start && x < end).Concat(new[] { start, end })
                .Distinct().OrderBy(x => x).ToArray();
            result = 0;
            for (int i = 1; i < parameters.Length; i++)
                result += SplineLengthQuadrature.Integrate(
                    parameter => spline.GetFirstDerivative(parameter).Length, parameters[i - 1],
                    parameters[i], tolerance / (parameters.Length - 1), token);
        }
        else result = curve.GetDistanceAtParameter(curve.EndParam) -
             curve.GetDistanceAtParameter(curve.StartParam);
        if (double.IsNaN(result) || double.IsInfinity(result) || result < 0d)
            throw new InvalidOperationException("宿主未返回有限非负长度。");
        return result;
    }

    internal static StatisticsPoint Snapshot(Point3d point)
    {
        return new StatisticsPoint(point.X, point.Y, point.Z);
    }

    internal static Point3d Point(StatisticsPoint point)
    {
        return new Point3d(point.X, point.Y, point.Z);
    }

    internal static string Hash(string text)
    {
        using var sha = SHA256.Create();
        // The result is 64 uppercase hex characters with the hyphens removed.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    /// <summary>
    /// Calls to this method are compiled out of builds without DEBUG defined.
    /// </summary>
    [Conditional("DEBUG")]
    internal static void Trace(string stage, string detail)
    {
        System.Diagnostics.Trace.WriteLine("[Alrato.CAD.Kit.Statistics] " + stage + " " + detail);
    }

    private static readonly IReadOnlyDictionary<ObjectId, string> TraceIds =
        new Dictionary<ObjectId, string>();
}
