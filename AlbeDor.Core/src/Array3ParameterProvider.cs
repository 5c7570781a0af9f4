/*
 * Wraps a 3D array object's parameters in a ParameterProvider. The constructor picks a concrete
 * parameter type from the target's runtime type, and Execute hands that parameter object and the
 * target to the executor. Set, Clone and the dictionary methods copy or replace the parameter
 * object. FromDictionary relies on InitParamObject having created a fresh object of the right type
 * before its fields are filled.
 */
using AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class Array3ParameterProvider : ParameterProvider
    {
        // 模型信息
        public ParamArray3 ParamArray { get; private set; }

        public Array3ParameterProvider(LcObject targetArray) : base(targetArray)
        {
            this.InitParamObject();
        }

        private void InitParamObject()
        {
            // A rectangular target gets rectangular parameters and a linear target gets linear
            // ones; any other target leaves ParamArray as it was.
            if (Target is LcRectangularArray3)
            {
                this.ParamArray = new ParamRectangularArray3();
            }
            else if (Target is LcLinearArray3)
            {
                this.ParamArray = new ParamLinerArray3();
            }
        }

        public override void Execute(ParamExecutor executor)
        {
            this.ParamArray.Execute(executor, Target as LcArray3);
        }

        /// <summary>
        /// 克隆
        /// </summary>
        public override ParameterProvider Clone()
        {
            // The constructor already builds a fresh parameter object, and the initializer then
            // replaces it with a clone of this one's values.
            return new Array3ParameterProvider(Target)
            {
                ParamArray = this.ParamArray.Clone(),
            };
        }

        /// <summary>
        /// 设置
        /// </summary>
        public override bool Set(ParameterProvider newObj)
        {
            Array3ParameterProvider newProvider = newObj as Array3ParameterProvider;

            // Returns true when the two are equal and nothing was replaced; false means this
            // provider now holds the new provider's parameter object by reference.
            var modEqual = this.ParamArray.Equals(newProvider.ParamArray);
            if(!modEqual)
                this.ParamArray = newProvider.ParamArray;

            return modEqual;
        }

        /// <summary>
        /// 转为词典
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Dictionary.Add throws if the base already stored a key with this name.
            dict.Add(nameof(ParamArray), ParamArray);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // [必须] 在指派子属性前初始化对象
            InitParamObject();

            props.SetObjectProperty(nameof(ParamArray), ParamArray);
        }
    }
}
