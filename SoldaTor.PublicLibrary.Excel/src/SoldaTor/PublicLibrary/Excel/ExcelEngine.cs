/*
 * Sets up Syncfusion XlsIO engines and models a preview of resources read from a workbook. A
 * preview collects items, errors and warnings, and each item pairs a resource with its field
 * changes and conflicts. Every conflict needs a true or false decision before Resolve builds the
 * result through ResourceFieldDiff.Apply. CanApply reports when the whole preview has no errors
 * and no open decisions.
 */
using System;
using System.IO;
using System.Linq;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Syncfusion.XlsIO;
using Syncfusion.XlsIO.Implementation;

namespace SoldaTor.PublicLibrary.Excel;

public static class ExcelRuntime
{
    public static void EnsureLicenseRegistered() => SyncfusionLicenseRegistration.EnsureRegistered();

    // All port code funnels through here so the license, default format and number
    // culture are configured in exactly one place.
    public static ExcelEngine CreateEngine()
    {
        // Registration runs before the engine is constructed, so each engine made here goes
        // through it first.
        EnsureLicenseRegistered();
        var engine = new ExcelEngine();
        // New workbooks default to the xlsx format.
        engine.Excel.DefaultVersion = ExcelVersion.Xlsx;
        // Pin every formatting path to the invariant "," / "." so no Windows
        // thread-locale bleed (Turkish/German/Russian) can localize
        // BuiltInFormat.Number's output. These are pure output guards.
        engine.Excel.UseSystemSeparators = false;
        engine.Excel.DecimalSeparator = ".";
        engine.Excel.ThousandsSeparator = ",";
        return engine;
    }
}

public sealed class WorkbookImportConflict
{
    public WorkbookImportConflict(ResourceFieldConflict field) => Field = field;
    public ResourceFieldConflict Field { get; }
    // True = incoming wins, False = keep existing. Must be made before Apply.
    public bool? TakeIncoming { get; set; }
}

public sealed class WorkbookImportItem
{
    public WorkbookImportItem(LibraryResource resource, string? fingerprint,
        System.Collections.Generic.IReadOnlyList<ResourceFieldChange> changes,
        System.Collections.Generic.IReadOnlyList<ResourceFieldConflict> conflicts)
    {
        Resource = resource;
        ExpectedFingerprint = fingerprint;
        Changes = changes;
        // Each conflict is wrapped once here, so decisions set later on these objects stay with
        // this item.
        Conflicts = conflicts.Select(c => new WorkbookImportConflict(c)).ToList();
    }

    public LibraryResource Resource { get; }
    // null for a new id.
    public string? ExpectedFingerprint { get; }
    public System.Collections.Generic.IReadOnlyList<ResourceFieldChange> Changes { get; }
    public System.Collections.Generic.List<WorkbookImportConflict> Conflicts { get; }
    /// <summary>
    /// A new item is marked only by a null fingerprint.
    /// </summary>
    public bool IsNew => ExpectedFingerprint is null;

    public LibraryResource Resolve()
    {
        // Any conflict still undecided makes Resolve throw instead of returning a partly resolved
        // resource.
        if (Conflicts.Any(c => c.TakeIncoming is null))
            throw new ResourceContractException("请先处理全部字段冲突。");

        // Only conflicts set to true enter the map, keyed by field path with ordinal comparison,
        // so kept fields are absent; two conflicts with the same path make ToDictionary throw.
        var decisions = Conflicts.Where(c => c.TakeIncoming == true)
            .ToDictionary(c => c.Field.Path, c => c.Field.Incoming, StringComparer.Ordinal);
        return ResourceFieldDiff.Apply(Resource, decisions);
    }
}

public sealed class WorkbookImportPreview
{
    public WorkbookImportPreview(string sourceId, string sourceRoot)
    {
        SourceId = sourceId;
        SourceRoot = sourceRoot;
    }

    public string SourceId { get; }
    public string SourceRoot { get; }
    public System.Collections.Generic.List<WorkbookImportItem> Items { get; } = new();
    public System.Collections.Generic.List<string> Errors { get; } = new();
    public System.Collections.Generic.List<string> Warnings { get; } = new();
    /// <summary>
    /// For example, one error or one undecided conflict makes this false, while a preview with no
    /// items and no errors is true.
    /// </summary>
    public bool CanApply => Errors.Count == 0
                            && Items.All(i => i.Conflicts.All(c => c.TakeIncoming is not null));
}
