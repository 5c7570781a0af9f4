/*
 * Holds fixed option lists and label tables that pair stored values or enum members with Chinese
 * display text for colours, line weights, yes/no and on/off choices, and dimension-style settings.
 * Every member is a public static field whose collection can be changed, so a change made by one
 * caller is seen by all others.
 */
using AlbeDor.Core.Enums;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class ValueFrom
    {
        /// <summary>
        /// These constants serve both as keys and values in ColorList and as the first two entries
        /// of LineWeightList.
        /// </summary>
        public const string ByLayer = "ByLayer";
        public const string ByBlock = "ByBlock";
        public const string ByColor = "ByColor";

        /// <summary>
        /// Keys are the display names and values are the stored text. ByLayer and ByBlock map to
        /// themselves, so choosing one stores the same word. The numeric strings are kept as text,
        /// not numbers.
        /// </summary>
        public static Dictionary<string,string> ColorList= new Dictionary<string, string>() 
        {
            { ByLayer,ByLayer},
            { ByBlock,ByBlock},
            { "红","4294901760"},
            { "黄","4294967040"},
            { "绿","4278255360"},
            { "青","4278255615"},
            { "蓝","4278190335"},
            { "洋红","4294902015"},
            { "白","4294967295"},
        };

        /// <summary>
        /// The first three entries are not measurements. The rest are millimetre labels in
        /// ascending order.
        /// </summary>
        public static List<string> LineWeightList = new List<string>() 
        { 
            ByLayer,
            ByBlock,
            "默认",
            "0.00 mm",
            "0.05 mm",
            "0.09 mm",
            "0.13 mm",
            "0.15 mm",
            "0.18 mm",
            "0.20 mm",
            "0.25 mm",
            "0.30 mm",
            "0.35 mm",
            "0.40 mm",
            "0.50 mm",
            "0.53 mm",
            "0.60 mm",
            "0.70 mm",
            "0.80 mm",
            "0.90 mm",
            "1.00 mm",
            "1.06 mm",
            "1.20 mm",
            "1.40 mm",
            "1.58 mm",
            "2.00 mm",
            "2.11 mm",
        };


        /// <summary>
        /// Position 0 holds 是 and position 1 holds 否.
        /// </summary>
        public static string[] YesOrNo = new[]
        {
            "是","否"
        };

        /// <summary>
        /// Position 0 holds 开 and position 1 holds 关.
        /// </summary>
        public static string[] OpenOrClose = new[]
        {
            "开","关"
        };


        /// <summary>
        /// Only the three listed members have labels. Reading any other DimCenterMark value through
        /// the indexer throws KeyNotFoundException, and the same holds for each enum map below.
        /// </summary>
        public static Dictionary<DimCenterMark, string> DimCenterMarkMap = new Dictionary<DimCenterMark, string>()
        {
            { DimCenterMark.Mark,"标记" },
            { DimCenterMark.Line,"直线"},
            { DimCenterMark.None,"无"}
        };

        public static Dictionary<DimHorizontal, string> DimHorizontalMap = new Dictionary<DimHorizontal, string>()
        {
            { DimHorizontal.Center,"置中"},
            { DimHorizontal.InFirstLine,"第一条尺寸界线"},
            { DimHorizontal.InSecondLine,"第二条尺寸界线"},
            { DimHorizontal.OverFirstLine,"第一条尺寸界线上方"},
            { DimHorizontal.OverSecondLine,"第二条尺寸界线上方"},
        };

        public static Dictionary<DimTextDirection, string> DimTextDirectionMap = new Dictionary<DimTextDirection, string>()
        {
            { DimTextDirection.LtoR,"从左到右"},
            { DimTextDirection.RtoL,"从右到左"}
        };


        public static Dictionary<DimVertical, string> DimVerticalMap = new Dictionary<DimVertical, string>()
        {
            { DimVertical.Center,"居中"},
            { DimVertical.Above,"上方"},
            { DimVertical.External,"外部" },
            { DimVertical.JIS,"JIS"},
            { DimVertical.Below,"下方"}
        };

        //箭头类型
        public static Dictionary<string, string> DimArrowMap = new Dictionary<string, string>()
        {
            { "",               "实心闭合" },
            { "ClosedBlank",	"空心闭合" },
            { "Closed",			"闭合" },
            { "Dot",			"点" },
            { "ArchTick",		"建筑标记" },
            { "Oblique",		"倾斜" },
            { "Open",			"打开" },
            { "Origin",			"指示原点" },
            { "Origin2",		"指示原点2" },
            { "DatumFilled",	"实心基准三角形" },
            { "BoxFilled",		"实心方框" },
            { "None",           "无"},
        };

        /// <summary>
        /// The index equals the number of decimal places: index 0 is "0", and index 3 is "0.000".
        /// </summary>
        public static List<string> DimPrecisions = new List<string>()
        {
            "0",
            "0.0",
            "0.00",
            "0.000",
            "0.0000",
            "0.00000",
            "0.000000",
            "0.0000000",
            "0.00000000"
        };

        /// <summary>
        /// Keys are the separator characters themselves, including a plain space, so a stored
        /// separator can be looked up directly for its label.
        /// </summary>
        public static Dictionary<char,string> DimSeparatorMap = new Dictionary<char, string>()
        {
            {'.',"“.” (句号)"},
            {',',"“,” (逗号)"},
            {' ',"“ ” (空格)"},
        };
    }
}
