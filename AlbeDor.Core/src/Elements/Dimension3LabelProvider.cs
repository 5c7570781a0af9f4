/*
 * Links a length dimension's label to a parameter executor. Execute reads the variable named by
 * the target's label and passes its value, or 0 when the executor has none, to ExcuteLabelChange.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 标注标签参数
    /// </summary>
    public sealed class Dimension3LabelProvider: ParameterProvider
    {
        public Dimension3LabelProvider(LcObject targetElement) : base(targetElement)
        {
        }

        public override ParameterProvider Clone()
        {
            return new Dimension3LabelProvider(Target);
        }
        public override void Execute(ParamExecutor executor)
        {
            // The target must be an LcDimension3, and a dimension without a label is left
            // untouched. A non-null value is unboxed with a double cast, so the executor must hand
            // back a boxed double.
            var ele = Target as LcDimension3;
            if (ele.Label != null)
            {
                var value = executor.GetVarValue(ele.Label.Name);
                if (value != null)
                {
                    ele.ExcuteLabelChange((double)value);
                }
                else
                {
                    ele.ExcuteLabelChange(0);
                }
            }
        }
        public override bool Set(ParameterProvider newObj)
        {
            // Set checks only the runtime type: any Dimension3LabelProvider is accepted without
            // reading its state, and any other provider returns false.
            if (newObj is Dimension3LabelProvider provider)
            {
                return true;
            }
            return false;
        }
    }
}
