using NCalc;
using NCalc.Cache;
using NCalc.Domain;
using NCalc.Factories;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace Alrato.Core.Expressions
{
    public class FsExpressionContext : IExpressionFactory
    {
        private readonly NCalc.Services.IEvaluationService _evaluationService;

        public FsExpressionContext(NCalc.Services.IEvaluationService evaluationService)
        {
            _evaluationService = evaluationService;
        }

        /// <summary>
        /// A string expression with no context gets the switch-enabled context and no caching. A
        /// passed-in context is used as it is.
        /// </summary>
        public NCalc.Expression Create(string expression, ExpressionContext expressionContext = null)
        {
            var logicalExpressionCache = LogicalExpressionCache.GetInstance();
            var logicalExpressionFactory = LogicalExpressionFactory.GetInstance();
            return new NCalc.Expression(expression, expressionContext ?? CreateFsExpression(), logicalExpressionFactory, logicalExpressionCache, _evaluationService);
        }

        /// <summary>
        /// A pre-parsed expression with no context gets a plain empty context, without the switch
        /// function.
        /// </summary>
        public NCalc.Expression Create(LogicalExpression logicalExpression, ExpressionContext expressionContext = null)
        {
            var logicalExpressionCache = LogicalExpressionCache.GetInstance();
            var logicalExpressionFactory = LogicalExpressionFactory.GetInstance();
            return new NCalc.Expression(logicalExpression, 
                expressionContext ?? new(),
                logicalExpressionFactory, 
                logicalExpressionCache, 
                _evaluationService);
        }

        static ExpressionContext CreateFsExpression()
        {
            var context = new ExpressionContext
            {
                Options = ExpressionOptions.NoCache
            };

            context.Functions = new Dictionary<string, ExpressionFunction>
            {
                { "switch", Switch.ExpressionFunction },
            }.ToFrozenDictionary();
            return context;
        }
    }
}
