/*
 * Abstract base for objects that hold the parameters of a target LcObject, with static helpers
 * that choose a concrete provider and an editor name from the element's runtime type. Subclasses
 * supply Execute, Clone and Set; CloneTo builds on Clone, and the dictionary conversion here is an
 * empty default for subclasses to override.
 */
using System.Collections.Generic;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Elements.Basic;

namespace AlbeDor.Core
{
	public abstract class ParameterProvider:IConvertDictionary
	{
		public abstract void Execute(ParamExecutor executor);

		public abstract ParameterProvider Clone();

		/// <summary>
		/// 把自己的值更新到另一个object，如果类型不同，就创建新的，True创建了新值，False没有创建新值
		/// </summary>
		/// <param name="newObj"></param>
		/// <returns></returns>
		public abstract bool Set(ParameterProvider newObj);
		/// <summary>
		/// Type tests run in order: curve, dimension, then component symbol; anything else falls
		/// back to UsuallyParameterProvider. Only curve providers receive paramMode.
		/// </summary>
		public static ParameterProvider CreateProvider(LcObject element, string paramMode = null)
		{
			if (element is LcCurve2d)
			{
				return new Curve2dParameterProvider(element as LcCurve2d, paramMode);
			}
			else if (element is LcDimension3)
			{
				return new Dimension3LabelProvider(element as LcDimension3);
			}
            if (element is LcComponentSymbol)
			{
				return new SymbolParameterProvider(element);
			}
            return new UsuallyParameterProvider(element);
		}
		/// <summary>
		/// 目标对象
		/// </summary>
		public LcObject Target { get; protected set; }
		public ParameterProvider(LcObject targetElement)
		{
			Target = targetElement;

		}
		public ParameterProvider CloneTo(LcObject newTarget)
		{
			// Target is reassigned after cloning, so the copy points at newTarget rather than the
			// original element.
			var obj = Clone();
			obj.Target = newTarget;
			return obj;
		}
		/// <summary>
		/// Returns null for curves other than line, arc or polyline and for unmatched types.
		/// Component instances ask their definition, and that test comes before LcSolid3d.
		/// </summary>
		public static string GetEditor(LcObject element)
		{
			string paramEditor = null;
			if (element is LcCurve2d)
			{
				if (element is LcLine)
				{
					paramEditor = "LineParamWindow";
				}
				else if (element is LcArc)
				{
					paramEditor = "ArcParamWindow";
				}
				else if (element is LcPolyLine)
				{
					paramEditor = "PolyLineParamWindow";
				}
			}
			else if (element is IComponentInstance)
			{
				IComponentInstance compIns = element as IComponentInstance;
				paramEditor= compIns.Definition.GetParameterEditor(compIns);
			}
			else if (element is LcSolid3d)
			{
				paramEditor = "SolidParamWindow";
			}
			else if (element is LcArray)
			{
				paramEditor = "ArrayWindow";
			}
			else if (element is LcArray3)
			{
				paramEditor = "Array3Window";
			}
			else
			{
				paramEditor = null;
			}
			return paramEditor; 
		}
		public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			// A null argument gets a fresh dictionary; a passed one is returned unchanged so
			// callers can accumulate entries.
			dict ??= new Dictionary<string, PropertyObject>();

			return dict;
		}
		public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
		{

		}
	}
}
