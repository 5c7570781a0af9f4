/*
 * Parameter set for a 2D rectangular array: four expressions give row and column counts and
 * spacings, which Execute evaluates against an LcArrayRect and applies through Set when any result
 * differs. Equals, Copy, Clone and the dictionary methods extend the ParamArray versions with
 * these four strings.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace AlbeDor.Core
{

	/// <summary>
	/// 矩阵阵列的参数化类
	/// </summary>
	public class ParamRecArray : ParamArray
	{
		#region ParamArray Property
		[DisplayName("行数"), PropertyOrder(1)]
		public string NumberOfLine { get; set; } = "";

		[DisplayName("列数"), PropertyOrder(2)]
		public string NumberOfColumn { get; set; } = "";

		[DisplayName("行间距"), PropertyOrder(3)]
		public string SpacingOfLine { get; set; } = "";

		[DisplayName("列间距"), PropertyOrder(4)]
		public string SpacingOfColumn { get; set; } = "";
		#endregion

		public override bool Execute(ParamExecutor executor, Elements.Basic.LcArray lcArray, List<string> errors)
		{
			var recArray = lcArray as LcArrayRect;
			var b = base.Execute(executor, recArray, errors);

			// Line count is compared with XNumber and column count with YNumber; both are
			// truncated by the cast, so 2.7 becomes 2.
			var numberOfLine = (int)executor.EvaluateDouble(recArray.XNumber, NumberOfLine, "行数", errors);
			var numberOfColumn = (int)executor.EvaluateDouble(recArray.YNumber, NumberOfColumn, "列数", errors);
			// Only the X component of XVector and the Y component of YVector are read as current
			// spacings.
			var spacingOfLine = executor.EvaluateDouble(recArray.XVector.X, SpacingOfLine, "行间距", errors);
			var spacingOfColumn = executor.EvaluateDouble(recArray.YVector.Y, SpacingOfColumn, "列间距", errors);
			// The rebuilt vectors are axis-aligned: spacing 10 gives XVector (10, 0). A current
			// vector with an off-axis component therefore differs from its rebuild, so Set runs
			// and that component becomes zero.
			var newXVector = new Vector2(spacingOfLine, 0);
			var newYVector = new Vector2(0, spacingOfColumn);

			if (numberOfLine != recArray.XNumber
				|| numberOfColumn != recArray.YNumber
				|| newXVector != recArray.XVector
				|| newYVector != recArray.YVector)
			{
				// Set receives the element's own base point, which already reflects any move done
				// by base.Execute.
				recArray.Set(recArray.BasePoint, numberOfLine, numberOfColumn, newXVector, newYVector);
				b = true;
			}

			return b;
		}

		public override bool Equals(ParamArray other)
		{
			if (!base.Equals(other))
			{
				return false;
			}

			var o = other as ParamRecArray;

			if (!NumberOfLine.Equals(o.NumberOfLine)
			   || !NumberOfColumn.Equals(o.NumberOfColumn)
			   || !SpacingOfLine.Equals(o.SpacingOfLine)
			   || !SpacingOfColumn.Equals(o.SpacingOfColumn)
			   )
			{
				return false;
			}
			return true;
		}

		public override ParamArray Copy(ParamArray src)
		{
			base.Copy(src);

			var recArray = src as ParamRecArray;

			NumberOfLine = recArray.NumberOfLine;
			NumberOfColumn = recArray.NumberOfColumn;
			SpacingOfLine = recArray.SpacingOfLine;
			SpacingOfColumn = recArray.SpacingOfColumn;

			return this;
		}

		public override ParamArray Clone()
		{
			return new ParamRecArray().Copy(this);
		}

		public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = base.ToDictionary(dict);
			// These keys are literal strings matching the property names, which FromDictionary
			// reads back through nameof.
			dict.Add("NumberOfLine", NumberOfLine);
			dict.Add("NumberOfColumn", NumberOfColumn);
			dict.Add("SpacingOfLine", SpacingOfLine);
			dict.Add("SpacingOfColumn", SpacingOfColumn);
			return dict;
		}

		public override void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			base.FromDictionary(props);
			NumberOfLine = props.GetString(nameof(NumberOfLine));
			NumberOfColumn = props.GetString(nameof(NumberOfColumn));
			SpacingOfLine = props.GetString(nameof(SpacingOfLine));
			SpacingOfColumn = props.GetString(nameof(SpacingOfColumn));

		}
	}
}
