/*
 * Turns a diagnostic session snapshot into the bindable text and lists for one navigation page,
 * chosen by the page id. The constructor and Update both start from the same initial state, so a
 * page looks the same before any run and after Update(null). The "overview" page merges
 * summary-relevant findings and non-CAD runtimes from every section. The "cad" page gathers all
 * CAD sections, and any other id shows only the section with that exact id. Findings are always
 * sorted by severity through Ordered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using OpsTools.Models;
using OpsTools.Services;
using OpsTools.Services.Diagnostics;

namespace OpsTools.ViewModels
{
    public partial class DiagnosticPageViewModel : ObservableObject
    {
        /// <summary>
        /// Sets the same defaults that Update assigns before its null check, so a new page matches
        /// a page that was updated with no snapshot.
        /// </summary>
        public DiagnosticPageViewModel(string id, string title)
        {
            Id = id; Title = title;
            _stateText = "未执行";
            _detail = InitialDetail(id);
            _values = Array.Empty<DiagnosticValue>();
            _findings = Array.Empty<DiagnosticFinding>();
            _runtimes = Array.Empty<RuntimeEvidence>();
            _referenceRuntimes = Array.Empty<RuntimeEvidence>();
            _maintenanceRuntimes = Array.Empty<RuntimeEvidence>();
            _technicalDetails = "";
            _cadInstallations = Array.Empty<CadInstallation>();
        }
        public string Id { get; } public string Title { get; }
        /// <summary>
        /// The "cad" page goes in the special-check group, "overview" gets no group, and every
        /// other page id falls under the basic-environment group.
        /// </summary>
        public string NavigationGroup => Id == "cad" ? "专项排查" : Id == "overview" ? "" : "基础环境";
        [ObservableProperty] private string _stateText;
        [ObservableProperty] private string _detail;
        [ObservableProperty] private IReadOnlyList<DiagnosticValue> _values;
        [ObservableProperty] private IReadOnlyList<DiagnosticFinding> _findings;
        [ObservableProperty] private IReadOnlyList<RuntimeEvidence> _runtimes;
        /// <summary>
        /// NotifyPropertyChangedFor raises the change for the matching Has* flag, so bindings on
        /// that flag refresh whenever the list is replaced.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReferenceRuntimes))] private IReadOnlyList<RuntimeEvidence> _referenceRuntimes;
        public bool HasReferenceRuntimes => ReferenceRuntimes.Count > 0;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMaintenanceRuntimes))] private IReadOnlyList<RuntimeEvidence> _maintenanceRuntimes;
        public bool HasMaintenanceRuntimes => MaintenanceRuntimes.Count > 0;
        [ObservableProperty] private string _technicalDetails;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCadInstallations))] private IReadOnlyList<CadInstallation> _cadInstallations;
        public bool HasCadInstallations => CadInstallations.Count > 0;
        public void Update(DiagnosticSessionSnapshot? snapshot)
        {
            // Every property is reset first, so nothing from an earlier snapshot is left behind
            // when the new one lacks that data or is null.
            Values = Array.Empty<DiagnosticValue>();
            Findings = Array.Empty<DiagnosticFinding>();
            Runtimes = Array.Empty<RuntimeEvidence>();
            TechnicalDetails = "";
            ReferenceRuntimes = Array.Empty<RuntimeEvidence>();
            MaintenanceRuntimes = Array.Empty<RuntimeEvidence>();
            CadInstallations = Array.Empty<CadInstallation>();
            StateText = "未执行";
            Detail = InitialDetail(Id);
            if (snapshot is null) return;
            if (Id == "overview")
            {
                StateText = snapshot.Canceled ? "部分结果" : "检查记录";
                Detail = DiagnosticSummary.CadScope(snapshot);
                Values = new[] { new DiagnosticValue { Name = "检查产品", Value = snapshot.Context.ProductName }, new DiagnosticValue { Name = "检查时间", Value = snapshot.StartedAt + " — " + snapshot.FinishedAt } };
                // Only sections that actually ran are used, and only findings marked
                // AffectsSummary with status Problem, Risk or Unknown. The `is ... or ...` pattern
                // binds tighter than `&&`, so the flag applies to all three statuses.
                Findings = Ordered(snapshot.Sections.Where(s => s.State is not CollectionState.NotRun).SelectMany(s => s.Findings).Where(f => f.AffectsSummary && f.Status is DiagnosticStatus.Problem or DiagnosticStatus.Risk or DiagnosticStatus.Unknown));
                Runtimes = snapshot.Sections.Where(s => !DiagnosticSections.IsCad(s.Id)).SelectMany(s => s.Runtimes).Where(r => !r.IsReferenceInventory).ToList();
                TechnicalDetails = DiagnosticReportService.ContextDetails(snapshot);
                return;
            }
            // The "cad" page takes every section that DiagnosticSections.IsCad accepts. Other
            // pages match the section id exactly.
            var sections = snapshot.Sections.Where(s => Id == "cad" ? DiagnosticSections.IsCad(s.Id) : s.Id == Id).ToList();
            // Checks run in priority order: any Failed, then any Canceled, then all NotRun, then
            // some NotRun, else completed. For example, one Failed and one Canceled section shows
            // "检查未完成", not "已取消".
            StateText = sections.Any(s => s.State == CollectionState.Failed) ? "检查未完成" : sections.Any(s => s.State == CollectionState.Canceled) ? "已取消" : sections.All(s => s.State == CollectionState.NotRun) ? "未执行" : sections.Any(s => s.State == CollectionState.NotRun) ? "检查未完成" : "已完成";
            if (Id == "cad")
                Detail = sections.All(s => s.State == CollectionState.NotRun) && !snapshot.Context.CadRequested ? "" : DiagnosticSummary.CadScope(snapshot);
            else
                Detail = sections[0].StartedAt.Length == 0 ? "本轮未执行此项。" : "检查时间：" + sections[0].StartedAt + " — " + sections[0].FinishedAt;
            Values = sections.SelectMany(s => s.Values).ToList();
            Findings = Ordered(sections.SelectMany(s => s.Findings));
            // Runtimes and ReferenceRuntimes split on IsReferenceInventory. MaintenanceRuntimes is
            // picked separately, from runtimes with no error whose id the maintenance service
            // supports, so it may overlap either list.
            var allRuntimes = sections.SelectMany(s => s.Runtimes).ToList(); Runtimes = allRuntimes.Where(r => !r.IsReferenceInventory).ToList(); ReferenceRuntimes = allRuntimes.Where(r => r.IsReferenceInventory).ToList(); MaintenanceRuntimes = allRuntimes.Where(r => r.Error.Length == 0 && RuntimeMaintenanceService.Supports(r.Id)).ToList(); CadInstallations = sections.SelectMany(s => s.CadInstallations).ToList();
            // Only sections that ran and have a start time contribute, empty detail texts are
            // dropped, and the rest are separated by blank lines.
            TechnicalDetails = string.Join("\n\n", sections.Where(s => s.State != CollectionState.NotRun && s.StartedAt.Length > 0).Select(s => DiagnosticReportService.TechnicalDetails(snapshot,s.Id)).Where(t => t.Length>0));
        }
        private static string InitialDetail(string id) => id is "overview" or "cad" ? "" : "点击“检查基础环境”读取本项信息。";
        /// <summary>
        /// Problem ranks 3, Risk 2, Unknown 1 and anything else 0. OrderByDescending is stable, so
        /// findings with the same rank keep their section order; for example [Risk A, Problem B,
        /// Risk C] becomes [B, A, C].
        /// </summary>
        private static IReadOnlyList<DiagnosticFinding> Ordered(IEnumerable<DiagnosticFinding> findings) => findings.OrderByDescending(f => f.Status == DiagnosticStatus.Problem ? 3 : f.Status == DiagnosticStatus.Risk ? 2 : f.Status == DiagnosticStatus.Unknown ? 1 : 0).ToList();
    }
}
