/*
 * Finds real roots of quadratic and quartic polynomials, doing the inner work in complex numbers
 * held as Vector2 (X real, Y imaginary). SolveQuarticEquation shifts the monic quartic to a
 * depressed one. It then solves that either as a quadratic in y^2, or by taking one root of a
 * resolvent cubic from GetOneCubicEquationRoot and splitting the quartic into two complex
 * quadratics. The helpers sqrt, Qbrt, inverse and Mul supply the complex arithmetic.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib;

class EllipseAndEllipse {

  /// <summary>
  /// 解一元二次函数
  /// </summary>
  /// <param name="a">二次项系数</param>
  /// <param name="b">一次项系数</param>
  /// <param name="c">常数项</param>
  /// <returns></returns>
  public static List<double> SolveQuadraticEquation(double a, double b, double c) {
    // Dividing by a makes the equation monic, and two roots come back smaller first: a=1, b=-3,
    // c=2 gives delta 1 and roots 1, then 2.
    var res = new List<double>();
    b /= a;
    c /= a;
    var delta = b * b - 4 * c;
    // A delta within 1e-7 of zero counts as a double root, reported once.
    if (Math.Abs(delta) < 0.0000001) {
      res.Add(-0.5 * b);
      return res;
    }

    if (delta < 0) {
      return res;
    }

    var x = Math.Sqrt(delta);
    res.Add(0.5 * (-b - x));
    res.Add(0.5 * (-b + x));
    return res;
  }

  public static List<double> SolveQuarticEquation(double a, double b, double c, double d) {
    // For x^4 + a x^3 + b x^2 + c x + d = 0, the shift x = y - a/4 gives y^4 + k y^2 + l y +
    // lambda, and the closing loop undoes the shift.
    var k = b - a * a * 3 / 8;
    var l = a * a * a * 1 / 8 - 0.5 * a * b + c;
    var lambda = d - 0.25 * a * c + a * a * b * 1 / 16 - a * a * a * a * 3 / 256;
    var res = new List<double>();
    // With l near zero the equation is quadratic in z = y^2, so each positive z gives two roots
    // and a zero z gives one.
    if (Math.Abs(l) < 0.0000001) {
      var delta = k * k - 4 * lambda;
      if (Math.Abs(delta) < 0.00001) {
        var x = -k * 0.5;
        if (x >= 0) {
          res.Add(Math.Sqrt(x));
        }

        if (x > 0) {
          res.Add(-Math.Sqrt(x));
        }
      }
      else if (delta > 0) {
        var x1 = Math.Sqrt(delta);
        var x1_1 = (-k - x1) * 0.5;
        var x2_2 = (-k + x1) * 0.5;
        if (x1_1 >= 0) {
          res.Add(Math.Sqrt(x1_1));
        }

        if (x1_1 > 0) {
          res.Add(-Math.Sqrt(x1_1));
        }

        if (x2_2 >= 0) {
          res.Add(Math.Sqrt(x2_2));
        }

        if (x2_2 > 0) {
          res.Add(-Math.Sqrt(x2_2));
        }
      }
    }
    else {
      // The resolvent is Y^3 + 2k Y^2 + (k^2 - 4 lambda) Y - l^2, and with s = sqrt(Y) the
      // depressed quartic factors as (y^2 + s y + qy - l/(2s))(y^2 - s y + qy + l/(2s)).
      var y = GetOneCubicEquationRoot(2 * k, k * k - 4 * lambda, -l * l);
      var sy = sqrt(y);
      var qy = Mul(Re(k).Add(y), 0.5);
      var pyMul2M = Mul(inverse(sy), l * 0.5);

      var z1 = new Vector2(qy.X, qy.Y);
      var z2 = new Vector2(qy.X, qy.Y);
      var firstQuadraticRoots = SolveComplexQuadraticEquation(sy, z1.Sub(pyMul2M));
      var secondQuadraticRoots = SolveComplexQuadraticEquation(Mul(sy, -1), z2.Add(pyMul2M));
      // Roots whose imaginary part is below 1e-7 are kept as real.
      if (Math.Abs(firstQuadraticRoots[0].Y) < 0.0000001) {
        res.Add(firstQuadraticRoots[0].X);
      }

      if (Math.Abs(firstQuadraticRoots[1].Y) < 0.0000001) {
        res.Add(firstQuadraticRoots[1].X);
      }

      if (Math.Abs(secondQuadraticRoots[0].Y) < 0.0000001) {
        res.Add(secondQuadraticRoots[0].X);
      }

      if (Math.Abs(secondQuadraticRoots[1].Y) < 0.0000001) {
        res.Add(secondQuadraticRoots[1].X);
      }
    }

    for (var i = 0; i < res.Count; i++) {
      res[i] -= (0.25 * a);
    }

    return res;
  }

  /// <summary>
  /// 求一个一元三次方程的一个解（假设delta>0时一定有至少一个实数解）
  /// </summary>
  /// <param name="a">二次项系数</param>
  /// <param name="b">一次项系数</param>
  /// <param name="c">常数项</param>
  /// <returns></returns>
  public static Vector2 GetOneCubicEquationRoot(double a, double b, double c) {
    // Cardano's method: t and l are p and q of the depressed cubic after x = w - a/3, and
    // 0.03703703703 is 1/27, so y = sqrt((l/2)^2 + (t/3)^3).
    var t = b - a * a * 0.33333333333;
    var l = a * a * a * 2 / 27 - a * b * 0.33333333333 + c;

    var y = sqrt(Re(0.03703703703 * t * t * t + 0.25 * l * l));
    var lPlusY = Re(-0.5 * l).Sub(y);
    var u = Qbrt(lPlusY);
    // If this cube root is zero, the other sign of y is used, because v divides by u.
    if (u.X == 0 && u.Y == 0) {
      lPlusY = Re(-0.5 * l).Add(y);
      u = Qbrt(lPlusY);
    }

    var v = Mul(inverse(u), -t * 0.33333333333);
    return u.Add(v).Sub(Re(a * 0.33333333333));
  }

  /// <summary>
  ///求复数域二次方程的所有解 x^2+a1*x+a2 = 0 （  b = a1 ，c = a2）
  /// </summary>
  /// <returns></returns>
  public static List<Vector2> SolveComplexQuadraticEquation(Vector2 b, Vector2 c) {
    // u = b^2 - 4c, split into real and imaginary parts; both (-b - v)/2 and (-b + v)/2 are
    // returned, so a double root appears twice.
    var u = new Vector2((b.X * b.X - b.Y * b.Y) - (c.X * 4), (b.X * b.Y + b.X * b.Y) - (c.Y * 4));
    var v = new Vector2();
    v = sqrt(u);
    var res = new List<Vector2>();
    var v1 = new Vector2((b.X + v.X) * -0.5, (b.Y + v.Y) * -0.5);
    var v2 = new Vector2((b.X - v.X) * -0.5, (b.Y - v.Y) * -0.5);

    res.Add(v1);
    res.Add(v2);
    return res;
  }

  /// <summary>
  /// 得到复数的平方根
  /// </summary>
  /// <param name="b"></param>
  /// <returns></returns>
  public static Vector2 sqrt(Vector2 b) {
    // Gives the principal root, with the imaginary part taking the sign of Y and zero treated as
    // positive: sqrt(-4) gives 2i and sqrt(3+4i) gives 2+i.
    var ans = Math.Sqrt(b.X * b.X + b.Y * b.Y);
    var theta = 0.0;
    if (b.Y > 0) {
      theta = 1;
    }

    if (b.Y == 0) {
      theta = 0;
    }

    if (b.Y < 0) {
      theta = -1;
    }

    if (theta == 0) {
      theta = 1;
    }

    return new Vector2(Math.Sqrt(0.5 * (ans + b.X)), theta * Math.Sqrt(0.5 * (ans - b.X)));
  }

  /// <summary>
  /// 将复数旋转angle弧度
  /// </summary>
  /// <param name="a"></param>
  /// <param name="angle"></param>
  /// <returns></returns>
  public static Vector2 Rotate(Vector2 a, double angle) {
    var sin = Math.Sin(angle);
    var cos = Math.Cos(angle);
    return new Vector2(a.X * cos - a.Y * sin, a.X * sin + a.Y * cos);
  }

  /// <summary>
  /// 求实数的虚数表示
  /// </summary>
  /// <param name="a"></param>
  /// <returns></returns>
  public static Vector2 Re(double a) {
    return new Vector2(a, 0);
  }

  /// <summary>
  /// 求虚数的立方根
  /// </summary>
  /// <param name="complex"></param>
  /// <returns></returns>
  public static Vector2 Qbrt(Vector2 complex) {
    // Gives the principal cube root, with the modulus computed as (X^2+Y^2)^(1/6): -8 gives 1 +
    // 1.732i, not -2.
    var arg = Math.Atan2(complex.Y, complex.X) * 0.33333333333;
    var mat = Math.Pow((complex.X * complex.X + complex.Y * complex.Y), 0.16666666666);
    return new Vector2(mat * Math.Cos(arg), mat * Math.Sin(arg));
  }

  /// <summary>
  /// 求虚数的倒数
  /// </summary>
  /// <param name="a"></param>
  /// <returns></returns>
  public static Vector2 inverse(Vector2 a) {
    // Divides the conjugate by the squared modulus; a zero input makes b infinite.
    double b = 1 / (a.X * a.X + a.Y * a.Y);
    return new Vector2(a.X * b, -a.Y * b);
  }

  /// <summary>
  /// 将虚数a乘以factor
  /// </summary>
  /// <param name="a"></param>
  /// <param name="factor"></param>
  /// <returns></returns>
  public static Vector2 Mul(Vector2 a, double factor) {
    return new Vector2(a.X * factor, a.Y * factor);
  }
}
