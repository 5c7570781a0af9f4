/*
 * Supplies the table element's interactive commands and rendering. It creates a table from a
 * dialog and a picked point, edits the title or cell text, merges and splits cells, and inserts or
 * removes rows and columns. It also draws the table, previews edits under the cursor, and exposes
 * grips, ribbon buttons and property-panel entries. Each edit command sets Status, takes the first
 * selected element as auxTable, runs StartCreating, and loops on PointInputer prompts until a
 * usable pick or a cancel. It then applies one LcTable operation and clears auxTable and
 * PointInputer before EndCreating. DrawTemp reads Status, auxTable, PointInputer and firstLoc to
 * paint a translucent highlight while a command is waiting for input. SetDragGrip records drag
 * progress for DrawDragGrip and only changes the table on the final call.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

using C = AlbeDor.Runtime.Constants;

namespace AlbeDor.Drawing.Actions.Action
{
    //表格
    public class TableAction : ElementAction
    {
        /// <summary>
        /// Table the running edit command works on, taken from the first selected element. DrawTemp
        /// reads it for previews. It is set back to null when a command finishes or is cancelled.
        /// </summary>
        public AlbeDor.Core.Elements.LcTable auxTable;
        /// <summary>
        /// Drag state stored by non-final SetDragGrip calls. DrawDragGrip reads it to preview the
        /// drag.
        /// </summary>
        LcTable _table;
        ControlGrip _grip;
        Vector2 _position;

        public AlbeDor.Core.LcDocument Document { get; set; }
        /// <summary>
        /// Inputer of the running command. DrawTemp reads its InputP as the cursor point, and a
        /// null value means no preview is drawn.
        /// </summary>
        protected PointInputer PointInputer;

        /// <summary>
        /// Chooses the DrawTemp preview: "Merge", "Split", "EditRow" or "EditCol". Any other value,
        /// such as the initial one or "TextEdit", draws no preview.
        /// </summary>
        protected string Status = "Creat";
        /// <summary>
        /// Row and column of the first merge corner. (-1, -1) means not picked yet, which is also
        /// the value GetRowAndCol results are compared against for a miss.
        /// </summary>
        ValueTuple<int, int> firstLoc = new ValueTuple<int, int> ( -1, -1 );
        ValueTuple<int, int> lastLoc = new ValueTuple<int, int> ( -1, -1 );
        ValueTuple<int, int> splitLoc = new ValueTuple<int, int>(-1, -1);
        /// <summary>
        /// Parameterless form is used only for the shared instance built in Initilize.
        /// </summary>
        public TableAction() { }
        /// <summary>
        /// Caches the editor's document for later use.
        /// </summary>
        public TableAction(IDocumentEditor docEditor) : base(docEditor)
        {
            Document = docRt.Document;
        }

        /// <summary>
        /// Registers one shared instance under BuiltinElementType.Table so the document can find
        /// the table's element action.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.Table = new TableAction();
            AlbeDor.Core.LcDocument.ElementActions.Add(AlbeDor.Core.BuiltinElementType.Table, ElementActions.Table);
        }


        /// <summary>
        /// Asks for table settings in a dialog, then for an insertion point, then builds and
        /// inserts the table. Leaving the dialog with anything other than OK, cancelling the pick,
        /// or giving no point all end in Cancel without inserting anything.
        /// </summary>
        public async void ExecCreate(string[] args)
        {
            await StartCreating();

            //选择表格类型【表头/数据/数据表头】
            ITableWindow tableWin = (ITableWindow)AppRuntime.UISystem.CreateWindow("TableWindow");
            if (AppRuntime.UISystem.ShowDialog(tableWin, null) == LcDialogResult.OK)
            {
                PointInputer putInPoint = new PointInputer(docEditor);
                putInPoint.InputSystem.DynamicInput.SetInputCoordinate();
                InputResult result = await putInPoint.Execute("选择插入点");
                if (result.IsCancelled)
                {
                    Cancel();
                    return;
                }

                // A pick that returns no point still cancels, because the table needs a location.
                if (result.ValueX == null)
                {
                    Cancel();
                    return;
                }

                // The picked point becomes the table location. Text, row count, column count, row
                // height and column width come from the dialog as entered.
                AlbeDor.Core.Elements.LcTable table = new AlbeDor.Core.Elements.LcTable((Vector2)result.ValueX,
                    tableWin.TextString, tableWin.RowNum, tableWin.ColNum, tableWin.RowHeight, tableWin.ColWidth);

                // The table is initialized against the document before it is added to the active
                // element set.
                table.Initilize(docRt.Document);
                vportRt.ActiveElementSet.InsertElement(table);
            }
            else
            {
                Cancel();
                return;
            }

            // The point was picked through a local inputer, so this only clears a field left over
            // from an earlier command.
            PointInputer = null;
            EndCreating();
        }

        /// <summary>
        /// Edits the text of the title or of one cell in a dialog placed over that text. One
        /// argument selects the title. Otherwise the first two arguments are parsed as row and
        /// column, fitting the two command forms GetDoubleClickCmd returns.
        /// </summary>
        public async void ExecTextEdit(string[] args)
        {
            // Set before StartCreating. DrawTemp has no branch for this status, so no preview
            // appears.
            Status = "TextEdit";

            await StartCreating();

            // Cancels unless something is selected and the first selected element is an LcTable.
            if (docRt.Action.SelectedElements.Count() == 0 || !(docRt.Action.SelectedElements[0] is LcTable))
            {
                Cancel();
                return;
            }

            var table = docRt.Action.SelectedElements[0] as LcTable;
            //检查位置
            Vector2 location = new Vector2();
            LcTableCell cell = null;
            int row = -1;
            int col = -1;
            // Example: arguments {"Title"} choose the title. Arguments {"2","3"} choose
            // Cells[2,3]. int.Parse throws on a non-numeric argument.
            if (args.Length == 1)
            {
                //标题行文字
                cell = table.Title;
                // Title text location is relative to the table location. Cell text, further down,
                // also adds TitleOffset, matching the translation Draw applies to cells.
                location = vportRt.ConvertWcsToSrc(cell.Text.Location + table.Location);
            }
            else
            {
                row = int.Parse(args[0]);
                col = int.Parse(args[1]);
                cell = table.Cells[row, col];
                location = vportRt.ConvertWcsToSrc(cell.Text.Location + table.TitleOffset + table.Location);
            }

            // Converted from world to viewport coordinates and then to screen coordinates, so the
            // dialog opens over the text being edited.
            location = vportRt.Control.PointToScreen(location);

            //编辑文字
            ITextEditWindow textWin = (ITextEditWindow)AppRuntime.UISystem.CreateWindow("TextEditWindow", cell.Text.TextString);
            textWin.SetLocation((int)location.X, (int)location.Y);

            // Only an explicit Cancel result aborts. Any other result writes the dialog text into
            // the cell.
            if (AppRuntime.UISystem.ShowDialog(textWin, null) == LcDialogResult.Cancel)
            {
                Cancel();
                return;
            }

            //handle string
            string str = textWin.TextString;

            cell.SetString(str);

            auxTable = null;
            PointInputer = null;
            EndCreating();
        }

        /// <summary>
        /// Merges the rectangular block of cells between two picked corners. While the second
        /// corner is pending, DrawTemp previews the block using firstLoc.
        /// </summary>
        public async void ExecMergeCell(string[] args)
        {
            Status = "Merge";
            // Resets the first corner so DrawTemp shows nothing until a cell is actually picked.
            firstLoc = (-1, -1);

            // Set before StartCreating so the preview has a table as soon as input starts.
            auxTable = docRt.Action.SelectedElements[0] as AlbeDor.Core.Elements.LcTable;

            await StartCreating();

            PointInputer = new PointInputer(docEditor);
            // Orthogonal mode is saved, switched off only for the second pick, and restored right
            // after it, so the second corner can lie diagonally from the first.
            var oldOrtho = ViewportRuntime.IsOrthogonality;

            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            var result1 = await PointInputer.Execute("点取第一个角点");
            if (result1.IsCancelled || result1.ValueX == null)
            {
                Cancel();
                return;
            };

            Vector2 fPos = (Vector2)result1.ValueX;
            firstLoc = auxTable.GetRowAndCol(fPos);
            // A first pick outside every cell cancels the command.
            if (firstLoc == (-1, -1))
            {
                Cancel();
                return;
            }

            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            ViewportRuntime.IsOrthogonality = false;

            var result2 = await PointInputer.Execute("点取另一个角点");
            ViewportRuntime.IsOrthogonality = oldOrtho;

            if (result2.IsCancelled || result2.ValueX == null)
            {
                Cancel();
                return;
            };

            Vector2 lPos = (Vector2)result2.ValueX;
            lastLoc = auxTable.GetRowAndCol(lPos);

            // A second pick that misses the table, or lands on the same cell as the first,
            // cancels. A single cell is never merged.
            if (lastLoc == (-1, -1) || lastLoc == firstLoc)
            {
                Cancel();
                return;
            }

            // Normalizes the corners. Example: firstLoc (3,1) and lastLoc (1,4) give rows 1..3 and
            // columns 1..4, so the pick order does not matter.
            int fr = Math.Min(firstLoc.Item1, lastLoc.Item1);
            int lr = Math.Max(firstLoc.Item1, lastLoc.Item1);
            int fc = Math.Min(firstLoc.Item2, lastLoc.Item2);
            int lc = Math.Max(firstLoc.Item2, lastLoc.Item2);

            // Arguments are the top-left row and column followed by the bottom-right row and
            // column.
            auxTable.MergeCell(fr, fc, lr, lc);

            auxTable = null;
            PointInputer = null;
            EndCreating();

        }

        /// <summary>
        /// Splits one picked cell and repeats the prompt until a split succeeds. Cancelling,
        /// picking no point, or picking outside the table ends the whole command with Cancel.
        /// </summary>
        public async void ExecSplitCell(string[] args)
        {
            Status = "Split";

            auxTable = docRt.Action.SelectedElements[0] as AlbeDor.Core.Elements.LcTable;

            await StartCreating();

            PointInputer = new PointInputer(docEditor);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            var result = false;

            // Orthogonal mode is saved once, switched off for every prompt, and restored after
            // each one.
            var oldOrtho = ViewportRuntime.IsOrthogonality;
            while (true)
            {
                ViewportRuntime.IsOrthogonality = false;

                InputResult ir = await PointInputer.Execute("请点取需要拆分的单元格<退出>");
                ViewportRuntime.IsOrthogonality = oldOrtho;

                if (ir.IsCancelled || ir.ValueX == null)
                {
                    Cancel();
                    return;
                };

                Vector2 aPos = (Vector2)ir.ValueX;
                splitLoc = auxTable.GetRowAndCol(aPos);

                // Unlike the row and column commands, a pick that misses the table cancels here
                // instead of asking again.
                if (splitLoc == (-1, -1))
                {
                    Cancel();
                    return;
                }

                // SplitCell returns false when the cell cannot be split. The loop then shows a
                // warning and asks again.
                result = auxTable.SplitCell(splitLoc.Item1, splitLoc.Item2);

                if (result)
                {
                    break;
                }
                else
                {
                    AppRuntime.UISystem.ShowMessageBox("该单元格无法拆分", "表格", LcMessageBoxButtons.OK, LcMessageBoxIcon.Warning);
                    continue;
                }
            }

            auxTable = null;
            PointInputer = null;
            EndCreating();

        }

        /// <summary>
        /// Inserts one row next to a picked row. Keyword options switch between before and after
        /// and turn on copying of the picked row before the click.
        /// </summary>
        public async void ExecInsertRow(string[] args)
        {
            Status = "EditRow";

            // Defaults are insert before, as an empty row.
            var isBefore = true;
            var isCopy = false;

            auxTable = docRt.Action.SelectedElements[0] as AlbeDor.Core.Elements.LcTable;

            await StartCreating();

            PointInputer = new PointInputer(docEditor);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();

            string prompt;
            while (true)
            {
                // The prompt names the current side and offers the other one under option A, so
                // its wording tracks isBefore.
                if (isBefore)
                {
                    prompt = "请点取一表行以(在本行之前)插入新行或 [在本行之后插入(A) 复制当前行(S)]<退出>:";
                }
                else
                {
                    prompt = "请点取一表行以(在本行之后)插入新行或 [在本行之前插入(A) 复制当前行(S)]<退出>:";
                }

                InputResult ir = await PointInputer.Execute(prompt);
                if (ir.IsCancelled)
                {
                    Cancel();
                    return;
                }

                // No point was given. "A" flips the side and clears the copy flag, "S" sets the
                // copy flag, any other keyword prints a notice and asks again, and an empty input
                // cancels.
                if (ir.ValueX == null)
                {
                    if (ir.Option != null)
                    {
                        if (ir.Option == "A")
                        {
                            isBefore = !isBefore;
                            isCopy = false;
                            continue;
                        }
                        else if (ir.Option == "S")
                        {
                            isCopy = true;
                            continue;
                        }
                        else
                        {
                            commandCtrl.WriteInfo("需要点或选项关键字。");
                            continue;
                        }
                    }
                    else
                    {
                        Cancel();
                        return;
                    }
                }

                Vector2 result = (Vector2)ir.ValueX;
                // GetRow returns -1 for a point outside every row, and the loop then asks again
                // silently.
                int row = auxTable.GetRow(result);
                if (row == -1)
                {
                    continue;
                }
                else
                {
                    // Example: pressing A, then S, then clicking row 2 calls InsertRow(2, false,
                    // true), a copy of row 2 inserted after it.
                    auxTable.InsertRow(row, isBefore, isCopy);
                    break;
                }
            }

            auxTable = null;
            PointInputer = null;
            EndCreating();

        }

        /// <summary>
        /// Removes one picked row. A click outside all rows asks again. An empty input leaves the
        /// loop and ends normally through EndCreating instead of Cancel.
        /// </summary>
        public async void ExecRemoveRow(string[] args)
        {
            Status = "EditRow";

            auxTable = docRt.Action.SelectedElements[0] as AlbeDor.Core.Elements.LcTable;
            await StartCreating();

            PointInputer = new PointInputer(docEditor);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();

            string prompt = "请点取要删除的表行<退出>:";

            while (true)
            {
                InputResult ir = await PointInputer.Execute(prompt);
                if (ir.IsCancelled)
                {
                    Cancel();
                    return;
                }

                if (ir.ValueX == null)
                {
                    // Any keyword is rejected with a notice, since this command takes no options.
                    if (ir.Option != null)
                    {
                        commandCtrl.WriteInfo("点无效。");
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                Vector2 result = (Vector2)ir.ValueX;
                int row = auxTable.GetRow(result);
                if (row == -1)
                {
                    continue;
                }
                else
                {
                    auxTable.RemoveRow(row);
                    break;
                }
            }

            auxTable = null;
            PointInputer = null;
            EndCreating();
        }

        /// <summary>
        /// Column counterpart of ExecInsertRow with the same option handling. A toggles before and
        /// after and clears copying, S turns on copying.
        /// </summary>
        public async void ExecInsertCol(string[] args)
        {
            Status = "EditCol";

            var isBefore = true;
            var isCopy = false;

            auxTable = docRt.Action.SelectedElements[0] as AlbeDor.Core.Elements.LcTable;

            await StartCreating();

            PointInputer = new PointInputer(docEditor);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();

            string prompt;
            while (true)
            {
                if (isBefore)
                {
                    prompt = "请点取一表列以(在本列之前)插入新列或 [在本列之后插入(A) 复制当前列(S)]<退出>:";
                }
                else
                {
                    prompt = "请点取一表列以(在本列之后)插入新列或 [在本列之前插入(A) 复制当前列(S)]<退出>:";
                }

                InputResult ir = await PointInputer.Execute(prompt);
                if (ir.IsCancelled)
                {
                    Cancel();
                    return;
                }

                if (ir.ValueX == null)
                {
                    if (ir.Option != null)
                    {
                        if (ir.Option == "A")
                        {
                            isBefore = !isBefore;
                            isCopy = false;
                            continue;
                        }
                        else if (ir.Option == "S")
                        {
                            isCopy = true;
                            continue;
                        }
                        else
                        {
                            commandCtrl.WriteInfo("需要点或选项关键字。");
                            continue;
                        }
                    }
                    else
                    {
                        Cancel();
                        return;
                    }
                }

                Vector2 result = (Vector2)ir.ValueX;
                // GetCol returns -1 outside every column, and the prompt repeats.
                int col = auxTable.GetCol(result);
                if (col == -1)
                {
                    continue;
                }
                else
                {
                    auxTable.InsertCol(col, isBefore, isCopy);
                    break;
                }
            }

            auxTable = null;
            PointInputer = null;
            EndCreating();

        }

        /// <summary>
        /// Removes one picked column. A miss asks again, and an empty input ends normally without a
        /// change.
        /// </summary>
        public async void ExecRemoveCol(string[] args)
        {
            Status = "EditCol";

            auxTable = docRt.Action.SelectedElements[0] as AlbeDor.Core.Elements.LcTable;

            await StartCreating();

            PointInputer = new PointInputer(docEditor);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();

            string prompt = "请点取要删除的表列<退出>:";

            while (true)
            {
                InputResult ir = await PointInputer.Execute(prompt);
                if (ir.IsCancelled)
                {
                    Cancel();
                    return;
                }

                if (ir.ValueX == null)
                {
                    if (ir.Option != null)
                    {
                        commandCtrl.WriteInfo("点无效。");
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                Vector2 result = (Vector2)ir.ValueX;
                int col = auxTable.GetCol(result);
                if (col == -1)
                {
                    continue;
                }
                else
                {
                    auxTable.RemoveCol(col);
                    break;
                }
            }

            auxTable = null;
            PointInputer = null;
            EndCreating();
        }

        #region 编辑
        /// <summary>
        /// Clears the command fields after the base cancel. Status is left as it is, but every
        /// DrawTemp branch also needs PointInputer to be non-null, so the preview stops.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            auxTable = null;
            PointInputer = null;
        }

        #endregion

        #region 绘制
        /// <summary>
        /// Turns the offset into a translation matrix and uses the matrix overload.
        /// </summary>
        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            Draw(canvas, element, new Matrix3().SetTranslateVector(offset));
        }

        /// <summary>
        /// Draws the table in its own coordinates by combining the caller's matrix with
        /// table.Matrix. The title sits at that origin, and the cells are drawn after a further
        /// TitleOffset translation.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            LcTable table = element as LcTable;
            LcPaint pen = GetDrawPen(table, true);
            matrix = matrix * table.Matrix;
            if (!table.IsTitleHide)
            {
                // The title frame draws its top and two side edges here. No bottom edge is drawn
                // for it in this block.
                if (!table.IsTitleBorderHide)
                {
                    canvas.DrawLine(pen, table.Title.Location, table.Title.Location + new Vector2(table.Title.Width, 0), matrix);
                    canvas.DrawLine(pen, table.Title.Location, table.Title.Location + new Vector2(0, -table.Title.Height), matrix);
                    canvas.DrawLine(pen, table.Title.Location + new Vector2(table.Title.Width, 0), table.Title.Location + new Vector2(table.Title.Width, -table.Title.Height), matrix);

                }

                // Title text is drawn by its own element action with the same combined matrix.
                if (table.Title.Text.TextString != null)
                {
                    var action = table.Title.Text.RtAction as ElementAction;
                    action.Draw(canvas, table.Title.Text, matrix);
                }
            }

            matrix = matrix * Matrix3.GetTranslate(table.TitleOffset);
            for (var i = 0; i < table.RowNum; i++)
            {
                for (var j = 0; j < table.ColNum; j++)
                {
                    var cell = table.Cells[i, j];
                    // Cells flagged IsMerged are skipped. The spanning LcMergedCell draws the
                    // whole area through its bounding box.
                    if (!cell.IsMerged)
                    {
                        var cellBoundBox = cell.BoundingBox;
                        var cLeftTop = cellBoundBox.LeftTop;
                        var cRightTop = cellBoundBox.RightTop;
                        var cLeftBottom = cellBoundBox.LeftBottom;
                        var cRightBottom = cellBoundBox.RightBottom;

                        // Each cell draws only its top and left edges, so edges shared by
                        // neighbours are drawn once. With IsBorderHide set, the outer top edge of
                        // row 0 and the left edge of column 0 are left out.
                        if (!table.IsBorderHide || i != 0)
                            canvas.DrawLine(pen, cLeftTop, cRightTop, matrix);
                        if (!table.IsBorderHide || j != 0)
                            canvas.DrawLine(pen, cLeftTop, cLeftBottom, matrix);


                        if (cell.Text.TextString != null && cell.Text.TextString != "")
                        {
                            var action = cell.Text.RtAction as ElementAction;
                            action.Draw(canvas, cell.Text, matrix);
                        }

                        // For a spanning cell, its right and bottom edges are drawn only when the
                        // span reaches the table edge. Example: j = 2, SpanColumn = 2, ColNum = 4
                        // gives 2 + 2 == 4, so the right border is drawn.
                        if (cell is LcMergedCell m)
                        {
                            if (j + m.SpanColumn == table.ColNum && !table.IsBorderHide)
                                canvas.DrawLine(pen, cRightTop, cRightBottom, matrix);

                            if (i + m.SpanRow == table.RowNum)
                                canvas.DrawLine(pen, cLeftBottom, cRightBottom, matrix);
                        }
                        else
                        {
                            // IsBorderHide also drops the outer right edge. The bottom edge of the
                            // last row is drawn either way.
                            if (j == table.ColNum - 1 && !table.IsBorderHide) //最后一列，不考虑合并情况，绘制最后边线
                                canvas.DrawLine(pen, cRightTop, cRightBottom, matrix);

                            if (i == table.RowNum - 1) //最后一行，不考虑合并情况，绘制最后边线
                                canvas.DrawLine(pen, cLeftBottom, cRightBottom, matrix);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paints a gray fill with alpha 50 and no stroke over whatever the running command would
        /// affect at the cursor.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            var drawPen = new LcPaint {Color = AlbeDor.MathLib.Color.Gray ,IsStroke = false};
            drawPen.Color.SetAlpha(50);
            if (Status == "Merge")
            {
                // The merge preview appears only after the first corner is picked and while the
                // command still holds an inputer and a table.
                if (firstLoc != (-1, -1) && PointInputer != null && auxTable != null)
                {
                    var point = PointInputer.InputP;
                    var loc = auxTable.GetRowAndCol(point);
                    if (loc != (-1, -1))
                    {
                        var fr = Math.Min(firstLoc.Item1, loc.Item1);//开始[行]
                        var lr = Math.Max(firstLoc.Item1, loc.Item1);//结束[行]
                        var fc = Math.Min(firstLoc.Item2, loc.Item2);//开始[列]
                        var lc = Math.Max(firstLoc.Item2, loc.Item2);//结束[列]

                        //检查是否有合并过行列，重新调整行列数
                        for (var i = fr; i <= lr; i++)
                            for (var j = fc; j <= lc; j++)
                            {
                                // Grows the block so it never cuts through an existing merge. A
                                // covered cell pulls the bounds out to the full span of its merged
                                // cell. Example: rows 0..1 and columns 0..1 touching a merge that
                                // starts at (1,1) with a 2x2 span give lr = 2 and lc = 2. The loop
                                // conditions re-read lr and lc, so cells added by growth are
                                // checked too.
                                var cell = auxTable.Cells[i, j];
                                //左上重叠
                                if (cell.IsMerged)
                                {
                                    var mc = cell.MergedCell;
                                    if (mc.StartRow < fr)
                                        fr = mc.StartRow;
                                    if (mc.StartColumn < fc)
                                        fc = mc.StartColumn;
                                    if (lr < mc.StartRow + mc.SpanRow - 1)
                                        lr = mc.StartRow + mc.SpanRow - 1;
                                    if (lc < mc.StartColumn + mc.SpanColumn - 1)
                                        lc = mc.StartColumn + mc.SpanColumn - 1;
                                }
                                //扩充右下重叠
                                if (cell is LcMergedCell mc1)
                                {
                                    // A spanning cell that starts on the current last row or
                                    // column pushes that bound out by its span minus one.
                                    if (lr == mc1.StartRow)
                                        lr += mc1.SpanRow - 1;
                                    if (lc == mc1.StartColumn)
                                        lc += mc1.SpanColumn - 1;
                                }
                            }

                        // The highlight runs from the top-left Location of the first cell to the
                        // bottom-right corner of the last cell's bounding box.
                        var sl = auxTable.Cells[fr, fc].Location;
                        var le = auxTable.Cells[lr, lc].BoundingBox.RightBottom;
                        //获取镜像矩阵
                        var mirrorMatrix = auxTable.Matrix.Clone().Multiply(Matrix3.GetTranslate(auxTable.TitleOffset));
                        // The matrix is the table matrix followed by the TitleOffset translation,
                        // the same transform Draw applies to cells, without any caller matrix.
                        var rect = new Box2(null, null).SetFromPoints(new[] { sl, le}).ToPolygon();
                        canvas.DrawCurve(drawPen,rect, mirrorMatrix);
                    }
                }
            }

            // The split preview fills the bounding box of the cell under the cursor.
            if (Status == "Split" && PointInputer != null)
            {
                var point = PointInputer.InputP;
                var loc = auxTable.GetRowAndCol(point);
                if (loc != (-1, -1))
                {
                    var mirrorMatrix = auxTable.Matrix.Clone().Multiply(Matrix3.GetTranslate(auxTable.TitleOffset));
                    var rect = auxTable.Cells[loc.Item1, loc.Item2].BoundingBox.ToPolygon();
                    canvas.DrawCurve(drawPen,rect, mirrorMatrix);
                }
            }

            // Row commands highlight the full bounding box of the row under the cursor.
            if (Status == "EditRow" && PointInputer != null)
            {
                var point = PointInputer.InputP;
                var row = auxTable.GetRow(point);
                if (row != -1)
                {
                    var rect = auxTable.Rows[row].BoundingBox.ToPolygon();
                    var mirrorMatrix = auxTable.Matrix.Clone().Multiply(Matrix3.GetTranslate(auxTable.TitleOffset));
                    canvas.DrawCurve(drawPen,rect, mirrorMatrix);
                }
            }

            // Column commands highlight the full bounding box of the column under the cursor.
            if (Status == "EditCol" && PointInputer != null)
            {
                var point = PointInputer.InputP;
                var col = auxTable.GetCol(point);
                if (col != -1)
                {
                    var rect = auxTable.Columns[col].BoundingBox.ToPolygon();
                    var mirrorMatrix = auxTable.Matrix.Clone().Multiply(Matrix3.GetTranslate(auxTable.TitleOffset));
                    canvas.DrawCurve(drawPen,rect, mirrorMatrix);
                }
            }
        }
        #endregion

        #region 拖放坐标
        /// <summary>
        /// Produces one "Location" grip at the untransformed table location. It then adds one
        /// "Row_i" grip per row and one "Col_i" grip per column, each at its Location mapped
        /// through the table matrix and TitleOffset. Example: 3 rows and 4 columns give 8 grips.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            LcTable lcTable = element as LcTable;
            var grips = new List<ControlGrip>();
            var matrix = lcTable.Matrix.Clone().Multiply(new Matrix3().SetTranslateVector(lcTable.TitleOffset));

            var gripLocation = new ControlGrip { Element = lcTable, Name = "Location", Position = lcTable.Location };
            grips.Add(gripLocation);
            for (int i = 0; i < lcTable.RowNum; i++)
            {
                var grip = new ControlGrip { Element = lcTable, Name = "Row_" + i, Index = i, Position = lcTable.Rows[i].Location.Clone().ApplyMatrix3(matrix) };
                grips.Add(grip);
            }

            for (int i = 0; i < lcTable.ColNum; i++)
            {
                var grip = new ControlGrip { Element = lcTable, Name = "Col_" + i, Index = i, Position = lcTable.Columns[i].Location.Clone().ApplyMatrix3(matrix) };
                grips.Add(grip);
            }

            return grips.ToArray();
        }

        /// <summary>
        /// Calls made during the drag only record the grip, cursor position and table for
        /// DrawDragGrip. The final call applies the change: Location moves the table, a name
        /// starting with "Col" sets that column's width from the position, and any other grip sets
        /// a row height.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            LcTable lcTable = element as LcTable;
            if (!isEnd)
            {
                _grip = grip;
                _position = position;
                _table = lcTable;
                return;
            }
            if (grip.Name == "Location")
            {
                lcTable.Location = position;
            }
            else if (grip.Name.StartsWith("Col"))
            {
                lcTable.SetColWidth(grip.Index, position);
            }
            else
            {
                lcTable.SetRowHeight(grip.Index, position);
            }

        }

        /// <summary>
        /// Draws a line from the grip to the cursor. For the Location grip it also redraws the
        /// whole table shifted by the drag. Example: grip at (10,10) and cursor at (15,12)
        /// translate it by (5,2).
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            canvas.DrawLine(C.AuxOrangePaint, _grip.Position, _position);
            if (_grip.Name == "Location")
            {
                Matrix3 matrix = new Matrix3().SetTranslateVector(_position - _grip.Position);
                Draw(canvas, _table, matrix);
            }
        }
        #endregion

        #region 附加功能
        /// <summary>
        /// Builds the edit command for a double click. The title box is tested with the hit point
        /// made relative to the table location, while cells are tested with the raw hit point.
        /// Results look like "TableTextEdit_Title" or "TableTextEdit_2_3". Null is returned when
        /// neither the title nor a cell is hit.
        /// </summary>
        public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            var lcTable = ele as AlbeDor.Core.Elements.LcTable;
            var loc = hitLoc - lcTable.Location;
            if (lcTable.Title.BoundingBox.ContainsPoint(loc))
                return "TableTextEdit_Title";
            else
            {
                var owRc = lcTable.GetRowAndCol(hitLoc);
                var row = owRc.Item1;
                var col = owRc.Item2;
                if (row != -1 || col != -1)
                    return "TableTextEdit_" + row + "_" + col;
            }
            return null;
        }

        /// <summary>
        /// Adds a "Table" ribbon group to the base groups, with six command buttons whose names
        /// match the merge, split, insert and remove methods above.
        /// </summary>
        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            List<TabButtonGroup> tabButtonGroups = base.GetTabButtonGroups();
            TabButtonGroup annotationButtonGroup = new TabButtonGroup()
            {
                Name = "Table",
                Text = "表格",
                Buttons = new List<TabButton>() { 
                     new TabButton()
                     {
                          Name="MergeCell",
                          Text = "单元合并",
                          IsCommand= true
                     },
                     new TabButton()
                     {
                          Name="SplitCell",
                          Text = "单元拆分",
                          IsCommand= true
                     },
                     new TabButton()
                     {
                          Name="InsertRow",
                          Text = "增加表行",
                          IsCommand= true
                     },
                     new TabButton()
                     {
                          Name="RemoveRow",
                          Text = "删除表行",
                          IsCommand= true
                     },
                     new TabButton()
                     {
                          Name="InsertCol",
                          Text = "增加表列",
                          IsCommand= true
                     },
                     new TabButton()
                     {
                          Name="RemoveCol",
                          Text = "删除表列",
                          IsCommand= true
                     },

                }
            };
            tabButtonGroups.Add(annotationButtonGroup);
            return tabButtonGroups;
        }

        /// <summary>
        /// Lists nine panel properties under table, title and cell categories. The ViewScale setter
        /// ignores text that cannot be parsed, while the other numeric and boolean setters use
        /// Parse, which throws on bad input. Title text colour is shown as the name of the first
        /// ColorList entry whose value equals the colour, and is set by looking up the chosen name.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>()
            {
                new PropertyObserver(){
                    Name = "ViewScale",
                    DisplayName = "视图比例",
                    CategoryName = "Table",
                    CategoryDisplayName ="表格",
                    PropType = PropertyType.Double,
                    Getter= (LcElement ele)=>(ele as LcTable).ViewScale,
                    Setter= (LcElement ele, object value) =>{
                        // Example: entering "abc" leaves ViewScale unchanged, and entering "2.5"
                        // sets it to 2.5.
                        if(double.TryParse(value.ToString(), out double result))
                        {
                            (ele as LcTable).ViewScale = result;
                        }
                    },
                },
                new PropertyObserver(){
                    Name = "TitleString",
                    DisplayName = "标题",
                    CategoryName = "Title",
                    CategoryDisplayName ="表格标题",
                    Getter= (LcElement ele)=>(ele as LcTable).TitleString,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).TitleString = value.ToString()
                },
                new PropertyObserver(){
                    Name = "TitleTextStyle",
                    DisplayName = "文字样式",
                    CategoryName = "Title",
                    CategoryDisplayName ="表格标题",
                    PropType = PropertyType.Array,
                    Source= (LcElement ele)=> ele.Document.TextStyles.Select(d=> d.StyleName).ToArray(),
                    Getter= (LcElement ele)=>(ele as LcTable).TitleTextStyle,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).TitleTextStyle = value.ToString()
                },
                new PropertyObserver(){
                    Name = "TitleTextHeight",
                    DisplayName = "文字大小",
                    CategoryName = "Title",
                    CategoryDisplayName ="表格标题",
                    Getter= (LcElement ele)=>(ele as LcTable).TitleTextHeight,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).TitleTextHeight = double.Parse(value.ToString())
                  },
                new PropertyObserver(){
                    Name = "TitleTextColor",
                    DisplayName = "文字颜色",
                    CategoryName = "Title",
                    CategoryDisplayName ="表格标题",
                    PropType =  PropertyType.Array,
                    Source= (LcElement ele)=> ValueFrom.ColorList.Keys.ToArray(),
                    Getter= (LcElement ele)=>ValueFrom.ColorList.FirstOrDefault(c => c.Value == (ele as LcTable).TitleTextColor).Key,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).TitleTextColor = ValueFrom.ColorList[(string)value]
                  },
                new PropertyObserver(){
                    Name = "TitleHeight",
                    DisplayName = "标题高度",
                    CategoryName = "Title",
                    CategoryDisplayName ="表格标题",
                    Getter= (LcElement ele)=>(ele as LcTable).TitleHeight,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).TitleHeight = double.Parse(value.ToString())
                },
                new PropertyObserver(){
                    Name = "IsTitleBorderHide",
                    DisplayName = "标题在外",
                    CategoryName = "Title",
                    CategoryDisplayName ="表格标题",
                    PropType = PropertyType.Bool,
                    Getter= (LcElement ele)=>(ele as LcTable).IsTitleBorderHide,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).IsTitleBorderHide = bool.Parse(value.ToString())
                },
                new PropertyObserver(){
                    Name = "IsTitleHide",
                    DisplayName = "标题隐藏",
                    CategoryName = "Title",
                    CategoryDisplayName ="表格标题",
                    PropType = PropertyType.Bool,
                    Getter= (LcElement ele)=>(ele as LcTable).IsTitleHide,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).IsTitleHide = bool.Parse(value.ToString())
                },
                new PropertyObserver(){
                    Name = "IsBorderHide",
                    DisplayName = "隐藏边线",
                    CategoryName = "TableCell",
                    CategoryDisplayName ="单元格",
                    PropType = PropertyType.Bool,
                    Getter= (LcElement ele)=>(ele as LcTable).IsBorderHide,
                    Setter= (LcElement ele, object value) =>(ele as LcTable).IsBorderHide = bool.Parse(value.ToString())
                },
            };
        }
        #endregion
    }
}
