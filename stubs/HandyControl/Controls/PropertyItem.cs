// Stand-in for HandyControl.Controls.PropertyItem (HandyControl is not served): one row of the
// property grid, showing the property's display name beside the element its editor creates.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls;

public class PropertyItem : ContentControl
{
    public PropertyDescriptor? PropertyDescriptor { get; set; }

    public string PropertyName { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>The object that owns the property.</summary>
    public object? Value { get; set; }

    public bool IsReadOnly { get; set; }

    public PropertyEditorBase? Editor { get; set; }

    /// <summary>Creates and binds the editor's element and lays it out beside the name.</summary>
    internal void InitElement()
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var label = new TextBlock { Text = DisplayName, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        if (Editor is not null)
        {
            var element = Editor.CreateElement(this);
            Editor.CreateBinding(this, element);
            row.Children.Add(element);
        }
        Content = row;
    }
}
