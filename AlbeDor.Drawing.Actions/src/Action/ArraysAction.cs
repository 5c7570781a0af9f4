/*
 * Runs the interactive array commands and draws and grip-edits the array elements they produce.
 * ArrayExecCreate collects a selection and an array type, then hands off to ArrayRectExecCreate or
 * ArrayPolarExecCreate, which reuse the selection held in CurrentSelectElement. CreateLcArrayRect
 * and CreateLcArrayPolar shift the selected elements so their bounding-box center sits at the
 * origin, clone them into an anonymous block, remove the originals and insert one array element
 * built with fixed default counts and spacing. Grip editing is a two-phase cycle: SetDragGrip
 * records the grip name and position and a fresh clone of the array, DrawDragGrip applies the
 * change to that clone for the preview, and the final SetDragGrip call applies it to the real
 * element through Set. The grip name, drag position, change flag and preview clones are instance
 * state shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.Core.Elements.Basic;

namespace AlbeDor.Drawing.Actions.Action
{
    public class ArraysAction : ElementAction
    {
        /// <summary>
        /// Prompt tables for the commands. The methods below pick entries by index (0 for the type
        /// prompt, 1 for rectangular, 3 for polar) and steps by position, so reordering entries or
        /// steps changes which prompts they show.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]{
            new LcCreateMethod{
                Name = "ARRAY",
                Description = "阵列",
                Steps=new LcCreateStep[]
                {
                        new LcCreateStep{ Name = "Step0", Options = "ARRAY 选择对象: "},
                        new LcCreateStep{ Name = "Step1", Options = "ARRAY 输入阵列类型 [矩形(R) 路径(PA) 极轴(PO)]: "}
                }
            },
            new LcCreateMethod{
                Name = "ARRAYRECTANG",
                Description = "阵列矩形",
                Steps=new LcCreateStep[]
                {
                        new LcCreateStep{ Name = "Step0", Options = "ARRAYRECTANG 选择对象: "},
                        new LcCreateStep{ Name = "Step1", Options = "ARRAYRECTANG 选择夹点以编辑矩阵或 [关联(AS) 基点(B) 计数(COU) 间距(S) 列数(COL) 行数(R) 层数(L) 退出(X)]: "}
                }
            },
            new LcCreateMethod{
                Name = "ARRAYPATH",
                Description = "阵列路径",
                Steps=new LcCreateStep[]
                {
                        new LcCreateStep{ Name = "Step0", Options = "ARRAYPATH 选择对象: "},
                        new LcCreateStep{ Name = "Step1", Options = "ARRAYPATH 选择路径曲线: "},
                        new LcCreateStep{ Name = "Step2", Options = "ARRAYPATH 选择夹点以编辑矩阵或 [关联(AS) 方法(M) 基点(B) 切向(T) 项目(I) 行(R) 层(L) 对齐项目(A) z 方向(Z) 退出(X)]: "},
                }
            },
            new LcCreateMethod{
                Name = "ARRAYPOLAR",
                Description = "阵列环形",
                Steps=new LcCreateStep[]
                {
                        new LcCreateStep{ Name = "Step0", Options = "ARRAYPOLAR 选择对象: "},
                        new LcCreateStep{ Name = "Step1", Options = "ARRAYPOLAR 指定阵列的中心点或 [基点(B) 旋转轴(A)]: "},
                        new LcCreateStep{ Name = "Step2", Options = "ARRAYPOLAR 指定基点或 [关键点(K)]: "},
                        new LcCreateStep{ Name = "Step3", Options = "ARRAYPOLAR 指定源对象上的关键点作为基点: "},
                        new LcCreateStep{ Name = "Step4", Options = "ARRAYPOLAR 指定旋转轴上的第一个点: "},
                        new LcCreateStep{ Name = "Step5", Options = "ARRAYPOLAR 指定旋转轴上的第二个点: "},
                        new LcCreateStep{ Name = "Step6", Options = "ARRAYPOLAR 选择夹点以编辑矩阵或 [关联(AS) 基点(B) 项目(I) 项目间角度(A) 填充角度(F) 行(ROW) 层(L) 旋转项目(ROT) 退出(X)]: "}
                }
            }
        };

        #region 输入处理

        PointInputer PointInputer { get; set; }

        ElementSetInputer ElementSetInputer { get; set; }

        CmdTextInputer CmdTextInputer { get; set; }
        /// <summary>
        /// Elements picked across all selection prompts, kept without duplicates. A sub-command
        /// that finds it non-empty skips its own selection prompt and reuses these elements.
        /// </summary>
        List<LcElement> CurrentSelectElement { get; set; } //选中

        /// <summary>
        /// Read by CreateLcArrayPolar. It is assigned only when the polar command starts with a
        /// selection already held and the user picks a point.
        /// </summary>
        Vector2 PolarCenterPoint { get; set; } //环形中心点
        #endregion

        LcDocument LcDocument { get; set; }

        /// <summary>
        /// Preview clone of the rectangular array being grip-dragged. It is replaced on every
        /// SetDragGrip call and drawn by DrawDragGrip whenever it is non-null.
        /// </summary>
        LcArrayRect LcArrayRectang { get; set; } // 矩形阵列
        LcArrayPolar LcArrayPolar { get; set; } // 环形阵列
        /// <summary>
        /// Set on each in-progress drag call and cleared once DrawDragGrip has applied that
        /// position, so the preview is rebuilt once per new position rather than on every redraw.
        /// </summary>
        bool IsChange { get; set; } // 数据是否修改

        /// <summary>
        /// Name of the grip being dragged, which selects the branch in the two
        /// Drag...ChangeProperty methods. At drag end SetDragGrip does not set it, so the final
        /// update relies on the name stored by an earlier in-progress call.
        /// </summary>
        string ArrayGridName { get; set; }
        Vector2 ArrayPosition { get; set; }

        /// <summary>
        /// Registers three separate instances, built with the private constructor, as the element
        /// actions for the Arrays, ArrayRect and ArrayPolar element types. These instances do the
        /// drawing and grip work for existing arrays and have no inputers.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.Arrays = new ArraysAction();
            ElementActions.ArrayRect = new ArraysAction();
            ElementActions.ArrayPolar = new ArraysAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Arrays, ElementActions.Arrays);
            LcDocument.ElementActions.Add(BuiltinElementType.ArrayRect, ElementActions.ArrayRect);
            LcDocument.ElementActions.Add(BuiltinElementType.ArrayPolar, ElementActions.ArrayPolar);
        }

        /// <summary>
        /// Constructor for running a command: the inputers are bound to the given editor, and
        /// LcDocument is taken from the document runtime so new arrays are created in the active
        /// document.
        /// </summary>
        public ArraysAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Array");
            ElementSetInputer = new ElementSetInputer(docEditor);
            CmdTextInputer = new CmdTextInputer(docEditor);
            PointInputer = new PointInputer(docEditor, null);
            CurrentSelectElement = new List<LcElement>();
            LcDocument = this.docRt.Document;
        }
        /// <summary>
        /// Used only by Initilize to create the registry instances, which do not need inputers or a
        /// command prompt.
        /// </summary>
        private ArraysAction()
        {
        }
        /// <summary>
        /// Async void, so callers cannot await it. EndAction runs only after the loop exits without
        /// a sub-command; the rectangular or polar sub-command it starts runs its own StartCreating
        /// and EndAction instead.
        /// </summary>
        public async void ArrayExecCreate(string[] args = null)
        {
            // Creation mode is entered before any prompt, and every exit path below leaves it
            // through either Cancel or EndAction.
            await StartCreating();

            // The switch on Name has only a default branch, so every method name takes the same
            // path.
            var curMethod = CreateMethods[0];
            switch (curMethod.Name)
            {
                default:
                    {
                        const int idx0 = 0, idx1 = 1;
                        while (true)
                        {
                            var step0 = curMethod.Steps[idx0];
                            ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                            var result = await ElementSetInputer.Execute(step0.Options);
                            if (ElementSetInputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }

                            // The selection result arrives as ValueX and is cast to an element
                            // sequence. Items already in the list are skipped, so picking the same
                            // element twice keeps a single copy.
                            foreach (LcElement item in (IEnumerable<LcElement>)result.ValueX)
                            {
                                if (!CurrentSelectElement.Contains(item))
                                {
                                    CurrentSelectElement.Add(item);
                                }
                            }

                            // With nothing selected yet, the loop goes straight back to the
                            // selection prompt.
                            if (CurrentSelectElement.Count > 0)
                            {
                                var step1 = curMethod.Steps[idx1];
                                ElementSetInputer.InputSystem.DynamicInput.SetInputEditValue();
                                // The type prompt is read through the point inputer; only its
                                // Option keyword is examined here.
                                var OptionResult = await PointInputer.Execute(step1.Options, false);
                                if (PointInputer.isCancelled)
                                {
                                    Cancel();
                                    return;
                                }

                                // Options are compared in upper case, so typing "r" or "R" both
                                // choose the rectangular array.
                                if (OptionResult.Option != null && OptionResult.Option.ToUpper() == "R")
                                {
                                    // The sub-command is started without awaiting (it is async
                                    // void) and this method returns at once, so this method's
                                    // EndAction does not run; the sub-command finds
                                    // CurrentSelectElement non-empty and skips reselection.
                                    ArrayRectExecCreate(args);
                                    return;
                                }
                                else if (OptionResult.Option != null && OptionResult.Option.ToUpper() == "PA")
                                {
                                    // This break leaves the while loop, not the switch; the break
                                    // after the loop then leaves the switch and EndAction runs.
                                    break;
                                }
                                else if (OptionResult.Option != null && OptionResult.Option.ToUpper() == "PO")
                                {
                                    ArrayPolarExecCreate(args);
                                    return;
                                }
                                else if (OptionResult.Option == null || OptionResult.Option.Length <= 0)
                                {
                                    // An empty option ends the command the same way. Any other
                                    // unrecognized option falls through and loops back to the
                                    // selection prompt, keeping what was already selected.
                                    break;
                                }
                            }
                        }
                        break;
                    }
            }

            EndAction();
        }

        public async void ArrayRectExecCreate(string[] args = null)
        {
            await StartCreating();

            // Uses the ARRAYRECTANG prompts; only its selection step is shown to the user here.
            var curMethod = CreateMethods[1];
            switch (curMethod.Name)
            {
                default:
                    {
                        // When called from ArrayExecCreate the selection is already filled and
                        // this whole prompt block is skipped.
                        if (CurrentSelectElement.Count <= 0)
                        {
                            const int idx0 = 0;
                            // Repeats the selection prompt until at least one element is held, so
                            // CreateLcArrayRect never runs on an empty list from this path.
                            do
                            {
                                var step0 = curMethod.Steps[idx0];
                                ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                                var result = await ElementSetInputer.Execute(step0.Options);
                                if (ElementSetInputer.isCancelled)
                                {
                                    Cancel();
                                    return;
                                }

                                foreach (LcElement item in (IEnumerable<LcElement>)result.ValueX)
                                {
                                    if (!CurrentSelectElement.Contains(item))
                                    {
                                        CurrentSelectElement.Add(item);
                                    }
                                }
                            } while (CurrentSelectElement.Count <= 0);
                        }

                        // The array is built with the default layout at once; there is no prompt
                        // for counts or spacing, which are changed later through grips.
                        CreateLcArrayRect();
                        break;
                    }
            }

            EndAction();
        }

        public async void ArrayPolarExecCreate(string[] args = null)
        {
            await StartCreating();

            // Uses the ARRAYPOLAR prompt table; only its selection and center-point steps are used
            // here.
            var curMethod = CreateMethods[3];
            switch (curMethod.Name)
            {
                default:
                    {
                        // With no prior selection the user is asked for elements and the array is
                        // built immediately, without a center-point prompt.
                        if (CurrentSelectElement.Count <= 0)
                        {
                            const int idx0 = 0;
                            do
                            {
                                var step0 = curMethod.Steps[idx0];
                                var result = await ElementSetInputer.Execute(step0.Options);
                                if (ElementSetInputer.isCancelled)
                                {
                                    Cancel();
                                    return;
                                }

                                foreach (LcElement item in (IEnumerable<LcElement>)result.ValueX)
                                {
                                    if (!CurrentSelectElement.Contains(item))
                                    {
                                        CurrentSelectElement.Add(item);
                                    }
                                }
                            } while (CurrentSelectElement.Count <= 0);

                            CreateLcArrayPolar();
                        }
                        else
                        {
                            // With a selection already held (coming from ArrayExecCreate), the
                            // user is asked for the center point instead.
                            const int idx1 = 1;
                            var step1 = curMethod.Steps[idx1];
                            var OptionResult = await PointInputer.Execute(step1.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }

                            // A null result, or an option typed in place of a point, cancels the
                            // command instead of building around an unset center.
                            if (OptionResult == null || OptionResult.ValueX == null)
                            {
                                // Execution continues past Cancel and still reaches EndAction
                                // below.
                                Cancel();
                            }
                            else
                            {
                                // ValueX is cast to a Vector2 because the point inputer returned a
                                // picked point rather than an option.
                                PolarCenterPoint = (Vector2)OptionResult.ValueX;

                                CreateLcArrayPolar();
                            }
                        }

                        break;
                    }
            }

            EndAction();
        }

        /// <summary>
        /// 生成阵列
        /// </summary>
        public void CreateLcArrayRect()
        {
            // The array object is created through the document so it belongs to it before being
            // inserted into the active element set.
            LcArrayRect arrayRectang = LcDocument.CreateObject<LcArrayRect>();
            // The box starts empty and grows to cover every selected element. Its center becomes
            // the array's base point and its size sets the default spacing.
            Box2 bbox = Box2.Empty;
            foreach (var item in CurrentSelectElement)
            {
                bbox.Union(item.GetBoundingBox()); //求包围框
            }

            var lcBlock = new LcBlock();
            foreach (var item in CurrentSelectElement) //创建匿名图块
            {
                // Each source element is moved by minus the box center before being cloned, so the
                // block's content is centered on the origin to match its zero base point. The move
                // changes the source elements themselves, which are removed from the drawing
                // below.
                item.Translate(-bbox.Center); //阵列生成图块是中心点不正确，手动移动阵列
                lcBlock.Elements.Add(item.Clone());
            }

            lcBlock.BasePoint = Vector2.Zero;
            //设置数组对象属性
            arrayRectang.BaseLcBlock = lcBlock;
            // Placing the array's base point at the old box center puts the first copy back where
            // the selection was.
            arrayRectang.BasePoint = bbox.Center;
            // Defaults: 4 columns by 3 rows, 12 copies in all.
            arrayRectang.XNumber = 4;
            arrayRectang.YNumber = 3;
            // Building a point and subtracting the base point leaves just (width × 1.5, 0).
            // Example: a box from (10,20) to (30,60) has center (20,40) and width 20, so XVector
            // is (30,0), a gap of 10 between copies.
            arrayRectang.XVector = new Vector2(arrayRectang.BasePoint.X + bbox.Width * 1.5, arrayRectang.BasePoint.Y) - arrayRectang.BasePoint;
            // Same pattern vertically: with height 40 from the example above, YVector is (0,60).
            arrayRectang.YVector = new Vector2(arrayRectang.BasePoint.X, arrayRectang.BasePoint.Y + bbox.Height * 1.5) - arrayRectang.BasePoint;
            //删除源元素
            foreach (var item in CurrentSelectElement)
            {
                // The originals are taken out of the active set before the array is inserted, so
                // the result replaces the selection instead of sitting on top of it.
                vportRt.ActiveElementSet.RemoveElement(item);
            }
            //创建阵列
            arrayRectang.ResAllElements();
            vportRt.ActiveElementSet.InsertElement(arrayRectang);
        }

        /// <summary>
        /// 生成阵列
        /// </summary>
        public void CreateLcArrayPolar()
        {
            // Follows the same steps as CreateLcArrayRect: centered anonymous block, base point at
            // the selection's box center, originals removed, array inserted.
            LcArrayPolar arrayPolar = LcDocument.CreateObject<LcArrayPolar>();
            Box2 bbox = Box2.Empty;
            foreach (var item in CurrentSelectElement)
            {
                bbox.Union(item.GetBoundingBox()); //求包围框
            }

            var lcBlock = new LcBlock();
            foreach (var item in CurrentSelectElement) //创建匿名图块
            {
                item.Translate(-bbox.Center); //阵列生成图块是中心点不正确，手动移动阵列
                lcBlock.Elements.Add(item.Clone());
            }

            lcBlock.BasePoint = Vector2.Zero;
            //设置数组对象属性
            arrayPolar.BaseLcBlock = lcBlock;
            arrayPolar.BasePoint = bbox.Center;
            // Defaults: 6 copies at 60 degrees each, 6 × 60 = 360, a full circle.
            arrayPolar.PolarNumber = 6;
            arrayPolar.PolarUnitAngle = 60;
            // The center comes from the shared field, which is assigned only on the path that
            // prompted for a center point.
            arrayPolar.CenterPoint = PolarCenterPoint;
            //删除源元素
            foreach (var item in CurrentSelectElement)
            {
                vportRt.ActiveElementSet.RemoveElement(item);
            }
            //创建阵列
            arrayPolar.ResAllElements();
            vportRt.ActiveElementSet.InsertElement(arrayPolar);
        }

        /// <summary>
        /// 绘制阵列元素
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="element"></param>
        /// <param name="offset"></param>
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            // The array is drawn only through its generated children; each child is drawn by its
            // own element action after that action is bound to this action's viewport.
            var ary = (LcArray)element;
            foreach (var item in ary.Elements)
            {
                (item.RtAction as ElementAction).SetViewport(vportRt).Draw(canvas, item, offset);
            }
        }

        /// <summary>
        /// Same delegation as the offset overload, passing the transform matrix to each child
        /// instead.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var ary = (LcArray)element;
            foreach (var item in ary.Elements)
            {
                (item.RtAction as ElementAction).SetViewport(vportRt).Draw(canvas, item, matrix);
            }
        }

        /// <summary>
        /// Grip names must match the strings tested in the two Drag...ChangeProperty methods, since
        /// SetDragGrip stores the name and those methods branch on it.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            if (element is LcArrayRect)
            {
                LcArrayRect arrayRectang = element as LcArrayRect;
                var grips = new List<ControlGrip>();

                var gripBasePoint = new ControlGrip()
                {
                    Element = arrayRectang,
                    Name = "BasePoint",
                    Position = arrayRectang.BasePoint
                };

                // With a single column the spacing grip sits on the base point. Example: base
                // point (20,40), XVector (30,0) and 4 columns put it at (50,40), the second
                // column.
                var gripXVector = new ControlGrip()
                {
                    Element = arrayRectang,
                    Name = "XVector",
                    Position = arrayRectang.XNumber == 1 ? arrayRectang.BasePoint : (arrayRectang.BasePoint + arrayRectang.XVector)
                };

                var gripYVector = new ControlGrip()
                {
                    Element = arrayRectang,
                    Name = "YVector",
                    Position = arrayRectang.YNumber == 1 ? arrayRectang.BasePoint : (arrayRectang.BasePoint + arrayRectang.YVector)
                };

                var gripXEndPoint = new ControlGrip()
                {
                    Element = arrayRectang,
                    Name = "XEndPoint",
                    Position = arrayRectang.XEndPoint
                };

                var gripYEndPoint = new ControlGrip()
                {
                    Element = arrayRectang,
                    Name = "YEndPoint",
                    Position = arrayRectang.YEndPoint
                };

                var gripEndPoint = new ControlGrip()
                {
                    Element = arrayRectang,
                    Name = "EndPoint",
                    Position = arrayRectang.EndPoint
                };
                //添加控制点
                grips.Add(gripBasePoint);
                grips.Add(gripXVector);
                grips.Add(gripYVector);
                grips.Add(gripXEndPoint);
                grips.Add(gripYEndPoint);
                grips.Add(gripEndPoint);
                //选中绘制夹点处理的阵列
                if (element.Parent is LcGroup)
                {
                    var arrayRectEle = (LcArrayRect)element;
                    arrayRectEle.IsSelected = true;
                    arrayRectEle.IsSelectChange = true;
                    arrayRectEle.DirtyType = DirtyType.UpdateRenderData;
                }

                return grips.ToArray();
            }
            else if (element is LcArrayPolar)
            {
                // Polar arrays expose four grips: base point, center, the end of the first step
                // angle, and the end of the whole array.
                LcArrayPolar arrayPolar = element as LcArrayPolar;
                var grips = new List<ControlGrip>();
                //基点
                var gripBasePoint = new ControlGrip()
                {
                    Element = arrayPolar,
                    Name = "BasePoint",
                    Position = arrayPolar.BasePoint
                };
                //中心点
                var gripCenterPoint = new ControlGrip()
                {
                    Element = arrayPolar,
                    Name = "CenterPoint",
                    Position = arrayPolar.CenterPoint
                };
                //等分角度结束点路径中心点到结束点
                var gripPolarEndPoint = new ControlGrip()
                {
                    Element = arrayPolar,
                    Name = "PolarEndPoint",
                    Position = arrayPolar.PolarEndPoint
                };
                //阵列结束点
                var gripEndPoint = new ControlGrip()
                {
                    Element = arrayPolar,
                    Name = "EndPoint",
                    Position = arrayPolar.EndPoint
                };

                //添加控制点
                grips.Add(gripBasePoint);
                grips.Add(gripCenterPoint);
                grips.Add(gripPolarEndPoint);
                grips.Add(gripEndPoint);
                //选中绘制夹点处理的阵列
                if (element.Parent is LcGroup)
                {
                    var arrayPolarEle = (LcArrayPolar)element;
                    arrayPolarEle.IsSelected = true;
                    arrayPolarEle.IsSelectChange = true;
                    arrayPolarEle.DirtyType = DirtyType.UpdateRenderData;
                }

                return grips.ToArray();
            }


            // Any other element type gets an empty grip array.
            return new List<ControlGrip>().ToArray();
        }

        /// <summary>
        /// Every call, the end call included, replaces the preview clone with a fresh clone of the
        /// real element. In-progress calls only record the grip name and position for DrawDragGrip;
        /// the end call applies the final position to the real element with isSet true.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            if (element is LcArrayRect)
            {
                LcArrayRect arrayRectang = element as LcArrayRect;
                // Because the clone is fresh on each call, every preview applies the drag to an
                // untouched copy of the original, so offsets such as the base-point move never
                // build up over the drag.
                LcArrayRectang = (LcArrayRect)arrayRectang.Clone();

                if (!isEnd) //拖动中
                {
                    ArrayGridName = grip.Name;
                    ArrayPosition = position;
                    IsChange = true;
                }
                else//拖动结束
                {
                    Vector2 endDragPosition = position;
                    DragLcArrayRectChangeProperty(endDragPosition, arrayRectang, true);// 改变属性
                }
            }
            if (element is LcArrayPolar)
            {
                LcArrayPolar arrayPolar = element as LcArrayPolar;
                LcArrayPolar = (LcArrayPolar)arrayPolar.Clone();
                if (!isEnd) //拖动中
                {
                    ArrayGridName = grip.Name;
                    ArrayPosition = position;
                    IsChange = true;
                }
                else//拖动结束
                {
                    Vector2 endDragPosition = position;
                    DragLcArrayPolarChangeProperty(endDragPosition, arrayPolar, true);// 改变属性
                }
            }
        }

        /// <summary>
        /// Draws the drag preview. The recorded position is applied to the clone with isSet false,
        /// so properties are assigned directly on the clone instead of going through Set, and its
        /// copies are then regenerated.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (LcArrayRectang != null)
            {
                Vector2 offset = new Vector2(0, 0);
                if (IsChange)
                {
                    DragLcArrayRectChangeProperty(ArrayPosition, LcArrayRectang, false);// 改变视图属性数据
                    LcArrayRectang.ResAllElements();
                    IsChange = false;
                }
                // A zero offset is passed because the drag has already been applied to the clone's
                // own properties.
                Draw(canvas, LcArrayRectang, offset);
            }
            if (LcArrayPolar != null)
            {
                Vector2 offset = new Vector2(0, 0);
                if (IsChange)
                {
                    DragLcArrayPolarChangeProperty(ArrayPosition, LcArrayPolar, false);// 改变属性数据
                    LcArrayPolar.ResAllElements();
                    IsChange = false;
                }
                Draw(canvas, LcArrayPolar, offset);
            }
        }
        /// <summary>
        /// 播放矩形阵列动态视口数据
        /// </summary>
        /// <param name="dragposition">拖拽位置</param>
        /// <param name="lcArrayRectang">矩形阵列对象</param>
        /// <param name="isSet">是否设置属性数据</param>
        public void DragLcArrayRectChangeProperty(Vector2 dragposition, LcArrayRect lcArrayRectang, bool isSet)
        {
            // Both branches move the whole array by the drag position minus the current base
            // point, e.g. base (20,40) dragged to (25,45) moves it by (5,5).
            if (ArrayGridName == "BasePoint")
            {
                if (isSet)
                {
                    double x = dragposition.X - lcArrayRectang.BasePoint.X;
                    double y = dragposition.Y - lcArrayRectang.BasePoint.Y;
                    lcArrayRectang.Translate(x, y);
                }
                else
                {
                    Vector2 off = dragposition - lcArrayRectang.BasePoint;
                    lcArrayRectang.Translate(off.X, off.Y);
                }
            }
            if (ArrayGridName == "XVector")
            {
                // Only the horizontal distance is kept, so the column vector stays horizontal:
                // base (20,40) dragged to (70,55) gives XVector (50,0); dragging left of the base
                // gives a negative X.
                Vector2 vector = new Vector2(dragposition.X - lcArrayRectang.BasePoint.X, 0);
                if (isSet)
                {
                    lcArrayRectang.Set(xVector: vector);
                }
                else
                {
                    lcArrayRectang.XVector = vector;
                }
            }
            if (ArrayGridName == "YVector")
            {
                // Only the vertical distance is kept, so the row vector stays vertical.
                double h = dragposition.Y - lcArrayRectang.BasePoint.Y;
                Vector2 vector = new Vector2(0, h);
                if (isSet)
                {
                    lcArrayRectang.Set(yVector: vector);
                }
                else
                {
                    lcArrayRectang.YVector = vector;
                }
            }
            if (ArrayGridName == "XEndPoint")
            {
                // Columns are added or removed by how far the drag passes the current last column,
                // in whole spacings. The int cast truncates toward zero.
                double width_x = dragposition.X - lcArrayRectang.XEndPoint.X;
                int countx_source = lcArrayRectang.XNumber;
                int count_x = 0;
                if (width_x < 0)
                {
                    // Example with 4 columns and XVector.X 30: a drag 10 units left gives 4 + 0 −
                    // 1 = 3, so any leftward drag drops at least one column, while a drag 45 units
                    // right gives 4 + 1 = 5.
                    count_x = countx_source + (int)(width_x / lcArrayRectang.XVector.X) - 1;
                }
                else
                {
                    count_x = countx_source + (int)(width_x / lcArrayRectang.XVector.X);
                }
                // Counts never go below one.
                if (count_x < 1)
                    count_x = 1;
                if (isSet)
                {
                    lcArrayRectang.Set(xNumber: count_x);
                }
                else
                {
                    lcArrayRectang.XNumber = count_x;
                }
            }
            if (ArrayGridName == "YEndPoint")
            {
                // Same rule as the column count, applied to YNumber with YVector.Y.
                double height_y = dragposition.Y - lcArrayRectang.YEndPoint.Y;
                int county_source = lcArrayRectang.YNumber;
                int count_y = 0;
                if (height_y < 0)
                {
                    count_y = county_source + (int)(height_y / lcArrayRectang.YVector.Y) - 1;
                }
                else
                {
                    count_y = county_source + (int)(height_y / lcArrayRectang.YVector.Y);
                }
                if (count_y < 1)
                    count_y = 1;
                if (isSet)
                {
                    lcArrayRectang.Set(yNumber: count_y);
                }
                else
                {
                    lcArrayRectang.YNumber = count_y;
                }
            }
            // The corner grip changes both counts, columns first and then rows, each with the same
            // truncation and clamp as the single-axis grips.
            if (ArrayGridName == "EndPoint")
            {
                double width_x = dragposition.X - lcArrayRectang.XEndPoint.X;
                int countx_source = lcArrayRectang.XNumber;
                int count_x = 0;
                if (width_x < 0)
                {
                    count_x = countx_source + (int)(width_x / lcArrayRectang.XVector.X) - 1;
                }
                else
                {
                    count_x = countx_source + (int)(width_x / lcArrayRectang.XVector.X);
                }
                if (count_x < 1)
                    count_x = 1;

                if (isSet)
                {
                    lcArrayRectang.Set(xNumber: count_x);
                }
                else
                {
                    lcArrayRectang.XNumber = count_x;
                }
                double height_y = dragposition.Y - lcArrayRectang.YEndPoint.Y;
                int county_source = lcArrayRectang.YNumber;
                int count_y = 0;
                if (height_y < 0)
                {
                    count_y = county_source + (int)(height_y / lcArrayRectang.YVector.Y) - 1;
                }
                else
                {
                    count_y = county_source + (int)(height_y / lcArrayRectang.YVector.Y);
                }
                if (count_y < 1)
                    count_y = 1;
                if (isSet)
                {
                    lcArrayRectang.Set(yNumber: count_y);
                }
                else
                {
                    lcArrayRectang.YNumber = count_y;
                }
            }
            // Both the preview and the real element are flagged for render update and get their
            // bounding box reset after any grip change.
            lcArrayRectang.DirtyType = DirtyType.UpdateRenderData;
            lcArrayRectang.ResetBoundingBox();
        }

        /// <summary>
        /// 播放环形阵列动态视口数据
        /// </summary>
        /// <param name="dragposition">拖拽位置</param>
        /// <param name="lcArrayPolar">环形阵列对象</param>
        /// <param name="isSet">是否设置属性数据</param>
        public void DragLcArrayPolarChangeProperty(Vector2 dragposition, LcArrayPolar lcArrayPolar, bool isSet)
        {
            if (ArrayGridName == "CenterPoint")
            {
                // Offset from the current center to the drag position. With isSet the base point
                // is shifted by the same offset so it keeps its place relative to the new center.
                Vector2 offset = dragposition - lcArrayPolar.CenterPoint;
                if (isSet)
                {
                    Vector2 basePoint = new Vector2(lcArrayPolar.BasePoint.X + offset.X, lcArrayPolar.BasePoint.Y + offset.Y);
                    lcArrayPolar.Set(basePoint: basePoint, centerPoint: dragposition);
                }
                else
                {
                    lcArrayPolar.CenterPoint = dragposition;
                    lcArrayPolar.Translate(offset.X, offset.Y);
                }
            }
            if (ArrayGridName == "BasePoint")
            {
                if (isSet)
                {
                    lcArrayPolar.Set(basePoint: dragposition);
                }
                else
                {
                    lcArrayPolar.BasePoint = dragposition;
                }
            }
            if (ArrayGridName == "PolarEndPoint")
            {
                var line2d = new Line2d(lcArrayPolar.CenterPoint, dragposition);
                // Angle given by Line2d.AngleTo for the line from the center to the drag position,
                // measured with the center and base point.
                double angle = line2d.AngleTo(lcArrayPolar.CenterPoint, lcArrayPolar.BasePoint);//计算角度

                //修改逻辑，计算幅值角度，除以阵列个数，大于则不赋值改变值

                double endAngle = 360 / lcArrayPolar.PolarNumber;//每个阵列角度
                // A larger angle returns early, leaving the unit angle unchanged and skipping the
                // render flag and bounding-box reset at the end.
                if (angle > endAngle)
                    return;
                if (isSet)
                {
                    lcArrayPolar.Set(polarUnitAngle: angle);
                }
                else
                {
                    lcArrayPolar.PolarUnitAngle = angle;
                }
            }
            if (ArrayGridName == "EndPoint")
            {
                var line2d = new Line2d(lcArrayPolar.CenterPoint, dragposition);
                // Here the angle is measured against the array's current end point, so it is the
                // extra turn beyond the last copy.
                double angle = line2d.AngleTo(lcArrayPolar.CenterPoint, lcArrayPolar.EndPoint);//计算角度
                int angle_source = lcArrayPolar.PolarNumber;
                int count = 0;
                // Example with 6 copies at 60 degrees: an angle of 130 gives 6 + 2 = 8, and −20
                // gives 6 + 0 − 1 = 5, so any turn backwards drops at least one copy.
                if (angle < 0)
                {
                    count = angle_source + (int)(angle / lcArrayPolar.PolarUnitAngle) - 1;
                }
                else
                {
                    count = angle_source + (int)(angle / lcArrayPolar.PolarUnitAngle);
                }
                // At least one copy is always kept.
                if (count < 1)
                    count = 1;

                if (isSet)
                {
                    lcArrayPolar.Set(polarNumber: count);
                }
                else
                {
                    lcArrayPolar.PolarNumber = count;
                }
            }
            lcArrayPolar.DirtyType = DirtyType.UpdateRenderData;
            lcArrayPolar.ResetBoundingBox();
        }

        /// <summary>
        /// Stores the command name before starting the base action so it is already set when the
        /// base StartAction runs.
        /// </summary>
        public void StartAction(string excuteName)
        {
            currExcuteName = excuteName;
            StartAction();
        }

        /// <summary>
        /// Restores the viewport to plain selection: drawers, status, prompt, current action,
        /// cursor and the command-center flag are reset.
        /// </summary>
        public void EndAction()
        {
            vportRt.SetTransformDrawer(null);
            vportRt.ClearStatus();
            //为了清除命令窗口的上一个命令内容，先登记后清除
            commandCtrl.Prompt(string.Empty);
            vportRt.CancelCurrentAction();
            vportRt.CurrentAction = null;
            vportRt.CursorType = LcCursorType.SelectElement;
            vportRt.CursorAddon = CursorAddonType.None;
            vportRt.CommandCenter.InAction = false;

            //退出当前命令
            if (DocumentManager.ActiveActionExcute != null)
            {
                base.Cancel();
            }

            // Any selection left from the command is dropped together with its grips and dragging
            // state.
            if (docRt.Action.SelectedElements.Count > 0)
            {

                docRt.Action.SetSelectsToDragging(false);
                vportRt.ClearElementGrips();
                docRt.Action.ClearSelects();
            }
        }

        /// <summary>
        /// Cancels the base action, clears the creation drawer and leaves creation mode entered by
        /// StartCreating. The command methods call it on every cancelled prompt.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            vportRt.SetCreateDrawer(null);
            EndCreating();
        }

    }
}
