using NCalc.Domain;
using NCalc.Services;
using NCalc;
using NCalc.Visitors;

namespace Alrato.Core.Expressions
{
    /// <summary>
    /// Evaluation goes through SharpMatchVisitor instead of NCalc's default evaluation.
    /// </summary>
    public class FsEvaluationService : IEvaluationService
    {
        public object Evaluate(LogicalExpression expression, ExpressionContext context)
        {
            if (expression == null)
                throw new System.ArgumentNullException(nameof(expression));

            var visitor = new SharpMatchVisitor(context);
            return expression.Accept(visitor);
        }
    }
}
