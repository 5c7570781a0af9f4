/*
 * Attached properties that turn WPF editors into commit points for EntityPropertyItem rows.
 * CommitOnLostFocus hooks text-style editors so that losing focus or pressing Enter pushes the
 * binding and asks the item to commit; CommitOnChange hooks selectors on SelectionChanged and
 * buttons on Click. All paths go through UpdateSource, which writes the editor value into the
 * bound item and reports whether it validated, and then RequestCommit, which asks the item itself
 * to commit. Escape first pushes any pending text, then runs an inherited EscapeCommand if one is
 * set, otherwise cancels the item's edit.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette;

/// <summary>
/// WPF 属性的根源可以惰性进行更新属性表达式的更新，确保所有编辑器都能够完全一致的行为。
/// 1. 失去焦点的时候应用
/// 2. 【通用ProperyGrid】回车应用
/// 3. 【通用ProperyGrid】下拉列表的修改
/// 4. 【专业特性】按钮弹出后立即完成提交
/// </summary>
public static class PropertyEditorBehavior
{
    /// <summary>
    /// Registered with Inherits, so setting it once on a container makes it visible to every editor
    /// below that container.
    /// </summary>
    public static readonly DependencyProperty EscapeCommandProperty = DependencyProperty.RegisterAttached(
        "EscapeCommand", typeof(ICommand), typeof(PropertyEditorBehavior),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static ICommand GetEscapeCommand(DependencyObject obj)
    {
        return (ICommand)obj.GetValue(EscapeCommandProperty);
    }

    public static void SetEscapeCommand(DependencyObject obj, ICommand value)
    {
        obj.SetValue(EscapeCommandProperty, value);
    }

    /// <summary>
    /// 输入框专用，失去和回车的时候提交
    /// </summary>
    public static readonly DependencyProperty CommitOnLostFocusProperty = DependencyProperty.RegisterAttached(
        "CommitOnLostFocus", typeof(bool), typeof(PropertyEditorBehavior),
        new PropertyMetadata(false, OnCommitOnLostFocusChanged));

    public static bool GetCommitOnLostFocus(DependencyObject obj)
    {
        return (bool)obj.GetValue(CommitOnLostFocusProperty);
    }

    public static void SetCommitOnLostFocus(DependencyObject obj, bool value)
    {
        obj.SetValue(CommitOnLostFocusProperty, value);
    }

    /// <summary>
    /// ComboBox ButtonBase 专用，发生改变的时候提交。
    /// </summary>
    public static readonly DependencyProperty CommitOnChangeProperty = DependencyProperty.RegisterAttached(
        "CommitOnChange", typeof(bool), typeof(PropertyEditorBehavior),
        new PropertyMetadata(false, OnCommitOnChangeChanged));

    public static bool GetCommitOnChange(DependencyObject obj)
    {
        return (bool)obj.GetValue(CommitOnChangeProperty);
    }

    public static void SetCommitOnChange(DependencyObject obj, bool value)
    {
        obj.SetValue(CommitOnChangeProperty, value);
    }

    private static void OnCommitOnLostFocusChanged(DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is not FrameworkElement element)
        {
            return;
        }

        // Detaching before attaching keeps at most one subscription per element, and setting the
        // value to false leaves the element unhooked.
        element.LostKeyboardFocus -= OnLostKeyboardFocus;
        element.PreviewKeyDown -= OnPreviewKeyDown;
        if (args.NewValue is true)
        {
            element.LostKeyboardFocus += OnLostKeyboardFocus;
            element.PreviewKeyDown += OnPreviewKeyDown;
        }
    }

    private static void OnCommitOnChangeChanged(DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        // ComboBox 一类
        if (dependencyObject is Selector selector)
        {
            // Same detach-then-attach pattern as the text editor hook; the Escape handler is wired
            // here too, so dropdowns can cancel.
            selector.SelectionChanged -= OnSelectionChanged;
            selector.PreviewKeyDown -= OnCommitOnChangePreviewKeyDown;
            if (args.NewValue is true)
            {
                selector.SelectionChanged += OnSelectionChanged;
                selector.PreviewKeyDown += OnCommitOnChangePreviewKeyDown;
            }
        }

        // 按钮一类
        if (dependencyObject is ButtonBase button)
        {
            // Buttons get Click for commit and the same Escape-only key handler as selectors.
            button.Click -= OnButtonClick;
            button.PreviewKeyDown -= OnCommitOnChangePreviewKeyDown;
            if (args.NewValue is true)
            {
                button.Click += OnButtonClick;
                button.PreviewKeyDown += OnCommitOnChangePreviewKeyDown;
            }
        }
    }

    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // 失去焦点前提交当前正在编辑的属性。
        if (UpdateSource(sender))
        {
            RequestCommit(sender);
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is marked handled even when validation fails and nothing is committed, so the key
        // press stops at the editor.
        if (e.Key == Key.Return)
        {
            if (UpdateSource(sender))
            {
                RequestCommit(sender);
            }

            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HandleEscapeKey(sender, e);
        }
    }

    private static void OnCommitOnChangePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            HandleEscapeKey(sender, e);
        }
    }

    private static void HandleEscapeKey(object sender, KeyEventArgs e)
    {
        // Escape 必须在取消/还原之前先同步编辑器源值，否则会用旧值覆盖刚刚输入的值。
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // Runs before the command or cancel, so the newest typed text reaches the item first.
        SynchronizeEscapeSource(element);
        var escapeCommand = GetEscapeCommand(element);
        if (escapeCommand is not null)
        {
            // When the command refuses, the key is left unhandled and the method skips the cancel
            // path below.
            if (!escapeCommand.CanExecute(null))
            {
                return;
            }

            escapeCommand.Execute(null);
            CloseComboBox(element);
            e.Handled = true;
            return;
        }

        // With no command, Escape only acts on a row that has changes, a validation error or an
        // error message; otherwise the key passes through untouched.
        if (element.DataContext is not EntityPropertyItem item ||
            (!item.IsChanged && !item.HasValidationError && string.IsNullOrEmpty(item.ErrorMessage)))
        {
            return;
        }

        // After cancelling, the text box clears its error and UpdateTarget re-reads the item's
        // value, so the box shows the restored value instead of the rejected input.
        item.RequestCancel();
        CloseComboBox(element);
        if (element is TextBox textBox &&
            textBox.GetBindingExpression(TextBox.TextProperty) is { } bindingExpression)
        {
            Validation.ClearInvalid(bindingExpression);
            bindingExpression.UpdateTarget();
        }

        e.Handled = true;
    }

    internal static void SynchronizeEscapeSource(DependencyObject source)
    {
        if (FindAncestor<TextBox>(source) is { } textBox)
        {
            UpdateSource(textBox);
        }
    }

    private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        // Starts at the source itself, so a TextBox sender is returned directly; reaching the root
        // returns null.
        while (source is not null)
        {
            if (source is T typed)
            {
                return typed;
            }

            // Elements without a visual parent, such as content elements, are walked through the
            // logical tree instead.
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }

        return null;
    }

    private static void CloseComboBox(FrameworkElement element)
    {
        if (element is ComboBox { IsDropDownOpen: true } comboBox)
        {
            comboBox.IsDropDownOpen = false;
        }
    }

    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 忽略通过事件冒泡传来的 selector
        if (e.Source != sender)
        {
            // Only the selector that owns the handler acts, so a nested selector's bubbled change
            // does not commit the outer row.
            return;
        }

        if (UpdateSource(sender))
        {
            RequestCommit(sender);
        }
    }

    private static void OnButtonClick(object sender, RoutedEventArgs e)
    {
        // 忽略通过事件冒泡传来的按钮
        if (e.Source != sender)
        {
            return;
        }

        // Buttons skip UpdateSource, since they carry no edited text; the item is asked to commit
        // as is.
        RequestCommit(sender);
    }

    // 正常请求提交一定是需要被提交的
    private static void RequestCommit(object sender)
    {
        // Even after a successful UpdateSource, the item commits only if PropertyCommitEligibility
        // accepts its IsChanged and HasValidationError state.
        if (sender is FrameworkElement element &&
            element.DataContext is EntityPropertyItem item &&
            PropertyCommitEligibility.CanCommit(item.IsChanged, item.HasValidationError))
        {
            item.RequestCommit();
        }
    }

    private static bool UpdateSource(object sender)
    {
        // 处理 Selector 的情况 (ComboBox 是 Selector 的子类, 所有的下拉框只需要这一部分就OK了
        if (sender is Selector selector)
        {
            // Selectors always report success, because a selected item has no text to fail
            // conversion.
            selector.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
            return true;
        }

        // 处理输入框
        if (sender is TextBox textBox)
        {
            // 取出属性, 判断属性存在不合法的情况下, 强制触发验证
            // 问题会出现在枚举/byte类型的提交时, 在第一次的时候会进入EnumToDescriptionConverter
            // 但后续赋值相同值不会触发验证
            // PS: 现阶段用不得已来说不能处理HasValidationError问题持续避免提交
            var item = textBox.DataContext as EntityPropertyItem;
            // The error state is captured before the update, so the message is cleared only when a
            // previously invalid row becomes valid.
            var wasInvalid = item?.HasValidationError ?? false;
            var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            // Skips the write when the text has not changed since the last transfer.
            if (bindingExpression?.IsDirty is true)
            {
                bindingExpression.UpdateSource();
            }
            
            // Read after the update, so the result reflects the value just pushed;
            // HasValidationError is then overwritten both ways.
            var hasError = Validation.GetHasError(textBox);
            if (item is not null)
            {
                item.HasValidationError = hasError;
                if (hasError)
                {
                    // Shows the first validation error's content, or a fixed fallback message when
                    // there is none.
                    item.ErrorMessage = Validation.GetErrors(textBox).FirstOrDefault()?.ErrorContent?.ToString() ?? "输入格式无效";
                }
                else if (wasInvalid)
                {
                    item.ErrorMessage = null;
                }
            }
            
            // False blocks the caller's commit; for example, a text box holding an unconvertible
            // value commits nothing on Enter or focus loss.
            return !hasError;
        }

        // Any other sender type is treated as already up to date.
        return true;
    }
}
