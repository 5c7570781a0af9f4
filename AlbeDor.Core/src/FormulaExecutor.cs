/*
 * Evaluates named formulas with the Flee expression library against a fixed table of parameter
 * values. The constructor loads the non-null values as variables once, and Execute compiles and
 * evaluates each formula on its own, returning one entry per key. A formula that fails to compile
 * or evaluate gets an error string as its value instead of throwing.
 */
using Flee.PublicTypes;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 参数公式执行器
    /// 执行参数的公式，以便得到最终的参数值
    /// </summary>
    public class FormulaExecutor
    {
        private Dictionary<string, object> paramValues;
        /// <summary>
        /// Filled only once, in the constructor. Later changes to the values dictionary, and
        /// results produced by Execute, never reach the formulas.
        /// </summary>
        private ExpressionContext expCtx;

        public FormulaExecutor(Dictionary<string, object> paramValues)
        {
            this.paramValues = paramValues;
            this.InitExpression();
        }

        private void InitExpression()
        {
            this.expCtx = new ExpressionContext();
            this.expCtx.Imports.ImportBuiltinTypes();
            this.expCtx.Imports.AddType(typeof(System.Math));
            this.expCtx.Imports.AddType(typeof(ExpUtils));

            // 添加当前的参数列表
            foreach (KeyValuePair<string, object> item in this.paramValues)
            {
                if (item.Value == null) continue;
                expCtx.Variables[item.Key] = item.Value;
            }
        }

        public Dictionary<string, object> Execute(Dictionary<string, string> paramFormulas)
        {
            var formulaParams = new Dictionary<string, object>();
            foreach (var item in paramFormulas)
            {
                try
                {
                    var executor = this.expCtx.CompileDynamic(item.Value);
                    var value = executor.Evaluate();
                    formulaParams.Add(item.Key, value);
                }
                catch (System.Exception e)
                {
                    formulaParams.Add(item.Key, "错误:" + e.Message);
                }
            }

            return formulaParams;
        }
    }
}
