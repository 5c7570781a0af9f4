/*
 * Inserts a raster image into a drawing through an interactive command and lets its four corner
 * grips resize it. ExecCreate works through the five prompts in CreateMethods in order: image
 * path, rotation typed or picked as two points, base point, then scale. It stores each answer in
 * instance fields that DrawAuxLines reads for the live preview, and CreatRasterImage turns them
 * into an LcRasterImage in model space. For editing, SetDragGrip records the dragged grip and
 * position until the drag ends and then resizes the element, while DrawDragGrip previews the same
 * result. Both use CornerPointTransformRectangle, which keeps the aspect ratio and holds the
 * opposite corner fixed.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using System.IO;

namespace AlbeDor.Drawing.Actions.Action
{
    //光栅图类action，inputer操作交互
    public class RasterImageAction : ElementAction
    {
        public static string CommandName = "RasterImage";
        /// <summary>
        /// ExecCreate reads Steps by index (0 path, 1 angle or first point, 2 second point, 3 base
        /// point, 4 scale), so reordering or removing entries changes which prompt each stage
        /// shows.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name="RasterImage",
                Description="插入图片",
                Steps=new LcCreateStep[]{
                    new LcCreateStep(){ Name = "Step0", Options = "指定图片路径："},
                    new LcCreateStep(){ Name = "Step1", Options = "指定旋转角度："},
                    new LcCreateStep(){ Name = "Step2", Options = "指定旋转角度：第二点"},
                    new LcCreateStep(){ Name = "Step3", Options = "指定图片坐标："},
                    new LcCreateStep(){ Name = "Step4", Options = "指定缩放比例："},
                }
            },
        };

        /// <summary>
        /// State collected by ExecCreate and read by DrawAuxLines and CreatRasterImage; width and
        /// height are the bitmap's pixel size, and scaleRatios multiplies them into the element's
        /// size, so the default 1 keeps one unit per pixel.
        /// </summary>
        String imagePath;
        Vector2 imageBasePoint;
        Vector2 rotateStartPoint;
        Vector2 rotateEndPoint;
        double rotate;
        double width;
        double height;
        double scaleRatios = 1;

        /// <summary>
        /// Created at the start of each ExecCreate run; stays null until then, which is why
        /// DrawAuxLines and DrawDragGrip read its InputP through the null-conditional operator.
        /// </summary>
        private PointInputer PointInputer;


        /// <summary>
        /// Used by Initilize to build the shared instance registered for the element type, which
        /// has no document editor.
        /// </summary>
        public RasterImageAction() { }
        public RasterImageAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令 ：RasterImage");
        }

        /// <summary>
        /// Registers one shared instance both in ElementActions and in the document-level table
        /// keyed by BuiltinElementType.RasterImage.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.RasterImage = new RasterImageAction();
            LcDocument.ElementActions.Add(BuiltinElementType.RasterImage, ElementActions.RasterImage);

        }

        #region Create流程
        /// <summary>
        /// Only whether args is empty matters: the dialog is used when args is null or empty,
        /// otherwise the path is typed at the Step0 prompt; the contents of args are never read.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            //未完成命令取消
            await StartCreating();
            PointInputer = new PointInputer(docEditor);
            LcCreateMethod curMethod = CreateMethods[0];
            string[] ss;
            //选择图片
            if (args == null || args.Length == 0)
            {
                ss = await AppRuntime.UISystem.OpenFileDialog(false, "图片|*.jpg|图片|*.png|图片|*.tif|图片|*.gif|图片|*.bmp");
                // A null dialog result means the user closed it, so the command ends before any
                // state is used.
                if (ss == null) { Cancel(); EndCreating(); return; }
                imagePath = ss[0];
                // The bitmap is opened only to read its pixel size and is disposed at once.
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(imagePath))
                {
                    width = bmp.Width;
                    height = bmp.Height;
                }
            }
            else
            {
                while (true)
                {
                    LcCreateStep step0 = curMethod.Steps[0];
                    InputResult result0 = await PointInputer.Execute(step0.Options, false);
                    if (PointInputer.isCancelled || result0 == null) { Cancel(); EndCreating(); return; }
                    // A picked point is not a path, so the prompt repeats until text naming an
                    // existing file is entered.
                    if (result0.ValueX != null) continue;
                    if (string.IsNullOrEmpty(result0.Option) || !File.Exists(result0.Option)) continue;
                    imagePath = result0.Option;
                    try
                    {
                        using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(imagePath))
                        {
                            width = bmp.Width;
                            height = bmp.Height;
                        }
                    }
                    catch (ArgumentException) { continue; }
                    break;
                }
            }
            bool pickSecondPoint = false;
            //获取旋转角度
            while (true)
            {
                LcCreateStep step1 = curMethod.Steps[1];
                InputResult result1 = await PointInputer.Execute(step1.Options, false);
                if (PointInputer.isCancelled || result1 == null) { Cancel(); EndCreating(); return; }
                // A picked point begins the two-point rotation and moves on to Step2; typed text
                // is taken as the angle directly.
                if (result1.Option == null && result1.ValueX != null)
                {
                    rotateStartPoint = (Vector2)result1.ValueX;
                    pickSecondPoint = true;
                    break;  
                }
                if (result1.Option != null)
                {
                    // Text that does not parse still ends the loop and leaves rotate at its
                    // current value, which is 0 on a fresh instance.
                    if (double.TryParse(result1.Option, out double result))
                    {
                        rotate = result;
                    }
                    break;
                }
            }
            if (pickSecondPoint)
            {
                //获取点击点   VALUE--一般COMMAND--执行
                while (true)
                {
                    LcCreateStep step1 = curMethod.Steps[2];
                    InputResult result1 = await PointInputer.Execute(step1.Options, false);
                    if (PointInputer.isCancelled || result1 == null) { Cancel(); EndCreating(); return; }
                    if (result1.Option == null && result1.ValueX != null)
                    {
                        rotateEndPoint = (Vector2)result1.ValueX;
                        // Vector2.GetAngle's radian result is converted to degrees, so a return of
                        // π/2 stores 90.
                        rotate = Vector2.GetAngle(rotateStartPoint, rotateEndPoint) * 180 / Math.PI;
                        break;
                    }
                    if (result1.Option != null)
                    {
                        if (double.TryParse(result1.Option, out double result))
                        {
                            rotate = result;
                        }
                        break;
                    }
                }
            }
            while (true)
            {
                LcCreateStep step2 = curMethod.Steps[3];
                InputResult result2 = await PointInputer.Execute(step2.Options, false);
                if (PointInputer.isCancelled || result2 == null) { Cancel(); EndCreating(); return; }
                // Only a picked point is accepted as the insertion point; typed text re-prompts.
                if (result2.ValueX == null) continue;
                imageBasePoint = (Vector2)result2.ValueX;
                break;
            }
            LcCreateStep step3 = curMethod.Steps[4];
            // The scale prompt is asked once: input that is neither parseable text nor a point
            // leaves scaleRatios unchanged.
            InputResult result3 = await PointInputer.Execute(step3.Options, false);
            if (PointInputer.isCancelled || result3 == null) { Cancel(); EndCreating(); return; }
            if (result3.ValueX == null)
            {
                if (!string.IsNullOrEmpty(result3.Option))
                {
                    if (double.TryParse(result3.Option, out double result))
                    {
                        scaleRatios = result;
                    }
                }
            }
            else
            {
                Vector2 point = (Vector2)result3.ValueX;
                // A picked point sets the scale so that its distance from the base point becomes
                // the image width; for an 800-pixel-wide image and a point 400 units away,
                // scaleRatios is 0.5.
                scaleRatios = Vector2.Distance(imageBasePoint, point) / width;  
            }
            CreatRasterImage();
            EndCreating();
        }

        //绘制辅助线
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            // Runs during ExecCreate; each guide appears once its anchor field has been set,
            // following the mouse position from the current prompt.
            Vector2 mousePoint = PointInputer?.InputP;
            var pen = Constants.AuxOrangePaint;
            // Shows the rubber-band line only between the first and second rotation points.
            if (rotateStartPoint != null && rotateEndPoint == null)
            {
                canvas.DrawLine(pen, rotateStartPoint, mousePoint);
            }
            if (imageBasePoint != null)
            {
                canvas.DrawLine(pen, imageBasePoint, mousePoint);

                // Previews the image box as if the mouse set the width, keeping the bitmap's
                // aspect ratio: an 800×600 image with the mouse 400 away draws a 400×300
                // rectangle; the locals shadow the fields, which are read through this.
                double width = Vector2.Distance(imageBasePoint, mousePoint);
                double height = width * this.height / this.width;
                canvas.DrawRect(GetAuxDrawPen(), imageBasePoint.X, imageBasePoint.Y,(float)width,(float)height);
            }
        }

        /// <summary>
        /// Turns the collected state into an element: size is pixel size times scaleRatios, and
        /// EndPoint and Box2D come from the base point plus that size, without applying
        /// RotateAngle.
        /// </summary>
        public void CreatRasterImage()
        {

            var doc = docRt.Document;
            var img = doc.CreateObject<LcRasterImage>();
            img.FirstPoint = imageBasePoint;
            img.Width = width * scaleRatios;
            img.Height = height * scaleRatios;
            img.ScaleValue = scaleRatios;
            img.RotateAngle = rotate;
            img.ImagePath = imagePath;
            img.EndPoint = new Vector2(imageBasePoint.X + img.Width,imageBasePoint.Y + img.Height);
            img.Box2D = new Box2().SetFromPoints(new Vector2[] { img.FirstPoint,img.EndPoint });

            doc.ModelSpace.InsertElement(img);
            // Clears the selection after the insert.
            docRt.Action.ClearSelects();
        }
        #endregion
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
        }


        #region GripPoint编辑功能

        //图片拉伸中使用的参数
        string _gripName;
        Vector2 _position;
        LcRasterImage _RasterImage;

        /// <summary>
        /// Returns one grip for each corner of Box2D; their names are the keys SetDragGrip and
        /// DrawDragGrip compare against.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            LcRasterImage rasterImage = element as LcRasterImage;
            List<ControlGrip> gs = new List<ControlGrip>();
            ControlGrip grip1 = new ControlGrip()
            {
                Element = rasterImage,
                Name = "RightTop",
                Position = rasterImage.Box2D.RightTop,
            };
            gs.Add(grip1);

            ControlGrip grip2 = new ControlGrip()
            {
                Element = rasterImage,
                Name = "RightBottom",
                Position = rasterImage.Box2D.RightBottom,
            };
            gs.Add(grip2);

            ControlGrip grip3 = new ControlGrip()
            {
                Element = rasterImage,
                Name = "LeftTop",
                Position = rasterImage.Box2D.LeftTop,
            };
            gs.Add(grip3);

            ControlGrip grip4 = new ControlGrip()
            {
                Element = rasterImage,
                Name = "LeftBottom",
                Position = rasterImage.Box2D.LeftBottom,
            };
            gs.Add(grip4);
            return gs.ToArray();
        }

        /// <summary>
        /// Calls before the end only record the grip name and position; on the end call the stored
        /// _position from the last move is used and the position argument is ignored.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, Boolean isEnd)
        {
            LcRasterImage rasterImage = element as LcRasterImage;
            _RasterImage = rasterImage;
            Box2 rasterBox = _RasterImage.Box2D;
            if (isEnd == false)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            }
            List<double> numList = new List<double>();
            //右上角抓点
            if (grip.Name == "RightTop")
            {
                // Drags the top-right corner with the bottom-left held fixed; numList holds
                // [width, height] and the new far corner is the fixed corner plus that size.
                numList = CornerPointTransformRectangle(rasterBox.LeftBottom, rasterBox.RightTop, _position, false, false);
                Vector2 v3 = new Vector2(rasterImage.Box2D.LeftBottom.X + numList[0], rasterImage.Box2D.LeftBottom.Y + numList[1]);
                // The new scale is relative to the current width, not the bitmap's pixel width:
                // resizing from 200 to 300 units passes 1.5.
                double numScale = numList[0] / _RasterImage.Width;
                _RasterImage.Set(null, v3, numList[0], numList[1], null, numScale, "", true);
            }
            //右下角抓点
            if (grip.Name == "RightBottom")
            {

                // Holds the top-left fixed; both flags change sign in the helper to match the
                // direction from that corner, and the new corner lies to the right of and below
                // it.
                numList = CornerPointTransformRectangle(rasterBox.LeftTop, rasterBox.RightBottom, _position, true, PointToLineWhichSide(rasterBox.LeftTop, rasterBox.RightBottom, _position) < 0);
                Vector2 v3 = new Vector2(rasterImage.Box2D.LeftTop.X + numList[0], rasterImage.Box2D.LeftTop.Y - numList[1]);
                double numScale = numList[0] / _RasterImage.Width;
                _RasterImage.Set(null, v3, numList[0], numList[1], null, numScale, "", true);
            }
            //左上角抓点
            if (grip.Name == "LeftTop")
            {
                // Holds the bottom-right fixed, so the new corner lies to the left of and above
                // it.
                numList = CornerPointTransformRectangle(rasterBox.RightBottom, rasterBox.LeftTop, _position, true, PointToLineWhichSide(rasterBox.RightBottom, rasterBox.LeftTop, _position) >= 0);
                Vector2 v3 = new Vector2(rasterImage.Box2D.RightBottom.X - numList[0], rasterImage.Box2D.RightBottom.Y + numList[1]);
                double numScale = numList[0] / _RasterImage.Width;
                _RasterImage.Set(null, v3, numList[0], numList[1], null, numScale, "", true);
            }
            //左下角抓点
            if (grip.Name == "LeftBottom")
            {
                // Holds the top-right fixed and subtracts the size to reach the new bottom-left
                // corner.
                numList = CornerPointTransformRectangle(rasterBox.RightTop, rasterBox.LeftBottom, _position, false, true);
                Vector2 v3 = new Vector2(rasterImage.Box2D.RightTop.X - numList[0], rasterImage.Box2D.RightTop.Y - numList[1]);
                double numScale = numList[0] / _RasterImage.Width;
                _RasterImage.Set(null, v3, numList[0], numList[1], null, numScale, "", true);
            }
        }
        /// <summary>
        /// Recomputes the same size as SetDragGrip for the recorded grip and draws it from the
        /// fixed corner; a negative width or height makes the rectangle extend left or down from
        /// that corner.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            var pen = GetAuxDrawPen();
            // Nothing has been dragged yet if _RasterImage is null, so there is no drag state to
            // preview.
            if (_RasterImage == null) return;
            Vector2 mousePoint = PointInputer?.InputP;
            Box2 rasterBox = _RasterImage.Box2D;
            if (mousePoint != null)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _position, mousePoint);
            }
            List<double> numList = new List<double>();
            if (_gripName == "RightTop")
            {
                numList = CornerPointTransformRectangle(rasterBox.LeftBottom, rasterBox.RightTop, _position, false, false);
                canvas.DrawRect(GetAuxDrawPen(), rasterBox.LeftBottom.X, rasterBox.LeftBottom.Y, (float)numList[0], (float)numList[1]);
            }
            if (_gripName == "RightBottom")
            {
                numList = CornerPointTransformRectangle(rasterBox.LeftTop, rasterBox.RightBottom, _position, true, PointToLineWhichSide(rasterBox.LeftTop, rasterBox.RightBottom, _position) < 0);
                canvas.DrawRect(GetAuxDrawPen(), rasterBox.LeftTop.X, rasterBox.LeftTop.Y, (float)numList[0], -(float)numList[1]);
            }
            if (_gripName == "LeftTop")
            {
                numList = CornerPointTransformRectangle(rasterBox.RightBottom, rasterBox.LeftTop, _position, true, PointToLineWhichSide(rasterBox.RightBottom, rasterBox.LeftTop, _position) >= 0);
                canvas.DrawRect(GetAuxDrawPen(), rasterBox.RightBottom.X, rasterBox.RightBottom.Y, -(float)numList[0], (float)numList[1]);
            }
            if (_gripName == "LeftBottom")
            {
                numList = CornerPointTransformRectangle(rasterBox.RightTop, rasterBox.LeftBottom, _position, false, true);
                canvas.DrawRect(GetAuxDrawPen(), rasterBox.RightTop.X, rasterBox.RightTop.Y, -(float)numList[0], -(float)numList[1]);
            }
        }
        //用于计算文件拉伸至矩形的点
        public List<double> CornerPointTransformRectangle(Vector2 basePoint, Vector2 movePoint, Vector2 mouseMovePoint, Boolean isConversely1, Boolean isConversely2)
        {
            double conversely = PointToLineWhichSide(basePoint, movePoint, mouseMovePoint);
            if (isConversely1 == true)
            {
                conversely = -conversely;
            }
            //宽 高
            List<double> numList = new List<double>();
            // Positive side: height comes from the vertical offset. For base (0,0), move (200,100)
            // and mouse (210,150) on a 200×100 image, the side value is 9000, so height is 150 and
            // width is 300.
            if (conversely > 0)
            {
                //(movePoint.Y - mouseMovePoint.Y)为高比较
                double height = 0;
                if (mouseMovePoint.Y < movePoint.Y)
                {
                    if (isConversely2 == true)
                    {
                        height = _RasterImage.Height + (movePoint.Y - mouseMovePoint.Y);
                    }
                    else
                    {
                        height = _RasterImage.Height - (movePoint.Y - mouseMovePoint.Y);
                    }
                }
                else
                {
                    if (isConversely2 == true)
                    {
                        height = _RasterImage.Height - (mouseMovePoint.Y - movePoint.Y);
                    }
                    else
                    {
                        height = _RasterImage.Height + (mouseMovePoint.Y - movePoint.Y);
                    }
                }
                // Width follows from height in the current width-to-height ratio.
                double width = height * _RasterImage.Width / _RasterImage.Height;
                numList.Add(width);
                numList.Add(height);
            }
            else if (conversely <= 0)
            {
                //(movePoint.X - mouseMovePoint.X)为宽比较
                double width = 0;
                if (mouseMovePoint.X < movePoint.X)
                {
                    if (isConversely2 == true)
                    {
                        width = _RasterImage.Width + (movePoint.X - mouseMovePoint.X);
                    }
                    else
                    {
                        width = _RasterImage.Width - (movePoint.X - mouseMovePoint.X);
                    }
                }
                else
                {
                    if (isConversely2 == true)
                    {
                        width = _RasterImage.Width - (mouseMovePoint.X - movePoint.X);
                    }
                    else
                    {
                        width = _RasterImage.Width + (mouseMovePoint.X - movePoint.X);
                    }
                }
                // Height follows from width in the same ratio.
                double height = width * _RasterImage.Height / _RasterImage.Width;
                numList.Add(width);
                numList.Add(height);
            }
            return numList;
        }

        //点到直线的哪个方向，有正负值
        public double PointToLineWhichSide(Vector2 vector2A, Vector2 vector2B, Vector2 vector2P)
        {
            return (vector2B.X - vector2A.X) * (vector2P.Y - vector2A.Y) - (vector2B.Y - vector2A.Y) * (vector2P.X - vector2A.X);
        }
        #endregion
    }
}
