/*
 * A view model for one editable text style row, with change-notifying properties generated from
 * the fields by CommunityToolkit.Mvvm. Partial change hooks keep the view state consistent: they
 * set which font boxes are enabled or visible, and they colour a font name red when it cannot be
 * resolved. ExtractTextStyle fills the font settings from a style in the drawing, looked up by
 * ObjectId. CreateTextStyle snapshots the row through ToTextStyleInfo and then adds or overwrites
 * the named style through TextStyleManager.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.Common.TextStyleManage.Models;
using SoldaTor.CAD.Common.TextStyleManage.Utils;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using Autodesk.AutoCAD.DatabaseServices;
using Serilog;
namespace SoldaTor.CAD.Kit.Features.TextStyleManage.Models
{
    public partial class TextStyleItem : ObservableObject
    {
        /// <summary>
        /// Starts collapsed because IsUseBigFont starts false; OnIsUseBigFontChanged switches this
        /// box and the font style box as a pair.
        /// </summary>
        [ObservableProperty]
        private Visibility _bigFontBoxVisibility = Visibility.Collapsed;

        /// <summary>
        /// Left at the enum default, Visible, so the font style box shows and the big font box
        /// stays hidden until big fonts are turned on.
        /// </summary>
        [ObservableProperty]
        private Visibility _fontStyleBoxVisibility;

        /// <summary>
        /// Both font-type images stay hidden until the first non-empty FontName picks one of them
        /// in OnFontNameChanged.
        /// </summary>
        [ObservableProperty]
        private Visibility _tTImageVisibility = Visibility.Hidden;

        [ObservableProperty]
        private Visibility _sHXImageVisibility = Visibility.Hidden;

        [ObservableProperty]
        private bool _isVerticalBoxEnabled;

        [ObservableProperty]
        private bool _useBigFontBoxEnabled;

        [ObservableProperty]
        private bool _fontStyleComboxEnabled;

        /// <summary>
        /// Follows Annotative through OnAnnotativeChanged.
        /// </summary>
        [ObservableProperty]
        private bool _paperOrientationBoxEnbled;

        /// <summary>
        /// Black means the font resolved; OnFontNameChanged replaces this brush with red when the
        /// font cannot be found.
        /// </summary>
        [ObservableProperty]
        private Brush _fontNameForeground = new SolidColorBrush(Colors.Black);

        [ObservableProperty]
        private Brush _bigFontNameForeground = new SolidColorBrush(Colors.Black);

        [ObservableProperty]
        private string? _textStyleTag;

        [ObservableProperty]
        private string? _styleMeaning;

        [ObservableProperty]
        private string? _styleName;

        [ObservableProperty]
        private bool _isNameReadOnly;

        [ObservableProperty]
        private string? _fontName;

        [ObservableProperty]
        private string? _bigFontName;

        [ObservableProperty]
        private bool _isUseBigFont;

        [ObservableProperty]
        private double _fontHeight;

        [ObservableProperty]
        private double _fontHeightForPrint;

        [ObservableProperty]
        private double _xScale;

        [ObservableProperty]
        private string? _fontStyle;

        [ObservableProperty]
        private bool _annotative;

        [ObservableProperty]
        private bool _paperOrientation;

        [ObservableProperty]
        private bool _upsideDown; // 是否上下颠倒。

        [ObservableProperty]
        private bool _backwards; // 是否反方向。

        [ObservableProperty]
        private bool _isVertical;

        [ObservableProperty]
        private double _obliquingAngle;

        /// <summary>
        /// Holds installed font family names, which are compared with TrueType font names to choose
        /// the foreground colour.
        /// </summary>
        private readonly List<string> _systemFontList;

        [ObservableProperty]
        private List<TextStyleMenuItem> _menuItems = new List<TextStyleMenuItem>();

        /// <summary>
        /// 将字体模型转为字体信息
        /// </summary>
        /// <returns>字体信息</returns>
        public TextStyleInfo ToTextStyleInfo()
        {
            // Every setting is copied as it stands.
            return new TextStyleInfo
            {
                TextStyleTag = TextStyleTag,
                StyleMeaning = StyleMeaning,
                StyleName = StyleName,
                FontName = FontName,
                IsUseBigFont = IsUseBigFont,
                BigFontName = BigFontName,
                FontHeight = FontHeight,
                FontHeightForPrint = FontHeightForPrint,
                XScale = XScale,
                FontStyle = FontStyle,
                Annotative = Annotative,
                PaperOrientation = PaperOrientation,
                UpsideDown = UpsideDown,
                Backwards = Backwards,
                IsVertical = IsVertical,
                ObliquingAngle = ObliquingAngle
            };
        }

        /// <summary>
        /// 系统字体族列表
        /// </summary>
        private List<string> SystemFontList => _systemFontList ?? InitializeSystemFonts();

        /// <summary>
        /// 初始化系统字体族列表
        /// </summary>
        /// <returns>系统字体族列表</returns>
        private static List<string> InitializeSystemFonts()
        {
            // Lists the family names from InstalledFontCollection, for example a name such as
            // "Arial", in the order the collection gives them.
            try
            {
                var families = new List<string>();
                var installedFontCollection = new InstalledFontCollection();
                foreach (var fontFamily in installedFontCollection.Families)
                    families.Add(fontFamily.Name);
                return families;
            }
            catch (Exception e)
            {
                // On failure the error is logged and shown to the user, but the code goes on.
                Log.Error(@"文字样式信息构造函数--查找本机微软字体失败: {@Exception}", e);
                MessageBox.Show("文字样式信息构造函数--查找本机微软字体失败，原因：" + e.Message, "错误");
            }
            // An empty list means every TrueType name then shows in red.
            return new List<string>();
        }
        
        [RelayCommand]
        private void ExtractTextStyle(ObjectId objectId)
        {
            try
            {
                // 从选中的字体样式中提取信息获取字体信息
                var info = TextStyleManager.GetStyleInfoByObjectId(objectId);
                // A null result leaves the row untouched.
                if (info == null)
                    return;
                // StyleName, tag, meaning and FontHeightForPrint are not taken from the drawing.
                // Setting FontName first lets its hook reset IsUseBigFont and IsVertical, and the
                // lines below then write the drawing's values over those resets.
                FontName = info.FontName;
                // If this turns big fonts off, the hook clears BigFontName; the next line then
                // sets the extracted value.
                IsUseBigFont = info.IsUseBigFont;
                BigFontName = info.BigFontName;
                FontHeight = info.FontHeight;
                XScale = info.XScale;
                FontStyle = info.FontStyle;
                Annotative = info.Annotative;
                PaperOrientation = info.PaperOrientation;
                UpsideDown = info.UpsideDown;
                Backwards = info.Backwards;
                IsVertical = info.IsVertical;
                ObliquingAngle = info.ObliquingAngle;
            }
            catch (Exception e)
            {
                Log.Error(@"从dwg中提取文字样式失败: {@Exception}", e);
                MessageBox.Show("从dwg中提取文字样式失败", "错误");
            }
        }

        [RelayCommand]
        private void CreateTextStyle()
        {
            try
            {
                var textStyleInfo = ToTextStyleInfo();
                // A null StyleName is checked as an empty name. The snapshot above is taken before
                // the prompt, so both the update path and the add path use the same values.
                if (TextStyleManager.CheckStyleExist(StyleName ?? string.Empty))
                {
                    // 已存在该字体
                    if (MessageBox.Show("已存在该字体样式是否覆盖", "提示", MessageBoxButton.YesNo) !=
                        MessageBoxResult.Yes)
                        return;
                    // 修改字体
                    TextStyleManager.UpdateStyleByStyleModel(textStyleInfo);
                    // The overwrite path shows no success message, and answering No leaves the
                    // drawing unchanged.
                    return;
                }

                // 新建字体样式
                var success = TextStyleManager.AddStyleByStyleInfo(textStyleInfo);
                // A false result gives no message at all. Only exceptions reach the error dialog.
                if (success)
                    MessageBox.Show("创建成功!", "提示");
            }
            catch (Exception e)
            {
                Log.Error(@"创建文字样式到dwg中失败: {@Exception}", e);
                MessageBox.Show("创建文字样式到dwg中失败", "错误");
            }
        }

        partial void OnFontNameChanged(string? value)
        {
            // Null or empty names change nothing, so the previous images and brush remain.
            if (string.IsNullOrEmpty(value)) return;
            // The suffix test ignores case, so "TXT.SHX" also counts as an SHX font. The style is
            // forced to the regular style, and the name turns red when TextStyleUtil finds no font
            // file for it.
            if (value!.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
            {
                FontStyle = "常规";
                SHXImageVisibility = Visibility.Visible;
                TTImageVisibility = Visibility.Hidden;
                IsVerticalBoxEnabled = true;
                UseBigFontBoxEnabled = true;
                FontStyleComboxEnabled = false;
                FontNameForeground = new SolidColorBrush(
                    string.IsNullOrEmpty(TextStyleUtil.FindFontFileByFontName(value))
                        ? Colors.Red
                        : Colors.Black);
            }

            // This test is the exact opposite of the one above, so exactly one branch runs for
            // each name.
            if (!value.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
            {
                TTImageVisibility = Visibility.Visible;
                SHXImageVisibility = Visibility.Hidden;
                IsVerticalBoxEnabled = false;
                IsVertical = false;
                FontStyleComboxEnabled = true;
                UseBigFontBoxEnabled = false;
                IsUseBigFont = false;
                // The check against installed families is an exact, case-sensitive match, so
                // "arial" shows red when the family is "Arial". Clearing IsUseBigFont above can
                // set off OnIsUseBigFontChanged, which empties BigFontName and hides its box.
                FontNameForeground = new SolidColorBrush(
                    SystemFontList.Contains(value)
                        ? Colors.Black
                        : Colors.Red);
            }
        }

        partial void OnBigFontNameChanged(string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            // Only SHX big font names are recoloured; any other name keeps the brush it had
            // before.
            if (value!.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                BigFontNameForeground =
                    new SolidColorBrush(string.IsNullOrEmpty(TextStyleUtil.FindFontFileByFontName(value))
                        ? Colors.Red
                        : Colors.Black);
        }

        partial void OnIsUseBigFontChanged(bool value)
        {
            // Turning big fonts off empties BigFontName. OnBigFontNameChanged ignores empty
            // values, so the big font brush keeps its last colour.
            if (!value) BigFontName = "";

            BigFontBoxVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            FontStyleBoxVisibility = value ? Visibility.Collapsed : Visibility.Visible;
        }

        partial void OnAnnotativeChanged(bool value)
        {
            // Turning Annotative off disables the box but leaves PaperOrientation's value as it
            // is, and ToTextStyleInfo still copies it.
            PaperOrientationBoxEnbled = value;
        }
    }
}
