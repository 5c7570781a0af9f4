/*
 * Models the parts of a table as drawing elements: a shared base holds a top-left Location, a
 * Width and a Height, and cells, merged cells, rows and columns build on it. Every settable value
 * goes through SetProps with a numeric property id. Each class's SetProp first offers the id to
 * its base class, then handles its own ids by raising before and after change notifications,
 * storing the value and resetting the bounding box; GetProp uses the same order. Rows and columns
 * hold lists of cells and push their height or width onto them. A merged cell is grown by the size
 * offset once per resize. SetLocation moves a cell's text to the cell centre, while assigning
 * Location alone leaves the text where it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlbeDor.Core.Enums;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// A single cell whose rectangle runs right by Width and down by Height from Location, and
    /// which carries one LcText child; when IsMerged is true, MergedCell is the LcMergedCell that
    /// row and column resizing grow in this cell's place.
    /// </summary>
    public class LcTableCell : LcTableElement
    {
        public LcText Text { get; set; }
        private bool isMerged = false;
        /// <summary>
        /// LcTableColumn and LcTableRow use the same number for Cells; this does not clash because
        /// each class dispatches ids only along its own class chain.
        /// </summary>
        public const int PN_IsMerged = 10300;

        public bool IsMerged
        {
            get { return isMerged; }
            // The setter never writes the field directly; SetProps routes the value to SetProp
            // below, which raises the notifications and calls ResetBoundingBox.
            set
            {
                this.SetProps((PN_IsMerged, value));
            }
        }
        private LcMergedCell mergedCell;
        public const int PN_MergedCell = 10301;
        public LcMergedCell MergedCell
        {
            get { return mergedCell; }
            set
            {
                this.SetProps((PN_MergedCell, value));
            }
        }

        /// <summary>
        /// Every cell starts with an empty, middle-aligned text whose Parent is this cell, so the
        /// text exists before Initilize or SetLocation touch it.
        /// </summary>
        public LcTableCell() {
            Text = new LcText();
            Text.AlignmentMode = Alignment.Middle;
            Text.TextString = "";
            Text.Parent = this;
            Text.Color = "4294967295";
        }

        /// <summary>
        /// Virtual so that LcMergedCell can also move its SonCell.
        /// </summary>
        public virtual void SetLocation(Vector2 location) {
            this.Location = location;
            // The cell grows right and down from Location, so its centre is half the width to the
            // right and half the height below; e.g. Location (0,0), Width 20, Height 8 puts the
            // text at (10,-4).
            this.Text.Location = Location + new Vector2(Width / 2.0, -Height / 2.0);
        }
        // 获得表格文字
        public string GetString() {
            return Text.TextString;
        }
        // 设置表格文字
        public void SetString(string text) {
            Text.TextString = text;
        }
        // 设置宽(X方向), 高(Y方向)
        public void SetSize(double width, double height) {
            this.Width = width;
            this.Height = height;
        }
        // 设置文字大小
        public void SetTextHeight(double height) {
            this.Text.Height = height;
        }
        /// <summary>
        /// Binds the cell and its text to the document and puts both on layer "0". A text style is
        /// filled in only when none is set, and it comes from the document's active style; a null
        /// document leaves the style null.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            this.Document = document;
            Text.Document = document;
            this.Layer = "0";
            Text.Layer = "0";
            if(this.Text.TextStyleName == null)
            {
                this.Text.TextStyleName = document?.ActiveTextStyle.StyleName;
            }
        }
        /// <summary>
        /// Returns null when no location has been set; otherwise the box spans Location and the
        /// bottom-right corner Location + (Width, -Height).
        /// </summary>
        public override Box2 GetBoundingBox() {
            if (this.Location == null) return null;
            return new Box2(null, null).SetFromPoints(new Vector2[] 
            { 
                this.Location,
                this.Location + new Vector2(this.Width, -this.Height)
            });
        }

        /// <summary>
        /// Builds four border lines in this order: top, left, right and bottom, all derived from
        /// Location, Width and Height.
        /// </summary>
        public override Curve2d[] GetCurves() {
            return new List<Curve2d>
            {
                new Line2d(this.Location, this.Location + new Vector2(Width, 0)),
                new Line2d(this.Location, this.Location + new Vector2(0, -Height)),
                new Line2d(this.Location + new Vector2(Width, 0), this.Location + new Vector2(Width, -Height)),
                new Line2d(this.Location + new Vector2(0, -Height), this.Location + new Vector2(Width, -Height)),
            }.ToArray();
        }



        /// <summary>
        /// Cheap box-against-box rejection comes first. The cell rectangle is then tested as a
        /// polygon against the selection polygon, and only if that fails is the text tested, with
        /// intersectChildren passed on to it.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if(!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            Polygon2d shapePts = this.BoundingBox.ToPolygon();
            if (Intersect2d.IsPolygonWithPolygon(testPoly.Points, shapePts.Points))
            {
                return true;
            }

            if (Text.IntersectWithBox(testPoly, intersectChildren))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A non-null answer from the base chain wins; otherwise this class answers its own two
        /// ids, and unknown ids fall through to null.
        /// </summary>
        protected override object GetProp(int propId)
        {

            object value = base.GetProp(propId);
            if (value != null)
            {
                return value;
            }

            switch (propId)
            {
                case PN_IsMerged:
                    return this.IsMerged;
                case PN_MergedCell:
                    return this.MergedCell;
                default:
                    break;
            }


            return value;
        }

        /// <summary>
        /// Returns true once some class in the chain has handled the id. The base goes first, so
        /// Location, Width and Height are handled there, and false means no class knows the id.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            switch (propId)
            {
                case PN_IsMerged:
                    {
                        this.OnPropertyChangedBefore(nameof(IsMerged), IsMerged, propVal);
                        bool temp = this.IsMerged;
                        // Unboxing throws if propVal is null or not a boxed bool, so PN_IsMerged
                        // must be given a bool.
                        this.isMerged = (bool)propVal;
                        this.OnPropertyChangedAfter(nameof(IsMerged), temp, IsMerged);
                        this.ResetBoundingBox();
                    }
                    return true;
                case PN_MergedCell:
                    {
                        this.OnPropertyChangedBefore(nameof(MergedCell), MergedCell, propVal);
                        LcMergedCell tempMergedCell = this.MergedCell;
                        // The 'as' cast turns null or any non-LcMergedCell value into null instead
                        // of throwing, so either one leaves MergedCell null.
                        this.mergedCell = propVal as LcMergedCell;
                        this.OnPropertyChangedAfter(nameof(MergedCell), tempMergedCell, MergedCell);
                        this.ResetBoundingBox();
                    }
                    return true;
                default:
                    break;
            }

            return false;
        }
    }

    /// <summary>
    /// A cell that covers a block of the grid, starting at (StartRow, StartColumn) and spanning
    /// SpanRow rows and SpanColumn columns. It keeps the rectangle and text of a plain cell.
    /// </summary>
    public class LcMergedCell : LcTableCell
    {
        private int startRow = 0;
        public const int PN_StartRow = 10400;
        private int startColumn = 0;
        public const int PN_StartColumn = 10401;
        private int spanRow = 0;
        public const int PN_SpanRow = 10402;
        private int spanColumn = 0;
        public const int PN_SpanColumn = 10403;
        public int StartRow
        {
            get { return this.startRow; }
            set { this.SetProps((PN_StartRow, value)); }
        }
        public int StartColumn
        {
            get { return this.startColumn; }
            set { this.SetProps((PN_StartColumn, value)); }
        }
        public int SpanRow
        {
            get { return this.spanRow; }
            set { this.SetProps((PN_SpanRow, value)); }
        }
        public int SpanColumn
        {
            get { return this.spanColumn; }
            set { this.SetProps((PN_SpanColumn, value)); }
        }
        // 宽高是否已经计算过
        public bool IsWidthChanged { get; set; }
        /// <summary>
        /// LcTableColumn.SetWidth and LcTableRow.SetHeight set these flags while resizing, so a
        /// merged cell referenced from several cells grows only once. Both methods clear the flags
        /// again before returning.
        /// </summary>
        public bool IsHeightChanged { get; set; }
        // 在LibreDWG中，表格的合并单元格的实际数据保存在这个SonCell子单元格中，并且该SonCell中的数据也用于绘制
        // 将该属性保留在LcMergedCell中方便索引
        public LcTableCell SonCell { get; set; }

        #region 构造函数
        public LcMergedCell() : base() { }
        /// <summary>
        /// Each value goes through its property setter, so every one is stored by SetProp with
        /// change notifications; the order of the assignments does not affect the result.
        /// </summary>
        public LcMergedCell(int startRow, int startColumn, int spanRow, int spanColumn) : this()
        {
            this.StartRow = startRow;
            this.SpanRow = spanRow;
            this.StartColumn = startColumn;
            this.SpanColumn = spanColumn;
        }
        #endregion
        /// <summary>
        /// The base call moves this cell and its text first. SonCell then gets the same top-left
        /// location, so its text is centred within SonCell's own Width and Height.
        /// </summary>
        public override void SetLocation(Vector2 location)
        {
            base.SetLocation(location);
            // 合并单元格设置坐标后要将子表格单元格设置坐标
            if (this.SonCell != null) this.SonCell.SetLocation(location);
        }

        /// <summary>
        /// Same lookup order as LcTableCell.GetProp: the whole base chain first, then the four grid
        /// ids.
        /// </summary>
        protected override object GetProp(int propId)
        {
            object value = base.GetProp(propId);
            if (value != null)
            {
                return value;
            }

            switch (propId)
            {
                case PN_StartRow:
                    return StartRow;
                case PN_StartColumn:
                    return StartColumn;
                case PN_SpanRow:
                    return SpanRow;
                case PN_SpanColumn:
                    return SpanColumn;
                default:
                    break;
            }

            return value;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            switch (propId)
            {
                case PN_StartRow:
                    {
                        this.OnPropertyChangedBefore(nameof(StartRow), StartRow, propVal);
                        int temp = StartRow;
                        // Unboxing needs an exact boxed int; a long, a double or null propVal
                        // throws here, and the same holds for the other three grid ids.
                        this.startRow = (int)propVal;
                        this.OnPropertyChangedAfter(nameof(StartRow), temp, StartRow);
                        this.ResetBoundingBox();
                    }
                    return true;
                case PN_StartColumn:
                    {
                        this.OnPropertyChangedBefore(nameof(StartColumn), StartColumn, propVal);
                        int temp = StartColumn;
                        this.startColumn = (int)propVal;
                        this.OnPropertyChangedAfter(nameof(StartColumn), temp, StartColumn);
                        this.ResetBoundingBox();
                    }
                    return true;
                case PN_SpanRow:
                    {
                        this.OnPropertyChangedBefore(nameof(SpanRow), SpanRow, propVal);
                        int temp = SpanRow;
                        this.spanRow = (int)propVal;
                        this.OnPropertyChangedAfter(nameof(SpanRow), temp, SpanRow);
                        this.ResetBoundingBox();
                    }
                    return true;
                case PN_SpanColumn:
                    {
                        this.OnPropertyChangedBefore(nameof(SpanColumn), SpanColumn, propVal);
                        int temp = SpanColumn;
                        this.spanColumn = (int)propVal;
                        this.OnPropertyChangedAfter(nameof(SpanColumn), temp, SpanColumn);
                        this.ResetBoundingBox();
                    }
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Joins the four grid values with underscores; e.g. start (2,1) spanning 3 rows and 2
        /// columns gives "2_1_3_2".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(StartRow.ToString()).Append('_')
                .Append(StartColumn.ToString()).Append('_')
                .Append(SpanRow.ToString()).Append('_')
                .Append(SpanColumn.ToString());
            return sb.ToString();
        }
    }


    /// <summary>
    /// A column that owns a list of cells and keeps each cell's Width equal to its own.
    /// </summary>
    public class LcTableColumn : LcTableElement
    {
        private List<LcTableCell> cells;
        public const int PN_Cells = 10300;
        public List<LcTableCell> Cells
        {
            get { return cells; }
            set
            {
                this.SetProps((PN_Cells, value));
            }
        }

        public bool AutoSize { get; set; } = true;

        #region 构造函数

        public LcTableColumn() : base()
        {
            // Assigned through the property, so construction already raises a Cells change
            // notification and leaves an empty list ready for Add.
            this.Cells = new List<LcTableCell>();
        }

        public LcTableColumn(double width) : this()
        {
            this.Width = width;
        }
        #endregion

        /// <summary>
        /// The box spans from Location to the point Width to the left and Height below it.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 boundingBox = new Box2(null, null).SetFromPoints(new Vector2[]
            {
                this.Location,
                this.Location + new Vector2(-this.Width, -this.Height)
            });
            return boundingBox;
        }

        /// <summary>
        /// Only the width is copied into the cell; its height, location and text are left
        /// unchanged.
        /// </summary>
        public void Add(LcTableCell cell)
        {
            cell.Width = this.Width;
            this.Cells.Add(cell);
        }
        /// <summary>
        /// Same as Add but at a position; List.Insert throws ArgumentOutOfRangeException when index
        /// is negative or greater than Cells.Count.
        /// </summary>
        public void Insert(int index, LcTableCell cell)
        {
            cell.Width = this.Width;
            this.Cells.Insert(index, cell);
        }

        /// <summary>
        /// Sets the column and every one of its cells to the new width, and grows each merged cell
        /// reached through those cells by the difference.
        /// </summary>
        public void SetWidth(double width)
        {
            // The offset must be taken before Width is overwritten. Widening from 30 to 40 gives
            // 10, so a merged cell 70 wide becomes 80; narrowing gives a negative offset, which
            // shrinks it.
            double widthOffset = width - this.Width;
            this.Width = width;

            foreach (var cell in this.Cells)
            {
                // 每个单元格宽都要设置
                cell.Width = width;
                // Several cells of this column can point at the same LcMergedCell, and
                // IsWidthChanged makes that shared cell grow only on the first of them.
                if (cell.IsMerged)
                {
                    LcMergedCell mergedCell = cell.MergedCell;
                    // 已经设置过宽高则不需要设置
                    if (!mergedCell.IsWidthChanged)
                    {
                        mergedCell.Width = mergedCell.Width + widthOffset;
                        mergedCell.IsWidthChanged = true;
                        // Re-applying the same location re-centres the merged cell's text, and its
                        // SonCell, on the new width.
                        mergedCell.SetLocation(mergedCell.Location);
                    }
                }
            }

            // The flags are cleared only after every cell has been processed; clearing them inside
            // the first loop would let a shared merged cell grow once per referencing cell.
            this.Cells.ForEach(c =>
            {
                if (c.IsMerged)
                {
                    c.MergedCell.IsWidthChanged = false;
                }
            });
        }
        protected override object GetProp(int propId)
        {
            object value = base.GetProp(propId);
            if (value != null)
            {
                return value;
            }

            if (propId == PN_Cells)
            {
                return Cells;
            }

            return value;
        }

        /// <summary>
        /// Same pattern as the other SetProp methods; the 'as' cast makes a non-list value store
        /// null.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            if (propId == PN_Cells)
            {
                this.OnPropertyChangedBefore(nameof(Cells), Cells, propVal);
                List<LcTableCell> temp = this.Cells;
                this.cells = propVal as List<LcTableCell>;
                this.OnPropertyChangedAfter(nameof(Cells), temp, Cells);
                this.ResetBoundingBox();
                return true;
            }

            return false;
        }
    }


    /// <summary>
    /// Common base for all table parts. Each part is typed as BuiltinElementType.Table and stores
    /// Location, Width and Height through property ids, starting at null, 0 and 0.
    /// </summary>
    public class LcTableElement : LcElement
    {
        
         private Vector2 location;
        /// <summary>
        /// These ids do not overlap the 10300 and 10400 ids of the subclasses, which matters
        /// because the subclasses let this class handle an id first.
        /// </summary>
        public const int PN_Location = 10200;
        private double width=0;
        public const int PN_Width=10201;
        private double height=0;
        public const int PN_Height=10202;

        public Vector2 Location
        {
            get { return location; }
            set
            {
                this.SetProps((PN_Location, value));
            }
        }
        public double Width
        {
            get { return width; }
            set
            {
                this.SetProps((PN_Width, value));
            }
        }
        public double Height
        {
            get { return height; }
            set
            {
                this.SetProps((PN_Height, value));
            }
        }

        public LcTableElement()
        {
            this.Type = BuiltinElementType.Table;
        }

        public override LcElement Clone()
        {
            return null;
        }

        /// <summary>
        /// Only stores the document; LcTableCell overrides this to also set layers and the text
        /// style.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            this.Document = document;
        }

        protected override object GetProp(int propId)
        {

            object value = base.GetProp(propId);
            if (value != null)
            {
                return value;
            }

            switch (propId)
            {
                case PN_Location:
                    return Location;
                case PN_Width:
                    return Width;
                case PN_Height:
                    return Height;

                default:
                    break;
            }


            return value;
        }

        /// <summary>
        /// Each handled id raises OnPropertyChangedBefore with the old and proposed values, stores
        /// the value, raises OnPropertyChangedAfter with the old and new values, then calls
        /// ResetBoundingBox, because location and size feed GetBoundingBox.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            switch (propId)
            {
                case PN_Location:
                    {
                        this.OnPropertyChangedBefore(nameof(Location), Location, propVal);
                        Vector2 temp = this.Location;
                        // The 'as' cast stores null for a non-Vector2 value, and
                        // LcTableCell.GetBoundingBox then returns null.
                        this.location = propVal as Vector2;
                        this.OnPropertyChangedAfter(nameof(Location), temp, Location);
                        this.ResetBoundingBox();
                    }
                    return true;
                case PN_Width:
                    {
                        this.OnPropertyChangedBefore(nameof(Width), Width, propVal);
                        double temp = this.Width;
                        // Unboxing needs a boxed double; a boxed int such as 5 throws instead of
                        // converting.
                        this.width = (double)propVal;
                        this.OnPropertyChangedAfter(nameof(Width), temp, Width);
                        this.ResetBoundingBox();
                    }
                    return true;
                case PN_Height:
                    {
                        this.OnPropertyChangedBefore(nameof(Height), Height, propVal);
                        double temp = this.Height;
                        this.height = (double)propVal;
                        this.OnPropertyChangedAfter(nameof(Height), temp, Height);
                        this.ResetBoundingBox();
                    }
                    return true;
                default:
                    break;
            }

            return false;
        }
    }


    /// <summary>
    /// A row that owns a list of cells and keeps each cell's Height equal to its own.
    /// </summary>
    public class LcTableRow : LcTableElement
    {

        private List<LcTableCell> cells;
        public const int PN_Cells = 10300;

        public List<LcTableCell> Cells
        {
            get { return cells; }
            set
            {
                this.SetProps((PN_Cells, value));
            }
        }
        #region 构造函数

        public LcTableRow() : base()
        {
            this.Cells = new List<LcTableCell>();
        }

        public LcTableRow(double height) : this()
        {
            this.Height = height;
        }
        #endregion
        /// <summary>
        /// The box spans from Location to the point Width to the right and Height above it.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 boundingBox = new Box2(null, null).SetFromPoints(new Vector2[]
            {
                this.Location,
                this.Location + new Vector2(this.Width, this.Height)
            });
            return boundingBox;

        }

        public void Add(LcTableCell cell)
        {

            // Only the height is copied; unlike Insert, the text height is left unchanged.
            cell.Height = this.Height;
            this.Cells.Add(cell);
        }

        public void Insert(int index, LcTableCell cell)
        {

            cell.Height = this.Height;
            this.Cells.Insert(index, cell);
            // Insert also sets the text to 70% of the row height; e.g. a row 10 high gives a text
            // height of 7.
            cell.Text.Height = this.Height * 0.7;
        }

        /// <summary>
        /// Works like LcTableColumn.SetWidth for heights: a row going from 8 to 12 gives an offset
        /// of 4, so a merged cell 24 high becomes 28. Merged cells are not passed through
        /// SetLocation here, so their text keeps its old position.
        /// </summary>
        public void SetHeight(double height)
        {
            double heightOffset = height - this.Height;
            this.Height = height;

            foreach (var cell in this.Cells)
            {
                cell.Height = height;
                if (cell.IsMerged)
                {
                    LcMergedCell mergedCell = cell.MergedCell;
                    // 已经设置过宽高则不需要设置
                    if (!mergedCell.IsHeightChanged)
                    {
                        mergedCell.Height = mergedCell.Height + heightOffset;
                        mergedCell.IsHeightChanged = true;
                    }
                }
            }
            // Flags are cleared only after the loop, so a merged cell shared by several cells of
            // this row grew only once.
            this.Cells.ForEach(c =>
            {
                if (c.IsMerged)
                {
                    c.MergedCell.IsHeightChanged = false;
                }
            });

        }

        protected override object GetProp(int propId)
        {
            object value = base.GetProp(propId);
            if (value != null)
            {
                return value;
            }

            if (propId == PN_Cells)
            {
                return Cells;
            }

            return value;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
            {
                return true;
            }

            if (propId == PN_Cells)
            {
                this.OnPropertyChangedBefore(nameof(Cells), Cells, propVal);
                List<LcTableCell> temp = this.Cells;
                this.cells = propVal as List<LcTableCell>;
                this.OnPropertyChangedAfter(nameof(Cells), temp, Cells);
                this.ResetBoundingBox();
                return true;
            }

            return false;
        }
    }

}
