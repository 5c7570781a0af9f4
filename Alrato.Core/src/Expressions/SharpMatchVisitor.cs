/*
 * NCalc evaluation visitor whose identifier lookup adds wildcard-style name matching. Visit tries
 * the context's EvaluateParameterHandler, then StaticParameters, then DynamicParameters, in that
 * order. Only after that, for names that ParameterNameUtils.ContainsSharpOrStarChar accepts, does
 * it try the static parameters whose keys ParameterNameUtils.IsMatch pairs with the name. Static
 * values pass through ConvertParameterValue, which evaluates a stored NCalc Expression against the
 * outer context's parameters and handlers.
 */
using NCalc.Exceptions;
using NCalc;
using NCalc.Factories;
using NCalc.Handlers;
using NCalc.Visitors;
using System.Globalization;
using System.Threading;
using System.Linq;
using Alrato.Core.Utils;

namespace Alrato.Core.Expressions
{
    public class SharpMatchVisitor : EvaluationVisitor, ILogicalExpressionVisitor<object>
    {
        private readonly ExpressionContext _context;
        public SharpMatchVisitor(ExpressionContext context, ExpressionEvaluationOptions options, CultureInfo cultureInfo, IEvaluationVisitorFactory evaluationVisitorFactory, CancellationToken cancellationToken)
            : base(context, options, cultureInfo, evaluationVisitorFactory, cancellationToken)
        {
            _context = context;
        }

        public object Visit(Identifier identifier)
        {
            var name = identifier.Name;

            var args = new ParameterEventArgs(identifier.Id, CancellationToken);
            _context.EvaluateParameterHandler?.Invoke(name, args);
            // A handler that sets a result wins over any stored parameter with the same name.
            if (args.HasResult)
            {
                return args.Result;
            }

            if (_context.StaticParameters.TryGetValue(name, out var value))
            {
                return ConvertParameterValue(_context, value);
            }

            if (_context.DynamicParameters.TryGetValue(name, out var parameter))
            {
                return parameter(new ParameterData(identifier.Id, _context, CancellationToken));
            }

            if (ParameterNameUtils.ContainsSharpOrStarChar(name))
            {
                var matchParameters = _context.StaticParameters.Where(p => ParameterNameUtils.IsMatch(name, p.Key)).ToList();
                // Exactly one match returns its value and several matches throw with their keys
                // joined by '-'. No match falls through to the plain not-defined error below.
                if (matchParameters.Count == 1)
                {
                    var foundParameter = matchParameters[0].Value;
                    return ConvertParameterValue(_context, foundParameter);
                }
                else if (matchParameters.Count > 1)
                {
                    var invalidNames = string.Join("-", matchParameters.Select(p => p.Key));
                    throw new NCalcParameterNotDefinedException($"'{name}'匹配到了多个满足条件的变量：'{invalidNames}'");
                }
                
            }
            throw new NCalcParameterNotDefinedException(name);
        }

        internal static object ConvertParameterValue(ExpressionContext context, object parameter)
        {
            // A nested expression gets every static and dynamic parameter of the outer context,
            // replacing its own entries with the same keys, plus both handlers. Names inside it
            // therefore resolve as in the outer expression before Evaluate runs.
            if (parameter is NCalc.Expression e)
            {
                foreach (var parameterKey in context.StaticParameters)
                {
                    e.Parameters[parameterKey.Key] = parameterKey.Value;
                }
                foreach (var parameterKey in context.DynamicParameters)
                {
                    e.DynamicParameters[parameterKey.Key] = parameterKey.Value;
                }
                e.EvaluateFunction += context.EvaluateFunctionHandler;
                e.EvaluateParameter += context.EvaluateParameterHandler;
                return e.Evaluate();
            }
            return parameter;
        }
    }
}
