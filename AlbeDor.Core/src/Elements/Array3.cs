/*
 * Generates rectangular and linear arrays of block references from one source block. Each class's
 * Regen walks its grid or line of copies. It reuses the block references already in Elements by
 * position and creates new ones only past the current end. It then rewrites each copy's transform
 * from its offset combined with the array's own Transform3d, and passes the last visited index to
 * RemoveInvalids. The Set methods change parameters with before and after notifications, while
 * Copy, Clone, ToDictionary and FromDictionary carry the parameters on top of the base array
 * state.
 */
using AlbeDor.MathLib;

using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{

    /// <summary>
    /// 矩形阵列对象
    /// </summary>
    public class LcRectangularArray3 : LcArray3
    {
        /// <summary>
        /// Spacing between neighbouring columns, rows and levels; Regen multiplies each by the
        /// copy's index along that axis.
        /// </summary>
        public double ColumnSpacing { get; set; } = 100;
        public double RowSpacing { get; set; } = 100;
        public double LevelSpacing { get; set; } = 100;
        /// <summary>
        /// The total number of copies is the product of the three counts, e.g. 3 columns × 2 rows ×
        /// 1 level gives 6; a zero in any count skips the loops entirely.
        /// </summary>
        public int ColumnCount { get; set; } = 1;
        public int RowCount { get; set; } = 1;
        public int LevelCount { get; set; } = 1;

        public LcRectangularArray3() : base()
        {
            Type = BuiltinElementType.RectangularArray3;
        }

        public LcRectangularArray3(LcBlock sourceEntities) : base(sourceEntities)
        {
            Type = BuiltinElementType.RectangularArray3;
        }

        /// <summary>
        /// Visits columns, then rows, then levels, and copy k reuses the k-th existing element when
        /// there is one, so Elements keeps a stable order across calls.
        /// </summary>
        public override LcArray3 Regen()
        {
            int elementCount = 0;
            for (int columnIndex = 0; columnIndex < ColumnCount; columnIndex++)
            {
                for (int rowIndex = 0; rowIndex < RowCount; rowIndex++)
                {
                    for (int levelIndex = 0; levelIndex < LevelCount; levelIndex++)
                    {
                        // Flat index with level varying fastest: with RowCount 2 and LevelCount 3,
                        // column 1, row 0, level 2 gives 1*6 + 0*3 + 2 = 8. After the loops it
                        // holds the last index visited, not the total count.
                        elementCount = columnIndex * (RowCount * LevelCount) + rowIndex * LevelCount + levelIndex;
                        LcBlockRef3 blockRef = null;
                        bool isNew = false;
                        // Existing elements are reused by position; only indices past the current
                        // end create a new reference to SourceEntities.
                        if (Elements.Count > elementCount)
                        {
                            blockRef = Elements.ElementAt(elementCount) as LcBlockRef3;
                        }
                        else
                        {
                            blockRef = new LcBlockRef3(SourceEntities);
                            isNew = true;
                        }
                        // Starting from Identity() (or a new Transform3d when none exists) keeps
                        // repeated Regen calls from stacking offsets. The assignment goes through
                        // the Transform3d setter, so its notifications and ResetCache run here,
                        // before the translation.
                        blockRef.Transform3d = blockRef.Transform3d?.Identity() ?? new Transform3d();
                        blockRef.Transform3d.Translate(columnIndex * ColumnSpacing, rowIndex * RowSpacing, levelIndex * LevelSpacing);
                        blockRef.Transform3d.Update();
                        // Premultiplying by the array's own Transform3d places the grid offset
                        // relative to the array's placement, so moving the array moves every copy
                        // on the next Regen.
                        blockRef.Transform3d.Premultiply(Transform3d);
                        // New copies are added through InsertElement. Reused ones were changed in
                        // place after the setter ran, so a change notification is raised by hand,
                        // with the same object as old and new value.
                        if (isNew)
                        {
                            InsertElement(blockRef);
                        }
                        else
                        {
                            blockRef.OnPropertyChangedAfter("Transform3d", blockRef.Transform3d, blockRef.Transform3d);
                        }
                    }
                }
            }
            // elementCount is the index of the last copy visited, or 0 when any count is zero; it
            // is passed by reference to RemoveInvalids.
            RemoveInvalids(ref elementCount);
            return this;
        }

        /// <summary>
        /// A null argument keeps the current value; a different value is announced with before and
        /// after notifications around the assignment. Regen runs at the end whether or not anything
        /// changed.
        /// </summary>
        public LcRectangularArray3 Set(double? columnSpacing, double? rowSpacing, double? levelSpacing,
            int? columnCount, int? rowCount, int? levelCount)
        {
            if (columnSpacing != null && columnSpacing != ColumnSpacing)
            {
                double oldVal = ColumnSpacing;
                OnPropertyChangedBefore("ColumnSpacing", oldVal, columnSpacing.Value);
                ColumnSpacing = columnSpacing.Value;
                OnPropertyChangedAfter("ColumnSpacing", oldVal, columnSpacing);
            }
            if (rowSpacing != null && rowSpacing != RowSpacing)
            {
                double oldVal = RowSpacing;
                OnPropertyChangedBefore("RowSpacing", oldVal, rowSpacing.Value);
                RowSpacing = rowSpacing.Value;
                OnPropertyChangedAfter("RowSpacing", oldVal, rowSpacing);
            }
            if (levelSpacing != null && levelSpacing != LevelSpacing)
            {
                double oldVal = LevelSpacing;
                OnPropertyChangedBefore("LevelSpacing", oldVal, levelSpacing.Value);
                LevelSpacing = levelSpacing.Value;
                OnPropertyChangedAfter("LevelSpacing", oldVal, levelSpacing);
            }
            if (columnCount != null && columnCount != ColumnCount)
            {
                int oldVal = ColumnCount;
                OnPropertyChangedBefore("ColumnCount", oldVal, columnCount.Value);
                ColumnCount = columnCount.Value;
                OnPropertyChangedAfter("ColumnCount", oldVal, columnCount);
            }
            if (rowCount != null && rowCount != RowCount)
            {
                int oldVal = RowCount;
                OnPropertyChangedBefore("RowCount", oldVal, rowCount.Value);
                RowCount = rowCount.Value;
                OnPropertyChangedAfter("RowCount", oldVal, rowCount);
            }
            if (levelCount != null && levelCount != LevelCount)
            {
                int oldVal = LevelCount;
                OnPropertyChangedBefore("LevelCount", oldVal, levelCount.Value);
                LevelCount = levelCount.Value;
                OnPropertyChangedAfter("LevelCount", oldVal, levelCount);
            }

            Regen();

            return this;
        }
      

        #region 图元动态粘贴

        /// <summary>
        /// Copies the base state first, then the six grid parameters. Regen is not called here, so
        /// the copies follow the new values only once it runs.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcRectangularArray3 ary = src as LcRectangularArray3;
            ColumnSpacing = ary.ColumnSpacing;
            RowSpacing = ary.RowSpacing;
            LevelSpacing = ary.LevelSpacing;
            ColumnCount = ary.ColumnCount;
            RowCount = ary.RowCount;
            LevelCount = ary.LevelCount;
        }

        /// <summary>
        /// Builds a fresh array with the parameterless constructor and fills it through Copy.
        /// </summary>
        public override LcElement Clone()
        {
            LcRectangularArray3 circle = new LcRectangularArray3();
            circle.Copy(this);
            return circle;
        }

        #endregion

        #region 序列化
        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so the base dictionary must not already hold
        /// these six names.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict =null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("ColumnSpacing", ColumnSpacing);
            dict.Add("RowSpacing", RowSpacing);
            dict.Add("LevelSpacing", LevelSpacing);
            dict.Add("ColumnCount", ColumnCount);
            dict.Add("RowCount", RowCount);
            dict.Add("LevelCount", LevelCount);
            return dict;
        }

        /// <summary>
        /// Restores the six parameters after the base state but, unlike the linear array, does not
        /// regenerate the copies.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            ColumnSpacing = props.GetDouble("ColumnSpacing");
            RowSpacing = props.GetDouble("RowSpacing");
            LevelSpacing = props.GetDouble("LevelSpacing");
            ColumnCount = props.GetInt("ColumnCount");
            RowCount = props.GetInt("RowCount");
            LevelCount = props.GetInt("LevelCount");
        }
        #endregion

    }

    /// <summary>
    /// 线性阵列对象
    /// </summary>
    public class LcLinearArray3 : LcArray3
    {
        /// <summary>
        /// 阵列数目
        /// </summary>
        public int Count { get; set; } = 1;
        /// <summary>
        /// 阵列方向
        /// </summary>
        public Vector3 Direction { get; set; } = Vector3.XAxis;
        /// <summary>
        /// 阵列间距
        /// </summary>
        public double Spacing { get; set; } = 100;

        public LcLinearArray3() : base()
        {
            Type = BuiltinElementType.LinearArray3;
        }

        public LcLinearArray3(LcBlock sourceEntities) : base(sourceEntities)
        {
            Type = BuiltinElementType.LinearArray3;
        }

        /// <summary>
        /// 设置线性阵列参数
        /// </summary>
        public LcLinearArray3 Set(int? count, double? spacing, Vector3 direction)
        {
            // A null argument leaves its value unchanged. Unlike the rectangular Set, no Regen
            // follows, so existing copies keep their placement until Regen is called.
            if (count!=null && count != Count)
            {
                int oldVal = Count;

                OnPropertyChangedBefore("Count", oldVal, count.Value);

                Count = count.Value;

                OnPropertyChangedAfter("Count", oldVal, count);
            }
            if (spacing != null && spacing != Spacing)
            {
                double oldVal = Spacing;

                OnPropertyChangedBefore("Spacing", oldVal, spacing.Value);

                Spacing = spacing.Value;

                OnPropertyChangedAfter("Spacing", oldVal, spacing);
            }
            if (direction != null && direction != Direction)
            {
                Vector3 oldVal = Direction;
                OnPropertyChangedBefore("Direction", oldVal, direction);

                Direction = direction;
                OnPropertyChangedAfter("Direction", oldVal, direction);
            }

            return this;
        }

        /// <summary>
        /// Uses the same reuse-by-position scheme as the rectangular Regen along a single axis. The
        /// index equals the copy number, so after the loop elementCount is Count − 1, or 0 when
        /// Count is 0.
        /// </summary>
        public override LcArray3 Regen()
        {
            int elementCount = 0;
            for (int index = 0; index < Count; index++)
            {
                elementCount = index;
                LcBlockRef3 blockRef = null;
                bool isNew = false;
                if (Elements.Count > elementCount)
                {
                    blockRef = Elements.ElementAt(elementCount) as LcBlockRef3;
                }
                else
                {
                    blockRef = new LcBlockRef3(SourceEntities);
                    isNew = true;
                }
                blockRef.Transform3d = blockRef.Transform3d?.Identity() ?? new Transform3d();
                // The offset is index × Spacing × Direction; with Spacing 100 and Direction
                // (1,0,0), the copies sit at 0, 100, 200… along X. The length of Direction scales
                // the step, so only a unit vector gives exactly Spacing.
                blockRef.Transform3d.Translate(index * Spacing * Direction);
                blockRef.Transform3d.Update();
                blockRef.Transform3d.Premultiply(Transform3d);
                if (isNew)
                {
                    InsertElement(blockRef);
                }
                else
                {
                    blockRef.OnPropertyChangedAfter("Transform3d", blockRef.Transform3d, blockRef.Transform3d);
                }
            }
            RemoveInvalids(ref elementCount);

            return this;
        }

        #region 图元动态粘贴

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcLinearArray3 ary = src as LcLinearArray3;
            Spacing = ary.Spacing;
            Count = ary.Count;
            // Direction is cloned so the copy does not share the source's vector object; the
            // scalar fields need no cloning.
            Direction = ary.Direction.Clone();
        }

        public override LcElement Clone()
        {
            LcLinearArray3 circle = new LcLinearArray3();
            circle.Copy(this);
            return circle;
        }

        #endregion

        #region 序列化
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Spacing", Spacing);
            dict.Add("Count", Count);
            dict.Add("Direction", Direction);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Spacing = props.GetDouble("Spacing");
            Count = props.GetInt("Count");
            Direction = props.GetVector3("Direction");

            // Regenerates right after loading, so the copies match the restored Count, Spacing and
            // Direction.
            Regen();
        }
        #endregion

    }
}
