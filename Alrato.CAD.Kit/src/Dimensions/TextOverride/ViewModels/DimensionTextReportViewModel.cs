/*
 * Turns a dimension-text audit report into a filterable grid of rows and tracks which row keys the
 * user has ticked. Each row gets a callback into UpdateApproval, which adds its key to or removes
 * it from one shared set and then raises change notifications for CanApply and ApprovalSummary.
 * Setting OnlyResettable re-runs the view filter. The owning window reads the final selection
 * through GetApprovedKeys.
 */
namespace Alrato.CAD.Kit.Dimensions.TextOverride.ViewModels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;

internal sealed class DimensionTextReportViewModel : INotifyPropertyChanged {
	private bool _onlyResettable;
	/// <summary>
	/// Ordinal comparison keeps keys that differ only in case apart, and because it is a set,
	/// ticking the same key twice still counts once.
	/// </summary>
	private readonly HashSet<string> _approvedKeys = new(StringComparer.Ordinal);

	internal DimensionTextReportViewModel(DimensionTextAuditReport report, bool resetMode) {
		ResetMode = resetMode;
		Summary = $"共 {report.Items.Count} 个对象 · 可复位 {report.ResettableCount} · 不支持 {report.UnsupportedCount} · 读取失败 {report.ReadFailedCount}";
		DimensionTextReportRow[] rows = report.Items
			.Select(item => new DimensionTextReportRow(
				item, (key, approved) => UpdateApproval(key, approved)))
			.ToArray();
		Rows = new ListCollectionView(rows);
		// The filter reads OnlyResettable each time it runs, so a flag change only takes effect
		// after the Refresh in the setter.
		Rows.Filter = row => !OnlyResettable || ((DimensionTextReportRow)row).CanReset;
	}

	public bool ResetMode { get; }
	public string Title => ResetMode ? "标注文字覆盖复位" : "标注文字覆盖检查";
	public string CloseLabel => ResetMode ? "取消" : "关闭";
	public string Summary { get; }
	public ICollectionView Rows { get; }
	public bool CanApply => _approvedKeys.Count > 0;
	public string ApprovalSummary => $"已勾选 {_approvedKeys.Count} 个";

	public bool OnlyResettable {
		get => _onlyResettable;
		set {
			if (_onlyResettable == value) return;
			_onlyResettable = value;
			Rows.Refresh();
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OnlyResettable)));
		}
	}

	/// <summary>
	/// ToArray hands back a snapshot, so later ticks do not change an array already returned.
	/// </summary>
	internal string[] GetApprovedKeys() => _approvedKeys.ToArray();

	public event PropertyChangedEventHandler? PropertyChanged;

	private void UpdateApproval(string key, bool approved) {
		// Add on a present key and Remove on an absent key do nothing, so the count stays exact.
		if (approved) _approvedKeys.Add(key);
		else _approvedKeys.Remove(key);
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanApply)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApprovalSummary)));
	}
}
