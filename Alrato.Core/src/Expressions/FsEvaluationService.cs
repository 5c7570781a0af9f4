/*
 * Supplies NCalc with the visitors that evaluate parsed expressions, one for synchronous and one
 * for asynchronous evaluation. Each visitor receives the expression context, options, culture,
 * cancellation token and this factory instance.
 */
using NCalc;
using NCalc.Factories;
using NCalc.Visitors;
using System.Globalization;
using System.Threading;

namespace Alrato.Core.Expressions
{
    /// <summary>
    /// Evaluation goes through SharpMatchVisitor instead of NCalc's default evaluation.
    /// </summary>
    public class FsEvaluationService : IEvaluationVisitorFactory
    {
        public EvaluationVisitor CreateEvaluationVisitor(ExpressionContext context, ExpressionEvaluationOptions options, CultureInfo cultureInfo, CancellationToken cancellationToken)
        {
            return new SharpMatchVisitor(context, options, cultureInfo, this, cancellationToken);
        }

        public AsyncEvaluationVisitor CreateAsyncEvaluationVisitor(ExpressionContext context, ExpressionEvaluationOptions options, CultureInfo cultureInfo, CancellationToken cancellationToken)
        {
            // Asynchronous evaluation uses NCalc's own AsyncEvaluationVisitor, not
            // SharpMatchVisitor, so it does not get the custom synchronous behaviour.
            return new AsyncEvaluationVisitor(context, options, cultureInfo, this, cancellationToken);
        }
    }
}
