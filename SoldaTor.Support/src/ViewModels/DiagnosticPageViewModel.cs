/*
 * Turns one diagnostic session snapshot into the display state of a single sidebar page, with
 * bindable properties that raise change notifications. The page's Id picks one of three modes: the
 * overview page merges results from all sections, the "cad" page merges every CAD section, and any
 * other page shows the one section whose Id matches its own. Update is the only entry point. It
 * first resets every property, then fills them from the snapshot and works out a text state and a
 * colour-coded status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.Support.Models;
using SoldaTor.Support.Services.Diagnostics;
using OpsTools.Models;

namespace SoldaTor.Support.ViewModels
{
    /// <summary>每个侧边栏页面的渲染状态；"概览"是首页而非诊断分区。</summary>
    public partial class DiagnosticPageViewModel : ObservableObject
    {
        /// <summary>
        /// The page starts in the not-run state with empty collections, so bindings never see null
        /// before the first Update.
        /// </summary>
        public DiagnosticPageViewModel(string id, string title)
        {
            Id = id;
            Title = title;
            _stateText = "未执行";
            _detail = InitialDetail(id);
            _values = Array.Empty<DiagnosticValue>();
            _findings = Array.Empty<DiagnosticFinding>();
            _runtimes = Array.Empty<RuntimeEvidence>();
            _referenceRuntimes = Array.Empty<RuntimeEvidence>();
            _technicalDetails = "";
            _cadInstallations = Array.Empty<CadInstallation>();
        }

        public string Id { get; }
        public string Title { get; }

        /// <summary>概览位于分组之上，CAD 页面归入"CAD 排查"分组，其余页面归入"环境检查"分组。</summary>
        public string NavigationGroup => Id == "overview" ? "" : (Id == "cad" ? "CAD 排查" : "环境检查");

        /// <summary>状态徽章颜色与语义状态一一对应。</summary>
        public string StatusBrush => Status switch
        {
            DiagnosticStatus.Passed => "#16794F",
            DiagnosticStatus.Problem => "#DC2626",
            DiagnosticStatus.Risk => "#D97706",
            _ => "#94A3B8",
        };

        /// <summary>
        /// These flags are re-read by the view because the backing fields below notify for them
        /// when the lists change.
        /// </summary>
        public bool HasReferenceRuntimes => ReferenceRuntimes.Count > 0;
        public bool HasCadInstallations => CadInstallations.Count > 0;

        [ObservableProperty]
        private string _stateText;

        [ObservableProperty]
        private string _detail;

        /// <summary>
        /// Setting Status also raises a change for StatusBrush, so the badge colour follows it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusBrush))]
        private DiagnosticStatus _status;

        [ObservableProperty]
        private IReadOnlyList<DiagnosticValue> _values;

        [ObservableProperty]
        private IReadOnlyList<DiagnosticFinding> _findings;

        [ObservableProperty]
        private IReadOnlyList<RuntimeEvidence> _runtimes;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasReferenceRuntimes))]
        private IReadOnlyList<RuntimeEvidence> _referenceRuntimes;

        [ObservableProperty]
        private string _technicalDetails;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCadInstallations))]
        private IReadOnlyList<CadInstallation> _cadInstallations;

        /// <summary>
        /// Every property is reset first, so a null snapshot, or a section that produced less data
        /// this run, leaves no stale results from an earlier run.
        /// </summary>
        public void Update(DiagnosticSessionSnapshot snapshot)
        {
            Values = Array.Empty<DiagnosticValue>();
            Findings = Array.Empty<DiagnosticFinding>();
            Runtimes = Array.Empty<RuntimeEvidence>();
            TechnicalDetails = "";
            ReferenceRuntimes = Array.Empty<RuntimeEvidence>();
            CadInstallations = Array.Empty<CadInstallation>();
            StateText = "未执行";
            Detail = InitialDetail(Id);
            Status = DiagnosticStatus.Information;

            if (snapshot is null)
                return;

            if (Id == "overview")
            {
                StateText = snapshot.Canceled ? "部分结果" : "检查记录";
                Detail = DiagnosticSummary.CadScope(snapshot);
                Values = new[]
                {
                    new DiagnosticValue { Name = "检查产品", Value = snapshot.Context.ProductName },
                    new DiagnosticValue { Name = "检查时间", Value = FormatTimeRange(snapshot.StartedAt, snapshot.FinishedAt) },
                };
                // Only sections that actually ran count, and only findings flagged as affecting
                // the summary with Problem, Risk or Unknown status; they are sorted by severity.
                Findings = Ordered(snapshot.Sections.Where(s => s.State != CollectionState.NotRun)
                    .SelectMany(s => s.Findings)
                    .Where(f => f.AffectsSummary && f.Status is DiagnosticStatus.Problem or DiagnosticStatus.Risk or DiagnosticStatus.Unknown));
                // Runtimes come from non-CAD sections only, and reference-inventory entries are
                // left out.
                Runtimes = snapshot.Sections
                    .Where(s => !DiagnosticSections.IsCad(s.Id))
                    .SelectMany(s => s.Runtimes)
                    .Where(r => !r.IsReferenceInventory)
                    .ToList();
                TechnicalDetails = DiagnosticReportService.ContextDetails(snapshot);
                Status = DiagnosticSummary.For(snapshot).Status;
                return;
            }

            // The "cad" page collects every CAD section, while other pages match their section Id
            // exactly.
            var sections = snapshot.Sections.Where(s => Id == "cad" ? DiagnosticSections.IsCad(s.Id) : s.Id == Id).ToList();
            var sectionFailed = sections.Any(s => s.State == CollectionState.Failed);
            var sectionCanceled = sections.Any(s => s.State == CollectionState.Canceled);
            // The first matching rule wins: failed, then canceled, then all not run, then some not
            // run. For example, one CAD section Completed and another NotRun gives "检查未完成".
            StateText = sectionFailed ? "检查未完成"
                : sectionCanceled ? "已取消"
                : sections.All(s => s.State == CollectionState.NotRun) ? "未执行"
                : sections.Any(s => s.State == CollectionState.NotRun) ? "检查未完成"
                : "已完成";
            // The CAD detail stays empty when nothing ran and CAD was not requested. Other pages
            // read the first matched section, where an empty StartedAt means it did not run this
            // round.
            if (Id == "cad")
                Detail = sections.All(s => s.State == CollectionState.NotRun) && !snapshot.Context.CadRequested
                    ? ""
                    : DiagnosticSummary.CadScope(snapshot);
            else
                Detail = sections[0].StartedAt.Length == 0
                    ? "本轮未执行此项。"
                    : "检查时间：" + FormatTimeRange(sections[0].StartedAt, sections[0].FinishedAt);
            Values = sections.SelectMany(s => s.Values).ToList();
            Findings = Ordered(sections.SelectMany(s => s.Findings));
            var runtimes = sections.SelectMany(s => s.Runtimes).ToList();
            Runtimes = runtimes.Where(r => !r.IsReferenceInventory).ToList();
            ReferenceRuntimes = runtimes.Where(r => r.IsReferenceInventory).ToList();
            CadInstallations = sections.SelectMany(s => s.CadInstallations).ToList();
            // Details come only from sections that started; empty texts are dropped and the rest
            // are joined with a blank line.
            TechnicalDetails = string.Join("\n\n", sections.Where(s => s.State != CollectionState.NotRun && s.StartedAt.Length > 0)
                .Select(s => DiagnosticReportService.TechnicalDetails(snapshot, s.Id))
                .Where(t => t.Length > 0));
            // Reference-inventory runtimes are used here too, so they can raise the page status
            // even though they are listed separately.
            var statuses = Findings.Select(f => f.Status).Concat(runtimes.Select(r => r.Status)).ToList();
            // The worst status wins. Passed needs every section Completed and at least one Passed
            // item. For example, findings {Passed, Risk} give Risk, and a Failed section with no
            // Problem or Risk gives Unknown.
            Status = statuses.Contains(DiagnosticStatus.Problem) ? DiagnosticStatus.Problem
                : statuses.Contains(DiagnosticStatus.Risk) ? DiagnosticStatus.Risk
                : statuses.Contains(DiagnosticStatus.Unknown) || sections.Any(s => s.State == CollectionState.Failed)
                    ? DiagnosticStatus.Unknown
                    : sections.All(s => s.State == CollectionState.Completed) && statuses.Contains(DiagnosticStatus.Passed)
                        ? DiagnosticStatus.Passed
                        : DiagnosticStatus.Information;
            // A finished page shows the verdict label instead of "已完成" for Passed, Risk or
            // Problem; Unknown and Information keep "已完成".
            if (StateText == "已完成" && Status is DiagnosticStatus.Passed or DiagnosticStatus.Risk or DiagnosticStatus.Problem)
                StateText = DiagnosticLabels.Status(Status);
        }

        /// <summary>
        /// Each end is parsed as an invariant-culture timestamp and shown in local time; text that
        /// cannot be parsed is shown as it is. An empty end leaves only the start, otherwise the
        /// result is "start — end".
        /// </summary>
        private static string FormatTimeRange(string start, string end)
        {
            static string Format(string value)
            {
                return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                    ? parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : value;
            }

            var formattedStart = Format(start);
            var formattedEnd = Format(end);
            return formattedEnd.Length == 0 ? formattedStart : $"{formattedStart} — {formattedEnd}";
        }

        /// <summary>
        /// The hint text is the same for every section page; the overview and CAD pages start with
        /// no hint.
        /// </summary>
        private static string InitialDetail(string id) => id switch
        {
            "overview" or "cad" => "",
            _ => "点击“检查环境”开始。",
        };

        /// <summary>
        /// Problem ranks 3, Risk 2, Unknown 1 and any other status 0. LINQ ordering is stable, so
        /// findings of equal rank keep their section order.
        /// </summary>
        private static IReadOnlyList<DiagnosticFinding> Ordered(IEnumerable<DiagnosticFinding> findings) => findings
            .OrderByDescending(f => f.Status == DiagnosticStatus.Problem ? 3
                : f.Status == DiagnosticStatus.Risk ? 2
                : f.Status == DiagnosticStatus.Unknown ? 1
                : 0)
            .ToList();
    }
}
