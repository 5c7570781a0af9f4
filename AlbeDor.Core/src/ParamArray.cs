/*
 * Base for the 2D array parameter sets: each holds expression strings that a ParamExecutor
 * evaluates against an LcArray, writing back only values that changed and returning whether
 * anything did. This class handles the base point; subclasses extend Execute, Equals, Copy, Clone
 * and the dictionary methods and call the base first.
 */
using AlbeDor.Core.Elements.Basic;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AlbeDor.Core
{
	// 阵列的参数基类
	public abstract class  ParamArray : IConvertDictionary
	{
		#region ParamArray Property
		/// <summary>
		/// 基点坐标值
		/// </summary>
		[TypeConverter(typeof(ExpandableObjectConverter)), DisplayName("基点"), PropertyOrder(0)]
		[Description("参数化实体的基点")]
		public ParamVector BasePoint { get; set; } = new ParamVector();

		#endregion

		/// <summary>
		/// 在族或块实例里执行引擎，获得结果数值并设置修改数据库实体
		/// </summary>
		/// <param name="executor"></param>
		/// <param name="lcArray"></param>
		public bool Execute(ParamExecutor executor, AlbeDor.Core.Elements.Basic.LcArray lcArray)
		{
			// Errors collected here are discarded; callers needing them use the overload taking a
			// list.
			List<string> errors = new List<string>();
			return Execute(executor, lcArray, errors);
		}

		public virtual bool Execute(ParamExecutor executor, AlbeDor.Core.Elements.Basic.LcArray lcArray, List<string> errors)
		{
			var b = false;
			var basePoint = executor.ExecuteVector2(lcArray.BasePoint, BasePoint, "基点", errors);

			// The element moves only when the evaluated point differs, and the return flag reports
			// that move to overriding Execute methods.
			if (basePoint != lcArray.BasePoint)
			{
				b = true;
				lcArray.MoveTo(basePoint);
			}
			return b;
		}

		public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = dict ?? new Dictionary<string, PropertyObject>();
			dict.Add(nameof(BasePoint), BasePoint);
			return dict;
		}

		public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			BasePoint = props.GetObject<ParamVector>(nameof(BasePoint));
		}

		#region override func
		public virtual bool Equals(ParamArray other)
		{ 
			bool b = true;
			b &= ParamVector.EQ(BasePoint, other.BasePoint);
			return b;
		}

		public override bool Equals(object obj)
		{
			if (obj == null) { return false; }
			if (!(obj is ParamArray)) { return false; }
			// Exact type match means a ParamRecArray never equals a ParamPolarArray with the same
			// base point; the virtual Equals then compares the subclass fields.
			if (!GetType().Equals(obj.GetType())) { return false; }

			var other = obj as ParamArray;
			//基点不一致
			if(!ParamVector.EQ(BasePoint, other.BasePoint)) { return false; }
			return Equals(other);
		}

		private Type classType;
		public virtual ParamArray Clone()
		{
			classType = classType ?? GetType();
			return (Activator.CreateInstance(classType) as ParamArray).Copy(this);
		}

		public virtual ParamArray Copy(ParamArray src)
		{
			BasePoint = src.BasePoint?.Clone();
			return this;
		}
		#endregion
	}
}
