/*
 * NCalc function switch(condition, key1, value1, ..., [default]) that evaluates the condition,
 * then evaluates the keys one by one and returns the value paired with the first equal key. Keys
 * and values after a match are never evaluated. Without a match it returns the trailing default
 * argument, or else a non-null static parameter under SpecSwitchDefaultValueKey, or else throws
 * FormatException.
 */
using NCalc.Exceptions;
using NCalc.Handlers;
using System;
using System.Linq;

namespace Alrato.Core.Expressions
{
    public static class Switch
    {
        public const string SpecSwitchDefaultValueKey = "Switch$DefaultValue";
        public static object ExpressionFunction(FunctionData functionArgs)
        {
            var exp = functionArgs.ToArray();
            if (exp.Length < 3)
            {
                throw new FormatException($"switch() 函数需要至少三个参数。");
            }
            object conditionValue;
            try
            {
                conditionValue = functionArgs.Evaluate(0);
            }
            catch (Exception ex) when (ex is not NCalcException && ex is not FormatException)
            {
                // Evaluation failures other than NCalc and format errors are rethrown as
                // FormatException naming the raw first argument.
                throw new FormatException($"无法求解switcch传入的条件参数 '{exp[0]}'.");
            }

            // Example: 4 arguments give pairs = 1 and an even count, so argument 3 is the default.
            // 5 arguments give pairs = 2 and no default argument.
            int pairs = (exp.Length - 1) / 2;

            // 依次检查每个 key 是否匹配
            for (int i = 0; i < pairs * 2; i += 2)
            {
                var keyIndex = 1 + i;
                var valueIndex = 1 + i + 1;

                var key = functionArgs.Evaluate(keyIndex);  // 解析 key

                // 处理double类型比较，避免浮点数值问题
                bool isMatch = false;
                // A numeric condition accepts only int or double keys and matches within 1e-7, so
                // condition 2 matches key 2.0. Any other key type throws.
                if (conditionValue is double || conditionValue is int)
                {
                    double conditionDouble = 0;
                    if (conditionValue is double d) conditionDouble = d;
                    else if (conditionValue is int intValue) conditionDouble = intValue;
                    
                    double keyDouble;
                    if (key is int k) keyDouble = k;
                    else if (key is double kd) keyDouble = kd;
                    else throw new FormatException($"参数类型不匹配: {conditionValue}是double类型，和{key}比较时发生错误");
                    
                    // 使用差值判断相等
                    isMatch = Math.Abs(keyDouble - conditionDouble) < 0.0000001;
                }
                else
                {
                    isMatch = key.Equals(conditionValue);
                }

                if (isMatch)
                {
                    return functionArgs.Evaluate(valueIndex);  // 返回匹配的值
                }
            }
            if (exp.Length % 2 == 0)
            {
                return functionArgs.Evaluate(exp.Length - 1);
            }
            else
            {
                if (functionArgs.Context.StaticParameters.TryGetValue(SpecSwitchDefaultValueKey, out var defaultValue))
                {
                    if (defaultValue != null)
                    {
                        return defaultValue;
                    }
                }
                throw new FormatException($"{conditionValue}未在switch的键值对中找到对应的参数。");
            }
        }
    }
}
