/*
 * Edits the type parameters of a component definition's symbols through a modal dialog and applies
 * them to the document. Value changes from the window are checked against the definition's current
 * values and queued per symbol. Apply hands each symbol's queue to ParamExecutor, or reapplies
 * global parameters when nothing is queued, and then copies the definition's values onto every
 * matching instance in model space. Binding changes are applied to the symbol at once rather than
 * queued. The queue lives on the manager and only Apply clears it.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;

namespace AlbeDor.Runtime
{
    public class TypeParamsWinManager
    {
        public readonly DocumentRuntime DocRt;
        /// <summary>
        /// 该构建族类中的的参数集,在这里修改不能影响到文档中的族构建中的参数集，属于中间媒介
        /// </summary>
        public ParameterSetDefinition ProjectParams;
        public LcComponentDefinition Definition;
        public ITypeParamsWin Control { get; set; }
        /// <summary>
        /// Keys are symbol uuids compared without regard to case, and a null uuid is stored under
        /// the empty string. Each list holds at most one intent per parameter name.
        /// </summary>
        private readonly Dictionary<string, List<ParameterEditIntent>> pendingEditsBySymbol
            = new Dictionary<string, List<ParameterEditIntent>>(StringComparer.OrdinalIgnoreCase);

        public TypeParamsWinManager(DocumentRuntime docRt, LcComponentDefinition definition, ParameterSetDefinition definitions)
        {
            DocRt = docRt;
            ProjectParams = definitions;
            Definition = definition;
        }

        public LcDialogResult ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowTypeParamsWin();
                Control.OnIni += Control_OnIni;
                Control.ValueChange += Control_ValueChange;
                Control.RelatedIdChange += Control_RelatedIdChange;
                Control.Appaly += Control_Appaly;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_RelatedIdChange(string symbolUUid, int? propertyNumber, string pm)
        {
            // The uuid must match exactly here; when no symbol matches, nothing is bound.
            var symbol = Definition.PreSymbols.FirstOrDefault(x => x.Uuid == symbolUUid);
            symbol?.BindParams(propertyNumber, pm);
        }

        private void Control_Appaly()
        {
            if (pendingEditsBySymbol.Count > 0)
            {
                foreach (var pair in pendingEditsBySymbol)
                {
                    // Symbols whose lists are empty are skipped, and the whole queue is cleared
                    // once every list has been applied.
                    if (pair.Value.Count == 0) continue;
                    ParamExecutor.ApplyComponentDefinitionParameterEdits(
                        DocRt.Document, Definition, pair.Key, pair.Value);
                }
                pendingEditsBySymbol.Clear();
            }
            else
            {
                // When nothing is queued, global parameters are reapplied instead; instances are
                // refreshed in either case.
                ParamExecutor.ApplyGlobalParameters(DocRt.Document);
            }
            RefreshInstanceProperties();
        }

        private void RefreshInstanceProperties()
        {
            foreach (var symbol in Definition.PreSymbols)
            {
                // Instances are matched by category name and by their symbol's uuid. The query is
                // copied to a list before any properties are set on the instances.
                foreach (var comp in DocRt.Document.ModelSpace.Elements.Where(x => x is LcComponentInstance ins && ins.Definition.GetCateName().Equals(Definition.GetCateName()) && ins.Sysmbol?.Uuid == symbol.Uuid).Cast<LcComponentInstance>().ToList())
                {
                    foreach (var item in symbol.TypeParameterSet.Definition)
                    {
                        // Values are read from the definition by parameter name and written to the
                        // instance by parameter Id.
                        object o = Definition.GetValue(symbol.Uuid, item.Name);
                        comp.SetProps((item.Id, o));
                    }
                }
            }
        }

        private void Control_ValueChange(string name, object value, string symbolUUid)
        {
            var symbolId = symbolUUid ?? string.Empty;

            if (!HasSymbolValueChanged(symbolId, name, value))
            {
                //没改变直接返回
                return;
            }

            // 收集本次 symbol 的所有编辑
            if (!pendingEditsBySymbol.TryGetValue(symbolId, out var edits))
            {
                edits = new List<ParameterEditIntent>();
                pendingEditsBySymbol[symbolId] = edits;
            }
            // An earlier intent for the same name, in any case, is dropped so the last value wins:
            // setting Width to 900 and then width to 1000 leaves one intent, for 1000.
            edits.RemoveAll(item =>
                string.Equals(item.ParameterName, name, StringComparison.OrdinalIgnoreCase));
            edits.Add(new ParameterEditIntent(name, value));

            // 编辑对话框模式：不推送构建定义
        }

        /// <summary>
        /// 判断参数值是否发生变化，数值类型按数值比较，字符串按文本比较。
        /// </summary>
        private bool HasSymbolValueChanged(string symbolId, string name, object value)
        {
            object oldValue = Definition.GetValue(symbolId, name);

            // Two nulls count as unchanged, and a single null counts as changed.
            if (oldValue == null && value == null)
                return false;

            if (oldValue == null || value == null)
                return true;

            if (TryConvertDouble(oldValue, out double oldNumber)
                && TryConvertDouble(value, out double newNumber))
            {
                // Numbers are compared with a tolerance of 0.000001, so an old 1200 and a new
                // "1200mm" count as unchanged.
                return Math.Abs(oldNumber - newNumber) > 0.000001;
            }

            // Non-numeric values are compared as text without regard to case, so "Steel" and
            // "steel" are equal.
            return !string.Equals(
                oldValue.ToString(),
                value.ToString(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Boxed double, float, int, long and decimal values convert directly; any other value is
        /// converted through its text.
        /// </summary>
        private static bool TryConvertDouble(object value, out double result)
        {
            result = 0;

            if (value == null)
                return false;
            if (value is double d)
            {
                result = d;
                return true;
            }
            if (value is float f)
            {
                result = f;
                return true;
            }
            if (value is int i)
            {
                result = i;
                return true;
            }
            if (value is long l)
            {
                result = l;
                return true;
            }
            if (value is decimal de)
            {
                result = (double)de;
                return true;
            }

            var text = value.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Every "mm" is removed, in any case: " 1200 MM " trims to "1200 MM", which becomes
            // "1200 ", and Float parsing accepts that as 1200.
            text = text.Replace("mm", string.Empty, StringComparison.OrdinalIgnoreCase);

            // Invariant culture is tried first, then the current culture, so "1,5" fails the first
            // parse but can still read as 1.5 where the comma is the decimal separator.
            return double.TryParse(
                       text,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out result)
                   || double.TryParse(
                       text,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out result);
        }


        private void Control_Confirm(CateParams obj)
        {

        }

        private void Control_OnIni()
        {
            Control.InitDoc(DocRt, Definition, ProjectParams);
        }
    }
}
