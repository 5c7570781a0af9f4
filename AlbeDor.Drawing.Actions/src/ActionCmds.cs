using AlbeDor.Core;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.Drawing.Actions.Align2d;
using AlbeDor.Drawing.Actions.DimActions;
using AlbeDor.Drawing.Actions.Table;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using AlbeDor.Drawing.Actions.Layer;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 集中管理绘图编辑操作
    /// </summary>
    [CommandClass]
    public class ActionCmds
    {
        #region 静态方法区
        /// <summary>
        /// 生成缩略图
        /// </summary>
        /// <param name="dirPath"></param>
        internal static void pj(string dirPath)
        {
            // Only files directly in this folder are processed here. Subfolders are handled by the
            // recursive call below.
            string[] files = Directory.GetFiles(dirPath);
            foreach (string item in files)
            {
                // Every file is opened as an image, so a file that is not an image makes FromFile
                // throw and stops the whole walk.
                Image md = System.Drawing.Image.FromFile(item);
                // Only images wider than 128 are resized. The width is checked and height is not.
                if (md.Width > 128)
                {
                    // The thumbnail is always 128x128, so the aspect ratio is not kept. For
                    // example, a 512x256 image becomes 128x128.
                    var im = md.GetThumbnailImage(128, 128, null, IntPtr.Zero);
                    // The source image is disposed before saving, because FromFile keeps the file
                    // locked and saving over the same path would otherwise fail.
                    md.Dispose();
                    // The thumbnail overwrites the original file in place.
                    im.Save(item);
                }
            }
            // Recursion covers every nested folder, depth first.
            string[] dirs = Directory.GetDirectories(dirPath);
            foreach (string item in dirs)
            {
                pj(item);
            }
        }
        #endregion

        #region 使用命令操作底层元素
        /// <summary>
        /// 绘制直线(三维线段)
        /// </summary>
        /// <param name="docEditor">视口</param>
        /// <param name="args">默认</param>
        /// <returns></returns>
        [CommandMethod(Name = "LINE", ShortCuts = "L", AuthKey = "YOUR_AUTH_KEY_1")]
        public CommandResult DrawLine(IDocumentEditor docEditor, string[] args)
        {
            // Every command builds a new action bound to the calling editor and always returns
            // success. Failures inside the action are not reported back through the CommandResult.
            LineAction action = new LineAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制圆弧
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ARC", ShortCuts = "AR")]
        public CommandResult DrawArc(IDocumentEditor docEditor, string[] args)
        {
            ArcAction action = new ArcAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制圆
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CIRCLE", ShortCuts = "C")]
        public CommandResult DrawCircle(IDocumentEditor docEditor, string[] args)
        {
            CircleAction action = new CircleAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制椭圆
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ELLIPSE", ShortCuts = "EL")]
        public CommandResult DrawEllipse(IDocumentEditor docEditor, string[] args)
        {
            // Only this drawing command writes its name to the command line before the action
            // starts.
            docEditor.CommandCenter.WriteInfo("命令：Ellipse", false);
            EllipseAction action = new EllipseAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制射线
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "RAY", ShortCuts = "R")]
        public CommandResult DrawRay(IDocumentEditor docEditor, string[] args)
        {
            RayAction action = new RayAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制构造线
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "XLINE", ShortCuts = "XL")]
        public CommandResult DrawXLine(IDocumentEditor docEditor, string[] args)
        {
            XLineAction action = new XLineAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制矩形
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "RECTANG", ShortCuts = "REC")]
        public CommandResult DrawRectangPolyLine(IDocumentEditor docEditor, string[] args)
        {
            // RECTANG, POLYGON and PLINE share PolyLineAction and differ only in the entry method
            // they call.
            var action = new PolyLineAction(docEditor);
            action.ExecCreateRect(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制正多边形
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "POLYGON", ShortCuts = "POL")]
        public CommandResult DrawPolygon(IDocumentEditor docEditor, string[] args)
        {
            var action = new PolyLineAction(docEditor);
            action.ExecCreatePloygon(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制二维多段线
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PLINE", ShortCuts = "PL")]
        public CommandResult DrawPolyLine(IDocumentEditor docEditor, string[] args)
        {
            var action = new PolyLineAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制遮罩
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "WipeOut", ShortCuts = "WO")]
        public CommandResult DrawWipeOut(IDocumentEditor docEditor, string[] args)
        {
            WipeOutAction action = new WipeOutAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制3d遮罩
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "WipeCurve", ShortCuts = "WC")]
        public CommandResult WipeCurve(IDocumentEditor docEditor, string[] args)
        {
            WipeCurveAction action = new WipeCurveAction(docEditor);
            // ExecuteWipeCurve takes no arguments, so any args passed to the command are ignored.
            action.ExecuteWipeCurve();
            return CommandResult.Succ();
        }

        /// <summary>
        /// 清除遮罩
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ClearWipeCurve", ShortCuts = "CWC")]
        public CommandResult ClearWipeCurve(IDocumentEditor docEditor, string[] args)
        {
            WipeCurveAction action = new WipeCurveAction(docEditor);
            // ClearWipeCurve uses the same action type as WipeCurve but only removes existing wipe
            // curves.
            action.ClearWipeCurves();
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制样条曲线
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "SPLINE", ShortCuts = "SPL")]
        public CommandResult DrawSpLine(IDocumentEditor docEditor, string[] args)
        {
            var action = new SpLineAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制点
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "POINT", ShortCuts = "P")]
        public CommandResult DrawPoint(IDocumentEditor docEditor, string[] args)
        {
            var action = new PointAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 将对象组合为块定义
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "BLOCK", ShortCuts = "B")]
        public CommandResult CreateBlock(IDocumentEditor docEditor, string[] args)
        {
            var action = new BlockAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 用块替换构件
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "BLOCKREPLACE", ShortCuts = "")]
        public CommandResult ReplaceBlock(IDocumentEditor docEditor, string[] args)
        {
            var action = new BlockAction(docEditor);
            action.Replace(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 插入块参照集
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "INSERT", ShortCuts = "")]
        public CommandResult InsertBlock(IDocumentEditor docEditor, string[] args)
        {
            var action = new BlockRefAction(docEditor);
            action.ExecInsert(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 视口编辑块参照的一系列命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "REFEDIT", ShortCuts = "")]
        public CommandResult RefEdit(IDocumentEditor docEditor, string[] args)
        {
            // REFEDIT, REFCLOSE, REFSET, BEDIT and BCLOSE all go through ViewPortEditAction, each
            // with its own entry point.
            var action = new ViewPortEditAction(docEditor);
            action.RefEdit(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "REFCLOSE", ShortCuts = "")]
        public CommandResult RefClose(IDocumentEditor docEditor, string[] args)
        {
            var action = new ViewPortEditAction(docEditor);
            action.RefClose(args);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "REFSET", ShortCuts = "")]
        public CommandResult RefSet(IDocumentEditor docEditor, string[] args)
        {
            var action = new ViewPortEditAction(docEditor);
            action.RefSet(args);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "BEDIT", ShortCuts = "")]
        public CommandResult BEdite(IDocumentEditor docEditor, string[] args)
        {
            var action = new ViewPortEditAction(docEditor);
            action.BEdit(args);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "BCLOSE", ShortCuts = "BCLOSE")]
        public CommandResult BClose(IDocumentEditor docEditor, string[] args)
        {
            var action = new ViewPortEditAction(docEditor);
            action.BClose(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 将其他图块的参照集附着到本图块中
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "XAttach", ShortCuts = "XAttach")]
        public CommandResult AttachXref(IDocumentEditor docEditor, string[] args)
        {
            var action = new XrefRefAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "OpenXrefFile", ShortCuts = "OpenXrefFile")]
        public CommandResult OpenXrefFile(IDocumentEditor docEditor, string[] args)
        {
            var action = new XrefRefAction(docEditor);
            action.OpenXrefFile();
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "Xref", ShortCuts = "Xref")]
        public CommandResult ConfigXref(IDocumentEditor docEditor, string[] args)
        {
            var action = new XrefConfigAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 重命名块
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "RENAMEBLOCK", ShortCuts = "REN")]
        public CommandResult RenameBlock(IDocumentEditor docEditor, string[] args)
        {
            var action = new RenameBlockAction(docEditor);
            action.ExecRename(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 将对象组合成组
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "GROUP", ShortCuts = "G")]
        public CommandResult CreateGroup(IDocumentEditor docEditor, string[] args)
        {
            var action = new GroupAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑组
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "GROUPEDIT", ShortCuts = "")]
        public CommandResult EditGroup(IDocumentEditor docEditor, string[] args)
        {
            var action = new GroupAction(docEditor);
            action.ExecEdit(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 为现有组添加对象
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ADDGROUP", ShortCuts = "")]
        public CommandResult AddGroup(IDocumentEditor docEditor, string[] args)
        {
            var action = new GroupAction(docEditor);
            action.ExecAddGroup(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 从现有组中删除对象
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "REMOVEGROUP", ShortCuts = "")]
        public CommandResult RemoveGroup(IDocumentEditor docEditor, string[] args)
        {
            var action = new GroupAction(docEditor);
            action.ExecRemoveGroup(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 解散组
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "UNGROUP", ShortCuts = "")]
        public CommandResult Ungroup(IDocumentEditor docEditor, string[] args)
        {
            var action = new GroupAction(docEditor);
            action.ExecUnGroup(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 组显示模式
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "GROUPDISPLAYMODEL", ShortCuts = "")]
        public CommandResult GroupDisplayModel(IDocumentEditor docEditor, string[] args)
        {
            // Toggles the group bounding-box display. The tool buttons are then refreshed so that
            // their state matches the new value.
            ViewportRuntime.EnableGroupBoundingBox = !ViewportRuntime.EnableGroupBoundingBox;
            AppRuntime.ActiveMainUI.GetToolButtonGroups();
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建，修改或设置多重引线样式
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "STYLE", ShortCuts = "Style")]
        public CommandResult Style(IDocumentEditor docEditor, string[] args)
        {
            var action = new StyleAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建单行文字
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "TEXT", ShortCuts = "Text")]
        public CommandResult Text(IDocumentEditor docEditor, string[] args)
        {
            var action = new TextAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑单行文字
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "TEXTEDIT", ShortCuts = "TextExit")]
        public CommandResult TextEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new TextAction(docEditor);
            action.ExecTextEdit(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建多行文字
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "MTEXT", ShortCuts = "MT")]
        public CommandResult MText(IDocumentEditor docEditor, string[] args)
        {
            var action = new MTextAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑多行文字
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "MTEDIT", ShortCuts = "")]
        public CommandResult MTextEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new TextEditAction(docEditor);
            action.ExecMTextEdit(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建、修改或设置标注样式
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMSTYLE", ShortCuts = "DIMS")]
        public CommandResult DimStyle(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimStyleAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建线性标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMLINEAR", ShortCuts = "DLI")]
        public CommandResult DrawDimRotated(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimRotatedAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建对齐标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMALIGNED", ShortCuts = "DAL")]
        public CommandResult DimAligned(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimAlignedAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建角度标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMANGULAR", ShortCuts = "DAN")]
        public CommandResult DimAngular(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimAngularAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建弧长标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMARC", ShortCuts = "DAR")]
        public CommandResult DimArc(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimArcAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建半径标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMRADIUS", ShortCuts = "DRA")]
        public CommandResult DimRadius(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimRadiusAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建直径标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMDIAMETER", ShortCuts = "DDI")]
        public CommandResult DimDiameter(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimDiameterAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建折弯标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMJOGGED", ShortCuts = "DJO")]
        public CommandResult DimDjogged(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimJoggedActio(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建坐标标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMORDINATE", ShortCuts = "DOR")]
        public CommandResult DimOrdinate(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimOrdinateAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建标高标注（修改后的坐标标注，可快捷修改标高值和符号样式）
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMPOINTBYPOINT", ShortCuts = "DPP")]
        public CommandResult DimPointByPoint(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimPointByPointAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 双击编辑部分标高的所有共同属性
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMPOINTBYPOINTEDIT", ShortCuts = "DPPEDIT")]
        public CommandResult DimPointByPointEdit(IDocumentEditor docEditor, string[] args)
        {
            // The point-by-point dimension commands share DimPointByPointAction, and each uses a
            // different Exec method.
            var action = new DimPointByPointAction(docEditor);
            action.ExecEdit(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑标高或剖切标识编号
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMPOINTBYPOINTTEXTEDIT", ShortCuts = "DPPTEDIT")]
        public CommandResult DimPointByPointTextEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimPointByPointAction(docEditor);
            action.ExecTextEdit(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "RESETDIMTEXT", ShortCuts = "DPPTEDIT")]
        public CommandResult DimPointByPointResetText(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimPointByPointAction(docEditor);
            action.ExecResetText(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "RESETDIMPOINT", ShortCuts = "DPPTEDIT")]
        public CommandResult DimPointByPointResetPoint(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimPointByPointAction(docEditor);
            action.ExecResetPoint(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "AVERAGEDIM", ShortCuts = "")]
        public CommandResult DimPointByPointAverageDim(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimPointByPointAction(docEditor);
            action.ExecAverageDim(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 快速引出标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMLEADER", ShortCuts = "DLEADER")]
        public CommandResult DimLeader(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimLeaderAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 指北针
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "NORTHCOMPASS", ShortCuts = "ZBZ")]
        public CommandResult NorthCompass(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimCompassAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "TestChamfer", ShortCuts = "ZBZ")]
        public CommandResult TestChamfer(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimCompassAction(docEditor);
            action.Test(args);

            return CommandResult.Succ();
        }

        /// <summary>
        /// 给尺寸标注或者引线标注添加箭头
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMARROW", ShortCuts = "DIMARROW")]
        public CommandResult DimArrow(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimArrowAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 定义索引编号样式
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMINDEX", ShortCuts = "SYTM")]
        public CommandResult DimIndex(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimTextIndexAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建索引符号
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMPOINTINDEX", ShortCuts = "DPI")]
        public CommandResult DimPointIndex(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimPointIndexAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建断面剖切
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMSECTINDEX", ShortCuts = "DSI")]
        public CommandResult DimSectIndex(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimSectIndexAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制剖面图
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMSECTION", ShortCuts = "DSION")]
        public CommandResult DimSectIon(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimSectIonAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 标高标注
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DIMELEVATION", ShortCuts = "BGBZ")]
        public CommandResult DimElevation(IDocumentEditor docEditor, string[] args)
        {
            var action = new DimElevationAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘制6种类型的详图索引
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "DetailIndicator", ShortCuts = "DeInd")]
        public CommandResult DrawDetailIndicator(IDocumentEditor docEditor, string[] args)
        {
            var action = new DetailIndicatorAction(docEditor);
            action.ExecCreate(args);

            return CommandResult.Succ();
        }

        /// <summary>
        /// 根据选择的范围生成区域范围
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "DetailViewFrame", ShortCuts = "DVF")]
        public CommandResult DetailViewFrame(IDocumentEditor docEditor, string[] args)
        {
            var action = new DetailViewFrameAction(docEditor);
            action.ExecuteCreate(args);

            return CommandResult.Succ();
        }

        /// <summary>
        /// 根据当前视图的选择范围生成详图视口（需要选择构件）
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "LocalDetailViewFrame", ShortCuts = "LDVF")]
        public CommandResult LocalDetailViewFrame(IDocumentEditor docEditor, string[] args)
        {
            var action = new LocalDetailViewFrameAction(docEditor);
            action.ExecuteCreate(args);

            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建自定义表格
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "TABLE", ShortCuts = "")]
        public CommandResult Table(IDocumentEditor docEditor, string[] args)
        {
            // All of the table commands share TableAction, each with its own entry method.
            var action = new TableAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 特性修改表格内容
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "TABLETEXTEDIT", ShortCuts = "")]
        public CommandResult TableTextEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new TableAction(docEditor);
            action.ExecTextEdit(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 合并单元格
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "MERGECELL", ShortCuts = "")]
        public CommandResult MergeCell(IDocumentEditor docEditor, string[] args)
        {
            var action = new TableAction(docEditor);
            action.ExecMergeCell(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 拆分单元格
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "SPLITCELL", ShortCuts = "")]
        public CommandResult SplitCell(IDocumentEditor docEditor, string[] args)
        {
            var action = new TableAction(docEditor);
            action.ExecSplitCell(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 插入行
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "INSERTROW", ShortCuts = "")]
        public CommandResult InsertRow(IDocumentEditor docEditor, string[] args)
        {
            var action = new TableAction(docEditor);
            action.ExecInsertRow(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 删除行
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "REMOVEROW", ShortCuts = "")]
        public CommandResult RemoveRow(IDocumentEditor docEditor, string[] args)
        {
            var action = new TableAction(docEditor);
            action.ExecRemoveRow(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 插入列
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "INSERTCOL", ShortCuts = "")]
        public CommandResult InsertCol(IDocumentEditor docEditor, string[] args)
        {
            var action = new TableAction(docEditor);
            action.ExecInsertCol(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 删除列
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "REMOVECOL", ShortCuts = "")]
        public CommandResult RemoveCol(IDocumentEditor docEditor, string[] args)
        {
            var action = new TableAction(docEditor);
            action.ExecRemoveCol(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "INSERTCODE", ShortCuts = "")]
        public CommandResult InsertCode(IDocumentEditor docEditor, string[] args)
        {
            // INSERTCODE and DOORWINDOWTABLE share DoorWindowTableAction.
            var action = new DoorWindowTableAction(docEditor);
            action.ExecInsertCode(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建门窗表
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DOORWINDOWTABLE", ShortCuts = "")]
        public CommandResult DOORWINDOWTABLE(IDocumentEditor docEditor, string[] args)
        {
            var action = new DoorWindowTableAction(docEditor);
            action.ExecCreateDoorWindowTable(args);
            return CommandResult.Succ();
        }

        #endregion

        #region 控制图层线型命令
        /// <summary>
        /// 图层管理
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LAYER", ShortCuts = "LA")]
        public CommandResult LayerManage(IDocumentEditor docEditor, string[] args)
        {
            var action = new LayerManageAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 线型管理
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LINETYPE", ShortCuts = "LT")]
        public CommandResult LineTypeManage(IDocumentEditor docEditor, string[] args)
        {
            var action = new LineTypeManageAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 图元透明度设置
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CETRANSPARENCY", ShortCuts = "")]
        public CommandResult TransparencyManage(IDocumentEditor docEditor, string[] args)
        {
            var action = new TransparencyAction(docEditor);
            action.ExecResetTransparency(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 图层独显
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LAYISO", ShortCuts = "LI")]
        public CommandResult LayerIsolation(IDocumentEditor docEditor, string[] args)
        {
            var action = new LayerAction(docEditor);
            action.ExecIsolation(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 取消独显
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LAYUNISO", ShortCuts = "LUI")]
        public CommandResult LayerUnIsolation(IDocumentEditor docEditor, string[] args)
        {
            var action = new LayerAction(docEditor);
            action.ExecUnIsolation(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 关闭图层
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LAYOFF", ShortCuts = "LO")]
        public CommandResult LayerOff(IDocumentEditor docEditor, string[] args)
        {
            var action = new LayOffAction(docEditor);
            action.ExecLayOff(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "LAYON", ShortCuts = "LAYON")]
        public CommandResult LayerALLOpen(IDocumentEditor docEditor, string[] args)
        {
            // LAYON uses LayerManageAction rather than LayOffAction, and it turns on every layer.
            var action = new LayerManageAction(docEditor);
            action.OpenAllLayers(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 控制鼠标VPORT视图命令
        /// <summary>
        /// 捕捉管理--命令：DSETTINGS
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DSETTINGS", ShortCuts = "DS")]
        public CommandResult SnapManage(IDocumentEditor docEditor, string[] args)
        {
            var action = new SnapManageAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 捕捉设置
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "SNAP", ShortCuts = "SN")]
        public CommandResult SnapSet(IDocumentEditor docEditor, string[] args)
        {
            var action = new SnapManageAction(docEditor);
            action.ExecSnap(args);
            return CommandResult.Succ();
        }



        [CommandMethod(Name = "GlobalOffset", ShortCuts = "SN")]
        public CommandResult GlobalOffset(IDocumentEditor docEditor, string[] args)
        {
            var action = new GlobalOffsetAction(docEditor);
            action.GlobalOffset(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 绘图时是否开启正交
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ORTHO", ShortCuts = "")]
        public CommandResult SnapOrtho(IDocumentEditor docEditor, string[] args)
        {
            var action = new OrthoAction(docEditor);
            action.ExecOrtho(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 修改命令
        /// <summary>
        /// 缩放
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "SCALE", ShortCuts = "SC")]
        public CommandResult TransformScale(IDocumentEditor docEditor, string[] args)
        {
            // SCALE, ROTATE, MIRROR, MOVE and OFFSET share TransformAction.
            TransformAction action = new TransformAction(docEditor);
            action.ScaleTransform(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 旋转
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ROTATE", ShortCuts = "RO")]
        public CommandResult TransformRotate(IDocumentEditor docEditor, string[] args)
        {
            TransformAction action = new TransformAction(docEditor);
            action.RotateTransform(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 镜像
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "MIRROR", ShortCuts = "MI")]
        public CommandResult TransformMirror(IDocumentEditor docEditor, string[] args)
        {
            TransformAction action = new TransformAction(docEditor);
            action.MirrorTransform(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 移动
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "MOVE", ShortCuts = "M")]
        public CommandResult TransformMove(IDocumentEditor docEditor, string[] args)
        {
            TransformAction action = new TransformAction(docEditor);
            action.MoveTransform(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 多段线添加点
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ADDPOINT", ShortCuts = "M")]
        public CommandResult AddPolyLinePoint(IDocumentEditor docEditor, string[] args)
        {
            PolyLineAction action = new PolyLineAction(docEditor);
            // ExecAddPoint takes no arguments, so any args passed to the command are ignored.
            action.ExecAddPoint();
            return CommandResult.Succ();
        }

        /// <summary>
        /// 多段线删除点
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "REMOVEPOINT", ShortCuts = "RP")]
        public CommandResult RemovePolyLinePoint(IDocumentEditor docEditor, string[] args)
        {
            PolyLineAction action = new PolyLineAction(docEditor);
            // ExecRemovePoint takes no arguments, so any args passed to the command are ignored.
            action.ExecRemovePoint();
            return CommandResult.Succ();
        }

        /// <summary>
        /// 偏移
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "OFFSET", ShortCuts = "O")]
        public CommandResult TransformOffSet(IDocumentEditor docEditor, string[] args)
        {
            TransformAction action = new TransformAction(docEditor);
            action.OffSetTransform(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 复制
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "COPY", ShortCuts = "CO")]
        public CommandResult DrawCopyExcute(IDocumentEditor docEditor, string[] args)
        {
            CopyAction copyActoin = new CopyAction(docEditor);
            copyActoin.CopyExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 阵列
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ARRAY", ShortCuts = "AR")]
        public CommandResult DrawArray(IDocumentEditor docEditor, string[] args)
        {
            ArraysAction arraysAction = new ArraysAction(docEditor);
            arraysAction.ArrayExecCreate(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 构件
        /// <summary>
        /// 创建轴线
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CreateAxis", ShortCuts = "HZZW")]
        public CommandResult CreateAxis(IDocumentEditor docEditor, string[] args)
        {
            AxisLineAction lineAction = new AxisLineAction(docEditor);
            lineAction.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 直线转换成轴网
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LineToAxisLine", ShortCuts = "XZZX")]
        public CommandResult LineToAxisLine(IDocumentEditor docEditor, string[] args)
        {
            AxisLineAction lineAction = new AxisLineAction(docEditor);
            lineAction.ExecLineToAxisLine(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "MULTDIMAXIS", ShortCuts = "ZWBZ")]
        public CommandResult MultDimAxis(IDocumentEditor docEditor, string[] args)
        {
            // The axis dimension commands share DimAxisAction.
            DimAxisAction action = new DimAxisAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "DimAxisTextEdit", ShortCuts = "DATEDIT")]
        public CommandResult DimAxisTextEdit(IDocumentEditor docEditor, string[] args)
        {
            DimAxisAction action = new DimAxisAction(docEditor);
            action.ExecTextEdit(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "ReAxisNo", ShortCuts = "DATEDIT")]
        public CommandResult ReAxisNo(IDocumentEditor docEditor, string[] args)
        {
            DimAxisAction action = new DimAxisAction(docEditor);
            action.ExecReAxisNo(args);

            return CommandResult.Succ();
        }

        [CommandMethod(Name = "AddLabel", ShortCuts = "DATEDIT")]
        public CommandResult AddLabel(IDocumentEditor docEditor, string[] args)
        {
            DimAxisAction action = new DimAxisAction(docEditor);
            action.ExecAddLabel(args);

            return CommandResult.Succ();
        }

        [CommandMethod(Name = "DelLabel", ShortCuts = "DATEDIT")]
        public CommandResult DelLabel(IDocumentEditor docEditor, string[] args)
        {
            DimAxisAction action = new DimAxisAction(docEditor);
            action.ExecDelLabel(args);

            return CommandResult.Succ();
        }
        #endregion

        #region 转换,控制参数命令
        /// <summary>
        /// 楼层配置
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "Building", ShortCuts = "BD")]
        public CommandResult RefBuilding(IDocumentEditor docEditor, string[] args)
        {
            var action = new BuildingAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 基础设置
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "BasePoint", ShortCuts = "BP")]
        public CommandResult RefBasePoint(IDocumentEditor docEditor, string[] args)
        {
            var action = new BasePointAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "Drawing", ShortCuts = "DF")]
        public CommandResult RefDrawing(IDocumentEditor docEditor, string[] args)
        {
            // The flag is false for the normal drawing frame. SiteDrawing passes true.
            var action = new DrawingFrameAction(docEditor,false);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 场地视口
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "SiteDrawing", ShortCuts = "SDA")]
        public CommandResult SiteDrawing(IDocumentEditor docEditor, string[] args)
        {
            // The flag is true here, which marks this frame as the site viewport.
            var action  = new DrawingFrameAction(docEditor,true);
            action.ExecSiteDrawing(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 文档级参数
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "AddDocParam", ShortCuts = "AddDocParam", Usage = CommandUsage.Command)]
        public CommandResult AddDocParamAction(IDocumentEditor docEditor, string[] args)
        {
            var actoin = new AddDocParamAction(docEditor);
            actoin.Exec(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 全局参数
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "AddGlobalParam", ShortCuts = "AddGlobalParam", Usage = CommandUsage.Command)]
        public CommandResult AddGlobalParamsAction(IDocumentEditor docEditor, string[] args)
        {
            var actoin = new AddGlobalParamsAction(docEditor);
            actoin.Exec(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑类型参数
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ShowTypeParams", ShortCuts = "ShowTypeParams", Usage = CommandUsage.Element)]
        public CommandResult TypeParamsAction(IDocumentEditor docEditor, string[] args)
        {
            var actoin = new TypeParamsAction(docEditor);
            actoin.Exec(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑实例参数
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "EditInstanceParams", ShortCuts = "EditInstanceParams", Usage = CommandUsage.Element)]
        public CommandResult EditInstanceParamsAction(IDocumentEditor docEditor, string[] args)
        {
            // Instance parameter editing reuses TypeParamsAction through a different entry method.
            TypeParamsAction actoin = new TypeParamsAction(docEditor);
            actoin.EditInstanceParams(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 从平面转换出剖面
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ViewToSec", ShortCuts = "ViewToSec", Usage = CommandUsage.Command)]
        public CommandResult ViewToSec(IDocumentEditor docEditor, string[] args)
        {
            // The view commands share ViewAction, each with its own entry method.
            ViewAction actoin = new ViewAction(docEditor);
            actoin.ViewToSec(args);
            return CommandResult.Succ();
        }

#if SHAPE2D_PLOTTER // Out of the build: its action needs a 2D plotter subsystem that is in no file of the tree.
        [CommandMethod(Name = "EditShape2dProvierSourceAction", ShortCuts = "EditShape2dProvierSourceAction", Usage = CommandUsage.Command)]
        public CommandResult EditShape2dProvierSourceAction(IDocumentEditor docEditor, string[] args)
        {
            EditShape2dProvierSourceAction actoin = new EditShape2dProvierSourceAction(docEditor);
            actoin.Exec(args);
            return CommandResult.Succ();
        }
#endif

        /// <summary>
        /// 剖面转平面
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "SectToView", ShortCuts = "ViewToSec", Usage = CommandUsage.Command)]
        public CommandResult SectToView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.SectToView(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 添加视图投影
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "AddViewProxyAction", ShortCuts = "AddViewProxyAction", Usage = CommandUsage.Element)]
        public CommandResult AddViewProxyAction(IDocumentEditor docEditor, string[] args)
        {
            AddViewProxyAction actoin = new AddViewProxyAction(docEditor);
            actoin.ExecCreate(args);
            return CommandResult.Succ();
        }

        //添加遮挡二线标记
        [CommandMethod(Name = "OcclusionMarkingAction", ShortCuts = "OcclusionMarkingAction", Usage = CommandUsage.Element)]
        public CommandResult OcclusionMarkingAction(IDocumentEditor docEditor, string[] args)
        {
            OcclusionMarkingAction actoin = new OcclusionMarkingAction(docEditor);
            actoin.ExecCreate(args);
            return CommandResult.Succ();
        }

        //添加融合指北针
        [CommandMethod(Name = "FusionMarkingAction", ShortCuts = "FusionMarkingAction", Usage = CommandUsage.Element)]
        public CommandResult FusionMarkingAction(IDocumentEditor docEditor, string[] args)
        {
            FusionMarkingAction actoin = new FusionMarkingAction(docEditor);
            actoin.ExecCreate(args);
            return CommandResult.Succ();
        }

#if DIMLEADER_OLD_DATA // Out of the build: its action is in no file, and nothing in the tree says what old data it clears.
        [CommandMethod(Name = "ClearDimLeaderOldData", ShortCuts = "ClearDimLeaderOldData", Usage = CommandUsage.Element)]
        public CommandResult ClearDimLeaderOldData(IDocumentEditor docEditor, string[] args)
        {
            ClearDimLeaderOldData actoin = new ClearDimLeaderOldData(docEditor);
            actoin.ExecCreate(args);
            return CommandResult.Succ();
        }
#endif
        [CommandMethod(Name = "CreateMaterialInfo2d", ShortCuts = "CreateMaterialInfo2d", Usage = CommandUsage.Element)]
        public CommandResult CreateMaterialInfo2d(IDocumentEditor docEditor, string[] args)
        {
            CreateMaterialInfo2dAction actoin = new CreateMaterialInfo2dAction(docEditor);
            actoin.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 材质配置
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "MaterialConfiguration", ShortCuts = "MaterialConfiguration", Usage = CommandUsage.Element)]
        public CommandResult MaterialConfiguration(IDocumentEditor docEditor, string[] args)
        {
            MaterialConfigurationAction actoin = new MaterialConfigurationAction(docEditor);
            actoin.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 插入试图
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "InsertView", ShortCuts = "InsertView", Usage = CommandUsage.Command)]
        public CommandResult InsertView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.InsertView(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 插入详图
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "InsertDetailView", ShortCuts = "InsertDetailView", Usage = CommandUsage.Command)]
        public CommandResult InsertDetailView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.InsertDetailView(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 插入门窗立面
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "InsertDoorWindowStyleView", ShortCuts = "InsertDoorWindowStyleView", Usage = CommandUsage.Command)]
        public CommandResult InsertDoorWindowStyleView(IDocumentEditor docEditor, string[] args)
        {
            DoorWindowStyleAction actoin = new DoorWindowStyleAction(docEditor);
            actoin.InsertDoorWindowStyleView(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建剖切
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CreateSectionView", ShortCuts = "CreateSectionView", Usage = CommandUsage.Command)]
        public CommandResult CreateSectionView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.CreateSection(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑剖切
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "EditSectionView", ShortCuts = "EditSectionView", Usage = CommandUsage.Element)]
        public CommandResult EditSectionView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.EditSection(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "CreateGlobalTopView", ShortCuts = "CreateGlobalTopView", Usage = CommandUsage.Command)]
        public CommandResult CreateGlobalTopView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.CreateGlobalTopView(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "CreatePlaneDetailView", ShortCuts = "CreatePlaneDetailView", Usage = CommandUsage.Command)]
        public CommandResult CreatePlaneDetailView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.CreatePlaneDetailView(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "CreatePlaneProjectDetailView", ShortCuts = "CreatePlaneProjectDetailView", Usage = CommandUsage.Command)]
        public CommandResult CreatePlaneProjectDetailView(IDocumentEditor docEditor, string[] args)
        {
            // This command uses its own CreatePlaneProjectDetailView class, not ViewAction.
            CreatePlaneProjectDetailView actoin = new CreatePlaneProjectDetailView(docEditor);
            actoin.CreatePlaneDetailView(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创立面
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CreateElevationView", ShortCuts = "CreateElevationView", Usage = CommandUsage.Element)]
        public CommandResult CreateElevationView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.CreateElevation(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 关联剖面
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "RelateSecDim", ShortCuts = "RelateSecDim", Usage = CommandUsage.Command)]
        public CommandResult RelateSecDim(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.RelateSecDim(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "GenerateSelectedView", ShortCuts = "GenerateSelectedView", Usage = CommandUsage.Command)]
        public CommandResult GenerateSelectedView(IDocumentEditor docEditor, string[] args)
        {
            ViewAction actoin = new ViewAction(docEditor);
            actoin.GenerateSelectedView(args);
            return CommandResult.Succ();
        }

        #endregion

        #region 命令相关
        /// <summary>
        /// 插入的命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "InsertComponent", ShortCuts = "INSERTCOM", Usage = CommandUsage.Command)]
        public CommandResult InsertComponent(IDocumentEditor docEditor, string[] args)
        {
            // The action is a shared singleton. SetDocEditor must run before each use so that it
            // works on the active editor rather than the one from an earlier call.
            var action = ComponentInstance2dAction.Instance;
            action.SetDocEditor(docEditor);
            action.ExcuteCreate1(args);
            return CommandResult.Succ();
        }

        //文件窗体
        [CommandMethod(Name = "ComponentLibrary", ShortCuts = "ComponentLibrary", Usage = CommandUsage.Command)]
        public CommandResult ComponentLibrary(IDocumentEditor docEditor, string[] args)
        {
            InsertNewComponentAction action = new InsertNewComponentAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "InsertComToDoc", ShortCuts = "InsertComToDoc", Usage = CommandUsage.Internal)]
        public CommandResult InsertComToDoc(IDocumentEditor docEditor, string[] args)
        {
            // Unlike the commands around it, this one does not call SetDocEditor. It uses whatever
            // editor the singleton was last given.
            ComponentInstance2dAction.Instance.InsertComToDoc(args);
            return CommandResult.Succ();
        }


        [CommandMethod(Name = "RefComDefStyle", ShortCuts = "RefComDefStyle", Usage = CommandUsage.Command)]
        public CommandResult RefreshComponentDefinitionStyle(IDocumentEditor docEditor, string[] args)
        {
            InsertNewComponentAction action = new InsertNewComponentAction(docEditor);
            action.RefreshfComDefStyle(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "ChangeXNormal", ShortCuts = "CXNormal", Usage = CommandUsage.Command)]
        public CommandResult ChangeXNormal(IDocumentEditor docEditor, string[] args)
        {
            // The shared singleton is re-pointed at the calling editor before the normal direction
            // is changed.
            var action = ComponentInstance2dAction.Instance;
            action.SetDocEditor(docEditor);
            action.ExecChangeXNormal(args);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "SelectInsertCom", ShortCuts = "SelINSERTCOM", Usage = CommandUsage.Command)]
        public CommandResult SelectInsertCom(IDocumentEditor docEditor, string[] args)
        {
            // The shared singleton is re-pointed at the calling editor before selection starts.
            var action = ComponentInstance2dAction.Instance;
            action.SetDocEditor(docEditor);
            action.SelectInsertCom();
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "SetComponentMaterial", ShortCuts = "SetComponentMaterial", Usage = CommandUsage.Element)]
        public CommandResult SetComponentMaterial(IDocumentEditor docEditor, string[] args)
        {
            // The shared singleton is re-pointed at the calling editor before materials are set.
            var action = ComponentInstance2dAction.Instance;
            action.SetDocEditor(docEditor);
            action.SetComponentMaterial();
            return CommandResult.Succ();
        }

        /// <summary>
        /// 默认材质
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "SetMaterialDefault", ShortCuts = "SetMaterialDefault", Usage = CommandUsage.Element)]
        public CommandResult SetMaterialDefault(IDocumentEditor docEditor, string[] args)
        {
            // The main window is cast to IMainWindow. If it does not implement that interface, the
            // cast yields null.
            var mainUI = AppRuntime.UISystem.MainWindow as IMainWindow;
            mainUI.ShowModelWindow("SetMaterialDefault");

            return CommandResult.Succ();
        }

        /// <summary>
        /// 材质3d配置
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "Material3dConfig", ShortCuts = "Material3dConfig", Usage = CommandUsage.Element)]
        public CommandResult Material3dConfig(IDocumentEditor docEditor, string[] args)
        {
            var mainUI = AppRuntime.UISystem.MainWindow as IMainWindow;
            mainUI.ShowModelWindow("Material3dConfig");
            return CommandResult.Succ();
        }

        /// <summary>
        /// 生成命名
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "GenNameSpace", ShortCuts = "GenNameSpace")]
        public CommandResult GenNameSpace(IDocumentEditor docEditor, string[] args)
        {
            string[] dirs = Directory.GetDirectories(@"E:\WorkCodes\AlbeDor开发文档\施工族\施工族\BIM建族");

            // Builds one category namespace with a category per subfolder of the source directory,
            // then saves it as JSON.
            var ns = new LcNameSpace()
            {
                Name = "场布施工设计",
                DisplayName = "场布施工设计",
                Description = "场布施工行业的类型配置文件",
                Categories = new AlbeDor.MathLib.ListEx<AlbeDor.Core.LcCategory>()
            };

            foreach (var dir in dirs)
            {
                // The folder name is used as the category name, display name and description.
                string dirName = Path.GetFileNameWithoutExtension(dir);
                // Each category gets a fresh upper-case GUID, so running the command again
                // produces different ids for the same folders.
                var cat = new AlbeDor.Core.LcCategory()
                {
                    Uuid = Guid.NewGuid().ToString().ToUpper(),
                    Name = dirName,
                    DisplayName = dirName,
                    Major = "A",
                    Description = dirName
                };
                ns.Categories.Add(cat);
            }
            ns.Save(@"C:\Users\designer\Desktop\n1.json");
            return CommandResult.Succ();
        }

        /// <summary>
        /// 选择所有墙构件
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "GetThum", ShortCuts = "GetThum")]
        public CommandResult GetThum(IDocumentEditor docEditor, string[] args)
        {
            // Selects all component instances whose category is "墙".
            var doc = docEditor.DocRt.Document;
            List<LcElement> selEles = new List<LcElement>();
            List<string> selCates = new List<string>() { "墙" };
            // This collects the component instances whose definition category is in selCates.
            // Elements that are not IComponentInstance are ignored.
            void QickSelect(ElementSpace space)
            {
                foreach (var ele in space.Elements)
                {
                    if (ele is IComponentInstance bl)
                    {
                        string catName = bl.Definition.CategoryName;
                        if (selCates.Contains(catName))
                        {
                            selEles.Add(ele);
                        }
                    }
                }
            }

            // Model space is scanned first, then every block, so matching instances inside block
            // definitions are selected as well.
            QickSelect(doc.ModelSpace);
            foreach (var block in doc.Blocks)
            {
                QickSelect(block);
            }
            // The whole list is passed in one call. An empty list is passed as is when nothing
            // matches.
            docEditor.DocRt.Action.SelectElements(docEditor, selEles);
            return CommandResult.Succ();
        }


        /// <summary>
        /// 快速选择
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "QSel", ShortCuts = "QSel")]
        public CommandResult QSel(IDocumentEditor docEditor, string[] args)
        {
            // The input is split on ";" and the pieces are compared with category names by exact
            // match. Spaces around a name therefore stop it from matching.
            AppRuntime.UISystem.ShowInputWin("快速选择构件的类型", "构件类型多选以;间隔", "", out string result);
            List<string> selCates = JsString.split(result, ";").ToList();
            var doc = docEditor.DocRt.Document;
            List<LcElement> selEles = new List<LcElement>();
            // This scans the same way as GetThum: component instances in model space and in every
            // block, filtered by category name.
            void QickSelect(ElementSpace space)
            {
                foreach (var ele in space.Elements)
                {
                    if (ele is IComponentInstance bl)
                    {
                        string catName = bl.Definition.CategoryName;
                        if (selCates.Contains(catName))
                        {
                            selEles.Add(ele);
                        }
                    }
                }
            }

            QickSelect(doc.ModelSpace);
            foreach (var block in doc.Blocks)
            {
                QickSelect(block);
            }
            docEditor.DocRt.Action.SelectElements(docEditor, selEles);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "CopyTemplateLayer", ShortCuts = "CopyTemplateLayer")]
        public CommandResult CopyTemplateLayer(IDocumentEditor docEditor, string[] args)
        {
            var doc = docEditor.DocRt.Document;
            //把模板文档的所有图层加入
            var temDoc = DocumentManager.Documents.FirstOrDefault(d => d.FilePath.Contains("模板") || d.FilePath.Contains("acadiso") || d.FilePath.Contains("Drawing1"));
            // These are the distinct, non-null layer names that the 2D view configurations refer
            // to. Each one is matched against the template and this document in the second pass.
            var tmp = MaterialInfo2dManager.ViewConfigs.Select(c => c.LayerName).Where(l => l != null).Distinct().ToList();

            // Every layer of the template document is merged in first. A layer missing from this
            // document is cloned and bound to this document. A layer that already exists keeps its
            // own settings except for its color, which the template's color replaces.
            foreach (var layer in temDoc?.Layers ?? Enumerable.Empty<LcLayer>())
            {
                var tmpLayer = doc.Layers.FirstOrDefault((l) => l.Name == layer.Name);
                if (tmpLayer == null)
                {
                    tmpLayer = layer.Clone() as LcLayer;
                    tmpLayer.Initilize(doc);
                    doc.Layers.Add(tmpLayer);
                }
                else
                {
                    tmpLayer.Color = layer.Color;
                }
            }
            // This second pass runs after the template merge, so a configured name that the
            // template supplied is found in this document and only has its color reset.
            foreach (var layerName in tmp)
            {
                var layer = temDoc?.Layers.FirstOrDefault((l) => l.Name == layerName);
                var docLayer = doc.Layers.FirstOrDefault((l) => l.Name == layerName);
                if (docLayer != null)
                {
                    // When the template has no layer of this name, the color falls back to
                    // uint.MaxValue.
                    docLayer.Color = layer?.Color ?? uint.MaxValue;
                }
                else
                {
                    if (layerName.EndsWith("DASH"))
                    {
                        layerName.Remove(layerName.Length - 5);
                    }
                    LcLineType lt = null;
                    // With no template layer to copy, a blank layer is used. It takes the first
                    // line type of this document, which is null if the document has none.
                    if (layer == null)
                    {
                        layer = new LcLayer();
                        lt = doc.LineTypes.FirstOrDefault();
                    }
                    else
                    {
                        // The line type is looked up in this document first. It is cloned from the
                        // template only when it is missing here. If the template lacks it too, the
                        // line type named "连续" is used.
                        lt = doc.LineTypes.FirstOrDefault((l) => l.Name == layer.LineTypeName);

                        // Names ending in "DASH" skip this lookup, because the check below always
                        // overrides their line type.
                        if (lt == null && !layerName.EndsWith("DASH"))
                        {
                            lt = temDoc.LineTypes.FirstOrDefault((l) => l.Name == layer.LineTypeName);
                            if (lt != null)
                            {
                                lt = lt.Clone();
                                doc.LineTypes.AddLineType(lt);
                            }
                            else
                            {
                                lt = doc.LineTypes.FirstOrDefault((l) => l.Name == "连续");
                            }
                        }

                    }
                    // A name ending in "DASH" always gets this document's "DASH" line type,
                    // whatever the template layer uses. It is null if the document has no such
                    // line type.
                    if (layerName.EndsWith("DASH"))
                    {
                        lt = doc.LineTypes.FirstOrDefault((l) => l.Name == "DASH");
                    }

                    // The new layer is a clone of the template layer, or of the blank one, under
                    // the configured name. It is initialized against this document before its line
                    // type is set and it is added.
                    var newLayer = layer.Clone() as LcLayer;
                    newLayer.Name = layerName;
                    newLayer.Initilize(doc);
                    newLayer.SetLineType(lt);
                    doc.Layers.Add(newLayer);
                }
            }
            return CommandResult.Succ();
        }


        /// <summary>
        /// 构件选择面板
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ComSel", ShortCuts = "CSL")]
        public CommandResult ComSel(IDocumentEditor docEditor, string[] args)
        {
            ComSelectRuntime cs = new ComSelectRuntime();
            // The document runtime must be set before ShowControl, so that the panel works on the
            // calling editor's document.
            cs.SetDocRt(docEditor.DocRt);
            cs.ShowControl();
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "SaveBuiltIn", ShortCuts = "SavBu")]
        public CommandResult SaveBuiltinDefs(IDocumentEditor docEditor, string[] args)
        {
            // Only the definitions whose major is "A" are saved as built-in definitions.
            ComponentDefinitionManager.SaveBuiltinDefs(ComponentDefinitionManager.GetByMajor("A").ToList(), null);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "OpenBuiltIn", ShortCuts = "OpenBu")]
        public CommandResult OpenBuiltinDefs(IDocumentEditor docEditor, string[] args)
        {
            string path = @"F:\AlbeDor临时文件\组件保存\组件.lclib";
            // Loads the component library from a fixed local path.
            ComponentDefinitionManager.LoadLibraryZip(path);
            return CommandResult.Succ();
        }

        #endregion

        #region 二维布图命令
        /// <summary>
        /// 对齐
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ALIGN", ShortCuts = "AL")]
        public CommandResult AlignManage(IDocumentEditor docEditor, string[] args)
        {
            AlignAction action = new AlignAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// revit参照面
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "RVTALIGN", ShortCuts = "RAL")]
        public CommandResult RevitAlign2d(IDocumentEditor docEditor, string[] args)
        {
            RevitAlign2dAction action = new RevitAlign2dAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }


        [CommandMethod(Name = "INTEGER", ShortCuts = "IN")]
        public CommandResult IntEger(IDocumentEditor docEditor, string[] args)
        {
            IntEgerAction action = new IntEgerAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建属性块
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ATTDEF", ShortCuts = "ATD")]
        public CommandResult AttributeDefinition(IDocumentEditor docEditor, string[] args)
        {
            AttributeDefinitionAction action = new AttributeDefinitionAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 矩形命令
        /// <summary>
        /// 全选
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "SelAll", ShortCuts = "")]
        public CommandResult SelAll(IDocumentEditor docEditor, string[] args)
        {
            docEditor.SelectAll();
            return CommandResult.Succ();
        }


        /// <summary>
        /// 楼层选择命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "FloorsSelect", ShortCuts = "FS")]
        public CommandResult FloorsSelect(IDocumentEditor docEditor, string[] args)
        {
            FloorsSelectAction action = new FloorsSelectAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 快速选择
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "QuickSelect", ShortCuts = "QS")]
        public CommandResult QuickSelect(IDocumentEditor docEditor, string[] args)
        {
            QuickSelectAction action = new QuickSelectAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建多重引线
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "MLeader", ShortCuts = "MLeader")]
        public CommandResult CreateMLeader(IDocumentEditor docEditor, string[] args)
        {
            MLeaderAction action = new MLeaderAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建测试
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "TestCreate", ShortCuts = "DAR")]
        public CommandResult TestCreate(IDocumentEditor docEditor, string[] args)
        {
            TsetCreateAction action = new TsetCreateAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "EATTEDIT", ShortCuts = "")]
        public CommandResult EATTEDIT(IDocumentEditor editor, string[] args)
        {
            AttributeDefinitionAction action = new AttributeDefinitionAction(editor);
            action.EattEdit(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 查询命令
        /// <summary>
        /// 组选择模式
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PICKSTYLE", ShortCuts = "")]
        public CommandResult PickStyle(IDocumentEditor docEditor, string[] args)
        {
            // Toggles group selection. The tool buttons are refreshed afterwards so that their
            // state matches the new value.
            AlbeDor.Drawing.ViewportRuntime.EnableGroupSelect = !AlbeDor.Drawing.ViewportRuntime.EnableGroupSelect;
            AppRuntime.ActiveMainUI.GetToolButtonGroups();
            return CommandResult.Succ();
        }
        #endregion

        #region 修改命令
        /// <summary>
        /// 打断
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "BREAK", ShortCuts = "BR")]
        public CommandResult Break(IDocumentEditor docEditor, string[] args)
        {
            BreakAction action = new BreakAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }
        /// <summary>
        /// 三维打断
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "BREAKATPOINT", ShortCuts = "BRT")]
        public CommandResult BreakAtPoint(IDocumentEditor docEditor, string[] args)
        {
            // BREAK and BREAKATPOINT share BreakAction and differ in the entry method they call.
            BreakAction action = new BreakAction(docEditor);
            action.ExecBrtCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "JOIN", ShortCuts = "J")]
        public CommandResult Join(IDocumentEditor docEditor, string[] args)
        {
            JoinAction action = new JoinAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 拉伸
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "STRETCH", ShortCuts = "STR")]
        public CommandResult Stretch(IDocumentEditor docEditor, string[] args)
        {
            StretchAction action = new StretchAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 延伸
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "EXTEND", ShortCuts = "EX")]
        public CommandResult DrawExtend(IDocumentEditor docEditor, string[] args)
        {
            ExtendAction action = new ExtendAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 拉长
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LENGTHEN", ShortCuts = "LEN")]
        public CommandResult TransformLengthen(IDocumentEditor docEditor, string[] args)
        {
            LengthenAction action = new LengthenAction(docEditor);
            action.LengthenTransform(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 组合测试
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CompositeTest", ShortCuts = "ComT")]
        public CommandResult CompositeTest(IDocumentEditor docEditor, string[] args)
        {
            CompositeAction action = new CompositeAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "MeshPhysicalMaterial", ShortCuts = "MPM")]
        public CommandResult MeshPhysicalMaterial(IDocumentEditor docEditor, string[] args)
        {
            MeshPhysicalMaterialAction action = new MeshPhysicalMaterialAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 修剪
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "TRIM", ShortCuts = "TR")]
        public CommandResult Trim(IDocumentEditor docEditor, string[] args)
        {
            TrimAction action = new TrimAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "Explode", ShortCuts = "EXPL")]
        public CommandResult Explode(IDocumentEditor docEditor, string[] args)
        {
            ExplodeAction action = new ExplodeAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 辅助功能命令
        /// <summary>
        /// 特性刷命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "MATCHPROP", ShortCuts = "MA")]
        public CommandResult MATCHPROP(IDocumentEditor docEditor, string[] args)
        {
            MatchpropAction action = new MatchpropAction(docEditor);
            action.MATCHPROP(args);
            return CommandResult.Succ();
        }

        // 设置构件属性支持
        [CommandMethod(Name = "SetArchCompProp", ShortCuts = "SACP")]
        public CommandResult SetComponentProperty(IDocumentEditor docEditor, string[] args)
        {
            ComponentPropertyAction action = new ComponentPropertyAction(docEditor);
            action.SetArchCompProp(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 缩放命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ZOOM", ShortCuts = "")]
        public CommandResult Zoom(IDocumentEditor docEditor, string[] args)
        {
            ZoomAction action = new ZoomAction(docEditor);
            action.ExecZoom(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 新打印命令
        /// <summary>
        /// 打印
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "Plot", ShortCuts = "PLT")]
        public CommandResult Print(IDocumentEditor docEditor, string[] args)
        {
            PrintAction action = new PrintAction(docEditor);
            action.ExecCreate(args);

            return CommandResult.Succ();
        }

        /// <summary>
        /// 图案填充
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PageSetup", ShortCuts = "HATCH")]
        public CommandResult Hatch(IDocumentEditor docEditor, string[] args)
        {
            HatchAction action = new HatchAction(docEditor);
            action.ExecCreate(args);

            return CommandResult.Succ();
        }

        /// <summary>
        /// 打印剪切边框
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "XCLIP", ShortCuts = "XC")]
        public CommandResult XClip(IDocumentEditor docEditor, string[] args)
        {
            XClipAction action = new XClipAction(docEditor);
            action.ExecCreate(args);

            return CommandResult.Succ();
        }
        #endregion
        /// <summary>
        /// 打印预览
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "Preview", ShortCuts = "PRV")]
        public CommandResult PrintTest(IDocumentEditor docEditor, string[] args)
        {
            PrintTestPlotAction action = new PrintTestPlotAction(docEditor);
            action.ExecCreate(args);

            return CommandResult.Succ();
        }


        #region 楼层框和标高

        /// <summary>
        /// 楼层框命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "FrameManagement", ShortCuts = "FM", AuthKey = "YOUR_AUTH_KEY_1")]
        public CommandResult FrameManagement(IDocumentEditor docEditor, string[] args)
        {
            var action = new BuildingAction(docEditor);
            action.FrameManagement(args);
            return CommandResult.Succ();
        }


        /// <summary>
        /// 标高命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "LevelManagement", ShortCuts = "LM", AuthKey = "YOUR_AUTH_KEY_1")]
        public CommandResult LevelManagement(IDocumentEditor docEditor, string[] args)
        {
            var action = new BuildingAction(docEditor);
            action.LevelManagement(args);
            return CommandResult.Succ();
        }
        #endregion
        /// <summary>
        /// 栅格命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "RasterImage", ShortCuts = "RImage")]
        public CommandResult RasterImage(IDocumentEditor docEditor, string[] args)
        {
            var action = new RasterImageAction(docEditor);
            action.ExecCreate(args);


            return CommandResult.Succ();

        }
        #region OSNAP命令
        /// <summary>
        /// 正式剖面--剖面视口新命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PROFILE", ShortCuts = "PFE")]
        public CommandResult Section(IDocumentEditor docEditor, string[] args)
        {
            // The profile commands share ProfileAction, each with its own entry method.
            var action = new ProfileAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "PROFILEREF", ShortCuts = "PFE")]
        public CommandResult ProfileRef(IDocumentEditor docEditor, string[] args)
        {
            var action = new ProfileAction(docEditor);
            action.ExecCreateRef(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑剖面第一步
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "EditProfileStart", ShortCuts = "PFS")]
        public CommandResult SectionExecEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new ProfileAction(docEditor);
            action.ExecEdit(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 编辑剖面那三步
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "EditProfile", ShortCuts = "EPF")]
        public CommandResult SectionEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new ProfileAction(docEditor);
            action.MenuExecEdit(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "UCS", ShortCuts = "UCS")]
        public CommandResult UCS(IDocumentEditor docEditor, string[] args)
        {
            // UCS, WCS and Plan share UcsAction.
            var action = new UcsAction(docEditor);
            action.ExcuteCreate(args);
            return CommandResult.Succ();
        }


        [CommandMethod(Name = "WCS", ShortCuts = "WCS")]
        public CommandResult WCS(IDocumentEditor docEditor, string[] args)
        {
            var action = new UcsAction(docEditor);
            action.WCS(args);
            return CommandResult.Succ();
        }


        [CommandMethod(Name = "Plan", ShortCuts = "Plan")]
        public CommandResult Plan(IDocumentEditor docEditor, string[] args)
        {
            var action = new UcsAction(docEditor);
            action.Plan(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 选项命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "Options", ShortCuts = "OP")]
        public CommandResult Options(IDocumentEditor docEditor, string[] args)
        {
            var action = new OptionsAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 前置管理
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "DRAWINGORDER", ShortCuts = "DWO")]
        public CommandResult PreposeManage(IDocumentEditor docEditor, string[] args)
        {
            var action = new DrawingOrderAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }
        #endregion

        #region 基本绘图命令
        /// <summary>
        /// 测量--多点测距
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        [CommandMethod(Name = "MEASURE", ShortCuts = "ID")]
        public CommandResult DrawMesure(IDocumentEditor docEditor, string[] args)
        {
            MeasureAction action = new MeasureAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "COPYBASE", ShortCuts = "COPYBASE")]
        public CommandResult CopyBase(IDocumentEditor docEditor, string[] args)
        {
            var action = new CopyBaseAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "PASTEBLOCK", ShortCuts = "PASTEBLOCK")]
        public CommandResult PasteBlock(IDocumentEditor docEditor, string[] args)
        {
            var action = new PasteBlockAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        #endregion
        /// <summary>
        /// 绘制比较耗时的对象，用于评估软件执行几何对象效率
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PerformanceTest", ShortCuts = "PFT")]
        public CommandResult PerformanceTest(IDocumentEditor docEditor, string[] args)
        {
            var doc = docEditor.DocRt.Document;

            var modelSpace = doc.ModelSpace;

            // An unseeded Random gives a different set of lines on every run.
            Random rd = new Random();
            // One million lines are added, each with integer endpoints in [-100000, 100000). The
            // upper bound is exclusive, as Random.Next defines it.
            for (int i = 0; i < 1000000; i++)
            {
                var x = rd.Next(-100000, 100000);
                var y = rd.Next(-100000, 100000);


                var x1 = rd.Next(-100000, 100000);
                var y1 = rd.Next(-100000, 100000);

                modelSpace.AddLine(new Vector2(x, y), new Vector2(x1, y1));
            }

            return CommandResult.Succ();
        }
        #region 起始页

        /// <summary>
        /// 起始界面窗口
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "StartupWindow", ShortCuts = "SW")]
        public CommandResult RefStartupWindow(IDocumentEditor docEditor, string[] args)
        {
            var action = new StartupAction(docEditor);
            // The startup commands share StartupAction.
            action.ExecStartupWindow(args);
            return CommandResult.Succ();

        }

        /// <summary>
        /// 绘制第一个新建界面
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CreateProject", ShortCuts = "CP")]
        public CommandResult RefCreateProject(IDocumentEditor docEditor, string[] args)
        {
            var action = new StartupAction(docEditor);
            action.ExecCreateProject(args);
            return CommandResult.Succ();

        }

        /// <summary>
        /// 绘制人员房间命令
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PersonnelRoomArrange", ShortCuts = "PRA")]
        public CommandResult RefPersonnelRoomArrange(IDocumentEditor docEditor, string[] args)
        {
            var action = new StartupAction(docEditor);
            action.ExecPersonnelRoomArrange(args);
            return CommandResult.Succ();

        }

        #endregion
        /// <summary>
        /// 粘贴
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PASTE", ShortCuts = "PASTE")]
        public CommandResult PASTE(IDocumentEditor docEditor, string[] args)
        {
            var action = new PasteAction(docEditor);
            action.Excute(args);
            return CommandResult.Succ();
        }


        /// <summary>
        /// 创建查找按钮
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "FIND", ShortCuts = "B")]
        public CommandResult CreateFind(IDocumentEditor docEditor, string[] args)
        {
            FindAction action = new FindAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "FILLET", ShortCuts = "F")]
        public CommandResult ChamferArc(IDocumentEditor docEditor, string[] args)
        {
            ChamferAction action = new ChamferAction(docEditor);
            // FILLET and Chamfer share one action. The second argument chooses the mode: false
            // rounds the corner and true chamfers it.
            action.Chamfer(args, false);
            return CommandResult.Succ();
        }
        [CommandMethod(Name = "Chamfer", ShortCuts = "CHA")]
        public CommandResult Chamfer(IDocumentEditor docEditor, string[] args)
        {
            ChamferAction action = new ChamferAction(docEditor);
            // true selects the chamfer mode of the shared action.
            action.Chamfer(args, true);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建布局视口
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "-VPORTS", ShortCuts = "VP")]
        public CommandResult CreateLayoutViewport(IDocumentEditor docEditor, string[] args)
        {
            LayoutViewportAction action = new LayoutViewportAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 单个构件参数编辑
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PARAMEDIT", ShortCuts = "ParamED", Usage = CommandUsage.Element)]
        public CommandResult ElementParamEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new ParamEditAction(docEditor);
            action.ExecEdit(args);
            return CommandResult.Succ();
        }


        /// <summary>
        /// 多个构件参数编辑
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "PARAMLISTEDIT", ShortCuts = "PI", Usage = CommandUsage.Element)]
        public CommandResult ParamListEdit(IDocumentEditor docEditor, string[] args)
        {
            var action = new ParamListAction(docEditor);
            action.ExecEdit(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 创建二维空心构件
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CreateVoidElement", ShortCuts = "CVE", Usage = CommandUsage.Command)]
        public CommandResult CreateVoidElement(IDocumentEditor docEditor, string[] args)
        {
            VoidElementAction action = new VoidElementAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 将所有选择图元投影到某一平面与选择区域的交集 生成一个二维空心构件
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CreateVerticalVoidElement", ShortCuts = "CVVE", Usage = CommandUsage.Command)]
        public CommandResult CreateVerticalVoidElement(IDocumentEditor docEditor, string[] args)
        {
            VoidElementAction action = new VoidElementAction(docEditor);
            action.ExecVerticalCreate(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// CreateMass
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "CreateMass", ShortCuts = "CMA", Usage = CommandUsage.Command)]
        public CommandResult CreateMass(IDocumentEditor docEditor, string[] args)
        {
            MassAction action = new MassAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "Import", ShortCuts = "CMA", Usage = CommandUsage.Element)]
        public CommandResult Import(IDocumentEditor docEditor, string[] args)
        {
            var action = new ImportViewConfigAction(docEditor);
            action.ExecImport(args);
            return CommandResult.Succ();
        }



        /// <summary>
        /// 查看本地项目管理器
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "OpenLocalProjectManager", ShortCuts = "OLPM", AuthKey = "YOUR_AUTH_KEY_2", Usage = CommandUsage.Element)]
        public CommandResult ShowLocalPrjManager(IDocumentEditor docEditor, string[] args)
        {
            // The local and cloud project-manager commands share ShowPrjManagerAction.
            var action = new ShowPrjManagerAction(docEditor);
            action.ShowLocalPrjManager(args);
            return CommandResult.Succ();
        }

        /// <summary>
        /// 查看云项目管理器
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "OpenCloudProjectManager", ShortCuts = "OCPM", AuthKey = "YOUR_AUTH_KEY_3", Usage = CommandUsage.Element)]
        public CommandResult ShowPrjManager(IDocumentEditor docEditor, string[] args)
        {
            var action = new ShowPrjManagerAction(docEditor);
            action.ShowCloudPrjManager(args);
            return CommandResult.Succ();
        }
        /// <summary>
        /// 查看AI生成的效果图
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "AIGeneratedImages", ShortCuts = "AIGM")]
        public CommandResult ShowAIGeneratedImages(IDocumentEditor docEditor, string[] args)
        {
            // The cloud project manager is opened first, and then the generated-images view is
            // shown on top of it.
            var action = new ShowPrjManagerAction(docEditor);
            action.ShowCloudPrjManager(args);
            var mainWindow = AppRuntime.UISystem.MainWindow as IMainWindow;
            // This step is skipped when the main window does not implement IMainWindow.
            mainWindow?.ShowAIGeneratedImages();
            return CommandResult.Succ();
        }
        /// <summary>
        /// 分享模型
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "ShareLightModel", ShortCuts = "SLM")]
        public CommandResult ShowShareLightModel(IDocumentEditor docEditor, string[] args)
        {
            var mainWindow = AppRuntime.UISystem.MainWindow as IMainWindow;
            // When the main window is not an IMainWindow, the command does nothing and still
            // reports success.
            if (mainWindow != null)
            {
                // A path containing ".ldwg" can be shared. Any other path only produces a warning
                // toast that stays for 3000 ms.
                if (docEditor.DocRt.Document.FilePath.Contains(".ldwg"))
                {
                    mainWindow.ShowShareLightModel(docEditor);
                }
                else
                {
                    // A path containing ".dwg" gets its own message asking the user to save as a
                    // model first. Because ".ldwg" was checked first, only plain dwg paths reach
                    // this branch.
                    if (docEditor.DocRt.Document.FilePath.Contains(".dwg"))
                    {
                        AppRuntime.UISystem.ShowWarningToast("请将CAD文件保存为云帆模型再分享", "请将CAD文件保存为云帆模型再分享", 3000);
                    }
                    else
                    {
                        AppRuntime.UISystem.ShowWarningToast("分享模型请先保存文件", "分享模型请先保存文件", 3000);
                    }
                }
            }

            return CommandResult.Succ();
        }

        #region 通用集型
        /// <summary>
        /// 自定义创建集型
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "BlockGroup", ShortCuts = "BlockGroup")]
        public CommandResult BlockGroup(IDocumentEditor docEditor, string[] args)
        {
            BlockGroupAction action = new BlockGroupAction(docEditor);
            // BlockGroup and UpdateBlockGroups share BlockGroupAction.
            action.BlockGroup(args);
            return CommandResult.Succ();
        }
        /// <summary>
        /// 更新组
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "UpdateBlockGroups", ShortCuts = "UpdateBlockGroups")]
        public CommandResult UpdateBlockGroups(IDocumentEditor docEditor, string[] args)
        {
            BlockGroupAction action = new BlockGroupAction(docEditor);
            action.UpdateBlockGroups(args);
            return CommandResult.Succ();
        }
        #endregion


        [CommandMethod(Name = "ShowSmsAuth", ShortCuts = "SSA")]
        public CommandResult ShowSmsAuth(IDocumentEditor docEditor, string[] args)
        {
            ModuleAuthAction action = new ModuleAuthAction(docEditor);
            // Opens the SMS authorization flow through ModuleAuthAction.
            action.ShowSmsAuth(args);
            return CommandResult.Succ();
        }


        /// <summary>
        /// 拉伸带动
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        [CommandMethod(Name = "StretchDomainAction", ShortCuts = "StretchDomainAction")]
        public CommandResult StretchDomainAction(IDocumentEditor docEditor, string[] args)
        {
            StretchDomainAction action = new StretchDomainAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }

        [CommandMethod(Name = "StrechReferenceEdgeAction", ShortCuts = "StrechReferenceEdgeAction")]
        public CommandResult StrechReferenceEdgeAction(IDocumentEditor docEditor, string[] args)
        {
            StrechReferenceEdgeAction action = new StrechReferenceEdgeAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }


        [CommandMethod(Name = "StretchDomainGroupAction", ShortCuts = "StretchDomainGroupAction")]
        public CommandResult StretchDomainGroupAction(IDocumentEditor docEditor, string[] args)
        {
            StretchDomainGroupAction action = new StretchDomainGroupAction(docEditor);
            action.ExecCreate(args);
            return CommandResult.Succ();
        }
    }
}
