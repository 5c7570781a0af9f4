using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Alrato.UI.Wpf.Windows;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

/// <summary> Copies existing elements for an edit session and creates new ones. </summary>
public interface IObjectCollectionAdapter<T> where T : class
{
    T Create();

    T Copy(T item);
}

/// <summary> Explicit opt-in for editing a T collection property in the object collection dialog. </summary>
public sealed class ObjectCollectionEditorDefinition<T> where T : class
{
    public ObjectCollectionEditorDefinition(IObjectCollectionAdapter<T> adapter)
    {
        Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
    }

    public IObjectCollectionAdapter<T> Adapter { get; }

    /// <summary> Null uses the property's display name. </summary>
    public string? DialogTitle { get; set; }

    /// <summary> Member shown for each element in the list; null shows ToString(). </summary>
    public string? DisplayMemberPath { get; set; }

    /// <summary> The WPF window containing the editor, if any. </summary>
    public Window? GetOwner(FrameworkElement editor) => Window.GetWindow(editor);

    /// <summary> The native window hosting the editor, used when there is no WPF owner. </summary>
    public IntPtr GetHandle(FrameworkElement editor) =>
        PresentationSource.FromVisual(editor) is HwndSource source ? source.Handle : IntPtr.Zero;
}

/// <summary> Accepts the edited elements, or refuses them with a reason. </summary>
public delegate bool ObjectCollectionResultAcceptor<T>(IReadOnlyList<T> values, out string? reason);

/// <summary> Working copies of the source elements; the source is untouched until the result is accepted. </summary>
public sealed class ObjectCollectionEditSession<T> where T : class
{
    private ObjectCollectionEditSession(IObjectCollectionAdapter<T> adapter, IEnumerable<T> items)
    {
        Adapter = adapter;
        Items = new ObservableCollection<T>(items);
    }

    public IObjectCollectionAdapter<T> Adapter { get; }

    public ObservableCollection<T> Items { get; }

    public bool IsCancelled { get; private set; }

    public static bool TryCreate(IEnumerable<T> source, IObjectCollectionAdapter<T> adapter,
        out ObjectCollectionEditSession<T>? session, out string? error)
    {
        session = null;
        error = null;
        try
        {
            // A null element cannot be copied and is refused with the rest of the session.
            var copies = source.Select(item => item == null
                ? throw new ArgumentException("集合包含空元素。")
                : adapter.Copy(item)).ToList();
            session = new ObjectCollectionEditSession<T>(adapter, copies);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            error = "无法复制集合元素：" + ex.Message;
            return false;
        }
    }

    /// <summary> Discards the working copies. </summary>
    public void Cancel()
    {
        IsCancelled = true;
        Items.Clear();
    }
}

/// <summary> Lists the session's elements; adds and removes them; OK hands them to the acceptor. </summary>
public sealed class ObjectCollectionEditorDialog<T> : FsWindow where T : class
{
    private readonly ObjectCollectionEditSession<T> _session;
    private readonly ObjectCollectionResultAcceptor<T> _accept;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private bool _confirmed;

    public ObjectCollectionEditorDialog(ObjectCollectionEditSession<T> session, Window? owner, IntPtr ownerHandle,
        bool isReadOnly, string? title, string? displayMemberPath, ObjectCollectionResultAcceptor<T> accept)
    {
        _session = session;
        _accept = accept;
        Title = title ?? string.Empty;
        Width = 520;
        Height = 420;
        CollectionDialogHost.Initialize(this, owner, ownerHandle);
        SetResourceReference(BackgroundProperty, "Alrato.UI.WindowBg");
        SetResourceReference(ForegroundProperty, "Alrato.UI.TextDark");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.ErrorForeground");

        var list = new ListBox { ItemsSource = session.Items, DisplayMemberPath = displayMemberPath ?? string.Empty, Margin = new Thickness(12) };
        var add = Button("添加", !isReadOnly, () =>
        {
            var item = session.Adapter.Create();
            session.Items.Add(item);
            list.SelectedItem = item;
        });
        var remove = Button("删除", !isReadOnly, () =>
        {
            if (list.SelectedItem is T item) session.Items.Remove(item);
        });
        var ok = Button("确定", !isReadOnly, Confirm);
        ok.IsDefault = true;
        var cancel = Button("取消", true, Close);
        cancel.IsCancel = true;

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 12, 0) };
        tools.Children.Add(add);
        tools.Children.Add(remove);
        var footer = new DockPanel { Margin = new Thickness(12) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(ok);
        actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        footer.Children.Add(_status);

        var root = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(tools);
        root.Children.Add(footer);
        root.Children.Add(list);
        Content = root;
    }

    private static Button Button(string text, bool enabled, Action click)
    {
        var button = new Button { Content = text, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0), IsEnabled = enabled };
        button.SetResourceReference(StyleProperty, "Alrato.UI.Button");
        button.Click += (_, _) => click();
        return button;
    }

    private void Confirm()
    {
        // A refusal keeps the dialog open with the reason shown.
        if (!_accept(_session.Items.ToList(), out string? reason))
        {
            _status.Text = reason ?? "集合结果未被接受。";
            return;
        }
        _confirmed = true;
        DialogResult = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Every close without an accepted result discards the working copies.
        if (!_confirmed) _session.Cancel();
    }
}
