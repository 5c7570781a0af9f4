/*
 * Parameter set for a 3D rectangular array: six expressions give row, column and level counts and
 * spacings. Execute runs the ParamArray3 step, evaluates the six values against an
 * LcRectangularArray3 and calls Set once if any differs from the element, so one changed spacing
 * still rewrites all six. Equals, Copy, Clone and the dictionary methods extend the base versions
 * with the same six strings.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
	/// <summary>
	/// 矩阵阵列三维的参数化类
	/// </summary>
	public class ParamRectangularArray3 : ParamArray3
	{
		[DisplayName("行数"), PropertyOrder(1)]
		public string NumberOfRow { get; set; } = "";

		[DisplayName("列数"), PropertyOrder(2)]
		public string NumberOfColumn { get; set; } = "";

		[DisplayName("层级"), PropertyOrder(3)]
		public string NumberOfLevel { get; set; } = "";

		[DisplayName("行间距"), PropertyOrder(4)]
		public string SpacingOfRow { get; set; } = "";

		[DisplayName("列间距"), PropertyOrder(5)]
		public string SpacingOfColumn { get; set; } = "";

		[DisplayName("层间距"), PropertyOrder(6)]
		public string SpacingOfLevel { get; set; } = "";

		public override bool Execute(ParamExecutor executor, LcArray3 lcArray, List<string> errors)
		{
			var recArray = lcArray as LcRectangularArray3;
			var b = base.Execute(executor, recArray, errors);

			// The int casts truncate toward zero, so an evaluated 3.8 gives 3 rows; the spacings
			// keep their fractions.
			var rowCount = (int)executor.EvaluateDouble(recArray.RowCount, NumberOfRow, "行数", errors);
			var colCount = (int)executor.EvaluateDouble(recArray.ColumnCount, NumberOfColumn, "列数", errors);
			var levelCount = (int)executor.EvaluateDouble(recArray.LevelCount, NumberOfLevel, "层级", errors);
			var rowSpacing = executor.EvaluateDouble(recArray.RowSpacing, SpacingOfRow, "行间距", errors);
			var colSpacing = executor.EvaluateDouble(recArray.ColumnSpacing, SpacingOfColumn, "列间距", errors);
			var levelSpacing = executor.EvaluateDouble(recArray.LevelSpacing, SpacingOfLevel, "层间距", errors);

			// Spacings are compared with exact floating-point inequality, so any difference at
			// all, however small, triggers Set.
			if (rowCount != recArray.RowCount || colCount != recArray.ColumnCount || levelCount != recArray.LevelCount || rowSpacing != recArray.RowSpacing || colSpacing != recArray.ColumnSpacing || levelSpacing != recArray.LevelSpacing)
			{
				// Set takes column values before row values and spacings before counts, unlike the
				// order used for evaluation and comparison here; swapping arguments would exchange
				// rows and columns.
				recArray.Set(colSpacing, rowSpacing, levelSpacing, colCount, rowCount, levelCount);
				b = true;
			}

			return b;
		}

		public override bool Equals(ParamArray3 other)
		{
			if (!base.Equals(other))
			{
				return false;
			}

			var o = other as ParamRectangularArray3;

			// Each field is compared as expression text with the ordinal, case-sensitive
			// string.Equals, so "2" and "2.0" differ.
			if (!NumberOfRow.Equals(o.NumberOfRow)
			   || !NumberOfColumn.Equals(o.NumberOfColumn)
			   || !NumberOfLevel.Equals(o.NumberOfLevel)
			   || !SpacingOfRow.Equals(o.SpacingOfRow)
			   || !SpacingOfColumn.Equals(o.SpacingOfColumn)
			   || !SpacingOfLevel.Equals(o.SpacingOfLevel)
			   )
			{
				return false;
			}
			return true;
		}

		public override ParamArray3 Copy(ParamArray3 src)
		{
			base.Copy(src);

            // src must be a ParamRectangularArray3, since the six strings are read from the cast
            // result.
            var o = src as ParamRectangularArray3;

			NumberOfRow = o.NumberOfRow;
			NumberOfColumn = o.NumberOfColumn;
			NumberOfLevel = o.NumberOfLevel;
			SpacingOfRow = o.SpacingOfRow;
			SpacingOfColumn = o.SpacingOfColumn;
			SpacingOfLevel = o.SpacingOfLevel;

			return this;
		}

		public override ParamArray3 Clone()
		{
			// Always builds this concrete type and fills it through Copy, so the six strings are
			// shared and the base fields are copied by ParamArray3.Copy.
			return new ParamRectangularArray3().Copy(this);
		}

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
			dict = base.ToDictionary(dict);
			dict.Add(nameof(NumberOfRow), NumberOfRow);
            dict.Add(nameof(NumberOfColumn), NumberOfColumn);
			dict.Add(nameof(NumberOfLevel), NumberOfLevel);
			dict.Add(nameof(SpacingOfRow), SpacingOfRow);
			dict.Add(nameof(SpacingOfColumn), SpacingOfColumn);
			dict.Add(nameof(SpacingOfLevel), SpacingOfLevel);
			return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
			base.FromDictionary(props);
			NumberOfRow = props.GetString(nameof(NumberOfRow));
			NumberOfColumn = props.GetString(nameof(NumberOfColumn));
			NumberOfLevel = props.GetString(nameof(NumberOfLevel));
			SpacingOfRow = props.GetString(nameof(SpacingOfRow));
			SpacingOfColumn = props.GetString(nameof(SpacingOfColumn));
			SpacingOfLevel = props.GetString(nameof(SpacingOfLevel));
		}
    }
}
