/*
 * Wraps an array element as a parameter provider: the runtime type of the target picks a
 * ParamRecArray or ParamPolarArray, and Execute, Clone, Set and the dictionary methods all work
 * through that object.
 */
using AlbeDor.Core.Elements.Basic;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
	public class ArrayParameterProvider : ParameterProvider
	{
		public ParamArray ParamArray { get; private set; }

		public ArrayParameterProvider(LcObject targetArray) : base(targetArray)
		{
			InitParamObject();
		}

		private void InitParamObject()
		{
			if(Target is Elements.LcArrayRect)
			{
				ParamArray = new ParamRecArray();
			}
			else if(Target is Elements.Basic.LcArrayPolar)
			{
				ParamArray = new ParamPolarArray();
			}
		}

		public override void Execute(ParamExecutor executor)
		{
			ParamArray.Execute(executor, (Target as LcArray));
		}

        public override ParameterProvider Clone()
        {
			return new ArrayParameterProvider(Target)
			{
				ParamArray = ParamArray.Clone()
			};
        }

        /// <summary>
        /// Returns true when both parameter sets are equal; otherwise takes over the other
        /// provider's ParamArray instance, not a copy, and returns false.
        /// </summary>
        public override bool Set(ParameterProvider newObj)
        {
			var objCasted = (newObj as ArrayParameterProvider);
			var isSame = ParamArray.Equals(objCasted.ParamArray);

			if(!isSame)
			{
				ParamArray = objCasted.ParamArray;
			}

			return isSame;
		}

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
			dict = base.ToDictionary(dict);
			dict.Add(nameof(ParamArray), ParamArray);
			return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
			base.FromDictionary(props);
			// A fresh instance of the subtype matching the target is created before
			// SetObjectProperty receives it.
			InitParamObject();
			props.SetObjectProperty(nameof(ParamArray), ParamArray);

		}
	}
}
