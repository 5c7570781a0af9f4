using Microsoft.Extensions.DependencyInjection;
using NCalc;
using NCalc.DependencyInjection;
using NCalc.Factories;
using NCalc.Services;

namespace Alrato.Core.Expressions
{
    public static class ServicesExtension
    {
        /// <summary>
        /// Registers NCalc with the custom factory and evaluator, so all resolved expressions go
        /// through this setup.
        /// </summary>
        public static IServiceCollection AddFsNCalc(this IServiceCollection services)
        {
            services.AddNCalc()
                .WithExpressionFactory<FsExpressionContext>()
                .WithEvaluationService<FsEvaluationService>();
            return services;
        }
    }
}
