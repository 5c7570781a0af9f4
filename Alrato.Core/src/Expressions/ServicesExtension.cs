/*
 * Registers the custom visitor factory and expression factory as singletons, so the one expression
 * factory receives the one shared visitor factory.
 */
using Microsoft.Extensions.DependencyInjection;
using NCalc.Factories;

namespace Alrato.Core.Expressions
{
    public static class ServicesExtension
    {
        public static IServiceCollection AddFsNCalc(this IServiceCollection services)
        {
            services.AddSingleton<IEvaluationVisitorFactory, FsEvaluationService>();
            services.AddSingleton<IExpressionFactory, FsExpressionContext>();
            return services;
        }
    }
}
