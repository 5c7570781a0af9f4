using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// 通用参数绑定：property number → formula. Execute evaluates each formula with the
    /// executor's parameters and writes the result to the target's property (SetProps).
    /// </summary>
    public class UsuallyParameterProvider : ParameterProvider
    {
        public Dictionary<int, string> Params { get; set; } = new Dictionary<int, string>();

        public UsuallyParameterProvider() : base(null)
        {
        }

        public UsuallyParameterProvider(LcObject targetElement) : base(targetElement)
        {
        }

        public override void Execute(ParamExecutor executor)
        {
            if (Target == null || executor == null || Params == null)
                return;
            foreach (var kv in Params.ToList())
            {
                if (string.IsNullOrWhiteSpace(kv.Value))
                    continue;
                try
                {
                    var value = executor.EvaluateArg(kv.Value);
                    // Formulas give int, long or double as Flee infers; element properties hold
                    // doubles, so whole and decimal numbers are written as double.
                    if (value is int || value is long || value is float || value is decimal || value is short)
                        value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    Target.SetProps((kv.Key, value));
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"Parameter {kv.Key} = {kv.Value}: {ex.Message}");
                }
            }
        }

        public override ParameterProvider Clone()
        {
            var clone = (UsuallyParameterProvider)MemberwiseClone();
            clone.Params = new Dictionary<int, string>(Params ?? new Dictionary<int, string>());
            return clone;
        }

        /// <summary>Takes the other provider's bindings; true when they differed.</summary>
        public override bool Set(ParameterProvider newObj)
        {
            var other = newObj as UsuallyParameterProvider;
            if (other == null)
                return false;
            var same = Params.Count == other.Params.Count
                && Params.All(kv => other.Params.TryGetValue(kv.Key, out var f) && f == kv.Value);
            if (!same)
                Params = new Dictionary<int, string>(other.Params);
            return !same;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Params", Params.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value));
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Params = new Dictionary<int, string>();
            var stored = props?.GetDictionary("Params");
            if (stored == null)
                return;
            foreach (var kv in stored)
            {
                if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    Params[number] = kv.Value?.ToString();
            }
        }
    }

    /// <summary>
    /// 构件类型参数绑定：the same property-number → formula bindings, on a component symbol.
    /// </summary>
    public class SymbolParameterProvider : UsuallyParameterProvider
    {
        public SymbolParameterProvider()
        {
        }

        public SymbolParameterProvider(LcObject targetSymbol) : base(targetSymbol)
        {
        }
    }
}
