/*
 * Parameter set for a 2D polar array: Execute evaluates count, unit angle and centre expressions
 * against an LcArrayPolar and, when any differs from the element, rebuilds it through Set with the
 * element's current base point. Equals, Copy, Clone and the dictionary methods extend the
 * ParamArray versions with these three properties.
 */
using AlbeDor.Core.Elements.Basic;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
	/// <summary>
	/// 极坐标阵列的参数化类
	/// </summary>
	class ParamPolarArray : ParamArray
	{
		[DisplayName("数量"), PropertyOrder(1)]
		public string PolarNumber { get; set; } = "";

		[DisplayName("夹角"), PropertyOrder(2)]
		public string PolarUnitAngle { get; set; } = "";

		[TypeConverter(typeof(ExpandableObjectConverter)), DisplayName("中心点"), PropertyOrder(3)]
		public ParamVector CenterPoint { get; set; } = new ParamVector();

		public override bool Execute(ParamExecutor executor, LcArray lcArray, List<string> errors)
		{
			var polarArray = lcArray as LcArrayPolar;
			var b = base.Execute(executor, polarArray, errors);

			// The cast truncates toward zero, so an evaluated 5.9 gives 5 items and -0.5 gives 0.
			var number = (int)executor.EvaluateDouble(polarArray.PolarNumber, PolarNumber, "数量", errors);
			// The angle keeps its fractional part, so 22.5 stays 22.5.
			var unitAngle = executor.EvaluateDouble(polarArray.PolarUnitAngle, PolarUnitAngle, "夹角", errors);
			var center = executor.ExecuteVector2(polarArray.CenterPoint, CenterPoint, "中心点", errors);

			if (number != polarArray.PolarNumber
				|| unitAngle != polarArray.PolarUnitAngle
				|| center != polarArray.CenterPoint)
			{
				// The base point is read from the element after base.Execute, so a move made there
				// is kept when the array is rebuilt.
				polarArray.Set(polarArray.BasePoint, number, unitAngle, center);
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

			var o = other as ParamPolarArray;

			// Count and angle are compared as expression text, so "6" and "6.0" count as different
			// even though they evaluate alike.
			if (!PolarNumber.Equals(o.PolarNumber)
			   || !PolarUnitAngle.Equals(o.PolarUnitAngle)
			   || !ParamVector.EQ(CenterPoint, o.CenterPoint)
			   )
			{
				return false;
			}
			return true;
		}

		public override ParamArray Copy(ParamArray src)
		{
			base.Copy(src);

			var o = src as ParamPolarArray;

			PolarNumber = o.PolarNumber;
			PolarUnitAngle = o.PolarUnitAngle;
			// The centre vector is cloned, as the base Copy clones the base point.
			CenterPoint = o.CenterPoint?.Clone();

			return this;
		}

		public override ParamArray Clone()
		{
			// Builds the concrete type directly instead of going through the base class's
			// Activator path.
			return new ParamPolarArray().Copy(this);
		}

		public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = base.ToDictionary(dict);
			dict.Add(nameof(PolarNumber), PolarNumber);
			dict.Add(nameof(PolarUnitAngle), PolarUnitAngle);
			dict.Add(nameof(CenterPoint), CenterPoint);
			return dict;
		}

		public override void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			base.FromDictionary(props);
			PolarNumber = props.GetString(nameof(PolarNumber));
			PolarUnitAngle = props.GetString(nameof(PolarUnitAngle));
			CenterPoint = props.GetObject<ParamVector>(nameof(CenterPoint));
		}
	}
}
