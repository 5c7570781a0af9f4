/*
 * Holds the fixed table of standard arrowheads, each pairing an enum id with a CAD name and a
 * display label. The table produces the standard list items once and serves lookups in both
 * directions. It also defines the immutable item type shared by the picker and the snapshot
 * provider, and builds the drop-down item template and the disabled placeholder for values that
 * cannot be offered. The table order is the order users see after the optional use-existing entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.UI.CAD.Arrows
{
    public static class CadArrowheadCatalog
    {
        /// <summary>
        /// Row order here becomes the order of StandardItems.
        /// </summary>
        private static readonly (CadStandardArrowhead Id, string Cad, string Display)[] Definitions = new[]
        {
            (CadStandardArrowhead.ClosedFilled, "", "闭合实心"),
            (CadStandardArrowhead.Dot, "_DOT", "点"),
            (CadStandardArrowhead.DotSmall, "_DOTSMALL", "小点"),
            (CadStandardArrowhead.DotBlank, "_DOTBLANK", "空心点"),
            (CadStandardArrowhead.Origin, "_ORIGIN", "原点标记"),
            (CadStandardArrowhead.Origin2, "_ORIGIN2", "原点标记 2"),
            (CadStandardArrowhead.Open, "_OPEN", "开放"),
            (CadStandardArrowhead.Open90, "_OPEN90", "直角"),
            (CadStandardArrowhead.Open30, "_OPEN30", "开放 30°"),
            (CadStandardArrowhead.Closed, "_CLOSED", "闭合"),
            (CadStandardArrowhead.Small, "_SMALL", "空心小点"),
            (CadStandardArrowhead.None, "_NONE", "无箭头"),
            (CadStandardArrowhead.Oblique, "_OBLIQUE", "倾斜"),
            (CadStandardArrowhead.BoxFilled, "_BOXFILLED", "实心方框"),
            (CadStandardArrowhead.BoxBlank, "_BOXBLANK", "空心方框"),
            (CadStandardArrowhead.ClosedBlank, "_CLOSEDBLANK", "闭合空心"),
            (CadStandardArrowhead.DatumFilled, "_DATUMFILLED", "实心基准三角形"),
            (CadStandardArrowhead.DatumBlank, "_DATUMBLANK", "空心基准三角形"),
            (CadStandardArrowhead.Integral, "_INTEGRAL", "积分符号"),
            (CadStandardArrowhead.ArchTick, "_ARCHTICK", "建筑标记")
        };

        /// <summary>
        /// Built once, when the type is initialized, and wrapped read-only so callers cannot
        /// replace entries.
        /// </summary>
        public static IReadOnlyList<CadArrowheadItem> StandardItems { get; } = Array.AsReadOnly(
            Definitions.Select(d => new CadArrowheadItem(CadArrowheadValue.Standard(d.Id), d.Display)).ToArray());

        /// <summary>
        /// Linear search over the table; an id with no row, such as an undefined enum value,
        /// throws.
        /// </summary>
        public static string GetCadName(CadStandardArrowhead id)
        {
            foreach (var definition in Definitions)
                if (definition.Id == id) return definition.Cad;
            throw new ArgumentOutOfRangeException(nameof(id));
        }

        /// <summary>
        /// Compares against the Name of each standard value, ignoring case; a null name returns
        /// false with value null. The snapshot provider uses this to skip blocks that share a
        /// standard name.
        /// </summary>
        public static bool TryFromCadName(string name, out CadArrowheadValue value)
        {
            foreach (var item in StandardItems)
                if (name != null && StringComparer.OrdinalIgnoreCase.Equals(item.Value.Name, name))
                {
                    value = item.Value;
                    return true;
                }
            value = null;
            return false;
        }

        /// <summary>
        /// A Standard value must be a catalog entry, because First throws otherwise; kinds outside
        /// the three known ones get a prefix before their name.
        /// </summary>
        public static string Describe(CadArrowheadValue value) => value.Kind switch
        {
            CadArrowheadKind.UseExisting => "沿用现有设置",
            CadArrowheadKind.Standard => StandardItems.First(i => i.Value.Equals(value)).DisplayName,
            CadArrowheadKind.CustomBlock => value.Name,
            _ => "未知：" + value.Name
        };
    }

    /// <summary>
    /// Immutable pairing of a value with its label, optional preview and availability; unavailable
    /// items are disabled in the picker and refused on commit.
    /// </summary>
    public sealed class CadArrowheadItem
    {
        public CadArrowheadItem(CadArrowheadValue value, string displayName,
            System.Windows.Media.ImageSource previewIcon = null, bool isAvailable = true,
            string unavailableReason = null)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
            DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            // Only frozen images are accepted, so one item can be shared across threads and across
            // the list; the block icon extractor freezes its images.
            if (previewIcon != null && !previewIcon.IsFrozen)
                throw new ArgumentException("预览必须是冻结图像。", nameof(previewIcon));
            PreviewIcon = previewIcon;
            IsAvailable = isAvailable;
            UnavailableReason = unavailableReason;
        }

        public CadArrowheadValue Value { get; }
        public string DisplayName { get; }
        public System.Windows.Media.ImageSource PreviewIcon { get; }
        public bool IsAvailable { get; }
        public string UnavailableReason { get; }
        /// <summary>
        /// Shown as the tooltip: an unavailability reason comes first, then a fixed note for a
        /// custom block with no preview, and otherwise the value's StableId.
        /// </summary>
        public string Description => UnavailableReason ??
            (Value.Kind == CadArrowheadKind.CustomBlock && PreviewIcon == null
                ? "自定义块 · 无可用缩略图" : Value.StableId);
    }

    internal static class CadArrowheadPresentation
    {
        /// <summary>
        /// Builds the item template in code: a DockPanel with a 48×24 swatch docked left and a
        /// label that trims with an ellipsis and fills the rest.
        /// </summary>
        internal static System.Windows.DataTemplate Template()
        {
            System.Windows.FrameworkElementFactory panel = new System.Windows.FrameworkElementFactory(
                typeof(System.Windows.Controls.DockPanel));
            panel.SetValue(System.Windows.FrameworkElement.MarginProperty,
                new System.Windows.Thickness(2, 0, 2, 0));
            panel.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("Description"));

            System.Windows.FrameworkElementFactory swatch = new System.Windows.FrameworkElementFactory(
                typeof(CadArrowheadSwatch));
            swatch.SetValue(System.Windows.FrameworkElement.WidthProperty, 48.0);
            swatch.SetValue(System.Windows.FrameworkElement.HeightProperty, 24.0);
            swatch.SetValue(System.Windows.FrameworkElement.MarginProperty,
                new System.Windows.Thickness(0, 0, 6, 0));
            swatch.SetValue(System.Windows.Controls.DockPanel.DockProperty,
                System.Windows.Controls.Dock.Left);
            // An empty Binding hands the whole item to the swatch rather than one property of it.
            swatch.SetBinding(CadArrowheadSwatch.ItemProperty, new System.Windows.Data.Binding());
            panel.AppendChild(swatch);

            System.Windows.FrameworkElementFactory label = new System.Windows.FrameworkElementFactory(
                typeof(System.Windows.Controls.TextBlock));
            label.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);
            label.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty,
                System.Windows.TextTrimming.CharacterEllipsis);
            label.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
                new System.Windows.Data.Binding("DisplayName"));
            panel.AppendChild(label);
            return new System.Windows.DataTemplate { VisualTree = panel };
        }

        /// <summary>
        /// The label is the value's string form with a suffix, and the item is unavailable. Its
        /// reason distinguishes an Unknown value from one not found in the source document or the
        /// catalog.
        /// </summary>
        internal static CadArrowheadItem Missing(CadArrowheadValue value) => new CadArrowheadItem(
            value, value + (value.Kind == CadArrowheadKind.CustomBlock ? "（块缺失或来源已变）" : "（不可用）"),
            isAvailable: false,
            unavailableReason: value.Kind == CadArrowheadKind.Unknown ?
                "无法识别原标识；保留原值或显式选择新箭头。" :
                "来源文档或目录中未找到该选项。保留原值或显式选择新箭头。");
    }
}
