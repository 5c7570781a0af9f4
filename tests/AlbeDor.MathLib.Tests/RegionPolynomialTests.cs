using System;
using System.Reflection;
using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class RegionPolynomialTests
    {
        private static readonly Type PolynomialType = typeof(RegionInterval).Assembly.GetType("AlbeDor.MathLib.Hatch.RegionPolynomial");

        private static object Call(object target, string name, params object[] args)
        {
            return PolynomialType.InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, args);
        }

        [Fact]
        public void Multiply_TwoLinears_GivesTheirQuadraticProduct()
        {
            var left = Activator.CreateInstance(PolynomialType, 1.0, 1.0);
            var right = Activator.CreateInstance(PolynomialType, 2.0, 3.0);

            var product = PolynomialType.GetMethod("op_Multiply", new[] { PolynomialType, PolynomialType }).Invoke(null, new[] { left, right });

            Assert.Equal(3, (int)Call(product, "getNumOfCoefficients"));
            Assert.Equal(24.0, (double)Call(product, "evaluate", 2.0), 12);
        }

        [Fact]
        public void Copy_OfAQuadratic_KeepsItsCoefficients()
        {
            var source = Activator.CreateInstance(PolynomialType, 1.0, 2.0, 3.0);

            var copy = Activator.CreateInstance(PolynomialType, source);
            var assigned = Call(Activator.CreateInstance(PolynomialType, 0.0, 0.0, 0.0), "CopyOperator", source);

            Assert.Equal(17.0, (double)Call(copy, "evaluate", 2.0), 12);
            Assert.Equal(17.0, (double)Call(assigned, "evaluate", 2.0), 12);
        }

        [Fact]
        public void Construct_FromACoefficientList_KeepsThem()
        {
            var coefficients = new CommonArray<double>(new[] { 1.0, 2.0, 3.0 });

            var polynomial = PolynomialType.GetConstructor(new[] { typeof(CommonArray<double>).MakeByRefType() }).Invoke(new object[] { coefficients });

            Assert.Equal(17.0, (double)Call(polynomial, "evaluate", 2.0), 12);
        }

        [Fact]
        public void GetRoots_OfALinear_GivesItsRoot()
        {
            var args = new object[] { new CommonArray<double>() };

            var found = (bool)Call(Activator.CreateInstance(PolynomialType, -2.0, 1.0), "getRoots", args);

            Assert.True(found);
            Assert.Equal(new[] { 2.0 }, (CommonArray<double>)args[0]);
        }
    }
}
