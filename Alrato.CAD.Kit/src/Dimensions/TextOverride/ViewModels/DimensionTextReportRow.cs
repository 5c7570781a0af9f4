/*
 * Turns one audit item into a report row whose text columns are all fixed at construction.
 * Approved is the only mutable, change-notifying property, and each real change is passed to an
 * owner-supplied callback together with the row key.
 */
using System;
using System.ComponentModel;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.ViewModels;

internal sealed class DimensionTextReportRow : INotifyPropertyChanged
{
    private readonly Action<string, bool> _updateApproval;

    private bool _approved;

    internal DimensionTextReportRow(
        Alrato.CAD.Kit.Dimensions.TextOverride.Models.DimensionTextAuditItem item,
        Action<string, bool> updateApproval)
    {
        _updateApproval = updateApproval;
        Key = item.Key;
        CanReset = item.CanReset;
        // When the original text could not be read, a fixed placeholder replaces the kind
        // description.
        Classification = item.OriginalTextAvailable
            ? Alrato.CAD.Kit.Dimensions.TextOverride.Models.DimensionTextReportText.Describe(item.Kind)
            : "未读取覆盖";
        Original = Alrato.CAD.Kit.Dimensions.TextOverride.Models.DimensionTextReportText.DisplayOriginal(item);
        // An item reason takes precedence; only without one does CanReset pick between the two
        // status texts.
        Status = item.Reason ?? (CanReset ? "可复位" : "没有文字覆盖，保留原值");
        // DIMDEC is formatted with the invariant culture, and a null value shows a placeholder.
        Details = $"对象 {Key} · 测量 {Alrato.CAD.Kit.Dimensions.TextOverride.Models.DimensionTextReportText.DisplayNumber(item.Measurement)} · DIMLFAC {Alrato.CAD.Kit.Dimensions.TextOverride.Models.DimensionTextReportText.DisplayNumber(item.LinearScaleFactor)} · DIMDEC {item.DecimalPlaces?.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? "未读到"}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get; }

    public bool CanReset { get; }

    public string Classification { get; }

    public string Original { get; }

    public string Status { get; }

    public string Details { get; }

    public bool Approved
    {
        get => _approved;
        set
        {
            // Rows that cannot reset ignore every assignment, so Approved stays false. Setting the
            // current value also returns early, so the callback and event fire only on an actual
            // change.
            if (!CanReset || _approved == value)
            {
                return;
            }

            _approved = value;
            // The owner's callback runs before PropertyChanged is raised.
            _updateApproval(Key, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Approved)));
        }
    }
}
