/*
 * Carries the data for a notification that a symbol's parameter changed: the symbol id, the
 * parameter name, and the values before and after the change, all fixed at construction.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// 符号化参数被修改通知的参数
    /// </summary>
    public class ParameterValueChangedEventArgs : EventArgs
    {
        public string SymbolId { get; }
        public string ParameterName { get; }

        public object OldValue { get; }
        public object NewValue { get; }
        public ParameterValueChangedEventArgs(string symbolId, string paramName, object oldValue, object newValue)
        {
            this.SymbolId = symbolId;
            this.ParameterName = paramName;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }
}
