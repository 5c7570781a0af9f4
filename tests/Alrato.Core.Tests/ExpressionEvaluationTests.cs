using Alrato.Core.Expressions;
using Microsoft.Extensions.DependencyInjection;
using NCalc.Exceptions;
using NCalc.Factories;
using Xunit;

namespace Alrato.Core.Tests;

public class ExpressionEvaluationTests
{
    private static readonly IExpressionFactory Factory =
        new ServiceCollection().AddFsNCalc().BuildServiceProvider().GetRequiredService<IExpressionFactory>();

    [Fact]
    public void ParameterFormulaUsesNestedFormulaWildcardAndSwitch()
    {
        var area = Factory.Create("[长] * [宽1]", null, null, null);
        var formula = Factory.Create("[面积] + [宽#] + switch([类型], 'A', 10, 'B', 20)", null, null, null);
        formula.Parameters["长"] = 2;
        formula.Parameters["宽1"] = 3;
        formula.Parameters["面积"] = area;
        formula.Parameters["类型"] = "B";

        Assert.Equal(29d, Convert.ToDouble(formula.Evaluate()));
    }

    [Fact]
    public void SyntaxErrorIsReportedWithTheFormula()
    {
        var formula = Factory.Create("[长] * (", null, null, null);

        var error = Assert.Throws<NCalcParserException>(() => formula.GetFsParameterNames());
        Assert.Contains("[长] * (", error.Message);
        Assert.Contains("解析错误", error.Message);
    }

    [Fact]
    public void WildcardMatchingTwoParametersIsReported()
    {
        var formula = Factory.Create("[宽#] * 2", null, null, null);
        formula.Parameters["宽1"] = 3;
        formula.Parameters["宽2"] = 4;

        var error = Assert.Throws<NCalcParameterNotDefinedException>(() => formula.Evaluate());
        Assert.Contains("宽1-宽2", error.Message);
    }

    [Fact]
    public void WildcardSkipsAnEarlierOccurrenceOfTheFollowingText()
    {
        var formula = Factory.Create("[梁*高] * 2", null, null, null);
        formula.Parameters["梁高_顶高"] = 3;

        Assert.Equal(6d, Convert.ToDouble(formula.Evaluate()));
    }
}
