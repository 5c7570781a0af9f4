/*
 * Models a table element for the drawing: a title cell above a grid of rows, columns and cells,
 * all in table-local coordinates, with one Matrix placing the whole table in the drawing. Property
 * setters go through SetProps to SetProp, which raises before/after change notifications and
 * clears the cached location, inverse matrix and bounding box through Reset or ResetBoundingBox.
 * CreateTable builds a uniform grid. Sizing, insertion, removal, merging and splitting then shift
 * the rows, columns and cells after the edited index and assign new Cells, Rows and Columns at the
 * end. Hit tests bring drawing points back through MatrixInverse and, for the grid, past
 * TitleOffset. ToDictionary and FromDictionary save and rebuild the table as a matrix, sizes, cell
 * text and merge descriptors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// The title's top-left sits at the local origin and the grid grows toward +X and −Y.
    /// Translate, Scale, Rotate, Mirror and ApplyMatrix change only Matrix, so these transforms
    /// never touch the children's own coordinates.
    /// </summary>
    public class LcTable : LcElement
    {
        /// <summary>
        /// Leaves Cells null and both lists empty, so RowNum and ColNum are 0. CreateTable or
        /// FromDictionary must run before any method that indexes Cells.
        /// </summary>
        public LcTable()
        {
            Type = BuiltinElementType.Table;
            Rows = new List<LcTableRow>();
            Columns = new List<LcTableColumn>();
            // Title exists from construction, so the title properties can be read or set before
            // any grid is built.
            Title = new LcTableCell();
            Title.Parent = this;
        }
        public LcTable(Vector2 location, string title, int rows, int columns, double rowHeight, double columnWidth) : this()
        {
            // Prepends a uniform scale of 100 and a translation to location onto the identity
            // matrix, so a new table starts at the scale ViewScale reports. CreateTable runs here
            // with no document; the children get one later through Initilize.
            Matrix = Matrix3.GetTranslate(location) * Matrix3.GetScale(100, 100) * Matrix;
            //重建
            CreateTable(title, rows, columns, rowHeight, columnWidth, null);

        }

        #region PropIds
        /// <summary>
        /// Lazily reads the translation part of Matrix and caches it in location. Reset nulls the
        /// cache whenever the matrix changes, so the next read recomputes it. The setter writes
        /// into the existing matrix instead of replacing it.
        /// </summary>
        public Vector2 Location
        {
            get
            {
                if (location == null)
                {
                    location = Matrix.GetTranslateVector();
                }
                return location;
            }
            set
            {
                SetProps((PN_Location, value));
            }
        }
        private Vector2 location;
        /// <summary>
        /// Numeric ids that SetProps, GetProp and SetProp use as keys for this class's properties.
        /// </summary>
        public const int PN_Location = 10200;
        /// <summary>
        /// Maps table-local coordinates to drawing coordinates. Every transform method below
        /// prepends a matrix and assigns through this setter, which replaces _matrix and calls
        /// Reset.
        /// </summary>
        public Matrix3 Matrix 
        { 
            get => _matrix; 
            set => SetProps((PN_Matrix, value));
        }
        private Matrix3 _matrix = Matrix3.Identity;
        /// <summary>
        /// Computed on first use from a clone, so _matrix itself is not inverted, and cached until
        /// Reset clears it. The hit tests use it to bring drawing points into table-local space.
        /// </summary>
        public Matrix3 MatrixInverse
        {
            get
            {
                if (_matrixInverse == null)
                {
                    _matrixInverse = Matrix.Clone().Invert();
                }
                return _matrixInverse;
            }
        }
        private Matrix3 _matrixInverse;
        public const int PN_Matrix = 11200;
        public const int PN_ViewScale = 10204;
        /// <summary>
        /// Reads the absolute X scale, so a mirrored table still reports a positive value. Setting
        /// it rescales about Location by new/old; for example, going from 100 to 50 applies a
        /// factor of 0.5.
        /// </summary>
        public double ViewScale
        {
            get
            {
                return Math.Abs(Matrix.GetScaleVector().X);
            }
            set
            {
                SetProps((PN_ViewScale, value));
            }
        }
        /// <summary>
        /// The setter swaps the whole list and resets the bounding box. Adding to the list in place
        /// raises no notification, so the insert and remove methods build new lists and assign them
        /// at the end.
        /// </summary>
        public List<LcTableRow> Rows
        {
            get
            {
                return rows;
            }
            set
            {
                SetProps((PN_Rows, value));
            }
        }
        private List<LcTableRow> rows;
        public const int PN_Rows = 10201;
        public List<LcTableColumn> Columns
        {
            get
            {
                return columns;
            }
            set
            {
                SetProps((PN_Columns, value));
            }
        }
        private List<LcTableColumn> columns;
        public const int PN_Columns = 10202;
        /// <summary>
        /// Indexed [row, column]. In a merged area the top-left slot holds the LcMergedCell, whose
        /// SonCell is the original cell. Every other slot keeps its own cell, with IsMerged set and
        /// MergedCell pointing at the head. Rows and Columns also hold these cell objects, so the
        /// three views must be kept in step.
        /// </summary>
        public LcTableCell[,] Cells
        {
            get
            {
                return cells;
            }
            set
            {
                SetProps((PN_Cells, value));
            }
        }
        private LcTableCell[,] cells;
        public const int PN_Cells = 10203;
        //行数
        public int RowNum { get => Rows.Count; }
        //列数
        public int ColNum { get => Columns.Count; }
        //标题
        public LcTableCell Title { get; set; }
        //标题字符串属性
        public string TitleString
        {
            // The title accessors delegate straight to the Title cell and bypass SetProps, so they
            // raise no property-change notifications.
            get
            {
                return Title.GetString();
            }
            set
            {
                Title.SetString(value);
            }
        }
        //标题文本样式属性
        public string TitleTextStyle
        {
            get
            {
                return Title.Text.TextStyleName;
            }
            set
            {
                Title.Text.TextStyleName = value;
            }
        }
        //标题文本高度属性
        public double TitleTextHeight
        {
            get
            {
                return Title.Text.Height;
            }
            set
            {
                Title.SetTextHeight(value);
            }
        }
        //标题文本颜色属性
        public string TitleTextColor
        {
            get
            {
                return Title.Text.Color;
            }
            set
            {
                Title.Text.Color = value;
            }
        }
        //标题高度属性
        public double TitleHeight
        {
            get
            {
                return Title.Height;
            }
            set
            {
                // After the height changes, the title's current location is passed back to
                // SetLocation. The width changes further down use the same re-apply step after
                // resizing a cell.
                Title.Height = value;
                Title.SetLocation(Title.Location);
            }
        }
        //是否隐藏表格标题
        public bool IsTitleHide
        {
            get
            {
                return isTitleHide;
            }
            set
            {
                SetProps((PN_IsTitleHide, value));
            }
        }
        private bool isTitleHide;
        public const int PN_IsTitleHide = 10205;
        //是否隐藏表格标题边框
        public bool IsTitleBorderHide
        {
            get
            {
                return isTitleBorderHide;
            }
            set
            {
                SetProps((PN_IsTitleBorderHide, value));
            }
        }
        private bool isTitleBorderHide;
        public const int PN_IsTitleBorderHide = 10206;
        //标题偏移量
        public Vector2 TitleOffset
        {
            // Shift from the table frame to the grid frame, because the grid starts below a
            // visible title. With TitleHeight 10, the local point (5, -15) minus the offset gives
            // grid point (5, -5), inside the first row. With the title hidden, the two frames
            // coincide.
            get
            {
                if (!IsTitleHide)
                {
                    return new Vector2(0, -TitleHeight);
                }
                else
                {
                    return new Vector2(0, 0);
                }
            }
        }
        //是否隐藏表格边框
        public bool IsBorderHide
        {
            get
            {
                return isBorderHide;
            }
            set
            {
                SetProps((PN_IsBorderHide, value));
            }
        }
        private bool isBorderHide;
        public const int PN_IsBorderHide = 10207;

        #endregion

        #region Methods

        //关键参数
        public double TableTextHeight = 5;
        //表格创建
        public void CreateTable(string title, int rows, int columns, double rowHeight, double columnWidth, LcDocument document = null)
        {
            //参数1：创建的表格标题;
            //参数2：创建表格的行数;
            //参数3：创建表格的列数;
            //参数4：创建表格的行高;
            //参数5：创建表格的列宽;
            Title.SetSize(columnWidth * columns, rowHeight);
            // Appends to the current Rows and Columns lists and replaces Cells, so the table is
            // expected to have no rows or columns yet. The title spans the full width at one row
            // high, with a fixed text height of 5. The cells get TableTextHeight, which
            // ToDictionary saves.
            Title.SetString(title);
            Title.SetLocation(new Vector2());
            Title.SetTextHeight(5);

            // For example, 3 rows of 8 and 4 columns of 20 give an 80 by 24 grid, so each row is
            // made 80 wide and each column 24 high.
            var tableWidth = columns * columnWidth;
            var tableHeight = rows * rowHeight;

            //创建行
            for (int i = 0; i < rows; i++)
            {
                var row = new LcTableRow(rowHeight);
                // A row's Location is its lower edge: row 0 of height 8 sits at y = -8, and row 2
                // at y = -24.
                row.Location = new Vector2(0, -(i + 1) * rowHeight);
                row.Parent = this;
                row.Width = tableWidth;
                row.Initilize(document);
                Rows.Add(row);
            }
            //创建列
            for(int i = 0; i < columns; i++)
            {
                var column = new LcTableColumn(columnWidth);
                // A column's Location is its right edge: column 0 of width 20 sits at x = 20.
                // SetColWidth and InsertCol rely on this and take Location.X - Width as the left
                // edge.
                column.Location = new Vector2((i + 1) * columnWidth, 0);
                column.Parent = this;
                column.Height = tableHeight;
                column.Initilize(document);
                Columns.Add(column);
            }
            //创建单元格
            Cells = new LcTableCell[rows, columns];
            // Each cell object goes into three places: the Cells array, its row and its column.
            // Edits made through one view are therefore seen by the other two.
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    var cell = new LcTableCell();
                    Cells[row, column] = cell;
                    Rows[row].Add(cell);
                    Columns[column].Add(cell);
                    cell.Parent = this;
                    cell.Initilize(document);
                    cell.SetTextHeight(TableTextHeight);
                    // A cell's Location is its top-left corner in the grid frame; for example,
                    // cell (1, 2) with height 8 and width 20 sits at (40, -8).
                    cell.SetLocation(new Vector2(column * columnWidth, -(row) * rowHeight));
                }
            }

        }
        //初始化表格（主要是其中子元素）
        public override void Initilize(LcDocument document)
        {
            // Children are initialized here because CreateTable may have run without a document. A
            // merge head also initializes its SonCell, which is not in the Cells array. Each
            // column is initialized only while its Document is still null, so the inner loop
            // handles it once, and only when at least one row exists.
            base.Initilize(document);
            Title.Initilize(document);
            for (int i = 0; i < RowNum; i++)
            {
                Rows[i].Initilize(document);
                for(int j = 0; j < ColNum;j++)
                {
                    Cells[i, j].Initilize(document);
                    if (Cells[i, j] is LcMergedCell cell)
                    {
                        cell.SonCell.Initilize(document);
                    }
                    if (Columns[j].Document == null)
                    {
                        Columns[j].Initilize(document);
                    }
                }
            }
        }
        //克隆表格
        public override LcElement Clone()
        {
            // The clone is rebuilt from the source's serialized form through Copy, so it gets
            // newly created rows, columns and cells from CreateTable.
            var table = new LcTable();
            table.Copy(this);
            return table;
        }
        //复制表格
        public override void Copy(LcElement element)
        {
            // A ToDictionary/FromDictionary round trip. FromDictionary calls CreateTable, which
            // appends, so the target is expected to have no rows or columns yet, as with the new
            // table in Clone.
            var dict = element.ToDictionary(null);
            FromDictionary(dict);
        }
        //获取表格边界框
        public override Box2 GetBoundingBox()
        {
            // Sums the row heights and column widths, adds the title height unless the title is
            // hidden, and takes the local rectangle from (0, 0) to (width, -height). Its corners
            // go through Matrix, and an axis-aligned box is fitted around them, so a rotated table
            // returns its enclosing box. For example, rows of 8+8+8, a title of 10 and a width of
            // 80 give corners (0, 0) and (80, -34).
            double height = 0;
            double width = 0;
            //获取表格高度和宽度
            Rows.ForEach((r) => height += r.Height);
            Columns.ForEach((c) => width += c.Width);
            if (!IsTitleHide)
            {
                height += Title.Height;
            }
            //以0，0为插入点与高度和宽度构建点，并应用矩阵转换为边界框
            var polyMarker = new Box2().SetFromPoints(new Vector2(0, 0), new Vector2(width, -height)).ToPolygon();
            polyMarker.ApplyMatrix(Matrix);
            return new Box2().SetFromPoints(polyMarker.Points);
        }
        //通过边界框获取子对象
        public override Dictionary<LcElement, Matrix3> GetChildElementsBybox(Box2 bbox)
        {
            // Returns each hit child with the matrix of the frame it lives in: the table frame for
            // the title and the grid frame for cells. The query box is taken into that frame and
            // re-boxed there before it is compared with the children's local boxes.
            var childBox = new Dictionary<LcElement, Matrix3>();
            //获取矩阵
            var matrix = Matrix;
            //获取矩阵的逆矩阵
            var MatrixInverse = matrix.Clone().Invert();
            //获取表格的包围盒
            var testBox = bbox.ToPolygon(MatrixInverse).BoundingBox;
            //判断标题是否和图框相交
            if (!IsTitleHide && !isTitleBorderHide && Title.BoundingBox.IntersectsBox(testBox))
            {
                // The title is reported only when both the title and its border are shown.
                childBox.Add(Title, matrix);
            }
            // Appending the title offset makes this matrix map grid coordinates to the drawing.
            // The inverse and the local query box are then rebuilt for the cell tests.
            matrix = matrix.Clone().Multiply(new Matrix3().SetTranslateVector(TitleOffset));
            MatrixInverse = matrix.Clone().Invert();
            testBox = bbox.ToPolygon(MatrixInverse).BoundingBox;
            //判断每个单元格是否与包围盒相交
            for (int i = 0; i < RowNum; i++)
            {
                for (int j = 0; j < ColNum; j++)
                {
                    // Covered cells of a merge are skipped. MergeCell does not flag the
                    // LcMergedCell head itself, so the head is tested like a normal cell and
                    // stands for the merged area.
                    if (!Cells[i, j].IsMerged && Cells[i, j].BoundingBox.IntersectsBox(testBox))
                    {
                        childBox.Add(Cells[i, j],matrix);
                    }
                }
            }
            return childBox;
        }
        //包含表格（将表格变换到局部and判断）
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Containment is judged on the axis-aligned world box. After a quick reject when the
            // boxes don't overlap, all four box corners must lie inside testPoly, so a rotated
            // table's enclosing box is what must fit.
            var box = BoundingBox;
            if (!box.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            var contourPts = new Vector2[] {
                box.LeftTop, box.LeftBottom, box.RightBottom, box.RightTop };

            return Polygon2d.ContainPolygon(testPoly.Points, contourPts);
        }
        //相交（将包围盒变换到局部and判断）
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {

            // After a quick box reject, testPoly is taken into the table frame to test the title
            // and then into the grid frame to test the cells. The first hit returns true.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            //变换到局部坐标系之前的参数
            //投影到前矩阵，判断表格标题和包围盒矩阵是否相交
            var testOld = testPoly.Clone() as Polygon2d;
            // A new clone is made for each frame, so the caller's polygon is not the one passed to
            // Multiply.
            var testPolyInLocal = testOld.Multiply(MatrixInverse);
            if(Title.IntersectWithBox(testPolyInLocal, intersectChildren))
            {
                return true;
            }
            //投影到后矩阵，判断单元格矩阵和包围盒是否相交 
            testOld = testPoly.Clone() as Polygon2d;
            // Inverse of Matrix followed by the inverse title offset, which is the drawing-to-grid
            // map used by the cell tests.
            testPolyInLocal = testOld.Multiply(Matrix3.GetTranslate(TitleOffset).Invert() * MatrixInverse);
            for (int i = 0; i < RowNum; i++)
            {
                for (int j = 0; j < ColNum; j++)
                {
                    var cell = Cells[i, j];
                    if (!cell.IsMerged && cell.IntersectWithBox(testPolyInLocal, intersectChildren))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        //应用矩阵
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // Each transform is prepended, so it acts on the table's current placement in drawing
            // space, and assigning Matrix runs Reset.
            Matrix = matrix * Matrix;
            return this;
        }
        public override void Translate(double dx, double dy)
        {
            Matrix = Matrix3.GetTranslate(dx, dy) * Matrix;
        }
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            var scaleMatrix = Matrix3.GetScale(scaleFactor, basePoint);
            Matrix = scaleMatrix * Matrix;
        }
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // The given matrix3 is taken as the whole transform and prepended as is.
            Matrix = matrix3 * Matrix;
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // rotateAngle goes to RotateInRadian, so it is in radians.
            var rotateMatrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            Matrix = rotateMatrix * Matrix;
        }
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var mirrorMatrix = Matrix3.GetMirror(axisStart, axisEnd);
            Matrix = mirrorMatrix * Matrix;
        }

        #endregion

        #region PropId Methods

        /// <summary>
        /// A non-null value from the base class wins. Otherwise the table's own ids are looked up,
        /// and unknown ids return null. PN_Matrix returns the field object itself.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);
            if (val != null)
            {
                return val;
            }
            switch (propId)
            {
                case PN_Location: return Location;
                case PN_Matrix: return _matrix;
                case PN_Rows: return Rows;
                case PN_Columns: return Columns;
                case PN_Cells: return Cells;
                case PN_ViewScale: return ViewScale;
                case PN_IsTitleHide: return IsTitleHide;
                case PN_IsTitleBorderHide: return IsTitleBorderHide;
                case PN_IsBorderHide: return IsBorderHide;
                default: break;
            }
            return val;
        }

        /// <summary>
        /// Returns true when the base class or one of the cases here handles the id. A case that
        /// assigns brackets the assignment with before and after change notifications.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }
            switch(propId)
            {
                case PN_Location:
                    {
                        // X and Y are written straight into Elements[6] and [7] of the current
                        // matrix, keeping its scale and rotation. Reset then clears the cached
                        // location, so the next read comes from the matrix. propVal must be a
                        // Vector2, since its X is read at once.
                        OnPropertyChangedBefore("Location", Location, propVal);
                        var oldLocation = Location;
                        location = propVal as Vector2;
                        Matrix.Elements[6] = location.X;
                        Matrix.Elements[7] = location.Y;
                        OnPropertyChangedAfter("Location", oldLocation, Location);
                        Reset();
                        return true;
                    }
                case PN_Matrix:
                    {
                        var oldMatrix = _matrix;
                        OnPropertyChangedBefore("Matrix", oldMatrix, propVal);
                        _matrix = propVal as Matrix3;
                        Reset();
                        OnPropertyChangedAfter("Matrix", oldMatrix, propVal);
                        break;
                    }
                case PN_Rows:
                    {
                        OnPropertyChangedBefore("Rows", Rows, propVal);
                        var old = Rows;
                        rows = propVal as List<LcTableRow>;
                        OnPropertyChangedAfter("Rows", old, Rows);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_Columns:
                    {
                        OnPropertyChangedBefore("Columns", Columns, propVal);
                        var old = Columns;
                        columns = propVal as List<LcTableColumn>;
                        OnPropertyChangedAfter("Columns", old, Columns);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_Cells:
                    {
                        OnPropertyChangedBefore("Cells", Cells, propVal);
                        var old = Cells;
                        cells = propVal as LcTableCell[,];
                        OnPropertyChangedAfter("Cells", old, Cells);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_ViewScale:
                    {
                        // Rejects null, a non-positive target and a non-positive current scale.
                        // Otherwise it rescales about Location by the ratio; for example, 100 to
                        // 250 gives a factor of 2.5.
                        if (propVal == null)
                        {
                            return false;
                        }
                        var oldScale = ViewScale;
                        var scaleNum = Convert.ToDouble(propVal);
                        if (scaleNum <= 0 || oldScale <= 0)
                        {
                            return false;
                        }
                        OnPropertyChangedBefore("ViewScale", oldScale, propVal);
                        var scaleFactor = scaleNum / oldScale;
                        Matrix = Matrix3.GetScale(Location, scaleFactor) * Matrix;
                        Reset();
                        OnPropertyChangedAfter("ViewScale", oldScale, ViewScale);
                        return true;
                    }
                case PN_IsTitleHide:
                    {
                        OnPropertyChangedBefore("IsTitleHide", IsTitleHide, propVal);
                        var old = IsTitleHide;
                        // propVal must be a boxed bool, or the cast throws. Hiding the title
                        // changes the table height, so the bounding box is reset; GetBoundingBox
                        // does not read the two border flags below.
                        isTitleHide = (bool)propVal;
                        OnPropertyChangedAfter("IsTitleHide", old, IsTitleHide);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_IsTitleBorderHide:
                    {
                        OnPropertyChangedBefore("IsTitleBorderHide", IsTitleBorderHide, propVal);
                        var old = IsTitleBorderHide;
                        isTitleBorderHide = (bool)propVal;
                        OnPropertyChangedAfter("IsTitleBorderHide", old, IsTitleBorderHide);
                        return true;
                    }
                case PN_IsBorderHide:
                    {
                        OnPropertyChangedBefore("IsBorderHide", IsBorderHide, propVal);
                        var old = IsBorderHide;
                        isBorderHide = (bool)propVal;
                        OnPropertyChangedAfter("IsBorderHide", old, IsBorderHide);
                        return true;
                    }
            }
            return false;
        }
        /// <summary>
        /// Clears every value derived from Matrix: the bounding box, the cached inverse and the
        /// cached location.
        /// </summary>
        private void Reset()
        {
            ResetBoundingBox();
            _matrixInverse = null;
            location = null;
        }

        /// <summary>
        /// Saves the matrix, title settings, flags, TableTextHeight, every row height and column
        /// width, the cell text, and one descriptor per merge. These are the keys FromDictionary
        /// reads back.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Matrix", Matrix);
            dict.Add("TitleString", TitleString);
            dict.Add("TitleTextStyle", TitleTextStyle);
            dict.Add("TitleTextHeight", TitleTextHeight);
            dict.Add("TitleTextColor", TitleTextColor);
            dict.Add("TitleHeight", TitleHeight);
            dict.Add("IsTitleHide", IsTitleHide);
            dict.Add("IsTitleBorderHide", isTitleBorderHide);
            dict.Add("IsBorderHide", IsBorderHide);
 
            dict.Add("TableTextHeight", TableTextHeight);
            List<double> rowHeights = Rows.Select(r => r.Height).ToList();
            dict.Add("RowHeights", rowHeights);
            List<double> colWidths = Columns.Select(c => c.Width).ToList();
            dict.Add("ColWidths", colWidths);
            //序列化行和列的字符串
            List<string> cellStrings = new List<string>();
            List<string> mergedObjects = new List<string>();
            // Text entries have the form "row_column_text", for example "2_1_abc". Empty and
            // covered cells are left out, and a merge head saves the merged text at its own slot.
            // Merges are saved through the LcMergedCell's ToString, which FromDictionary splits
            // into start row, start column, row span and column span.
            for (int i = 0; i < RowNum; i++)
            {
                for (int j = 0; j < ColNum; j++)
                {
                    var cell = Cells[i, j];
                    if (!cell.IsMerged && cell.Text.TextString != "")
                    {
                        cellStrings.Add($"{i}_{j}_{cell.GetString()}");
                    }
                    if (cell is LcMergedCell merged)
                    {
                        mergedObjects.Add(merged.ToString());
                    }
                }
            }
            dict.Add("CellStrings", cellStrings);
            dict.Add("MergedCells", mergedObjects);
            return dict;
        }

        /// <summary>
        /// Rebuilds in a fixed order: the matrix, then a uniform grid from the first row height and
        /// column width, title settings, cell text, the real sizes and finally the merges.
        /// RowHeights and ColWidths each need at least one entry, since index 0 is read, and the
        /// table must have no rows yet because CreateTable appends.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey("Matrix"))
            {
                _matrix = props.GetMatrix3("Matrix");
            }
            else
            {
                // Without a saved matrix, the constructor's default placement is rebuilt from the
                // location field.
                _matrix = Matrix3.GetTranslate(location) * Matrix3.GetScale(100, 100) * Matrix;
            }
            TableTextHeight = props.GetDouble("TableTextHeight");
            //处理行高
            List<double> rowHeights = props.GetList<double>("RowHeights");
            //处理列宽
            List<double> colsWidths = props.GetList<double>("ColWidths");
            // Passes Document, so rows, columns and cells are initialized with it. The placeholder
            // title is overwritten by TitleString below.
            CreateTable("表格", rowHeights.Count, colsWidths.Count, rowHeights[0], colsWidths[0], Document);
            TitleString = props.GetString("TitleString");
            TitleTextStyle = props.GetString("TitleTextStyle");
            TitleTextHeight = props.GetDouble("TitleTextHeight");
            TitleTextColor = props.GetString("TitleTextColor");
            TitleHeight = props.GetDouble("TitleHeight");
            // These flags go through SetProps, so they raise change notifications, unlike the
            // title setters just above.
            IsTitleHide = props.GetBool("IsTitleHide");
            IsTitleBorderHide = props.GetBool("IsTitleBorderHide");
            IsBorderHide = props.GetBool("IsBorderHide");
            List<string> cellStrings = props.GetList<string>("CellStrings");
            List<string> mergedObjects = props.GetList<string>("MergedCells");
            foreach (var str in cellStrings)
            {
                // Splitting into at most three parts keeps underscores inside the text; for
                // example, "0_2_a_b" gives row 0, column 2 and the text "a_b".
                var str_ = str.Split(new[] { '_' }, 3);
                var row = int.Parse(str_[0]);
                var column = int.Parse(str_[1]);
                var content = str_[2];
                Cells[row, column].SetString(content);
            }
            // Sizes are restored after text and before merges, so each merge is sized and its text
            // placed on the real rows and columns. Each SetRowHeight and SetColWidth call shifts
            // the later rows or columns and any cells in them.
            for (int i = 0; i < rowHeights.Count; i++)
            {
                SetRowHeight(i, rowHeights[i]);
            }
            for (int i = 0; i < colsWidths.Count; i++)
            {
                SetColWidth(i, colsWidths[i]);
            }
            foreach (var str in mergedObjects)
            {
                // Each descriptor becomes an inclusive range; for example, "1_0_2_3" merges rows 1
                // to 2 and columns 0 to 2.
                var parts = str.Split('_');

                var row = int.Parse(parts[0]);
                var column = int.Parse(parts[1]);
                var rowspan = int.Parse(parts[2]);
                var colspan = int.Parse(parts[3]);
                MergeCell(row, column, row + rowspan - 1, column + colspan - 1);
            }
        }


     

        #endregion

        #region TableToolMethods

        //捕捉所选择位置的行列索引
        public (int, int) GetRowAndCol(Vector2 point)
        {
            // Maps the point into the grid frame and returns the first cell, scanning row by row,
            // whose box contains it. A covered cell reports its merge's start instead. Returns
            // (-1, -1) when no cell contains the point.
            var localPoint = MatrixInverse.MultiplyPoint(point) - TitleOffset;
            for (int i = 0; i < RowNum; i++)
            {
                for (int j = 0; j < ColNum; j++)
                {
                    if (Cells[i, j].BoundingBox.ContainsPoint(localPoint))
                    {
                        if (Cells[i, j].IsMerged)
                        {
                            var mergedCell = Cells[i, j].MergedCell;
                            return (mergedCell.StartRow, mergedCell.StartColumn);
                        }
                        return (i, j);
                    }
                }
            }
            return (-1, -1);
        }
        //获取局部坐标点对应行
        public int GetRow(Vector2 point)
        {

            // Same mapping as GetRowAndCol, tested against the row boxes; returns -1 when no row
            // contains the point.
            var localPoint = MatrixInverse.MultiplyPoint(point) - TitleOffset;
            for (int i = 0; i < RowNum; i++)
            {
                if (Rows[i].BoundingBox.ContainsPoint(localPoint))
                {
                    return i;
                }
            }
            return -1;
        }
        //获取点选在局部坐标系中选中对应列
        public int GetCol(Vector2 point)
        {
            // Column counterpart of GetRow; returns -1 on a miss.
            var localPoint = MatrixInverse.MultiplyPoint(point) - TitleOffset;
            for (int i = 0; i < ColNum; i++)
            {
                if (Columns[i].BoundingBox.ContainsPoint(localPoint))
                {
                    return i;
                }
            }
            return -1;
        }

        //设置指定列的宽度
        public void SetColWidth(int index, Vector2 point)
        {
            // offsetX is how far the point lies to the right of the column's right edge, in the
            // grid frame. A drag to the right always applies; a drag to the left applies only
            // while it is shorter than the column, so the width stays positive. For example, with
            // width 20, a point 5 to the left gives 15, while 25 to the left is ignored.
            var offsetX = (MatrixInverse.MultiplyPoint(point) - TitleOffset - Columns[index].Location).X;
            if (Math.Abs(offsetX) < Columns[index].Width || offsetX > 0)
            {
                var width = Columns[index].Width + offsetX;
                SetColWidth(index, width);
            }
            ResetBoundingBox();
        }

        //设置指定列的宽度
        public void SetColWidth(int index, double width)
        {
            // Resizes the column and moves its right edge and every later column by the
            // difference. Cells of the later columns move with them, and the title and every row
            // widen by the same amount. For example, resizing column 1 (right edge 40) from 20 to
            // 30 moves that edge to 50 and shifts columns 2 onward by +10.
            var offsetX = width - Columns[index].Width;
            if (offsetX == 0)
            {
                return;
            }
            Columns[index].SetWidth(width);
            for (int i = index; i < ColNum; i++)
            {
                Columns[i].Location += new Vector2(offsetX, 0);
                if (i != index)
                {
                    SetCellLocation("col", i, offsetX);
                }
                else
                {
                    // Cells of the resized column keep their position but pass it through
                    // SetLocation again.
                    SetCellLocation("col", i, 0);
                }
            }
            Title.Width += offsetX;
            Title.SetLocation(Title.Location + new Vector2());
            Rows.ForEach(r => r.Width += offsetX);
            ResetBoundingBox();
        }
        //设置指定行的高度
        public void SetRowHeight(int index, Vector2 point)
        {
            // offsetY is the point's height above the row's lower edge. Because rows grow
            // downward, a drag below the edge always applies, and a drag upward applies only while
            // it is shorter than the row. For example, with height 8, a point 3 below gives 11,
            // while 10 above is ignored.
            var offsetY = (MatrixInverse.MultiplyPoint(point) - TitleOffset - Rows[index].Location).Y;
            if (Math.Abs(offsetY) < Rows[index].Height || offsetY < 0)
            {
                var height = Rows[index].Height - offsetY;
                SetRowHeight(index, height);
            }
            ResetBoundingBox();
        }
        //设置指定行的高度
        public void SetRowHeight(int index, double height)
        {
            // offsetY is old minus new height, so it is positive when shrinking, because raising a
            // lower edge is +Y. For example, 8 to 11 gives -3: this row and all later rows move
            // down 3 with their cells, and every column grows 3 taller. The title is not touched.
            var offsetY = Rows[index].Height - height;
            if (offsetY == 0)
            {
                return;
            }
            Rows[index].SetHeight(height);
            for (int i = index; i < RowNum; i++)
            {
                Rows[i].Location += new Vector2(0, offsetY);
                if (i != index)
                {
                    SetCellLocation("row", i, offsetY);
                }
                else
                {
                    SetCellLocation("row", i, 0);
                }
            }
            Columns.ForEach(c => c.Height -= offsetY);
        }
        //记录列(行)平移的状态
        public void SetCellLocation(string type, int index, double offset)
        {
            // Moves every cell of one grid column ("col") along X, or of one grid row ("row")
            // along Y, by offset; any other type does nothing. It moves whatever object each slot
            // holds, so a merge head moves with its start row or column.
            if (type == "col")
            {
                for (int i = 0; i < RowNum; i++)
                {
                    var cell = Cells[i, index];
                    cell.SetLocation(cell.Location + new Vector2(offset, 0));
                }
            }
            else if (type == "row")
            {
                for (int i = 0; i < ColNum; i++)
                {
                    var cell = Cells[index, i];
                    cell.SetLocation(cell.Location + new Vector2(0, offset));
                }
            }
            return;
        }
        //合并单元格
        public void MergeCell(int startRow, int startCol, int endRow, int endCol)
        {
            // Creates the merge through the document when there is one and directly otherwise. It
            // works on a shallow copy of Cells, so the Cells setter runs once at the end with the
            // new array.
            LcMergedCell mergedCell = Document?.CreateObject<LcMergedCell>();
            if (mergedCell == null)
            {
                mergedCell = new LcMergedCell();
            }
            mergedCell.Parent = this;
            //clone一份操作
            var tableCells = Cells.Clone() as LcTableCell[,];
            //确定起始结束row,col
            for (int i = startRow; i <= endRow; i++)
            {
                // The range grows to take in any merge it touches. The loop bounds are re-read on
                // each pass, so later rows and columns of the added area get visited. For example,
                // merging (0,0)-(1,1) while a 2x2 merge starts at (1,1) reaches that head, grows
                // to (0,0)-(2,2), and the old merge dissolves into the new one.
                for (int j = startCol; j <= endCol; j++)
                {
                    var cell = tableCells[i, j];
                    if (cell.IsMerged)
                    {
                        // A covered cell pulls the range out to its old merge's full extent. The
                        // old head slot gets its SonCell back, so the old LcMergedCell leaves the
                        // grid.
                        var oldMergedCell = cell.MergedCell;//之前被合并的单元格中主体内容
                        if (oldMergedCell.StartRow < startRow)
                        {
                            startRow = oldMergedCell.StartRow;
                        }
                        if (oldMergedCell.StartColumn < startCol)
                        {
                            startCol = oldMergedCell.StartColumn;
                        }
                        if (endRow < oldMergedCell.StartRow + oldMergedCell.SpanRow - 1)
                        {
                            endRow = oldMergedCell.StartRow + oldMergedCell.SpanRow - 1;
                        }
                        if (endCol < oldMergedCell.StartColumn + oldMergedCell.SpanColumn - 1)
                        {
                            endCol = oldMergedCell.StartColumn + oldMergedCell.SpanColumn - 1;
                        }
                        tableCells[oldMergedCell.StartRow, oldMergedCell.StartColumn] = oldMergedCell.SonCell;
                    }
                    // Reaching an old head directly swaps in its SonCell. The range grows by that
                    // head's span only when the current end equals its start row or column.
                    if (cell is LcMergedCell innerMergedCell)
                    {
                        tableCells[i, j] = innerMergedCell.SonCell;
                        if (endRow == innerMergedCell.StartRow)
                        {
                            endRow = endRow + innerMergedCell.SpanRow - 1;
                        }
                        if (endCol == innerMergedCell.StartColumn)
                        {
                            endCol = endCol + innerMergedCell.SpanColumn - 1;
                        }
                    }
                }
            }  
            //设置合并单元格属性
            double maxHeight = 0, maxWidth = 0;
            // Sums the heights of the rows in range and, for each row, resets and re-sums the
            // widths, so maxWidth ends as one row's width. For example, rows 8 and 8 with columns
            // 20 and 30 give a 50 by 16 merge. Every cell in range, including the top-left one, is
            // flagged as covered.
            for (int i = startRow; i <= endRow; i++)
            {
                maxHeight += Rows[i].Height;
                maxWidth = 0;
                for(int j = startCol; j <= endCol; j++)
                {
                    maxWidth += Columns[j].Width;
                    var cell = tableCells[i, j];
                    cell.IsMerged = true;
                    cell.MergedCell = mergedCell;
                }
            }
            mergedCell.StartRow = startRow;
            mergedCell.StartColumn = startCol;
            mergedCell.SpanRow = endRow - startRow + 1;
            mergedCell.SpanColumn = endCol - startCol + 1;
            mergedCell.SetSize(maxWidth, maxHeight);
            mergedCell.SetTextHeight(TableTextHeight);
            // The top-left cell gives the merge its text and location and is kept as SonCell for
            // SplitCell, RemoveRow and RemoveCol. Text in the other covered cells is not copied
            // into the merge.
            var textCell = tableCells[startRow, startCol];
            mergedCell.SetString(textCell.Text.TextString);
            mergedCell.SetLocation(textCell.Location.Clone());
            mergedCell.SonCell = textCell;
            tableCells[startRow, startCol] = mergedCell;
            // One assignment replaces the grid, so a single Cells change notification covers the
            // whole merge.
            Cells = tableCells;
        }
        //拆分单元格
        public bool SplitCell(int row, int col)
        {
            // Acts only when given the head slot of a merge; any other slot returns false. Every
            // slot in the span, including the head, is unflagged and blanked. The SonCell then
            // returns to the head slot holding the merged text. For example, a 2x2 head at (0,0)
            // holding "abc" leaves "abc" in (0,0) and empty text in (0,1), (1,0) and (1,1).
            if (Cells[row, col] is LcMergedCell cell)
            {
                var text = cell.Text.TextString;
                for (int i = 0; i < cell.SpanRow; i++)
                {
                    for (int j = 0; j < cell.SpanColumn; j++)
                    {
                        var spanCell = Cells[cell.StartRow + i, cell.StartColumn + j];
                        spanCell.IsMerged = false;
                        spanCell.MergedCell = null;
                        spanCell.SetString("");
                    }
                }
                var clone_cells = Cells.Clone() as LcTableCell[,];
                var sonCell = cell.SonCell;
                sonCell.IsMerged = false;
                sonCell.MergedCell = null;
                sonCell.SetString(text);
                clone_cells[row, col] = sonCell;
                Cells = clone_cells;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts a row above or below row index, as tall as that row, and returns it. The
        /// existing rows and cells past the insert point are first moved down in place; then new
        /// arrays and lists are assigned together at the end.
        /// </summary>
        public LcTableRow InsertRow(int index, bool isBefore, bool isCopy = false)
        {
            #region 前置后置下方的操作均作用于clone
            //创建新的结果单元格
            var newCells = new LcTableCell[RowNum + 1, ColNum];
            var newRows = Rows.Clone();
            var newCols = Columns.Clone();
            LcTableRow newRow;
            //若是选择插入上方行
            if (isBefore)
            {
                // A new row must not cut through a merge, so inserting above moves the point up to
                // the highest start row among merges that cover row index. For example, a merge
                // over rows 1-3 with index 2 inserts at 1.
                List<int> mergerdRowIndexs = new List<int>();
                //遍历当前行的每一个单元格，看它们是否被合并，存在，获取被合并单元格起始行索引
                for(int j = 0; j < ColNum; j++)
                {
                    var cell = Cells[index, j];
                    if (cell.IsMerged)
                    {
                        var mergedCell = cell.MergedCell;
                        //被合并单元格的起始行索引
                        mergerdRowIndexs.Add(mergedCell.StartRow);
                    }
                }
                //获取所有被合并的起始行和参数索引index，选择最小的索引作为插入索引位置（插到跨行合并单元格的上方）
                var insertIndex = index;
                foreach (var rowIndex in mergerdRowIndexs)
                {
                    insertIndex = Math.Min(insertIndex, rowIndex);
                }
                //定位新创建行的Location和父对象,插入点
                var height = Rows[index].Height;
                newRow = CreateRow(height);
                // The new row takes the lower edge of the row it displaces. That row and every
                // later one then move down by the new height together with their cells.
                newRow.Location = Rows[insertIndex].Location.Clone();
                newRow.Initilize(Document);
                newRow.Parent = this;
                newRow.Width = Rows[index].Width;
                //新的行数插入到新的行数对象
                newRows.Insert(insertIndex, newRow);
                //表格其他行Y坐标平移(-height)，记录被平移行索引，为偏移做记录
                for (int i = insertIndex; i < RowNum; i++)
                {
                    Rows[i].Location += new Vector2(0, -height);
                    SetCellLocation("row", i, -height);
                }
                //增加每列的高度
                newCols.ForEach(c => c.Height += height);
                //重构表格单元格，loop行
                for (int i = 0; i < newRows.Count; i++)
                {
                    // Rows before the insert point are copied over. Rows after it take the old row
                    // i-1, bumping StartRow of any merge head they hold. Row insertIndex gets new
                    // cells.
                    for (int j = 0; j < ColNum; j++)
                    {
                        //若是小于插入索引则直接赋值
                        if (i < insertIndex)
                        {
                            newCells[i, j] = Cells[i, j];
                        }
                        else if (i > insertIndex)
                        {
                            //判断如果是合并单元格并且他的起点在插入点上方，则起点+1
                            var c = Cells[i - 1, j];
                            if (c is LcMergedCell mc)
                            {
                                mc.StartRow += 1;
                            }
                            newCells[i, j] = c;
                        }
                        else
                        {
                            var cell = new LcTableCell();
                            newCells[i, j] = cell;
                            //添加进入新的行
                            newRows[i].Add(cell);
                            //对插入列转换并添加
                            var tempCells = newCols[j].Cells.Clone();
                            // The column's cell list is replaced by a copy before the new cell is
                            // inserted at its row position.
                            newCols[j].Cells = tempCells;
                            newCols[j].Insert(i, cell);
                            cell.Parent = this;
                            cell.SetTextHeight(TableTextHeight);
                            cell.Initilize(Document);
                            // x is the column's right edge minus its width, giving the left edge;
                            // y is the new row's lower edge plus its height, giving the top edge.
                            cell.SetLocation(new Vector2(newCols[j].Location.X - newCols[j].Width, newRow.Location.Y + height));
                        }
                    }
                }
                #endregion
                //若选择下方
            }
            else
            {
                // Inserting below mirrors inserting above, except that the point moves down to the
                // last row of any merge that covers row index, and the new row goes after it.
                List<int> mergerdRowIndexs = new List<int>();
                //遍历当前行的每一个单元格，看它们是否被合并，存在，获取被合并单元格结束行索引
                for (int j = 0; j < ColNum; j++)
                {
                    var cell = Cells[index, j];
                    if (cell.IsMerged)
                    {
                        var mergedCell = cell.MergedCell;
                        //被合并单元格的结束行索引
                        mergerdRowIndexs.Add(mergedCell.StartRow + mergedCell.SpanRow - 1);
                    }
                }
                var insertIndex = index;
                foreach (var rowIndex in mergerdRowIndexs)
                {
                    insertIndex = Math.Max(insertIndex, rowIndex);
                }
                //定位新创建行的Location和父对象,插入点
                var height = Rows[index].Height;
                newRow = CreateRow(height);
                // Placed one row height below the lower edge of row insertIndex; for example, an
                // edge at -24 with height 8 puts the new row's edge at -32.
                newRow.Location = Rows[insertIndex].Location - new Vector2(0, Rows[insertIndex].Height);
                newRow.Initilize(Document);
                newRow.Parent = this;
                newRow.Width = Rows[index].Width;
                newRows.Insert(insertIndex + 1, newRow);
                for (int i = insertIndex + 1; i < RowNum; i++)
                {
                    Rows[i].Location += new Vector2(0, -height);
                    SetCellLocation("row", i, -height);
                }
                newCols.ForEach(c => c.Height += height);
                for (int i = 0; i < newRows.Count; i++)
                {
                    for (int j = 0; j < ColNum; j++)
                    {
                        // The offsets are insertIndex + 1 here because the new row sits after
                        // insertIndex.
                        if (i < insertIndex + 1)
                        {
                            newCells[i, j] = Cells[i, j];
                        }
                        else if (i > insertIndex + 1)
                        {
                            var c = Cells[i - 1, j];
                            if (c is LcMergedCell mc)
                            {
                                mc.StartRow += 1;
                            }
                            newCells[i, j] = c;
                        }
                        else
                        {
                            var cell = new LcTableCell();
                            newCells[i, j] = cell;
                            //添加进入新的行
                            newRows[i].Add(cell);
                            //对插入列转换并添加
                            var tempCells = newCols[j].Cells.Clone();
                            newCols[j].Cells = tempCells;
                            newCols[j].Insert(i, cell);
                            cell.Parent = this;
                            cell.SetTextHeight(TableTextHeight);
                            cell.Initilize(Document);
                            cell.SetLocation(new Vector2(newCols[j].Location.X - newCols[j].Width, newRow.Location.Y + height));
                        }
                    }
                }
            }
            // Assigning through the setters replaces all three structures, and each assignment
            // fires its change notification and bounding-box reset.
            Cells = newCells;
            Rows = newRows;
            Columns = newCols;
            return newRow;
        }
        /// <summary>
        /// Overridable factory for the rows that InsertRow creates; CreateTable constructs
        /// LcTableRow directly instead.
        /// </summary>
        protected virtual LcTableRow CreateRow(double height)
        {
            return new LcTableRow(height);
        }
        /// <summary>
        /// Column counterpart of InsertRow: the insert point is kept clear of merges, and the new
        /// column is as wide as column index. Later columns and their cells move right, and the
        /// rows and title widen. It returns nothing.
        /// </summary>
        public void InsertCol(int index, bool isBefore, bool isCopy)
        {
            //创建新的结果单元格
            var newCells = new LcTableCell[RowNum, ColNum + 1];
            var newRows = Rows.Clone();
            var newCols = Columns.Clone();
            //若选择插入左侧列
            if (isBefore)
            {
                List<int> mergerdColIndexs = new List<int>();
                //遍历当前列的每一个单元格，看它们是否被合并，存在，获取被合并单元格起始列索引
                for (int j = 0; j < RowNum; j++)
                {
                    var cell = Cells[j, index];
                    if (cell.IsMerged)
                    {
                        var mergedCell = cell.MergedCell;
                        //被合并单元格的起始列索引
                        mergerdColIndexs.Add(mergedCell.StartColumn);
                    }
                }
                //获取所有被合并的起始列和参数索引index，选择最小的索引作为插入索引位置（插到跨列合并单元格的左侧）
                var insertIndex = index;
                foreach (var colIndex in mergerdColIndexs)
                {
                    insertIndex = Math.Min(insertIndex, colIndex);
                }
                //定位新创建列的Location和父对象,插入点
                var width = Columns[index].Width;
                var newCol = new LcTableColumn(width);
                // The new column takes the right edge of the column it displaces. That column and
                // everything after it then move right by the new width.
                newCol.Location = Columns[insertIndex].Location.Clone();
                newCol.Initilize(Document);
                newCol.Parent = this;
                newCol.Height = Columns[index].Height;
                newCols.Insert(insertIndex, newCol);
                //表格其他列X坐标平移(width)
                for (int i = insertIndex; i < ColNum; i++)
                {
                    Columns[i].Location += new Vector2(width, 0);
                    SetCellLocation("col", i, width);
                }
                //增加每行的宽度
                newRows.ForEach(r => r.Width += width);
                // The title widens with the grid and re-applies its location, as in SetColWidth.
                Title.Width += width;
                Title.SetLocation(Title.Location + new Vector2());
                //重构表格单元格，loop列
                for (int i = 0; i < newCols.Count; i++)
                {
                    for (int j = 0; j < RowNum; j++)
                    {
                        //若是小于插入索引则直接赋值
                        if (i < insertIndex)
                        {
                            newCells[j, i] = Cells[j, i];
                        }
                        else if (i > insertIndex)
                        {
                            //判断如果是合并单元格并且他的起点在插入点右侧，则起点+1
                            var c = Cells[j, i - 1];
                            if (c is LcMergedCell mc)
                            {
                                mc.StartColumn += 1;
                            }
                            newCells[j, i] = c;
                        }
                        else
                        {
                            var cell = new LcTableCell();
                            newCells[j, i] = cell;
                            //添加进入新的列
                            newCols[i].Add(cell);
                            //对插入行转换并添加
                            var tempCells = newRows[j].Cells.Clone();
                            newRows[j].Cells = tempCells;
                            newRows[j].Insert(i, cell);
                            cell.Parent = this;
                            cell.Initilize(Document);
                            // x is the new column's left edge; y is the row's top edge, its lower
                            // edge plus its height.
                            cell.SetLocation(new Vector2(newCol.Location.X - width, newRows[j].Location.Y + newRows[j].Height));
                        }
                    }
                }
            }
            //若选择插入右侧列
            else
            {
                // Inserting right moves the point to the last column of any merge that covers
                // column index, and the new column goes after it.
                List<int> mergerdColIndexs = new List<int>();
                //遍历当前列的每一个单元格，看它们是否被合并，存在，获取被合并单元格结束列索引
                for (int j = 0; j < RowNum; j++)
                {
                    var cell = Cells[j, index];
                    if (cell.IsMerged)
                    {
                        var mergedCell = cell.MergedCell;
                        //被合并单元格的结束列索引
                        mergerdColIndexs.Add(mergedCell.StartColumn + mergedCell.SpanColumn - 1);
                    }
                }
                //获取所有被合并的结束列和参数索引index，选择最大的索引作为插入索引位置（插到跨列合并单元格的右侧）
                var insertIndex = index;
                foreach (var colIndex in mergerdColIndexs)
                {
                    insertIndex = Math.Max(insertIndex, colIndex);
                }
                //定位新创建列的Location和父对象,插入点
                var width = Columns[index].Width;
                var newCol = new LcTableColumn(width);
                // Placed at column insertIndex's right edge plus its width; for example, an edge
                // at 40 with width 20 puts the new column's edge at 60.
                newCol.Location = Columns[insertIndex].Location + new Vector2(Columns[insertIndex].Width,0);
                newCol.Initilize(Document);
                newCol.Parent = this;
                newCol.Height = Columns[index].Height;
                newCols.Insert(insertIndex + 1, newCol);
                //表格其他列X坐标平移(width)
                for (int i = insertIndex + 1; i < ColNum; i++)
                {
                    Columns[i].Location += new Vector2(width, 0);
                    SetCellLocation("col", i, width);
                }
                newRows.ForEach(r => r.Width += width);
                Title.Width += width;
                Title.SetLocation(Title.Location + new Vector2());
                //重构表格单元格，loop列
                for (int i = 0; i < newCols.Count; i++)
                {
                    for (int j = 0; j < RowNum; j++)
                    {
                        //若是小于插入索引则直接赋值
                        if (i < insertIndex + 1)
                        {
                            newCells[j, i] = Cells[j, i];
                        }
                        else if (i > insertIndex + 1)
                        {
                            //判断如果是合并单元格并且他的起点在插入点右侧，则起点+1
                            var c = Cells[j, i-1];
                            if (c is LcMergedCell mc)
                            {
                                mc.StartColumn += 1;
                            }
                            newCells[j, i] = c;
                        }
                        else
                        {
                            var cell = new LcTableCell();
                            newCells[j, i] = cell;
                            //添加进入新的列
                            newCols[i].Add(cell);
                            //对插入行转换并添加
                            var tempCells = newRows[j].Cells.Clone();
                            newRows[j].Cells = tempCells;
                            newRows[j].Insert(i, cell);
                            cell.Parent = this;
                            cell.Initilize(Document);
                            cell.SetLocation(new Vector2(newCol.Location.X - width, newRows[j].Location.Y + newRows[j].Height));
                        }
                    }
                }
            }
            Cells = newCells;
            Rows = newRows;
            Columns = newCols;

        }
        /// <summary>
        /// Deletes row index: later rows and their cells move up by its height, and the columns
        /// shrink. Merges are repaired while the old grid is copied into one with a row fewer.
        /// </summary>
        public void RemoveRow(int index)
        {
            var newCells = new LcTableCell[RowNum-1, ColNum];
            var tempCells = Cells.Clone() as LcTableCell[,];
            var newRows = Rows.Clone();
            var newCols = Columns.Clone();
            //被删除行的高度
            var height = Rows[index].Height;
            //先删除行
            newRows.RemoveAt(index);
            //其他向上平移
            for (int i = index+1; i < RowNum; i++)
            {
                Rows[i].Location += new Vector2(0, height);
                SetCellLocation("row", i, height);
            }
            // Each column loses the removed row's height.
            newCols.ForEach(c => c.Height -= height);
            //刷新表格，以TempCell赋值新的Cells，处理如果有合并的话
            for(int i = 0; i < RowNum; i++)
            {
                for(int j = 0; j < ColNum; j++)
                {
                    // Above the removed row, a merge head whose span reaches it loses a row. If
                    // that leaves 1x1, the slot gets the SonCell back, unflagged and holding the
                    // merged text; otherwise the head shrinks by the removed height and re-applies
                    // its location. For example, a head over rows 1-3 with index 2 ends over rows
                    // 1-2.
                    if(i < index)
                    {
                        var cell = tempCells[i, j];
                        if (cell is LcMergedCell mc)
                        {
                            //sonCell没动，只更新主体单元格
                            if (mc.StartRow + mc.SpanRow - 1 >= index)
                            {
                                mc.SpanRow--;
                                //更新行合并后，判断起始行是不是起冒泡
                                if(mc.SpanRow == 1 && mc.SpanColumn == 1)
                                {
                                    cell = mc.SonCell;
                                    cell.IsMerged = false;
                                    cell.SetString(mc.GetString());
                                }
                                else
                                {
                                    mc.Height -= height;
                                    mc.SetLocation(mc.Location.Clone());
                                }
                            }
                        }
                        newCells[i, j] = cell;
                    }
                    else if(i > index)
                    {
                        // Rows below shift up one slot, and any merge head among them gets
                        // StartRow - 1.
                        var cell = tempCells[i, j];
                        if (cell is LcMergedCell mc)
                        {
                            mc.StartRow -= 1;
                        }
                        newCells[i - 1, j] = cell;
                    }
                    else
                    {
                        // A merge head in the removed row becomes head of the next row's cell,
                        // takes that cell as its new SonCell, and drops the old SonCell from the
                        // column's cell list. The StartRow++ here cancels the StartRow - 1 applied
                        // when row index + 1 is copied, so a merge over rows 2-4 with index 2 ends
                        // over rows 2-3.
                        if(tempCells[i,j] is LcMergedCell mc)
                        {
                            if(mc.SpanRow > 1)
                            {
                                //删除了合并区域里的上部分行，主体单元格不在了，sonCell冒泡
                                mc.SpanRow--;
                                // If only one cell would remain covered, the next row's cell is
                                // restored as a plain cell holding the merged text.
                                if(mc.SpanRow == 1 && mc.SpanColumn == 1)
                                {
                                    //删掉行合并区域后，mergedCell,不能称为合并单元格，退为sonCell
                                    tempCells[i + 1, j].IsMerged = false;
                                    tempCells[i + 1, j].MergedCell = null;
                                    tempCells[i + 1, j].SetString(mc.GetString());
                                }
                                else
                                {
                                    mc.StartRow++;
                                    mc.Height -= height;

                                    mc.SonCell = tempCells[i + 1, j];//替换了主体单元格
                                    mc.SetLocation(tempCells[i+1,j].Location.Clone());
                                    tempCells[i + 1, j] = mc;
                                    //从列中删除刚才原本的sonCell
                                    var tempColCells = newCols[j].Cells.Clone();
                                    tempColCells.RemoveAt(i);
                                    newCols[j].Cells = tempColCells;
                                }
                            }
                        }
                    }
                }
            }
            Cells = newCells;
            Rows = newRows;
            Columns = newCols; 
        }
        /// <summary>
        /// Column counterpart of RemoveRow: later columns and their cells move left, and the rows
        /// and title narrow. Merges that reach or start at column index are shrunk, collapsed or
        /// handed on to the right in the same way.
        /// </summary>
        public void RemoveCol(int index)
        {
            var newCells = new LcTableCell[RowNum, ColNum-1];
            var tempCells = Cells.Clone() as LcTableCell[,];
            var newRows = Rows.Clone();
            var newCols = Columns.Clone();
            //被删除列的宽度
            var width = Columns[index].Width;
            //先删除列
            newCols.RemoveAt(index);
            for (int i = index+1; i < ColNum; i++)
            {
                Columns[i].Location += new Vector2(-width, 0);
                SetCellLocation("col", i, -width);
            }
            newRows.ForEach(r => r.Width -= width);
            Title.Width -= width;
            Title.SetLocation(Title.Location + new Vector2());
            //刷新表格，以TempCell赋值新的Cells，处理如果有合并的话
            for (int i = 0; i < ColNum; i++)
            {
                for (int j = 0; j < RowNum; j++)
                {
                    if (i < index)
                    {
                        var cell = tempCells[j, i];
                        if (cell is LcMergedCell mc)
                        {
                            //sonCell没动，只更新主体单元格
                            if (mc.StartColumn + mc.SpanColumn - 1 >= index)
                            {
                                mc.SpanColumn--;
                                //更新列合并后，判断起始列是不是起冒泡
                                if (mc.SpanRow == 1 && mc.SpanColumn == 1)
                                {
                                    cell = mc.SonCell;
                                    cell.IsMerged = false;
                                    cell.SetString(mc.GetString());
                                }
                                else
                                {
                                    mc.Width -= width;
                                    mc.SetLocation(mc.Location.Clone());
                                }
                            }
                        }
                        newCells[j,i] = cell;
                    }
                    else if (i > index)
                    {
                        var cell = tempCells[j,i];
                        if (cell is LcMergedCell mc)
                        {
                            mc.StartColumn -= 1;
                        }
                        newCells[j, i - 1] = cell;
                    }
                    else
                    {
                        // A merge head in the removed column hands its role to the cell on its
                        // right and drops the old SonCell from the row's cell list. For example, a
                        // head spanning columns 1-3 with index 1 ends spanning columns 1-2.
                        if (tempCells[j,i] is LcMergedCell mc)
                        {
                            if (mc.SpanColumn > 1)
                            {
                                //删除了合并区域里的左部分列，主体单元格不在了，sonCell冒泡
                                mc.SpanColumn--;
                                if (mc.SpanRow == 1 && mc.SpanColumn == 1)
                                {
                                    //删掉列合并区域后，mergedCell,不能称为合并单元格，退为sonCell
                                    tempCells[j,i + 1].IsMerged = false;
                                    tempCells[j,i + 1].MergedCell = null;
                                    tempCells[j,i + 1].SetString(mc.GetString());
                                }
                                else
                                {
                                    mc.StartColumn++;
                                    mc.Width -= width;

                                    mc.SonCell = tempCells[j,i + 1];//替换了主体单元格
                                    mc.SetLocation(tempCells[j,i + 1].Location.Clone());
                                    tempCells[j,i + 1] = mc;
                                    //从行中删除刚才原本的sonCell
                                    var tempColCells = newRows[j].Cells.Clone();
                                    tempColCells.RemoveAt(i);
                                    newRows[j].Cells = tempColCells;
                                }
                            }
                        }
                    }
                }
            }
            Cells = newCells;
            Rows = newRows;
            Columns = newCols;
        }
        #endregion
    }
}
