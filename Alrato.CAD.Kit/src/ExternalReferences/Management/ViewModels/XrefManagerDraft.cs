/*
 * Holds the editable state of an external-reference management form: the audit report, the
 * selected definition keys, the operation, the replacement path and the last preview. Each setter
 * that changes a request input raises Revision through Invalidate, which also clears the preview.
 * CanApply then needs a preview stamped with the current Revision, so a preview must be rebuilt
 * after any change before anything can be applied. Request builds the operation request from the
 * current state, and DisabledReason checks that state against the report, returning an empty
 * string when no rule blocks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Delivery.Dependencies.Calculation;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.CAD.Kit.ExternalReferences.Management.Calculation;
using Alrato.CAD.Kit.ExternalReferences.Management.Models;

namespace Alrato.CAD.Kit.ExternalReferences.Management.ViewModels;

internal sealed class XrefManagerDraft
{
    internal DependencyAuditReport Report { get; set; }
    internal int Revision { get; private set; }
    internal IReadOnlyList<string> SelectedKeys { get; private set; } = Array.Empty<string>();
    internal XrefManagementOperation Operation { get; private set; } = XrefManagementOperation.RelativePath;
    internal string ReplacementPath { get; private set; } = "";
    internal string Filter { get; set; } = "";
    internal string PreviewText { get; set; } = "";
    internal string Message { get; set; } = "";
    /// <summary>
    /// A value of -1 marks that there is no current preview; Revision starts at 0, so CanApply is
    /// false until a preview is stamped.
    /// </summary>
    internal int PreviewRevision { get; set; } = -1;

    internal XrefManagerDraft(DependencyAuditReport report) => Report = report;

    /// <summary>
    /// The replacement path is passed only for Relocate, and the fourth argument is true only for
    /// Reload and Relocate.
    /// </summary>
    internal XrefRequest Request => new(
        Operation,
        SelectedKeys,
        Operation == XrefManagementOperation.Relocate ? ReplacementPath : "",
        Operation is XrefManagementOperation.Reload or XrefManagementOperation.Relocate)
    {
        IsNamedDrawing = Report.IsNamedDrawing
    };

    internal string DiagnosticText => string.Join(
        Environment.NewLine,
        Report.Diagnostics.Concat(Report.Entries
            .Where(entry => entry.Diagnostic.Length > 0)
            .Select(entry => entry.Name + " [" + entry.DefinitionKey + "]：" + entry.Diagnostic)));

    internal void Select(IEnumerable<string> keys)
    {
        // Keys are deduplicated and sorted case-insensitively, so ["b","A","a"] becomes ["A","b"];
        // selecting the same set again in another order is then a no-op that keeps the preview.
        var next = keys.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (SelectedKeys.SequenceEqual(next, StringComparer.OrdinalIgnoreCase)) return;
        SelectedKeys = Array.AsReadOnly(next);
        Invalidate();
    }

    internal void SetOperation(XrefManagementOperation operation)
    {
        if (Operation == operation) return;
        Operation = operation;
        Invalidate();
    }

    internal void SetReplacement(string path)
    {
        if (ReplacementPath == path) return;
        ReplacementPath = path;
        Invalidate();
    }

    internal void Invalidate()
    {
        // Unchecked makes an overflow wrap around instead of throwing in a checked build.
        unchecked { Revision++; }
        PreviewRevision = -1;
        PreviewText = "";
    }

    internal string DisabledReason
    {
        get
        {
            if (!Report.IsComplete) return "依赖读取不完整，请先处理读取失败并刷新。";
            try
            {
                XrefManagementOperationRules.ValidateCount(Operation, SelectedKeys.Count);
                foreach (var key in SelectedKeys)
                {
                    // A selected key that is not in the report becomes an ArgumentException, which
                    // the catch below turns into the returned reason.
                    var entry = Report.Entries.SingleOrDefault(item => item.DefinitionKey == key)
                        ?? throw new ArgumentException("所选定义已经不在清单，请刷新。");
                    XrefManagementOperationRules.RequireMutable(entry);
                }
                if (!Report.IsNamedDrawing && Operation is XrefManagementOperation.RelativePath or XrefManagementOperation.NoPath)
                    return "图纸未保存；相对路径和无路径模式需要明确 DWG 保存基准。";
                if (Operation == XrefManagementOperation.Relocate &&
                    !DependencyPathRules.IsAbsolute(ReplacementPath))
                    return "重定位需要明确选择一个 DWG 文件的完整路径。";
                return "";
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>
    /// DisabledReason is recomputed on every read, so report and rule checks run again each time.
    /// </summary>
    internal bool CanApply => PreviewRevision == Revision &&
                              PreviewText.Length > 0 &&
                              DisabledReason.Length == 0;
}
