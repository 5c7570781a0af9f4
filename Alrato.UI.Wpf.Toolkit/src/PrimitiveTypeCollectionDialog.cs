/*
 * Hosts a PrimitiveTypeCollectionControl in a code-built modal window with a title bar row, an
 * editor row and a footer holding a status line and OK/Cancel buttons. Confirming goes through
 * TryConfirm, which passes the AcceptResult delegate to the control's TryCommit, shows any error
 * in the status line and marks the dialog confirmed. The OK button then sets DialogResult to true.
 * Cancelling through the button, Escape, or any close without confirmation goes through
 * CancelOnce, so the control's CancelChanges runs at most once. The static ShowDialog and
 * TryShowDialog entry points configure the control and show the window modally, returning
 * CommittedResult only when the dialog result is true.
 */
using System;
using System.Collections;
using System.ComponentModel;
using Alrato.UI.Wpf.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FsTitleBar = Alrato.UI.Wpf.Windows.FsTitleBar;

namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>
    /// Simple Type 集合编辑窗口。
    /// </summary>
    [CLSCompliant(false)]
    public class PrimitiveTypeCollectionDialog : FsWindow
    {
        private readonly PrimitiveTypeCollectionControl _collectionControl;
        private readonly TextBlock _statusTextBlock;
        private readonly Button _okButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// Set only by a successful TryConfirm. It rejects a second confirmation and stops OnClosed
        /// from discarding the committed edits.
        /// </summary>
        private bool _confirmed;
        /// <summary>
        /// Guards CancelOnce so CancelChanges is called no more than once, even when the Cancel
        /// button and OnClosed both reach it.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// Set in OnClosed and read by TryShowDialog's finally block, so a window that has already
        /// closed is not closed again.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// 提交前的结果验收器。返回非 null 错误会阻止对话框关闭。
        /// </summary>
        public PrimitiveCollectionResultAcceptor AcceptResult { get; set; }

        /// <summary>
        /// 集合编辑控件。需要改变最小/最大数量、重复项、空项、类型或禁用控件属性时，应从这里访问；不要访问底层引擎或单元格元素。
        /// </summary>
        /// <example>
        /// <code>
        /// var dialog = new PrimitiveTypeCollectionDialog();
        /// dialog.CollectionControl.Minimum = 1;
        /// dialog.CollectionControl.Maximum = 5;
        /// dialog.CollectionControl.AllowDuplicates = false;
        /// dialog.CollectionControl.AllowEmptyItems = false;
        /// dialog.CollectionControl.ItemType = typeof(int);
        /// </code>
        /// </example>
        public PrimitiveTypeCollectionControl CollectionControl => _collectionControl;

        /// <summary>
        /// 已确认保存的集合结果。仅在 <see cref="ShowDialog(Window, IEnumerable, Type, out IList, bool, string, int?, int?, bool, bool)"/> 返回 True 后可用。
        /// </summary>
        public IList CommittedResult => _collectionControl.CommittedResult;

        /// <summary>
        /// Delegates with no native owner handle and with editing enabled.
        /// </summary>
        public PrimitiveTypeCollectionDialog(Window owner = null)
            : this(owner, IntPtr.Zero)
        {
        }

        /// <summary>
        /// When isReadOnly is true, the OK button starts disabled and the control starts read-only,
        /// so only Cancel or closing can end the dialog.
        /// </summary>
        public PrimitiveTypeCollectionDialog(Window owner, IntPtr ownerHandle, bool isReadOnly = false)
        {
            Title = "编辑集合";
            Width = 620;
            Height = 480;
            MinWidth = 480;
            MinHeight = 360;
            CollectionDialogHost.Initialize(this, owner, ownerHandle);

            SetResourceReference(Control.BackgroundProperty, "Alrato.UI.WindowBg");
            SetResourceReference(Control.ForegroundProperty, "Alrato.UI.TextDark");
            SetResourceReference(Control.FontFamilyProperty, "Alrato.UI.FontFamily");
            FontSize = 12;

            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titleBar = new FsTitleBar
            {
                Title = Title
            };
            // The initializer copies Title only once. This binding keeps the title bar in step
            // when a caller changes Title after construction, as both static entry points do.
            titleBar.SetBinding(global::Wpf.Ui.Controls.TitleBar.TitleProperty, new System.Windows.Data.Binding(nameof(Title)) { Source = this });
            titleBar.SetResourceReference(Control.BackgroundProperty, "Alrato.UI.TitleBarBg");
            titleBar.SetResourceReference(Control.ForegroundProperty, "Alrato.UI.TextDark");
            Grid.SetRow(titleBar, 0);
            rootGrid.Children.Add(titleBar);

            // The control's own action buttons are hidden because the footer of this window
            // supplies OK and Cancel.
            _collectionControl = new PrimitiveTypeCollectionControl
            {
                Margin = new Thickness(16, 8, 16, 8),
                ShowActionButtons = false,
                IsReadOnly = isReadOnly
            };
            Grid.SetRow(_collectionControl, 1);
            rootGrid.Children.Add(_collectionControl);

            var footer = new Border
            {
                Padding = new Thickness(16, 8, 16, 12)
            };

            var footerGrid = new Grid();
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _statusTextBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            };
            // The status line shows only validation or acceptance errors, so it uses the error
            // brush.
            _statusTextBlock.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.ErrorForeground");
            Grid.SetColumn(_statusTextBlock, 0);
            footerGrid.Children.Add(_statusTextBlock);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // IsDefault lets Enter trigger OkButton_Click.
            _okButton = new Button
            {
                Content = "确定",
                Width = 84,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true,
                IsEnabled = !isReadOnly
            };
            _okButton.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.Button");
            _okButton.Click += OkButton_Click;
            buttonPanel.Children.Add(_okButton);

            _cancelButton = new Button
            {
                Content = "取消",
                Width = 84,
                Height = 30,
                IsCancel = true
            };
            _cancelButton.SetResourceReference(FrameworkElement.StyleProperty, "Alrato.UI.Button");
            _cancelButton.Click += CancelButton_Click;
            buttonPanel.Children.Add(_cancelButton);

            Grid.SetColumn(buttonPanel, 1);
            footerGrid.Children.Add(buttonPanel);
            footer.Child = footerGrid;
            Grid.SetRow(footer, 2);
            rootGrid.Children.Add(footer);

            Content = rootGrid;
            // PreviewKeyDown tunnels, so the window sees Escape before the editor inside it does.
            PreviewKeyDown += PrimitiveTypeCollectionDialog_PreviewKeyDown;
        }

        private void PrimitiveTypeCollectionDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // While an edit is pending or errors exist, Escape only abandons that edit and
                // clears the status line. A second Escape then reaches the cancel path below.
                if (_collectionControl.HasErrors || _collectionControl.HasPendingItemEdit)
                {
                    _collectionControl.CancelActiveItemEdit();
                    _statusTextBlock.Text = string.Empty;
                    e.Handled = true;
                    return;
                }

                // Otherwise Escape behaves like the Cancel button, discarding changes and closing
                // with a false result.
                CancelButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The error text is discarded here because TryConfirm has already written it to the
            // status line. On failure the window stays open.
            if (TryConfirm(out _))
            {
                DialogResult = true;
            }
        }

        /// <summary>
        /// 等价于用户点击确定：提交当前编辑、执行错误验收、保存快照并标记确认。失败时保持窗口打开。
        /// </summary>
        /// <example>
        /// <code>
        /// var dialog = new PrimitiveTypeCollectionDialog();
        /// if (dialog.TryConfirm(out string error))
        /// {
        ///     // 先安装 dialog.CommittedResult。DialogResult 可显式设为 true，或等待用户确认保存后的关闭。
        ///     dialog.DialogResult = true;
        /// }
        /// </code>
        /// </example>
        public bool TryConfirm(out string error)
        {
            // Once a result has been delivered, later calls fail without touching the control.
            if (_confirmed)
            {
                error = "本次集合结果已经交付。";
                return false;
            }

            // AcceptResult may be null. If the commit fails with a null error, a generic
            // validation message is shown instead.
            if (!_collectionControl.TryCommit(out _, out error, AcceptResult))
            {
                _statusTextBlock.Text = error ?? "集合中存在校验错误，请修正后再保存。";
                return false;
            }

            // The dialog is marked confirmed before returning, so the OnClosed that follows
            // DialogResult = true does not roll back the commit.
            _confirmed = true;
            _statusTextBlock.Text = string.Empty;
            return true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Changes are discarded before DialogResult is set. OnClosed then sees _cancelled
            // already set and skips a second CancelChanges.
            CancelOnce();
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // _closed is set before the base handler runs, so TryShowDialog's finally block can
            // see that the window is already gone.
            _closed = true;
            base.OnClosed(e);
            // Any close without a successful confirmation, such as the title-bar close button,
            // discards the pending edits.
            if (!_confirmed)
            {
                CancelOnce();
            }
        }

        private void CancelOnce()
        {
            if (_cancelled)
            {
                return;
            }

            _cancelled = true;
            _collectionControl.CancelChanges();
        }

        /// <summary>
        /// WPF Owner 显示入口。
        /// </summary>
        /// <example>
        /// <code>
        /// // 在可改变集合大小、重复和空项策略的同一入口中使用约束。
        /// var result = PrimitiveTypeCollectionDialog.ShowDialog(
        ///     owner,
        ///     items,
        ///     typeof(int),
        ///     out var committed,
        ///     minimum: 1,
        ///     maximum: 5,
        ///     allowDuplicates: false,
        ///     allowEmptyItems: false);
        /// </code>
        /// </example>
        public static bool? ShowDialog(
            Window owner,
            IEnumerable source,
            Type itemType,
            out IList result,
            bool isReadOnly = false,
            string title = null,
            int? minimum = null,
            int? maximum = null,
            bool allowDuplicates = true,
            bool allowEmptyItems = true)
        {
            // The one-argument constructor is used, so read-only mode is applied only to the
            // control further down.
            var dialog = new PrimitiveTypeCollectionDialog(owner);
            // A null or empty title keeps the default "编辑集合". TryShowDialog, by contrast, applies
            // any non-null title, including an empty one.
            if (!string.IsNullOrEmpty(title))
            {
                dialog.Title = title;
            }

            // A null itemType leaves the control's current ItemType unchanged.
            if (itemType != null)
            {
                dialog.CollectionControl.ItemType = itemType;
            }

            dialog.CollectionControl.IsReadOnly = isReadOnly;
            dialog.CollectionControl.Minimum = minimum;
            dialog.CollectionControl.Maximum = maximum;
            dialog.CollectionControl.AllowDuplicates = allowDuplicates;
            dialog.CollectionControl.AllowEmptyItems = allowEmptyItems;
            // The items source is assigned last, after the type and all constraints have been set
            // on the control.
            dialog.CollectionControl.ItemsSource = source;

            var dialogResult = dialog.ShowDialog();
            // result is null whenever the dialog returns false or null, so callers only ever
            // receive a committed list.
            result = dialogResult == true ? dialog.CommittedResult : null;
            return dialogResult;
        }

        public static bool? TryShowDialog(
            Window owner,
            IntPtr ownerHandle,
            IEnumerable source,
            Type itemType,
            out IList result,
            out string error,
            PrimitiveCollectionResultAcceptor acceptResult = null,
            bool isReadOnly = false,
            string title = null)
        {
            // Both out parameters are assigned up front so they are defined on the exception path
            // too.
            result = null;
            error = null;
            PrimitiveTypeCollectionDialog dialog = null;
            try
            {
                // Only the acceptor, title, type and source are configured here. Minimum, maximum,
                // duplicate and empty-item rules keep the control's defaults.
                dialog = new PrimitiveTypeCollectionDialog(owner, ownerHandle, isReadOnly)
                {
                    AcceptResult = acceptResult
                };
                if (title != null)
                {
                    dialog.Title = title;
                }

                // Unlike ShowDialog, the type is assigned even when it is null.
                dialog.CollectionControl.ItemType = itemType;
                dialog.CollectionControl.ItemsSource = source;
                var dialogResult = dialog.ShowDialog();
                result = dialogResult == true ? dialog.CommittedResult : null;
                return dialogResult;
            }
            catch (Exception exception) when (
                exception is ArgumentException ||
                exception is InvalidOperationException ||
                exception is Win32Exception)
            {
                // GetBaseException reports the innermost cause. The false return matches a cancel,
                // so callers tell the two apart by checking whether error is non-null.
                error = "无法打开简单集合窗口：" + exception.GetBaseException().Message;
                return false;
            }
            finally
            {
                // If an exception left the window constructed but open, it is closed here. A
                // window that closed normally is skipped.
                if (dialog != null && !dialog._closed)
                {
                    dialog.Close();
                }
            }
        }
    }
}
