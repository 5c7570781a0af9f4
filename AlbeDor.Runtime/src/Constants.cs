/*
 * Shared drawing-editor settings: the default drawing name, step keys, colors, paints, zoom limits
 * and sizes. Only the string, uint and step-name members are compile-time constants. The rest are
 * mutable static fields, so an assignment to one of them is seen by every reader. SelectBoxSize
 * and GripSize are the exception: they are computed on each read.
 */
using AlbeDor.MathLib;
using AlbeDor.Core;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public static class Constants
    {
        /// <summary>
        /// A composite format string; string.Format(DefaultDrawingName, 3) gives "图纸3.ldwg".
        /// </summary>
        public const string DefaultDrawingName = "图纸{0}.ldwg";

        /// <summary>Names of the steps of a create method, as the actions name them ("Step0", ...).</summary>
        public const string CreateStep0 = "Step0";
        public const string CreateStep1 = "Step1";
        public const string CreateStep2 = "Step2";
        public const string CreateStep3 = "Step3";

        /// <summary>
        /// These two are read from the selection preferences on every access rather than stored, so
        /// they follow changes to those preferences.
        /// </summary>
        public static float SelectBoxSize => AppRuntime.Preferences.Selection.PickBoxSize;
        public static float GripSize => AppRuntime.Preferences.Selection.GripSize;
        public const uint SELECT_Model_COLOR = 0x00409CFF;

        public static Color SelectRectFillColor_Included = new Color(0x80000000 | 0x00003B93, -1, -1);
        public static Color SelectRectFillColor_Crossed = new Color(0x80000000 | 0x00008217, -1, -1);
        public static float MouseMove_HoverTimeSpan = 0.5f;

        public static Color DrawEditor_Background = new Color(0xff000000 | 0x00212830, -1, -1);

        public static Color GridColor = new Color(0xff000000 | 0x00343A4B, -1, -1);
        public static Color SubGridColor = new Color(0xff000000 | 0x00282E3A, -1, -1);

        public static float GridSize = 5;

        public static float GridRatio = 5;

        public static Color OriginAxisColor = new Color(0xFFFFFFFF, -1, -1);

        public static Color AxisYColor = new Color(0xff30ff30, -1, -1);
        public static Color AxisXColor = new Color(0xffff3030, -1, -1);


        public static LcPaint DraggingPen = new LcPaint { Color = Color.Gray, IsStroke = true };
        public static LcPaint defaultPen = new LcPaint { Color = new Color(0xffE8E8E8, -1, -1), IsStroke = true };

        public static LcPaint auxElementPen = new LcPaint { Color = Color.Silver, IsStroke = true };

        /// <summary>
        /// The alpha is applied with SetAlpha in the RGB_255 color space, here 60; SnapRefPaint
        /// below uses 30 the same way.
        /// </summary>
        public static LcPaint SelectedPen = new LcPaint { Color = new Color(0xff1E90FF, -1, -1).SetAlpha(60, ColorSpace.RGB_255), IsStroke = true };

        //缩放操作的速度
        public static double ZoomSpeed = 2;
        /// <summary>
        /// The zoom bounds are 1e-6 and 1000, a ratio of 1e9 between them.
        /// </summary>
        public static double MaxZoom = 1000;
        public static double MinZoom = 0.000001;

        //原点X/Y轴的长度与绘制的箭头大小
        public static float OriginLength = 100;
        public static float OriginSize = 12;

        //绘图器的游标Size
        public static int CursorAddonSize = 6;
        public static float CursorCrossSize = 140;

        public static Color GripColor = new Color(0x07EEFF, -1, -1);
        public static Color HoveredColor = Color.Red;
        public static Color SelectedColor = Color.Red;

        /// <summary>
        /// A separate integer from MouseMove_HoverTimeSpan (0.5f); neither value is derived from
        /// the other.
        /// </summary>
        public static int HoverDelayTime = 500;

        /// <summary>
        /// IsScrDashLine is set on the three auxiliary paints and on the extension-line and
        /// parallel snap paints. It is not set on the break, trim or basic snap paints.
        /// </summary>
        public static LcPaint AuxOrangePaint = new LcPaint() { Color = new Color(0xFFA500, -1, -1), IsStroke = true, IsScrDashLine = true };
        public static LcPaint AuxYellowPaint = new LcPaint() { Color = Color.Yellow, IsStroke = true, IsScrDashLine = true };

        public static LcPaint AuxGrayPaint = new LcPaint() { Color = new Color(0xAAAAAA, -1, -1), IsStroke = true, IsScrDashLine = true };

        public static LcPaint BreakAuxPaint = new LcPaint() { Color = new Color(0x808080, -1, -1) };
        public static LcPaint BreakAuxPaint1 = new LcPaint() { Color = new Color(0x6495ed, -1, -1) };

        public static LcPaint BreakBoxSelectPaint = new LcPaint() { Color = new Color(0xF8F8FF, -1, -1), IsStroke = true };

        public static LcPaint TrimAuxPaint = new LcPaint() { Color = new Color(0xF5F5F5, -1, -1) };


        public static LcPaint SnapPaint = new LcPaint { Color = new Color(0x049806, -1, -1), IsStroke = true };
        public static LcPaint SnapRefPaint = new LcPaint { Color = new Color(0xFFFFFF, -1, -1).SetAlpha(30, ColorSpace.RGB_255), IsStroke = true };
        public static LcPaint SnapExtensionLinePaint = new LcPaint { Color = new Color(0x049806, -1, -1), IsStroke = true, IsScrDashLine = true };
        public static LcPaint SnapParallelLine = new LcPaint { Color = new Color(0x049806, -1, -1), IsStroke = true, IsScrDashLine = true };


        /// <summary>
        /// Plain integer limits with no unit stated. They are mutable statics rather than const, so
        /// they can be changed at run time.
        /// </summary>
        public static int DealMaxGripsCount = 10000;
        public static int DealGripMaxElementsCount = 5000;

    }
}
