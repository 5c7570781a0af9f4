/*
 * Parameter provider for 3D solids. It picks the ParamSolid subtype that matches the runtime type
 * of the target and forwards execution to it. The target is loft, revolve, extrude, blend or swept
 * blend. Clone and Set copy or adopt that ParamSolid. Serialization stores it under one key and,
 * on loading, recreates the matching subtype before filling it in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    public class Solid3dParameterProvider : ParameterProvider
    {
        public ParamSolid ParamSolid { get; private set; }
        public Solid3dParameterProvider(LcObject targetSolid) :base(targetSolid)
        {
            InitParamObject();
        }

        private void InitParamObject()
        {
            // The first matching type check wins. A target that matches none leaves ParamSolid
            // null.
            if (Target is LcLoft3d)
            {
                ParamSolid = new ParamLoft();
            }
            else if (Target is LcRevolve3d)
            {
                ParamSolid = new ParamResolve();
            }
            else if(Target is LcExtrude3d)
            {
                ParamSolid = new ParamExtrude();
            }
            else if(Target is LcBlend3d)
            {
                ParamSolid = new Params.Solid3d.ParamBlend();
            }
            else if(Target is LcSweptBlend3d)
            {
                ParamSolid = new ParamSweptBlend();
            }
        }


        /// <summary>
        /// 代理对象参数化
        /// </summary>
        public override void Execute(ParamExecutor executor)
        {
           ParamSolid.Execute(executor, Target as LcSolid3d);
        }


        public override ParameterProvider Clone()
        {
            // The constructor builds a fresh ParamSolid for the same target, which is then
            // replaced by a clone of this one.
            return new Solid3dParameterProvider(Target) { ParamSolid = ParamSolid.Clone() };
        }


        public override bool Set(ParameterProvider newObj)
        {
            var normal = newObj as Solid3dParameterProvider;
            bool isChanged = !ParamSolid.Equals(normal.ParamSolid);
            if (isChanged)
            {
                // The other provider's ParamSolid is adopted by reference, not cloned.
                ParamSolid = normal.ParamSolid;
            }
            return isChanged;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("ParamSolid", ParamSolid);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // This runs again so that a ParamSolid matching Target exists before SetObjectProperty
            // fills it from the stored entry.
            InitParamObject();

            props.SetObjectProperty("ParamSolid", ParamSolid);
        }

    }
}
