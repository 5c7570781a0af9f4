/*
 * Represents a color property stored as an AutoCAD color index and mirrored into a WPF color for
 * the swatch. The constructor and any change of the base Value or ValueState refresh ColorIndex
 * and Color, and the mixed state clears both. SelectColor opens the AutoCAD color dialog, stores
 * the picked index as the editor value and requests a commit. Merging across entities keeps this
 * item's index and marks the clone mixed when sub-item values differ.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// 颜色属性
    /// </summary>
    public partial class ColorPropertyItem : EntityPropertyItem
    {
        /// <summary>
        /// Null when there is no index, when the item is mixed, or when the index yields no color.
        /// </summary>
        [ObservableProperty]
        private System.Windows.Media.Color? _color;

        [ObservableProperty]
        private int? _colorIndex;

        public ColorPropertyItem(string name, int? value, IConfigChanged context, PropertyValueType propertyValueType = PropertyValueType.Normal, string category = "其他", string description = null)
            : base(name, value, context, propertyValueType, category, description)
        {
            ColorIndex = value;
            UpdateColorFromIndex(value);
        }

        public override PropertyUIType PropertyUIType => PropertyUIType.Color;


        /// <summary>
        /// 选择颜色命令
        /// </summary>

        [RelayCommand]
        private void SelectColor()
        {
            var color = AcadColorDialogUtils.PromptColor();
            if (color != null)
            {
                // Only the index is stored, so the picked color is reduced to its ColorIndex
                // before the commit request.
                SetEditorValue((int)color.ColorIndex);
                RequestCommit();
            }
        }

        private void UpdateColorFromIndex(int? colorIndex)
        {
            if (!colorIndex.HasValue)
            {
                Color = null;
                return;
            }

            // The int index is narrowed to short because FromColorIndex takes a short.
            var color = AcColor.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)colorIndex.Value);
            if (color != null)
            {
                var acadColor = color.ColorValue;
                // Alpha is copied as well, so the swatch keeps the transparency reported by the
                // AutoCAD color value.
                Color = System.Windows.Media.Color.FromArgb(acadColor.A, acadColor.R, acadColor.G, acadColor.B);
            }
            else
            {
                Color = null;
            }
        }
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The base runs first, so Value and ValueState already hold their new values when the
            // swatch is recomputed below.
            base.OnPropertyChanged(e);

            // Both names are handled so the swatch follows a new value and also a switch into or
            // out of the mixed state.
            if (e.PropertyName == nameof(Value) || e.PropertyName == nameof(ValueState))
            {
                int? colorIndex = ValueState == PropertyValueState.Mixed ? null : Value as int?;
                ColorIndex = colorIndex;
                UpdateColorFromIndex(colorIndex);
            }
        }

        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems)
        {
            // Equals compares the boxed values, so two ints holding 7 match; an int and a short of
            // the same number would not.
            bool allSame = subItems.All(p => Equals(p.Value, Value));
            // ColorIndex is null if this item is itself mixed, so the clone then starts with no
            // color.
            var item = new ColorPropertyItem(Name, ColorIndex, _context, PropertyValueType, Category, Description)
            {
                IsReadonly = IsReadonly,
                SubItems = subItems.ToList()
            };
            if (!allSame)
            {
                item.MarkAsMultiValue();
            }
            return item;
        }


    }
}
