/*
 * Runs a numbering dialog: it reads and validates options, passes them to the supplied prepare
 * callback, and shows the returned changes, skipped items and a count summary. The previewed
 * options are the shared state: a successful preview sets them, and any parameter edit, failed
 * read or new preview clears them. Apply closes the dialog with a true result only when the
 * current inputs still equal the previewed options. A preview must therefore succeed before Apply
 * can succeed.
 */
using System.Diagnostics;
using System.Windows;
using Alrato.CAD.Kit.Text.Sequence.Models;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Theming;
using Alrato.UI.Wpf.Windows;
using Wpf.Ui.Controls;

namespace Alrato.CAD.Kit.Text.Sequence.Views;

internal partial class TextSequenceWindow : FsWindow
{
    /// <summary>
    /// Builds the plan and skipped list for the given options.
    /// </summary>
    private readonly Func<TextSequenceOptions, (TextSequencePlan Plan, IReadOnlyList<TextSequenceSkipped> Skipped)> _prepare;
    /// <summary>
    /// Null means no valid preview is shown, and Apply has nothing to confirm.
    /// </summary>
    private TextSequenceOptions? _previewedOptions;

    internal TextSequenceWindow(
        ThemeVariant theme, Func<TextSequenceOptions, (TextSequencePlan Plan, IReadOnlyList<TextSequenceSkipped> Skipped)> prepare)
    {
        _prepare = prepare;
        InitializeComponent();
        new ThemeService().Apply(this, theme);
        var defaults = new TextSequenceOptions(1L, 1L, 3, "", "", 0.0);
        StartInput.Text = defaults.Start.ToString(System.Globalization.CultureInfo.InvariantCulture);
        StepInput.Text = defaults.Step.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DigitsInput.Text = defaults.MinimumDigits.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PrefixInput.Text = defaults.Prefix;
        SuffixInput.Text = defaults.Suffix;
        ToleranceInput.Value = defaults.RowTolerance;
        // Listening with handledEventsToo catches TextChanged from every text box inside
        // Parameters, even when a child control marks the event handled.
        Parameters.AddHandler(
            System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler(ParameterChanged), handledEventsToo: true);
    }

    private void ParameterChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // With no preview shown there is nothing to invalidate.
        if (_previewedOptions is null)
            return;
        ClearPreview();
        StatusText.Text = "参数已修改，请重新生成预览。";
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Clearing first means a failed preview leaves Apply disabled and no stale rows visible.
        ClearPreview();
        try
        {
            var options = ReadOptions();
            var (plan, skipped) = _prepare(options);
            Changes.ItemsSource = plan.Changes;
            Skipped.ItemsSource = skipped;
            StatusText.Text = $"整批 {plan.Changes.Count} 项，将修改 {plan.ChangedCount}，未变化 {plan.Changes.Count - plan.ChangedCount}，跳过 {skipped.Count}。";
            _previewedOptions = options;
            // Apply stays off when nothing would change, e.g. 5 items all already numbered
            // correctly give ChangedCount 0.
            ApplyButton.IsEnabled = plan.ChangedCount > 0;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex);
            StatusText.Text = "无法生成预览：" + ex.Message;
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var previewed = _previewedOptions;
        if (previewed is null)
            return;
        try
        {
            // Re-reading catches edits that ParameterChanged did not see before the options are
            // confirmed.
            if (ReadOptions() == previewed && _previewedOptions is not null)
            {
                DialogResult = true;
                return;
            }
            ClearPreview();
            StatusText.Text = "参数已修改，请重新生成预览。";
        }
        catch (ArgumentException exception)
        {
            ClearPreview();
            StatusText.Text = exception.Message;
        }
    }

    private TextSequenceOptions ReadOptions()
    {
        // Pending edits are committed first, and a tolerance that cannot be read is rejected
        // before any other field is read.
        if (!InputCommitScope.TryCommit(ParameterCommitRoot) || ToleranceInput.Value is not { } rowTolerance)
            throw new ArgumentException("请修正同行容差。");
        var start = ReadInteger(StartInput, "起始值", long.MinValue, long.MaxValue);
        // Step must be at least 1, and digits is limited to 1–99, so the int cast cannot overflow.
        var step = ReadInteger(StepInput, "步长", 1L, long.MaxValue);
        var digits = ReadInteger(DigitsInput, "最少数字位数", 1L, 99L);
        var options = new TextSequenceOptions(start, step, (int)digits, PrefixInput.Text, SuffixInput.Text, rowTolerance);
        options.Validate();
        return options;
    }

    private static long ReadInteger(
        System.Windows.Controls.TextBox input, string label, long minimum, long maximum)
    {
        // Parsing uses the invariant culture, and thousands separators are not allowed, so "1,000"
        // is rejected, as is a step of "0".
        if (long.TryParse(
                input.Text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            && value >= minimum && value <= maximum)
            return value;
        // Focus moves to the bad field before the message is raised.
        input.Focus();
        throw new ArgumentException($"{label}请输入 {minimum} 到 {maximum} 之间的整数。");
    }

    private void ClearPreview()
    {
        _previewedOptions = null;
        Changes.ItemsSource = null;
        Skipped.ItemsSource = null;
        ApplyButton.IsEnabled = false;
    }
}
