/*
 * Represents a CAD colour that is either an indexed palette colour (ACI), where index 0 is ByBlock
 * and 256 is ByLayer, or an explicit RGB colour whose ColorIndex is -1. A static palette list
 * holds one entry for each index from 0 to 256, and FromColorIndex and FromColorName copy the RGB
 * value from it. A names dictionary maps indexes 0–7 and 256 to display names and back. Static
 * initializers run in textual order, and the palette is declared before GlobalColorsByDisplayName,
 * so FromColorIndex can read the palette while that dictionary is built. RGBFromSystem and
 * GetColorByUint convert to and from packed ARGB integers.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// AlbeDor的颜色类
    /// </summary>
    public class LcColor
    {
        #region //默认AutoCAD LCI颜色定义(采用 LCI+颜色代号的方式)
        /// <summary>
        /// 主色板（调色板颜色值）
        /// 注：LcColor.ColorIndex值为其在本列表的索引值
        /// </summary>
        private static List<LcColor> Default_LCI_ColorValue = new List<LcColor>()
        {
            LcColor.ByBlock,
            LcColor.FromArgb(255, 0, 0),
            LcColor.FromArgb(255, 255, 0),
            LcColor.FromArgb(0, 255, 0),
            LcColor.FromArgb(0, 255, 255),
            LcColor.FromArgb(0, 0, 255),
            LcColor.FromArgb(255, 0, 255),
            LcColor.FromArgb(255, 255, 255),
            LcColor.FromArgb(128, 128, 128),
            LcColor.FromArgb(192, 192, 192),
            LcColor.FromArgb(255, 0, 0),
            LcColor.FromArgb(255, 127, 127),
            LcColor.FromArgb(204, 0, 0),
            LcColor.FromArgb(204, 102, 102),
            LcColor.FromArgb(153, 0, 0),
            LcColor.FromArgb(153, 76, 76),
            LcColor.FromArgb(127, 0, 0),
            LcColor.FromArgb(127, 63, 63),
            LcColor.FromArgb(76, 0, 0),
            LcColor.FromArgb(76, 38, 38),
            LcColor.FromArgb(255, 63, 0),
            LcColor.FromArgb(255, 159, 127),
            LcColor.FromArgb(204, 51, 0),
            LcColor.FromArgb(204, 127, 102),
            LcColor.FromArgb(153, 38, 0),
            LcColor.FromArgb(153, 95, 76),
            LcColor.FromArgb(127, 31, 0),
            LcColor.FromArgb(127, 79, 63),
            LcColor.FromArgb(76, 19, 0),
            LcColor.FromArgb(76, 47, 38),
            LcColor.FromArgb(255, 127, 0),
            LcColor.FromArgb(255, 191, 127),
            LcColor.FromArgb(204, 102, 0),
            LcColor.FromArgb(204, 153, 102),
            LcColor.FromArgb(153, 76, 0),
            LcColor.FromArgb(153, 114, 76),
            LcColor.FromArgb(127, 63, 0),
            LcColor.FromArgb(127, 95, 63),
            LcColor.FromArgb(76, 38, 0),
            LcColor.FromArgb(76, 57, 38),
            LcColor.FromArgb(255, 191, 0),
            LcColor.FromArgb(255, 223, 127),
            LcColor.FromArgb(204, 153, 0),
            LcColor.FromArgb(204, 178, 102),
            LcColor.FromArgb(153, 114, 0),
            LcColor.FromArgb(153, 133, 76),
            LcColor.FromArgb(127, 95, 0),
            LcColor.FromArgb(127, 111, 63),
            LcColor.FromArgb(76, 57, 0),
            LcColor.FromArgb(76, 66, 38),
            LcColor.FromArgb(255, 255, 0),
            LcColor.FromArgb(255, 255, 127),
            LcColor.FromArgb(204, 204, 0),
            LcColor.FromArgb(204, 204, 102),
            LcColor.FromArgb(153, 153, 0),
            LcColor.FromArgb(153, 153, 76),
            LcColor.FromArgb(127, 127, 0),
            LcColor.FromArgb(127, 127, 63),
            LcColor.FromArgb(76, 76, 0),
            LcColor.FromArgb(76, 76, 38),
            LcColor.FromArgb(191, 255, 0),
            LcColor.FromArgb(223, 255, 127),
            LcColor.FromArgb(153, 204, 0),
            LcColor.FromArgb(178, 204, 102),
            LcColor.FromArgb(114, 153, 0),
            LcColor.FromArgb(133, 153, 76),
            LcColor.FromArgb(95, 127, 0),
            LcColor.FromArgb(111, 127, 63),
            LcColor.FromArgb(57, 76, 0),
            LcColor.FromArgb(66, 76, 38),
            LcColor.FromArgb(127, 255, 0),
            LcColor.FromArgb(191, 255, 127),
            LcColor.FromArgb(102, 204, 0),
            LcColor.FromArgb(153, 204, 102),
            LcColor.FromArgb(76, 153, 0),
            LcColor.FromArgb(114, 153, 76),
            LcColor.FromArgb(63, 127, 0),
            LcColor.FromArgb(95, 127, 63),
            LcColor.FromArgb(38, 76, 0),
            LcColor.FromArgb(57, 76, 38),
            LcColor.FromArgb(63, 255, 0),
            LcColor.FromArgb(159, 255, 127),
            LcColor.FromArgb(51, 204, 0),
            LcColor.FromArgb(127, 204, 102),
            LcColor.FromArgb(38, 153, 0),
            LcColor.FromArgb(95, 153, 76),
            LcColor.FromArgb(31, 127, 0),
            LcColor.FromArgb(79, 127, 63),
            LcColor.FromArgb(19, 76, 0),
            LcColor.FromArgb(47, 76, 38),
            LcColor.FromArgb(0, 255, 0),
            LcColor.FromArgb(127, 255, 127),
            LcColor.FromArgb(0, 204, 0),
            LcColor.FromArgb(102, 204, 102),
            LcColor.FromArgb(0, 153, 0),
            LcColor.FromArgb(76, 153, 76),
            LcColor.FromArgb(0, 127, 0),
            LcColor.FromArgb(63, 127, 63),
            LcColor.FromArgb(0, 76, 0),
            LcColor.FromArgb(38, 76, 38),
            LcColor.FromArgb(0, 255, 63),
            LcColor.FromArgb(127, 255, 159),
            LcColor.FromArgb(0, 204, 51),
            LcColor.FromArgb(102, 204, 127),
            LcColor.FromArgb(0, 153, 38),
            LcColor.FromArgb(76, 153, 95),
            LcColor.FromArgb(0, 127, 31),
            LcColor.FromArgb(63, 127, 79),
            LcColor.FromArgb(0, 76, 19),
            LcColor.FromArgb(38, 76, 47),
            LcColor.FromArgb(0, 255, 127),
            LcColor.FromArgb(127, 255, 191),
            LcColor.FromArgb(0, 204, 102),
            LcColor.FromArgb(102, 204, 153),
            LcColor.FromArgb(0, 153, 76),
            LcColor.FromArgb(76, 153, 114),
            LcColor.FromArgb(0, 127, 63),
            LcColor.FromArgb(63, 127, 95),
            LcColor.FromArgb(0, 76, 38),
            LcColor.FromArgb(38, 76, 57),
            LcColor.FromArgb(0, 255, 191),
            LcColor.FromArgb(127, 255, 223),
            LcColor.FromArgb(0, 204, 153),
            LcColor.FromArgb(102, 204, 178),
            LcColor.FromArgb(0, 153, 114),
            LcColor.FromArgb(76, 153, 133),
            LcColor.FromArgb(0, 127, 95),
            LcColor.FromArgb(63, 127, 111),
            LcColor.FromArgb(0, 76, 57),
            LcColor.FromArgb(38, 76, 66),
            LcColor.FromArgb(0, 255, 255),
            LcColor.FromArgb(127, 255, 255),
            LcColor.FromArgb(0, 204, 204),
            LcColor.FromArgb(102, 204, 204),
            LcColor.FromArgb(0, 153, 153),
            LcColor.FromArgb(76, 153, 153),
            LcColor.FromArgb(0, 127, 127),
            LcColor.FromArgb(63, 127, 127),
            LcColor.FromArgb(0, 76, 76),
            LcColor.FromArgb(38, 76, 76),
            LcColor.FromArgb(0, 191, 255),
            LcColor.FromArgb(127, 223, 255),
            LcColor.FromArgb(0, 153, 204),
            LcColor.FromArgb(102, 178, 204),
            LcColor.FromArgb(0, 114, 153),
            LcColor.FromArgb(76, 133, 153),
            LcColor.FromArgb(0, 95, 127),
            LcColor.FromArgb(63, 111, 127),
            LcColor.FromArgb(0, 57, 76),
            LcColor.FromArgb(38, 66, 76),
            LcColor.FromArgb(0, 127, 255),
            LcColor.FromArgb(127, 191, 255),
            LcColor.FromArgb(0, 102, 204),
            LcColor.FromArgb(102, 153, 204),
            LcColor.FromArgb(0, 76, 153),
            LcColor.FromArgb(76, 114, 153),
            LcColor.FromArgb(0, 63, 127),
            LcColor.FromArgb(63, 95, 127),
            LcColor.FromArgb(0, 38, 76),
            LcColor.FromArgb(38, 57, 76),
            LcColor.FromArgb(0, 63, 255),
            LcColor.FromArgb(127, 159, 255),
            LcColor.FromArgb(0, 51, 204),
            LcColor.FromArgb(102, 127, 204),
            LcColor.FromArgb(0, 38, 153),
            LcColor.FromArgb(76, 95, 153),
            LcColor.FromArgb(0, 31, 127),
            LcColor.FromArgb(63, 79, 127),
            LcColor.FromArgb(0, 19, 76),
            LcColor.FromArgb(38, 47, 76),
            LcColor.FromArgb(0, 0, 255),
            LcColor.FromArgb(127, 127, 255),
            LcColor.FromArgb(0, 0, 204),
            LcColor.FromArgb(102, 102, 204),
            LcColor.FromArgb(0, 0, 153),
            LcColor.FromArgb(76, 76, 153),
            LcColor.FromArgb(0, 0, 127),
            LcColor.FromArgb(63, 63, 127),
            LcColor.FromArgb(0, 0, 76),
            LcColor.FromArgb(38, 38, 76),
            LcColor.FromArgb(63, 0, 255),
            LcColor.FromArgb(159, 127, 255),
            LcColor.FromArgb(51, 0, 204),
            LcColor.FromArgb(127, 102, 204),
            LcColor.FromArgb(38, 0, 153),
            LcColor.FromArgb(95, 76, 153),
            LcColor.FromArgb(31, 0, 127),
            LcColor.FromArgb(79, 63, 127),
            LcColor.FromArgb(19, 0, 76),
            LcColor.FromArgb(47, 38, 76),
            LcColor.FromArgb(127, 0, 255),
            LcColor.FromArgb(191, 127, 255),
            LcColor.FromArgb(102, 0, 204),
            LcColor.FromArgb(153, 102, 204),
            LcColor.FromArgb(76, 0, 153),
            LcColor.FromArgb(114, 76, 153),
            LcColor.FromArgb(63, 0, 127),
            LcColor.FromArgb(95, 63, 127),
            LcColor.FromArgb(38, 0, 76),
            LcColor.FromArgb(57, 38, 76),
            LcColor.FromArgb(191, 0, 255),
            LcColor.FromArgb(223, 127, 255),
            LcColor.FromArgb(153, 0, 204),
            LcColor.FromArgb(178, 102, 204),
            LcColor.FromArgb(114, 0, 153),
            LcColor.FromArgb(133, 76, 153),
            LcColor.FromArgb(95, 0, 127),
            LcColor.FromArgb(111, 63, 127),
            LcColor.FromArgb(57, 0, 76),
            LcColor.FromArgb(66, 38, 76),
            LcColor.FromArgb(255, 0, 255),
            LcColor.FromArgb(255, 127, 255),
            LcColor.FromArgb(204, 0, 204),
            LcColor.FromArgb(204, 102, 204),
            LcColor.FromArgb(153, 0, 153),
            LcColor.FromArgb(153, 76, 153),
            LcColor.FromArgb(127, 0, 127),
            LcColor.FromArgb(127, 63, 127),
            LcColor.FromArgb(76, 0, 76),
            LcColor.FromArgb(76, 38, 76),
            LcColor.FromArgb(255, 0, 191),
            LcColor.FromArgb(255, 127, 223),
            LcColor.FromArgb(204, 0, 153),
            LcColor.FromArgb(204, 102, 178),
            LcColor.FromArgb(153, 0, 114),
            LcColor.FromArgb(153, 76, 133),
            LcColor.FromArgb(127, 0, 95),
            LcColor.FromArgb(127, 63, 111),
            LcColor.FromArgb(76, 0, 57),
            LcColor.FromArgb(76, 38, 66),
            LcColor.FromArgb(255, 0, 127),
            LcColor.FromArgb(255, 127, 191),
            LcColor.FromArgb(204, 0, 102),
            LcColor.FromArgb(204, 102, 153),
            LcColor.FromArgb(153, 0, 76),
            LcColor.FromArgb(153, 76, 114),
            LcColor.FromArgb(127, 0, 63),
            LcColor.FromArgb(127, 63, 95),
            LcColor.FromArgb(76, 0, 38),
            LcColor.FromArgb(76, 38, 57),
            LcColor.FromArgb(255, 0, 63),
            LcColor.FromArgb(255, 127, 159),
            LcColor.FromArgb(204, 0, 51),
            LcColor.FromArgb(204, 102, 127),
            LcColor.FromArgb(153, 0, 38),
            LcColor.FromArgb(153, 76, 95),
            LcColor.FromArgb(127, 0, 31),
            LcColor.FromArgb(127, 63, 79),
            LcColor.FromArgb(76, 0, 19),
            LcColor.FromArgb(76, 38, 47),
            LcColor.FromArgb(51, 51, 51),
            LcColor.FromArgb(91, 91, 91),
            LcColor.FromArgb(132, 132, 132),
            LcColor.FromArgb(173, 173, 173),
            LcColor.FromArgb(214, 214, 214),
            LcColor.FromArgb(255, 255, 255),
            LcColor.ByLayer
        };
        /// <summary>
        /// 默认LCI名称,该列颜色属于EXPLICIT显式指定的ACI组
        /// </summary>
        static Dictionary<string, int> Default_LCI_Names = new Dictionary<string, int>()
        {
            {"ByBlock", 0},
            {"红", 1},
            {"黄", 2},
            {"绿", 3},
            {"青", 4},
            {"蓝", 5},
            {"洋红", 6},
            {"白", 7},
            {"ByLayer", 256},
        };
        /// <summary>
        /// 全局定义的颜色对象
        /// </summary>
        public static Dictionary<string, LcColor> GlobalColorsByDisplayName = new Dictionary<string, LcColor>()
        {
            {"ByBlock", LcColor.ByBlock},
            {"红", LcColor.FromColorIndex(1)},
            {"黄", LcColor.FromColorIndex(2)},
            {"绿", LcColor.FromColorIndex(3)},
            {"青", LcColor.FromColorIndex(4)},
            {"蓝", LcColor.FromColorIndex(5)},
            {"洋红", LcColor.FromColorIndex(6)},
            {"白", LcColor.FromColorIndex(7)},
            {"ByLayer", LcColor.ByLayer},
        };
        #endregion
        /// <summary>
        /// A parameterless instance has isByAci false, ColorIndex 0 and the default Color value, so
        /// it counts as an RGB colour and ColorNameForDisplay shows it as "0,0,0".
        /// </summary>
        public LcColor()
        {

        }
        /// <summary>
        /// 获取颜色描述文字,例如Color.Red = 红
        /// </summary>
        public string ColorNameForDisplay
        {
            get
            {
                string colorName = string.Empty;
                // ACI colours get a name from their index, and RGB colours show their components
                // as "R,G,B".
                if (IsByAci)
                {
                    switch (this.ColorIndex)
                    {
                        // Only these nine indexes have entries in the names dictionary, and every
                        // other ACI index is named from its number.
                        case 0:
                        case 1:
                        case 2:
                        case 3:
                        case 4:
                        case 5:
                        case 6:
                        case 7:
                        case 256:
                            // This is a reverse lookup by value. Every case label above has an
                            // entry, so FirstOrDefault always finds a real pair here and never the
                            // empty default.
                            colorName = Default_LCI_Names.Where(o => o.Value == ColorIndex).FirstOrDefault().Key;
                            break;
                        default:
                            // ColorNamePrefixOfIndex starts unset, and null concatenates as empty.
                            // So index 25 shows "25" until a prefix is set, and with prefix "ACI"
                            // it shows "ACI25". An RGB colour forced to ACI keeps ColorIndex -1
                            // and would show the prefix followed by "-1".
                            colorName = this.ColorNamePrefixOfIndex + this.ColorIndex.ToString();
                            break;
                    }
                }
                else
                {
                    // Alpha is not shown, so two colours that differ only in alpha get the same
                    // name.
                    colorName = GetColorRGBText();
                }
                return colorName;
            }
        }
        /// <summary>
        /// 颜色为ACI时颜色名称的前缀
        /// </summary>
        public string ColorNamePrefixOfIndex { get; set; }
        /// <summary>
        /// 获取颜色索引,当颜色模式为True Color时,该值为-1
        /// </summary>
        public int ColorIndex { get; private set; }
        /// <summary>
        /// 当前颜色是否属于默认的自动的LCI集合
        /// </summary>
        private bool isByAci = false;
        /// <summary>
        /// 是否是ACI颜色类型
        /// </summary>
        public bool IsByAci
        {
            get
            {
                return this.isByAci;
            }
            // Setting this changes neither ColorIndex nor ColorValue. Switching an RGB colour to
            // ACI therefore leaves ColorIndex at -1.
            set
            {
                this.isByAci = value;
            }
        }
        /// <summary>
        /// 是否是由RGB颜色构成的颜色
        /// </summary>
        public bool IsByColor
        {
            get
            {
                return !this.isByAci;
            }
            // IsByAci and IsByColor read and write the same isByAci field, so setting either flips
            // the other and the two are always opposites. FromArgb relies on this when it sets
            // IsByColor = true.
            set
            {
                this.isByAci = !value;
            }
        }
        /// <summary>
        /// 是否是块参颜色
        /// </summary>
        public bool IsByBlock { get; private set; } = false;
        /// <summary>
        /// 是否是随图层颜色
        /// </summary>
        public bool IsByLayer { get; private set; } = false;
        /// <summary>
        /// 颜色值
        /// </summary>
        public System.Drawing.Color ColorValue { get; private set; }
        #region//对外公开静态函数
        /// <summary>
        /// 获取随图层颜色,常规定义
        /// 直接设置Color为LcColor.ByLayer即可
        /// </summary>
        public static LcColor ByLayer
        {
            // Each read builds a new instance, so a caller can change one, for example through
            // SetByLayerColorValue, without affecting any other, and two reads never return the
            // same reference. Its ColorValue stays the default Color, with all components 0, until
            // SetByLayerColorValue sets it.
            get
            {
                LcColor lcColor = new LcColor()
                {
                    isByAci = true,
                    IsByLayer = true,
                    ColorIndex = 256,
                };
                return lcColor;
            }

        }
        /// <summary>
        /// 获取随块参颜色
        /// 直接设置Color.ByBlock即可
        /// </summary>
        public static LcColor ByBlock
        {
            // This also returns a new instance on each read. Unlike ByLayer it carries Black as
            // its ColorValue, and FromColorIndex(0) copies that same value from the palette.
            get
            {
                LcColor lcColor = new LcColor()
                {
                    isByAci = true,
                    IsByBlock = true,
                    ColorIndex = 0,
                    ColorValue = System.Drawing.Color.Black,
                };
                return lcColor;
            }
        }
        /// <summary>
        /// 空颜色值,默认值
        /// </summary>
        public static LcColor Empty
        {
            // "No colour" is represented by null, so callers test for it with a null check.
            // FromColorName returns this for names it does not know.
            get
            {
                return null;
            }
        }
        /// <summary>
        /// 根据RGB分量创建颜色值
        /// </summary>
        /// <param name="red"></param>
        /// <param name="green"></param>
        /// <param name="blue"></param>
        /// <returns></returns>
        public static LcColor FromArgb(int red, int green, int blue)
        {
            // Color.FromArgb(int,int,int) throws ArgumentException when a component lies outside
            // 0–255. The result always has full alpha and ColorIndex -1, so GetIndexByColor has to
            // search the palette to find an index for it.
            LcColor lcColor = new LcColor()
            {
                ColorValue = System.Drawing.Color.FromArgb(red, green, blue),
                IsByColor = true,
                ColorIndex = -1
            };
            return lcColor;
        }
        /// <summary>
        /// 根据颜色索引创建颜色
        /// </summary>
        /// <param name="colorIndex">LCI颜色索引值,范围为0-256</param>
        /// <returns></returns>
        public static LcColor FromColorIndex(int colorIndex)
        {
            // colorIndex must be 0–256, and the list indexer throws ArgumentOutOfRangeException
            // for any other value. Several indexes share an RGB value: FromColorIndex(10) copies
            // (255,0,0) like index 1, but it keeps ColorIndex 10 and its own display name.
            LcColor lcColor = new LcColor()
            {
                isByAci = true,
                ColorIndex = colorIndex,
                ColorValue = Default_LCI_ColorValue[colorIndex].ColorValue,
                
            };
            return lcColor;
        }
        /// <summary>
        /// 根据LCI名称获取颜色实例,名称不存在则为空
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static LcColor FromColorName(string name)
        {
            // The dictionary uses the default case-sensitive string comparer, so "bylayer" does
            // not match "ByLayer" and yields null. A null name throws ArgumentNullException from
            // ContainsKey.
            if (Default_LCI_Names.ContainsKey(name))
            {
                LcColor lcColor = new LcColor() { isByAci = true };
                // The names table only holds 0–7 and 256, so the palette lookup below always stays
                // in range.
                var colorIndex = Default_LCI_Names[name];
                lcColor.ColorIndex = colorIndex;
                // For "ByLayer" this copies the unset ColorValue of the palette's ByLayer entry
                // and sets IsByLayer, while as in FromColorIndex, the IsByBlock flag is not set.
                lcColor.ColorValue = Default_LCI_ColorValue[colorIndex].ColorValue;                
                lcColor.IsByLayer = colorIndex == 256;
                return lcColor;
            }
            else
            {
                // Returns null, the same value as Empty, so callers must check the result before
                // using it.
                return Empty;
            }
        }
        /// <summary>
        /// 获取颜色的RGB文本,格式为“R,G,B”
        /// </summary>
        /// <returns></returns>
        public string GetColorRGBText()
        {
            // Alpha is left out. FromArgb(255,127,0) gives "255,127,0", and a ByLayer colour whose
            // value was never set gives "0,0,0".
            return this.ColorValue.R.ToString() + "," + this.ColorValue.G.ToString() + "," + this.ColorValue.B.ToString();
        }
        /// <summary>
        /// 设置随图层颜色的颜色值
        /// </summary>
        /// <param name="color"></param>
        public void SetByLayerColorValue(System.Drawing.Color color)
        {
            // Colours without IsByLayer ignore the call and give no signal. ByLayer and
            // FromColorName("ByLayer") accept a resolved layer colour, but FromColorIndex(256)
            // does not, because it never sets the flag.
            if (IsByLayer)
            {
                // GlobalColorsByDisplayName holds one shared instance per name. Calling this on
                // its ByLayer entry changes the value that every reader of that dictionary sees.
                ColorValue = color;
            }
        }
        /// <summary>
        /// 根据颜色描述值获取颜色索引值
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static int GetIndexByColor(LcColor color)
        {
            // Only the flags are checked here, so a colour from FromColorIndex(0) or
            // FromColorIndex(256) falls through to the ACI check below.
            if (color.IsByBlock)
            {
                return 0;
            }
            if (color.IsByLayer)
            {
                return 256;
            }
            // An ACI colour returns its stored index without any palette search. An RGB colour
            // whose components match no palette entry reaches FindIndex and gets -1.
            if (color.IsByAci)
            {
                return color.ColorIndex;
            }
            // The match is by display text, and every RGB palette entry has index -1 and shows as
            // "R,G,B". So an RGB colour maps to the first palette position with the same
            // components. For example, (255,0,0) gives 1, not 10. An ACI colour returns its own
            // index above, so only RGB colours reach this search. A null color throws.
            return Default_LCI_ColorValue.FindIndex(o => o.ColorNameForDisplay == color.ColorNameForDisplay);
        }
        /// <summary>
        /// 获取默认LCI指定的名称
        /// </summary>
        /// <returns></returns>
        public static List<string> GetDefaultLCINames()
        {
            // ToList builds a new list, so changing the returned list does not alter the names
            // table.
            return Default_LCI_Names.Keys.ToList();
        }
        /// <summary>
        /// 是否包含定义的颜色名称,通常用于调色板检索
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool ContainsName(string name)
        {
            // The same case-sensitive rule as FromColorName applies, and a null name throws
            // ArgumentNullException.
            return Default_LCI_Names.ContainsKey(name);
        }
        /// <summary>
        /// 获取颜色的uint长整值,以后3字节表示r、g、b三个分量
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static uint RGBFromSystem(System.Drawing.Color color)
        {
            // Alpha goes in the top byte, above R, G and B. Opaque red (A 255, R 255, G 0, B 0)
            // gives 0xFFFF0000.
            return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
        }
        /// <summary>
        /// 根据UInt长整值获取System.Drawing.Color颜色
        /// </summary>
        /// <param name="uintValue">uint长整值,以后3字节表示r、g、b三个分量</param>
        /// <returns></returns>
        public static System.Drawing.Color GetColorByUint(uint uintValue)
        {
            // Unpacks the same layout RGBFromSystem packs, so the two round-trip: 0x80102030 gives
            // A 128, R 16, G 32, B 48. A value with a zero top byte, such as 0x00FF0000, yields
            // alpha 0, which is a fully transparent red.
            return System.Drawing.Color.FromArgb((byte)((uintValue >> 24) & 0xFF), (ushort)((uintValue >> 16) & 0xFF), (ushort)((uintValue >> 8) & 0xFF), (ushort)(uintValue & 0xFF));
        }
        #endregion
    }
}
