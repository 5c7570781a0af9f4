/*
 * Represents a real polynomial by its coefficients, lowest power first, and finds its real roots.
 * getRoots handles degrees one to four with closed-form solvers, after first trimming near-zero
 * top coefficients. The cubic and quartic solvers fall back to lower-degree solvers when the
 * constant term vanishes, and the quartic also builds a resolvent cubic. getPolynomRealRoots works
 * for any degree by building a chain of monic scaled derivatives and placing each level's roots
 * between the roots of the level below. The used count m_Num can be smaller than the array length,
 * so methods iterate by m_Num or getDegree, and both multiplication operators change and return
 * their left operand.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionPolynomial
    {
      /// <summary>
      /// Absolute tolerance below which a coefficient, discriminant or function value is treated as
      /// zero throughout the root finders.
      /// </summary>
      private const double POLYNOMIAL_ESILON = 1e-9;
      private const double POLYNOMIAL_ACCURACY = 9.0;
      /// <summary>
      /// Index i holds the coefficient of x^i; the array can be longer than m_Num after simplify or
      /// a degree reduction, and entries past m_Num are ignored.
      /// </summary>
      private double[] m_pCoefficients;
      /// <summary>
      /// Count of coefficients in use, which is the degree plus one; zero means an empty polynomial
      /// whose getDegree is -1.
      /// </summary>
      private int m_Num;

      /// <summary>
      /// Creates a zero polynomial with degree+1 coefficients; degree -1 gives a count of zero and
      /// no array, and the default makes three zero coefficients.
      /// </summary>
      public RegionPolynomial(int degree = 2)
      {
        this.m_Num = degree + 1;
        if (this.m_Num != 0)
        {
          this.m_pCoefficients = new double[m_Num];
          for (int index = degree; index >= 0; --index)
            this.m_pCoefficients[index] = 0.0;
        }
        else
          this.m_pCoefficients = null;
      }

      /// <summary>
      /// The fixed-arity constructors take coefficients lowest power first, so (c0, c1, c2) is c0 +
      /// c1·x + c2·x^2; the root solvers use them to build reduced and resolvent polynomials.
      /// </summary>
      public RegionPolynomial(double coef0, double coef1)
      {
        m_Num = 2;
        this.m_pCoefficients = new double[2];
        this.m_pCoefficients[0] = coef0;
        this.m_pCoefficients[1] = coef1;
      }

      public RegionPolynomial(double coef0, double coef1, double coef2)
      {
        m_Num = 3;
        this.m_pCoefficients = new double[3];
        this.m_pCoefficients[0] = coef0;
        this.m_pCoefficients[1] = coef1;
        this.m_pCoefficients[2] = coef2;
      }

      public RegionPolynomial(double coef0, double coef1, double coef2, double coef3)
      {
        m_Num = 4;
        this.m_pCoefficients = new double[4];
        this.m_pCoefficients[0] = coef0;
        this.m_pCoefficients[1] = coef1;
        this.m_pCoefficients[2] = coef2;
        this.m_pCoefficients[3] = coef3;
      }

      public RegionPolynomial(double coef0, double coef1, double coef2, double coef3, double coef4)
      {
        m_Num = 5;
        this.m_pCoefficients = new double[5];
        this.m_pCoefficients[0] = coef0;
        this.m_pCoefficients[1] = coef1;
        this.m_pCoefficients[2] = coef2;
        this.m_pCoefficients[3] = coef3;
        this.m_pCoefficients[4] = coef4;
      }

      public RegionPolynomial(double coef0, double coef1, double coef2, double coef3, double coef4, double coef5)
      {
        m_Num = 6;
        this.m_pCoefficients = new double[6];
        this.m_pCoefficients[0] = coef0;
        this.m_pCoefficients[1] = coef1;
        this.m_pCoefficients[2] = coef2;
        this.m_pCoefficients[3] = coef3;
        this.m_pCoefficients[4] = coef4;
        this.m_pCoefficients[5] = coef5;
      }

      /// <summary>
      /// Takes the count from the list; an empty list leaves the coefficient array null.
      /// </summary>
      public RegionPolynomial(ref CommonArray<double> coefficients)
      {
        this.m_Num = coefficients.size();
        if (this.m_Num != 0)
        {
          m_pCoefficients = new double[m_Num];
          for (int index = 0; index < m_Num; ++index)
            this.m_pCoefficients[index] = coefficients[index];
        }
        else
          this.m_pCoefficients = null;
      }

      public RegionPolynomial(RegionPolynomial polynomial)
      {
        this.SelfCopyOperator(polynomial);
      }

      /// <summary>
      /// Returns early when copying onto itself; otherwise the count and the values are copied.
      /// </summary>
      public void SelfCopyOperator(RegionPolynomial polynomial)
      {
        int numOfCoefficients = polynomial.getNumOfCoefficients();
        if (ReferenceEquals(polynomial, this))
          return;
        if (this.m_pCoefficients != null)
          this.m_pCoefficients = null;
        // The count is taken even when it is zero, in which case the array stays null and the copy
        // is an empty polynomial.
        this.m_Num = numOfCoefficients;
        if (numOfCoefficients == 0)
          return;
        if (polynomial.m_pCoefficients == null)
          throw new NullReferenceException();
        this.m_pCoefficients = new double[numOfCoefficients];
        // Copies only the first numOfCoefficients entries, so any unused tail of the source array
        // is not carried over.
        for (int index = numOfCoefficients - 1; index >= 0; --index)
          this.m_pCoefficients[index] = polynomial.m_pCoefficients[index];
      }

      /// <summary>
      /// Same as SelfCopyOperator but returns this, so it can be used like an assignment
      /// expression.
      /// </summary>
      public RegionPolynomial CopyOperator(RegionPolynomial polynomial)
      {
        this.SelfCopyOperator(polynomial);
        return this;
      }

      public void setCoefficient(int index, double coefficient)
      {
        // The index is checked against the used count, not against the array length.
        RegionUtil.miniAssert(index >= 0 && index < m_Num);
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        this.m_pCoefficients[index] = coefficient;
      }

      public double getCoefficient(int index)
      {
        RegionUtil.miniAssert(index >= 0 && index < m_Num);
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        return this.m_pCoefficients[index];
      }

      public int getNumOfCoefficients()
      {
        return this.m_Num;
      }

      /// <summary>
      /// Horner evaluation from the top coefficient down: for 1 + 2x + 3x^2 at x = 2 it computes
      /// (3·2 + 2)·2 + 1 = 17. With a count of zero but a non-null array, the loop starts at -1 and
      /// the result is 0.
      /// </summary>
      public virtual double evaluate(double x)
      {
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        double value = 0.0;
        for (int degree = this.getDegree(); degree >= 0; --degree)
          value = value * x + this.m_pCoefficients[degree];
        return value;
      }

      /// <summary>
      /// Lowering the degree zeroes the dropped high coefficients in place and keeps the array.
      /// Raising it beyond the current count reallocates the array and copies the old coefficients,
      /// leaving the new ones zero. In every case the count becomes degree + 1.
      /// </summary>
      public virtual void setDegree(int degree)
      {
        RegionUtil.miniAssert(degree > 0);
        double[] newCoefficients;
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        int newCount = degree + 1;
        if (degree < this.getDegree())
        {
          for (int degree1 = this.getDegree(); degree1 > degree; --degree1)
            this.m_pCoefficients[degree1] = 0.0;
        }
        else if (newCount > m_Num)
        {
          newCoefficients = new double[newCount];
          // degree is reused here to hold the old degree, which limits how many coefficients are
          // copied.
          degree = this.getDegree();
          for (int index = 0; index < newCount - 1; ++index)
          {
            if (index <= degree)
              newCoefficients[index] = this.m_pCoefficients[index];
            else
              newCoefficients[index] = 0.0;
          }
          this.m_pCoefficients = newCoefficients;
        }
        this.m_Num = newCount;
      }

      public virtual int getDegree()
      {
        return this.getNumOfCoefficients() - 1;
      }

      /// <summary>
      /// Differentiates term by term into a fresh polynomial one degree lower, so 1 + 2x + 3x^2
      /// gives 2 + 6x. A degree-zero polynomial produces a count of zero with no array, which
      /// throws.
      /// </summary>
      public virtual RegionPolynomial getDerivative()
      {
        RegionPolynomial polynomial = new RegionPolynomial(this.getDegree() - 1);
        if (polynomial.m_pCoefficients == null || this.m_pCoefficients == null)
          throw new NullReferenceException();
        for (int index = 1; index < m_Num; ++index)
          polynomial.m_pCoefficients[index - 1] = (double) index * this.m_pCoefficients[index];
        return polynomial;
      }

      /// <summary>
      /// Dispatches on the degree left after trimming near-zero leading coefficients. Degree zero,
      /// a degree above four, or an all-zero polynomial (degree -1) returns false with roots empty.
      /// Roots are appended in the order each solver finds them, not sorted.
      /// </summary>
      public virtual bool getRoots(ref CommonArray<double> roots)
      {
        roots.clear();
        // simplify lowers m_Num on this instance, so the trimmed degree stays after the call.
        this.simplify();
        switch (this.getDegree())
        {
          case 0:
            return false;
          case 1:
            double root = 0.0;
            if (!this.getLinearRoot(ref root))
              return false;
            roots.append(root);
            return true;
          case 2:
            return this.getQuadraticRoots(ref roots);
          case 3:
            return this.getCubicRoots(ref roots);
          case 4:
            return this.getQuarticRoots(ref roots);
          default:
            return false;
        }
      }

      /// <summary>
      /// Finds the real roots of a polynomial of any degree of at least one and appends them to
      /// roots in ascending order, without clearing the list first.
      /// </summary>
      public bool getPolynomRealRoots(ref CommonArray<double> roots)
      {
        double leading = 1.0;
        int degree = this.getDegree();
        if (degree < 1)
        {
          RegionUtil.miniAssert(degree > 0);
          return false;
        }
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        // Level k's arrays hold the k non-leading coefficients of a monic degree-k polynomial and
        // that polynomial's real roots; index 0 of each jagged array is never filled.
        int[] rootCounts = new int[degree + 1];
        double[][] levelCoefficients = new double[degree + 1][];
        double[][] levelRoots = new double[degree + 1][];
        for (int index = 1; index <= degree; ++index)
        {
          levelCoefficients[index] = new double[index];
          levelRoots[index] = new double[index];
        }
        // When the top coefficient is within tolerance of zero, leading stays 1 and the lower
        // coefficients are copied unscaled.
        if (!CommonTol.isZero(this.m_pCoefficients[degree], POLYNOMIAL_ESILON))
          leading = this.m_pCoefficients[degree];
        // Level degree is the polynomial divided by its leading coefficient, stored without the
        // implicit leading 1 that polinom adds.
        for (int index = 0; index < degree; ++index)
          levelCoefficients[degree][index] = this.m_pCoefficients[index] / leading;
        int upperLevel = degree;
        // Each lower level is the derivative of the level above divided by that level's degree,
        // which keeps it monic: coefficient j of level k is (j+1)·a[j+1]/(k+1), where a is level
        // k+1. For x^2 - 3x + 2, level 2 is [2, -3] and level 1 is [-1.5].
        for (int index1 = degree - 1; index1 > 0; --index1)
        {
          int index2 = index1;
          for (int index3 = index1 - 1; index3 >= 0; --index3)
          {
            levelCoefficients[index1][index3] = (double) index2 * levelCoefficients[upperLevel][index2] / (double) upperLevel;
            index2 = index3;
          }
          upperLevel = index1;
        }
        // The monic linear level x + a0 has the single root -a0, which is 1.5 in the example
        // above.
        rootCounts[1] = 1;
        levelRoots[1][0] = -levelCoefficients[1][0];
        // Each stepUp uses the ascending roots of the derivative level to split the line into
        // monotonic pieces, so each piece holds at most one root of the current level.
        for (int level = 2; level <= degree; ++level)
          stepUp(level, levelCoefficients, levelRoots, rootCounts);
        int rootCount = rootCounts[degree];
        for (int index = 0; index < rootCount; ++index)
          roots.append(levelRoots[degree][index]);
        // roots.size() also counts entries that were in the list before the call, because the list
        // is not cleared.
        return roots.size() > 0;
      }

      /// <summary>
      /// For degree one it bisects the whole interval. Otherwise it first finds the derivative's
      /// roots in [min, max] recursively. It then bisects min..r0, each ri..ri+1 and rlast..max, on
      /// each of which the polynomial is monotonic, and appends each root it finds.
      /// </summary>
      public virtual bool getRootsInInterval(ref CommonArray<double> roots, double min, double max)
      {
        double root = 0.0;
        if (this.getDegree() == 1)
        {
          if (this.bisection(ref root, min, max))
          {
            roots.append(root);
            return true;
          }
          return false;
        }
        CommonArray<double> roots1 = new CommonArray<double>();
        if (this.getDerivative().getRootsInInterval(ref roots1, min, max))
        {
          if (this.bisection(ref root, min, roots1[0]))
            roots.append(root);
          for (int index = 0; index <= roots1.size() - 2; ++index)
          {
            if (this.bisection(ref root, roots1[index], roots1[index + 1]))
              roots.append(root);
          }
          if (this.bisection(ref root, roots1[roots1.size() - 1], max))
            roots.append(root);
        }
        else if (this.bisection(ref root, min, max))
          roots.append(root);
        return true;
      }

      /// <summary>
      /// Exact comparison with no tolerance: the counts must match and every used coefficient must
      /// compare equal with ==, so 1 + 0x and 1 are not equal. Two nulls are equal, and exactly one
      /// null is not.
      /// </summary>
      public static bool operator ==(RegionPolynomial self, RegionPolynomial polynomial)
      {
        if ((object) self == null)
          return (object) polynomial == null;
        if ((object) polynomial == null)
          return (object) self == null;
        if ((object) self == (object) polynomial)
          return true;
        int numOfCoefficients = self.getNumOfCoefficients();
        if (numOfCoefficients == polynomial.getNumOfCoefficients())
        {
          if (self.m_pCoefficients == null || polynomial.m_pCoefficients == null)
            throw new NullReferenceException();
          for (int index = numOfCoefficients - 1; index >= 0; --index)
          {
            if (self.m_pCoefficients[index] != polynomial.m_pCoefficients[index])
              return false;
          }
          return true;
        }
        return false;
      }

      public static bool operator !=(RegionPolynomial self, RegionPolynomial polynomial)
      {
        return !(self == polynomial);
      }

      /// <summary>
      /// Multiplies by convolution, adding a_i·b_j into index i+j, and stores the product in the
      /// left operand, replacing its array and count, before returning it. For example, (1 + x)·(1
      /// - x) leaves self as [1, 0, -1].
      /// </summary>
      public static RegionPolynomial operator *(RegionPolynomial self, RegionPolynomial polynomial)
      {
        double[] productCoefficients = null;
        if (self.getNumOfCoefficients() != 0 && polynomial.getNumOfCoefficients() != 0)
        {
          int degree1 = self.getDegree();
          int degree2 = polynomial.getDegree();
          int length = degree1 + degree2 + 1;
          if (length != 0)
          {
            productCoefficients = new double[length];
            if (productCoefficients != null)
            {
              for (int index = 0; index < length; ++index)
                productCoefficients[index] = 0.0;
              if (self.m_pCoefficients == null || polynomial.m_pCoefficients == null)
                throw new NullReferenceException();
              for (int index1 = 0; index1 <= degree1; ++index1)
              {
                for (int index2 = 0; index2 <= degree2; ++index2)
                  productCoefficients[index1 + index2] += self.m_pCoefficients[index1] * polynomial.m_pCoefficients[index2];
              }
              self.m_Num = length;
            }
          }
        }
        if (self.m_pCoefficients != null)
          self.m_pCoefficients = null;
        self.m_pCoefficients = productCoefficients;
        return self;
      }

      /// <summary>
      /// Scales the left operand's coefficients in place and returns that operand rather than a new
      /// polynomial.
      /// </summary>
      public static RegionPolynomial operator *(RegionPolynomial self, double scale)
      {
        if (self.m_pCoefficients != null)
        {
          for (int index = self.getNumOfCoefficients() - 1; index >= 0; --index)
            self.m_pCoefficients[index] *= scale;
        }
        return self;
      }

      private void init()
      {
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        for (int index = m_Num - 1; index >= 0; --index)
          this.m_pCoefficients[index] = 0.0;
      }

      /// <summary>
      /// Drops trailing coefficients whose magnitude is within tolerance by lowering the count
      /// only, so the array keeps them. An all-near-zero polynomial ends with a count of zero.
      /// </summary>
      private void simplify()
      {
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        for (int degree = this.getDegree(); degree >= 0; --degree)
        {
          if (Math.Abs(this.m_pCoefficients[degree]) <= POLYNOMIAL_ESILON)
            --m_Num;
          else
            break;
        }
      }

      /// <summary>
      /// Solves c0 + c1·x = 0 as x = -c0/c1, and fails when c1 is within tolerance of zero.
      /// </summary>
      private bool getLinearRoot(ref double root)
      {
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        if (Math.Abs(this.m_pCoefficients[1]) > POLYNOMIAL_ESILON)
        {
          root = -this.m_pCoefficients[0] / this.m_pCoefficients[1];
          return true;
        }
        return false;
      }

      /// <summary>
      /// Quadratic formula with a = c2, b = c1 and c = c0, appending to roots without clearing it.
      /// A near-zero a falls back to the linear root. A discriminant within 1e-9 of zero counts as
      /// a double root and is appended once, and a negative one adds nothing. For x^2 - 3x + 2, D =
      /// 1 and the roots are appended as 2 then 1.
      /// </summary>
      private bool getQuadraticRoots(ref CommonArray<double> roots)
      {
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        if (this.getDegree() == 2)
        {
          double coefficient1 = this.m_pCoefficients[2];
          double coefficient2 = this.m_pCoefficients[1];
          double coefficient3 = this.m_pCoefficients[0];
          if (CommonTol.isZero(coefficient1, POLYNOMIAL_ESILON))
          {
            if (!CommonTol.isZero(coefficient2, POLYNOMIAL_ESILON))
              roots.append(-coefficient3 / coefficient2);
          }
          else
          {
            double discriminant = coefficient2 * coefficient2 - 4.0 * coefficient1 * coefficient3;
            if (Math.Abs(discriminant) < POLYNOMIAL_ESILON)
              discriminant = 0.0;
            double twoA = coefficient1 * 2.0;
            if (discriminant > 0.0)
            {
              double sqrtDiscriminant = Math.Sqrt(discriminant);
              roots.append((-coefficient2 + sqrtDiscriminant) / twoA);
              roots.append((-coefficient2 - sqrtDiscriminant) / twoA);
            }
            else if (CommonTol.isZero(discriminant, POLYNOMIAL_ESILON))
              roots.append(-coefficient2 / twoA);
          }
        }
        return roots.size() > 0;
      }

      /// <summary>
      /// With a zero constant term, x factors out: the remaining quadratic is solved and 0 is added
      /// unless a root already lies within tolerance of it. Otherwise the cubic is made monic and
      /// shifted by x = t - a/3 into the depressed form t^3 + p·t + q. The discriminant q^2/4 +
      /// p^3/27 then chooses between one real root by Cardano's formula, three by the trigonometric
      /// form, or a repeated root.
      /// </summary>
      private bool getCubicRoots(ref CommonArray<double> roots)
      {
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        if (this.getDegree() == 3)
        {
          double y = this.m_pCoefficients[0];
          double y1 = this.m_pCoefficients[1];
          double y2 = this.m_pCoefficients[2];
          double leading = this.m_pCoefficients[3];
          if (CommonTol.isZero(y, POLYNOMIAL_ESILON))
          {
            double zeroRoot = 0.0;
            if (!new RegionPolynomial(y1, y2, leading).getQuadraticRoots(ref roots))
              return false;
            bool hasZeroRoot = false;
            for (int index = 0; index < roots.size(); ++index)
            {
              if (CommonTol.isZero(roots[index], POLYNOMIAL_ESILON))
              {
                hasZeroRoot = true;
                break;
              }
            }
            if (!hasZeroRoot)
              roots.append(zeroRoot);
          }
          else
          {
            if (!CommonTol.isZero(leading, POLYNOMIAL_ESILON))
            {
              y2 /= leading;
              y1 /= leading;
              y /= leading;
            }
            // p and q belong to the depressed cubic of the monic x^3 + a·x^2 + b·x + c, where a =
            // y2, b = y1 and c = y: p = b - a^2/3 and q = 2a^3/27 - ab/3 + c.
            double p = (3.0 * y1 - y2 * y2) / 3.0;
            double q = (2.0 * y2 * y2 * y2 - 9.0 * y1 * y2 + 27.0 * y) / 27.0;
            double shift = y2 / 3.0;
            double discriminant = (q * q) / 4.0 + p * p * p / 27.0;
            double halfQ = q / 2.0;
            if (Math.Abs(discriminant) <= POLYNOMIAL_ESILON)
              discriminant = 0.0;
            if (discriminant > 0.0)
            {
              double sqrtDiscriminant = Math.Sqrt(discriminant);
              double uCubed = -halfQ + sqrtDiscriminant;
              // Math.Pow returns NaN for a negative base, so the cube root is taken of the
              // magnitude and the sign is restored.
              double u = uCubed >= 0.0 ? Math.Pow(uCubed, 1.0 / 3.0) : -Math.Pow(-uCubed, 1.0 / 3.0);
              double vCubed = -halfQ - sqrtDiscriminant;
              double v = vCubed >= 0.0 ? Math.Pow(vCubed, 1.0 / 3.0) : -Math.Pow(-vCubed, 1.0 / 3.0);
              roots.append(u + v - shift);
            }
            else if (discriminant < 0.0)
            {
              // Three real roots: with r = sqrt(-p/3) and angle θ, the roots are 2r·cos θ and
              // -r(cos θ ± √3·sin θ), each minus a/3. For x^3 - 6x^2 + 11x - 6, p = -1, q = 0, θ =
              // π/6 and r = 1/√3, which gives 3, 1 and 2.
              double sqrtNegPThird = Math.Sqrt(-p / 3.0);
              double angle = Math.Atan2(Math.Sqrt(-discriminant), -halfQ) / 3.0;
              double cosAngle = Math.Cos(angle);
              double sinAngle = Math.Sin(angle);
              double sqrt3 = Math.Sqrt(3.0);
              roots.append(2.0 * sqrtNegPThird * cosAngle - shift);
              roots.append(-sqrtNegPThird * (cosAngle + sqrt3 * sinAngle) - shift);
              roots.append(-sqrtNegPThird * (cosAngle - sqrt3 * sinAngle) - shift);
            }
            else
            {
              // A zero discriminant gives a single root 2u and a double root -u, where u is the
              // real cube root of -q/2; the double root is appended once.
              double u = halfQ >= 0.0 ? -Math.Pow(halfQ, 1.0 / 3.0) : Math.Pow(-halfQ, 1.0 / 3.0);
              roots.append(2.0 * u - shift);
              roots.append(-u - shift);
            }
          }
        }
        return roots.size() > 0;
      }

      /// <summary>
      /// Like the cubic, a zero constant term factors out x, solves the remaining cubic and adds 0
      /// if it is absent. Otherwise x^4 + a·x^3 + b·x^2 + c·x + d is made monic and solved by
      /// Ferrari's method. It uses the first root m of the resolvent cubic y^3 - b·y^2 + (ac -
      /// 4d)·y + (4bd - a^2·d - c^2).
      /// </summary>
      private bool getQuarticRoots(ref CommonArray<double> roots)
      {
        if (this.m_pCoefficients == null)
          throw new NullReferenceException();
        if (this.getDegree() == 4)
        {
          double y = this.m_pCoefficients[0];
          double y1 = this.m_pCoefficients[1];
          double y2 = this.m_pCoefficients[2];
          double y3 = this.m_pCoefficients[3];
          double y4 = this.m_pCoefficients[4];
          if (CommonTol.isZero(y, POLYNOMIAL_ESILON))
          {
            double zeroRoot = 0.0;
            if (!new RegionPolynomial(y1, y2, y3, y4).getCubicRoots(ref roots))
              return false;
            bool hasZeroRoot = false;
            for (int index = 0; index < roots.size(); ++index)
            {
              if (CommonTol.isZero(roots[index], POLYNOMIAL_ESILON))
              {
                hasZeroRoot = true;
                break;
              }
            }
            if (!hasZeroRoot)
              roots.append(zeroRoot);
          }
          else
          {
            if (!CommonTol.isZero(y4, POLYNOMIAL_ESILON))
            {
              y3 /= y4;
              y2 /= y4;
              y1 /= y4;
              y /= y4;
            }
            CommonArray<double> resolventRoots = new CommonArray<double>();
            // RegionPolynomial takes coefficients lowest power first, so these four arguments are
            // the resolvent's constant, linear, quadratic and cubic coefficients.
            if (!new RegionPolynomial(-y3 * y3 * y + 4.0 * y2 * y - y1 * y1, y3 * y1 - 4.0 * y, -y2, 1.0).getCubicRoots(ref resolventRoots))
              return false;
            double resolventRoot = resolventRoots[0];
            // rSquared is R^2 = a^2/4 - b + m; a negative R^2 appends no roots.
            double rSquared = y3 * y3 / 4.0 - y2 + resolventRoot;
            if (Math.Abs(rSquared) <= POLYNOMIAL_ESILON)
              rSquared = 0.0;
            // With R > 0 the roots are -a/4 + R/2 ± D/2 and -a/4 - R/2 ± E/2. D^2 and E^2 share
            // the even part 3a^2/4 - R^2 - 2b and differ in the sign of the odd part (4ab - 8c -
            // a^3)/(4R). A negative D^2 or E^2 drops its pair of roots.
            if (rSquared > 0.0)
            {
              double r = Math.Sqrt(rSquared);
              double evenPart = 3.0 * y3 * y3 / 4.0 - r * r - 2.0 * y2;
              double oddPart = (4.0 * y3 * y2 - 8.0 * y1 - y3 * y3 * y3) / (4.0 * r);
              double dSquared = evenPart + oddPart;
              double eSquared = evenPart - oddPart;
              if (Math.Abs(dSquared) <= POLYNOMIAL_ESILON)
                dSquared = 0.0;
              if (Math.Abs(eSquared) <= POLYNOMIAL_ESILON)
                eSquared = 0.0;
              if (dSquared >= 0.0)
              {
                double d = Math.Sqrt(dSquared);
                roots.append((-y3 / 4.0 + (r + d) / 2.0));
                roots.append(-y3 / 4.0 + (r - d) / 2.0);
              }
              if (eSquared >= 0.0)
              {
                double e = Math.Sqrt(eSquared);
                roots.append(-y3 / 4.0 + (e - r) / 2.0);
                roots.append(-y3 / 4.0 - (e + r) / 2.0);
              }
            }
            else if (CommonTol.isZero(rSquared, POLYNOMIAL_ESILON))
            {
              // With R = 0 the odd part becomes 2·sqrt(m^2 - 4d), and m^2 - 4d must be at least
              // -1e-9; a small negative value is clamped to zero before the square root. A zero D
              // or E contributes -a/4 once instead of a pair.
              double l = resolventRoot * resolventRoot - 4.0 * y;
              if (l >= -1e-9)
              {
                if (l < 0.0)
                  l = 0.0;
                double oddPart = 2.0 * Math.Sqrt(l);
                double evenPart = 3.0 * y3 * y3 / 4.0 - 2.0 * y2;
                if (evenPart + oddPart >= -1e-9)
                {
                  double d = Math.Sqrt(evenPart + oddPart);
                  if (d != 0.0)
                  {
                    roots.append(-y3 / 4.0 + d / 2.0);
                    roots.append(-y3 / 4.0 - d / 2.0);
                  }
                  else
                    roots.append(-y3 / 4.0);
                }
                double eSquared = evenPart - oddPart;
                if (eSquared >= -1e-9)
                {
                  double e = Math.Sqrt(eSquared);
                  if (e != 0.0)
                  {
                    roots.append(-y3 / 4.0 + e / 2.0);
                    roots.append(-y3 / 4.0 - e / 2.0);
                  }
                  else
                    roots.append(-y3 / 4.0);
                }
              }
            }
          }
        }
        return roots.size() > 0;
      }

      /// <summary>
      /// Horner evaluation of a monic polynomial whose leading 1 is implicit: with n coefficients
      /// k[0..n-1] it computes x^n + k[n-1]·x^(n-1) + … + k[0]. This matches how
      /// getPolynomRealRoots stores each level.
      /// </summary>
      private double polinom(int n, double x, double[] k)
      {
        double value = 1.0;
        for (int index = n - 1; index >= 0; --index)
          value = value * x + k[index];
        return value;
      }

      /// <summary>
      /// Bisects between a point where the polynomial is negative and one where it is non-negative,
      /// keeping that sign on each side. It stops when the midpoint equals an endpoint in double
      /// precision, so the result is as close as the floating-point grid allows. The two endpoints
      /// may come in either order.
      /// </summary>
      private double dihot(int degree, double edgeNegativ, double edgePositiv, double[] kf)
      {
        while (true)
        {
          double d = 0.5 * (edgeNegativ + edgePositiv);
          if (d != edgeNegativ && d != edgePositiv)
          {
            if (this.polinom(degree, d, kf) < 0.0)
              edgeNegativ = d;
            else
              edgePositiv = d;
          }
          else
            return d;
        }
      }

      /// <summary>
      /// Finds the real roots of one level from the ascending roots of the level below, which is
      /// its scaled derivative. Those roots plus ±bound split the line into count+1 intervals, on
      /// each of which the polynomial is monotonic. An endpoint whose value is within tolerance of
      /// zero is taken as a root; otherwise a sign change between the ends triggers dihot.
      /// </summary>
      private void stepUp(int level, double[][] A, double[][] B, int[] currentRootsCount)
      {
        double maxCoefficient = 0.0;
        for (int index = 0; index < level; ++index)
        {
          double absCoefficient = Math.Abs(A[level][index]);
          if (absCoefficient > maxCoefficient)
            maxCoefficient = absCoefficient;
        }
        // bound = 1 + max|a_i| is the Cauchy bound for a monic polynomial, so every real root lies
        // in (-bound, bound). For x^2 - 3x + 2 the bound is 4 and the intervals are [-4, 1.5] and
        // [1.5, 4], which give the roots 1 and 2.
        double bound = maxCoefficient + 1.0;
        currentRootsCount[level] = 0;
        for (int index = 0; index <= currentRootsCount[level - 1]; ++index)
        {
          int minSign;
          int maxSign;
          double min;
          if (index == 0)
            min = -bound;
          else
            min = B[level - 1][index - 1];
          double max;
          double negativeEnd;
          double positiveEnd;
          double value = this.polinom(level, min, A[level]);
          // If the left end is already a root, the right end is not checked for this interval; it
          // is checked as the left end of the next interval.
          if (CommonTol.isZero(value, POLYNOMIAL_ESILON))
          {
            B[level][currentRootsCount[level]] = min;
            ++currentRootsCount[level];
          }
          else
          {
            if (value > 0.0)
              minSign = 1;
            else
              minSign = -1;
            // The last interval ends at +bound; the others end at the next root of the derivative
            // level.
            if (index == currentRootsCount[level - 1])
              max = bound;
            else
              max = B[level - 1][index];
            value = this.polinom(level, max, A[level]);
            if (CommonTol.isZero(value, POLYNOMIAL_ESILON))
            {
              B[level][currentRootsCount[level]] = max;
              ++currentRootsCount[level];
            }
            else
            {
              if (value > 0.0)
                maxSign = 1;
              else
                maxSign = -1;
              // Only a sign change between the two ends brackets a root; equal signs mean this
              // monotonic piece has none.
              if (minSign != maxSign)
              {
                if (minSign < 0)
                {
                  negativeEnd = min;
                  positiveEnd = max;
                }
                else
                {
                  negativeEnd = max;
                  positiveEnd = min;
                }
                B[level][currentRootsCount[level]] = this.dihot(level, negativeEnd, positiveEnd, A[level]);
                ++currentRootsCount[level];
              }
            }
          }
        }
      }

      /// <summary>
      /// Finds a root in [min, max]: an endpoint within tolerance of zero is taken directly.
      /// Otherwise, when the end values differ in sign, it halves the interval while keeping the
      /// sign change, and stops early on a near-zero midpoint value.
      /// </summary>
      private bool bisection(ref double root, double min, double max)
      {
        double minValue = this.evaluate(min);
        double maxValue = this.evaluate(max);
        if (Math.Abs(minValue) <= POLYNOMIAL_ESILON)
          root = min;
        else if (Math.Abs(maxValue) <= POLYNOMIAL_ESILON)
        {
          root = max;
        }
        else
        {
          if (minValue * maxValue <= 0.0)
          {
            double logWidth = Math.Log(max - min);
            double logAccuracy = Math.Log(10.0) * 9.0;
            // The iteration count ceil(log2(width·10^9)) shrinks the interval to about 1e-9; a
            // width of 1 gives ceil(29.9) = 30 halvings.
            double iterationCount = Math.Ceiling((logWidth + logAccuracy) / Math.Log(2.0));
            for (int index = 0; index < iterationCount; ++index)
            {
              root = 0.5 * (min + max);
              double value = this.evaluate(root);
              if (Math.Abs(value) <= POLYNOMIAL_ESILON)
                break;
              if (value * minValue < 0.0)
              {
                max = root;
                maxValue = value;
              }
              else
              {
                min = root;
                minValue = value;
              }
            }
          }
        }
        return true;
      }
    }
}
