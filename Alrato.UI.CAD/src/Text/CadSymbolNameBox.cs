/*
 * Keeps a CAD symbol name free of the characters that CadSymbolNameRule rejects. It blocks illegal
 * keystrokes, filters or rejects pasted text, and trims the text when focus leaves. Each text
 * change, focus loss and AllowEmpty change reruns ValidateCurrentText, which asks
 * CadSymbolNameRule.IsValidSymbolName for a verdict. The verdict is published through the
 * read-only IsValid property, a red border and an error tooltip. Blocked keystrokes and pastes
 * only set a warning tooltip, and the next validation replaces or clears it.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Alrato.UI.CAD.Text;

/// <summary>
/// CAD 符号名称输入框，提供了 6 大核心 API：
/// 1. SanitizePastedText: 是否在粘贴时自动将文本中所有非法字符过滤。
/// 2. AutoTrim: 在失去焦点（LostFocus）时，自动对首尾空格进行 Trim。
/// 3. IsValid (DependencyProperty): 供 WPF Binding / 样式触发使用的只读依赖属性。
/// 4. AllowEmpty: 自定义校验控制参数。
/// 5. 支持实时非法按键过滤。
/// 6. 支持非法输入立即显示 ToolTip 与校验失败样式。
/// </summary>
public class CadSymbolNameBox : TextBox
{
    /// <summary>
    /// The key is private, so IsValid can be written only through the protected setter. The default
    /// of true does not last: the constructor validates at once, so an empty box with AllowEmpty
    /// false ends construction with IsValid false.
    /// </summary>
    private static readonly DependencyPropertyKey IsValidPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsValid),
            typeof(bool),
            typeof(CadSymbolNameBox),
            new PropertyMetadata(defaultValue: true));

    public static readonly DependencyProperty IsValidProperty =
        IsValidPropertyKey.DependencyProperty;

    /// <summary>
    /// The change callback revalidates so that IsValid follows this setting. AutoTrim and
    /// SanitizePastedText need no callback because they affect only later events.
    /// </summary>
    public static readonly DependencyProperty AllowEmptyProperty =
        DependencyProperty.Register(
            nameof(AllowEmpty),
            typeof(bool),
            typeof(CadSymbolNameBox),
            new PropertyMetadata(defaultValue: false, OnValidationSettingChanged));

    public static readonly DependencyProperty AutoTrimProperty =
        DependencyProperty.Register(
            nameof(AutoTrim),
            typeof(bool),
            typeof(CadSymbolNameBox),
            new PropertyMetadata(defaultValue: true));

    public static readonly DependencyProperty SanitizePastedTextProperty =
        DependencyProperty.Register(
            nameof(SanitizePastedText),
            typeof(bool),
            typeof(CadSymbolNameBox),
            new PropertyMetadata(defaultValue: true));

    static CadSymbolNameBox()
    {
        // Reuses the TextBox style key so the control picks up the ordinary TextBox template and
        // theme.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(CadSymbolNameBox),
            new FrameworkPropertyMetadata(typeof(TextBox)));
    }

    public CadSymbolNameBox()
    {
        // Pasted text does not pass through OnPreviewTextInput, so clipboard input is checked
        // here.
        DataObject.AddPastingHandler(this, OnPasting);
        TextChanged += (_, _) => ValidateCurrentText();
        LostFocus += OnLostFocus;
        // Validates once so that IsValid and the border match the initial text before any edit.
        ValidateCurrentText();
    }

    /// <summary>
    /// 指示当前文本是否符合 CAD 命名规范。
    /// 外部绑定方（如 Window 的 M-V-VM 控制逻辑）可直接绑定此属性来使能 OK 按钮状态。
    /// </summary>
    public bool IsValid
    {
        get => (bool)GetValue(IsValidProperty);
        protected set => SetValue(IsValidPropertyKey, value);
    }

    /// <summary>
    /// 决定在校验 <see cref="IsValid"/> 时，空值（包括仅包含空格）是否被视为合法。
    /// </summary>
    [DefaultValue(false)]
    public bool AllowEmpty
    {
        get => (bool)GetValue(AllowEmptyProperty);
        set => SetValue(AllowEmptyProperty, value);
    }

    /// <summary>
    /// 决定失焦时是否自动修整（Trim）文本前后的不可视空格。
    /// </summary>
    [DefaultValue(true)]
    public bool AutoTrim
    {
        get => (bool)GetValue(AutoTrimProperty);
        set => SetValue(AutoTrimProperty, value);
    }

    /// <summary>
    /// 决定从剪切板粘贴文本时，是否仅将文本本身当作字符串类型执行清理与过滤。
    /// 默认开启 (true)，防止粘贴富文本 xml 导致控制符块清洗流程失效。
    /// </summary>
    [DefaultValue(true)]
    public bool SanitizePastedText
    {
        get => (bool)GetValue(SanitizePastedTextProperty);
        set => SetValue(SanitizePastedTextProperty, value);
    }

    /// <summary>
    /// 拦截键盘实时输入，过滤 CAD 禁用字符。
    /// </summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        base.OnPreviewTextInput(e);
        // Empty composition text carries nothing to check.
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        var hasIllegal = e.Text.Any(CadSymbolNameRule.IsIllegalCharacter);
        if (hasIllegal)
        {
            // Handling the event drops the whole composition. Input such as "a/b" inserts nothing,
            // not just the text without the slash.
            e.Handled = true; // 拦截并过滤输入
            ShowIllegalCharWarning(e.Text.First(CadSymbolNameRule.IsIllegalCharacter));
        }
    }

    /// <summary>
    /// 拦截剪切板所粘贴的文本：
    /// </summary>
    private void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        // When sanitizing, the handler reads the System.String format whatever format the paste
        // would apply. Non-string data or empty text returns early and lets the default paste run.
        var formatToApply = SanitizePastedText
            ? typeof(string).FullName!
            : e.FormatToApply;

        if (e.DataObject.GetData(formatToApply) is not string pastedText || pastedText.Length == 0)
        {
            return;
        }

        if (!SanitizePastedText)
        {
            // The paste is rejected as a whole at the first illegal or control character. For
            // example, pasting "A:B" is cancelled and warns about ':'.
            foreach (var ch in pastedText)
            {
                if (CadSymbolNameRule.IsIllegalCharacter(ch) || char.IsControl(ch))
                {
                    e.CancelCommand();
                    ShowIllegalCharWarning(ch);
                    break;
                }
            }

            return;
        }

        // 净化模式开启
        var sanitized = CadSymbolNameRule.Sanitize(pastedText);

        // 如果剔除非法字符后，文本发生了变化，则取消默认系统粘贴
        if (sanitized != pastedText)
        {
            // Cancels the system paste and inserts the cleaned text in its place. For example, "
            // A/B " becomes "AB". Text made only of illegal characters becomes empty and just
            // deletes the selection. Unchanged text falls through to the normal paste.
            e.CancelCommand();

            SelectedText = sanitized;
            // After SelectedText is assigned, the selection covers the inserted text, so this
            // moves the caret to the end of that text and collapses the selection.
            CaretIndex = SelectionStart + SelectionLength;
        }
    }

    /// <summary>
    /// 在失去焦点时执行 AutoTrim 和其他自定义处理。
    /// </summary>
    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        // Text is assigned only when trimming changes it, which avoids a needless TextChanged. The
        // explicit validation below still covers the case where nothing changed.
        if (AutoTrim && !string.IsNullOrEmpty(Text))
        {
            var trimmed = Text.Trim();
            if (trimmed != Text)
            {
                Text = trimmed;
            }
        }

        ValidateCurrentText();
    }

    /// <summary>
    /// 校验当前文本，并反馈到 UI（ToolTip）及更新 <see cref="IsValid"/> 依赖属性。
    /// </summary>
    private void ValidateCurrentText()
    {
        // A MaxLength of 0 falls back to 255. The rule checks length and characters on the trimmed
        // text, so " A " already counts as valid before AutoTrim runs.
        bool isValid = CadSymbolNameRule.IsValidSymbolName(
            Text,
            allowEmpty: AllowEmpty,
            maxLength: MaxLength > 0 ? MaxLength : 255,
            out var errorMessage);

        this.IsValid = isValid;

        if (!isValid)
        {
            // ClearValue in the valid branch removes this local brush so the styled border
            // returns.
            this.BorderBrush = new SolidColorBrush(Color.FromRgb(230, 70, 70));
            this.ToolTip = errorMessage;
        }
        else
        {
            this.ClearValue(BorderBrushProperty);
            this.ToolTip = null;
        }
    }

    private void ShowIllegalCharWarning(char illegalChar)
    {
        this.ToolTip = char.IsControl(illegalChar)
            ? "名称不能包含控制字符。"
            : $"禁止输入非法字符 '{illegalChar}'（\\ / : * ? \" < > | =）";
    }

    /// <summary>
    /// Registered only on AllowEmptyProperty.
    /// </summary>
    private static void OnValidationSettingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadSymbolNameBox box)
        {
            box.ValidateCurrentText();
        }
    }
}
