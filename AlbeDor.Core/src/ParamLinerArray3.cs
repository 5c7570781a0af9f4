/*
 * Parameter set for a 3D linear array: Execute runs the base step, then evaluates the count,
 * spacing and direction expressions against an LcLinearArray3 and calls its Set when any of them
 * differs from the element. Equals, Copy, Clone and the dictionary methods cover the three added
 * properties.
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
	/// 线性阵列三维的参数化类
	/// </summary>
	class ParamLinerArray3 : ParamArray3
	{
		[DisplayName("数量"), PropertyOrder(1)]
		public string Count { get; set; } = "";

		[DisplayName("间距"), PropertyOrder(2)]
		public string Spacing { get; set; } = "";

		[TypeConverter(typeof(ExpandableObjectConverter)), DisplayName("方向"), PropertyOrder(3)]
		public ParamVector Direction { get; set; } = new ParamVector();

		public override bool Execute(ParamExecutor executor, LcArray3 lcArray, List<string> errors)
		{
			var linearArray = lcArray as LcLinearArray3;
			var b = base.Execute(executor, linearArray, errors);

			// Math.Round uses banker's rounding by default, so an evaluated 3.6 gives 4 and 2.5
			// gives 2, unlike the truncating casts in the other array parameter sets.
			var count = (int)Math.Round(executor.EvaluateDouble(linearArray.Count, Count, "数量", errors));
			var spacing = executor.EvaluateDouble(linearArray.Spacing, Spacing, "间距", errors);
			var direction = executor.ExecuteVector3(linearArray.Direction, Direction, "方向", errors);

			// All three values go to Set together, so a change in any one rewrites the whole
			// array; b also stays true if only the base step changed.
			if (count != linearArray.Count || spacing != linearArray.Spacing || direction != linearArray.Direction)
			{
				linearArray.Set(count, spacing, direction);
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

			var o = other as ParamLinerArray3;

			if (!Count.Equals(o.Count)
			   || !Spacing.Equals(o.Spacing)
			   || !ParamVector.EQ(Direction, o.Direction)
			   )
			{
				return false;
			}
			return true;
		}

		public override ParamArray3 Copy(ParamArray3 src)
		{
			base.Copy(src);

			var o = src as ParamLinerArray3;

			Count = o.Count;
			Spacing = o.Spacing;
			// Direction is cloned so later edits to one parameter set's vector do not reach the
			// other; the strings are immutable and can be shared.
			Direction = o.Direction?.Clone();

			return this;
		}

		public override ParamArray3 Clone()
		{
			return new ParamLinerArray3().Copy(this);
		}

		public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = base.ToDictionary(dict);
			dict.Add(nameof(Count), Count);
			dict.Add(nameof(Spacing), Spacing);
			dict.Add(nameof(Direction), Direction);
			return dict;
		}

		public override void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			base.FromDictionary(props);
			Count = props.GetString(nameof(Count));
			Spacing = props.GetString(nameof(Spacing));
			Direction = props.GetObject<ParamVector>(nameof(Direction));
		}
	}
}
