/*
 * Builds NCalc expressions that all evaluate through the visitor factory injected in the
 * constructor. When the caller passes no context, the string overload creates a fresh context
 * whose only registered function is "switch" and, if no configuration was given, uses the no-cache
 * options. The LogicalExpression overload falls back to a plain empty context instead, so "switch"
 * is not available there unless the caller supplies it.
 */
using NCalc;
using NCalc.Factories;
using NCalc.Handlers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;

namespace Alrato.Core.Expressions
{
    public class FsExpressionContext : IExpressionFactory
    {
        private readonly IEvaluationVisitorFactory _evaluationService;

        public FsExpressionContext(IEvaluationVisitorFactory evaluationService)
        {
            _evaluationService = evaluationService;
        }

        public NCalc.Expression Create(string expression, ExpressionConfiguration configuration = null, ExpressionContext expressionContext = null, CultureInfo cultureInfo = null)
        {
            // A caller-supplied context is used as is, and its configuration argument is then
            // passed on unchanged, even when null.
            if (expressionContext == null)
            {
                expressionContext = CreateFsExpression();
                configuration ??= ExpressionOptions.NoCache;
            }
            return new NCalc.Expression(expression, configuration, expressionContext, cultureInfo, _evaluationService);
        }

        public NCalc.Expression Create(LogicalExpression logicalExpression, ExpressionConfiguration configuration = null, ExpressionContext expressionContext = null, CultureInfo cultureInfo = null)
        {
            return new NCalc.Expression(logicalExpression, 
                configuration,
                expressionContext ?? new(),
                cultureInfo,
                _evaluationService);
        }

        static ExpressionContext CreateFsExpression()
        {
            // A new context is built on every call, and its function table is frozen, so it cannot
            // be added to after creation.
            var context = new ExpressionContext
            {
                Functions = new Dictionary<string, ExpressionFunction>
                {
                    { "switch", Switch.ExpressionFunction },
                }.ToFrozenDictionary()
            };
            return context;
        }
    }
}
