/*
 * Generates point sequences for space-filling and fractal curves. hilbert2D and hilbert3D place
 * the corners of a square or a cube in a chosen order, then recurse into each corner at half the
 * size. gosper expands an L-system string and then walks it as turtle steps to collect flat
 * coordinates.
 */
using AlbeDor.MathLib;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ThreeJs4Net
{
    public static class GeometryUtils
    {
        /// <summary>
        /// 希尔伯特二维，4^n
        /// </summary>
        /// <param name="center"></param>
        /// <param name="size"></param>
        /// <param name="iterations"></param>
        /// <param name="v0"></param>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <param name="v3"></param>
        /// <returns></returns>
        public static ListEx<Vector3> hilbert2D(Vector3 center = null, double size = 10.0, int iterations = 1, int v0 = 0, int v1 = 1, int v2 = 2, int v3 = 3)
        {
            if (center == null)
                center = new Vector3(0, 0, 0);
            // half is used both as the corner offset here and as the full size passed to each
            // recursive call.
            double half = size / 2;
            ListEx<Vector3> vecS = new ListEx<Vector3>(); ;

            // The four corners lie in the XZ plane at center ± half, with Y fixed; with the
            // default v0 to v3, they run (−,−), (−,+), (+,+), (+,−).
            vecS.Add(new Vector3(center.X - half, center.Y, center.Z - half));
            vecS.Add(new Vector3(center.X - half, center.Y, center.Z + half));
            vecS.Add(new Vector3(center.X + half, center.Y, center.Z + half));
            vecS.Add(new Vector3(center.X + half, center.Y, center.Z - half));

            var vc = vecS;
            var vecS1 = new ListEx<Vector3>();

            // v0 to v3 pick which corner comes first, second, third and fourth; each recursive
            // call permutes them to rotate or reflect its sub-square.
            vecS1.Add(vc[v0]);
            vecS1.Add(vc[v1]);
            vecS1.Add(vc[v2]);
            vecS1.Add(vc[v3]);
            vc = vecS1;

            // Counts as reached before decrementing: iterations 0 returns the 4 corners, and the
            // default of 1 recurses once into four corner lists, giving 16 points.
            if (--iterations >= 0)
            {
                // Each sub-square is centred on a parent corner with side half; for size 10 around
                // the origin, the parent corners sit at ±5 and the returned points at ±2.5 and
                // ±7.5.
                return new ListEx<Vector3>()
                    .Push(hilbert2D(vc[0], half, iterations, v0, v3, v2, v1).ToArray())
                    .Push(hilbert2D(vc[1], half, iterations, v0, v1, v2, v3).ToArray())
                    .Push(hilbert2D(vc[2], half, iterations, v0, v1, v2, v3).ToArray())
                    .Push(hilbert2D(vc[3], half, iterations, v2, v1, v0, v3).ToArray());
            }
            return vc;
        }
        /// <summary>
        /// 希尔伯特三维，8^n
        /// </summary>
        /// <param name="center"></param>
        /// <param name="size"></param>
        /// <param name="iterations"></param>
        /// <param name="v0"></param>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <param name="v3"></param>
        /// <param name="v4"></param>
        /// <param name="v5"></param>
        /// <param name="v6"></param>
        /// <param name="v7"></param>
        /// <returns></returns>
        public static ListEx<Vector3> hilbert3D(Vector3 center = null, double size = 10.0, int iterations = 1, int v0 = 0, int v1 = 1, int v2 = 2, int v3 = 3, int v4 = 4, int v5 = 5, int v6 = 6, int v7 = 7)
        {

            if (center == null)
                center = new Vector3();

            double half = size / 2.0D;

            ListEx<Vector3> vecS = new ListEx<Vector3>();
            // The eight cube corners at center ± half, listed in the default v0 to v7 order.
            vecS.Add(new Vector3(center.X - half, center.Y + half, center.Z - half));
            vecS.Add(new Vector3(center.X - half, center.Y + half, center.Z + half));
            vecS.Add(new Vector3(center.X - half, center.Y - half, center.Z + half));
            vecS.Add(new Vector3(center.X - half, center.Y - half, center.Z - half));
            vecS.Add(new Vector3(center.X + half, center.Y - half, center.Z - half));
            vecS.Add(new Vector3(center.X + half, center.Y - half, center.Z + half));
            vecS.Add(new Vector3(center.X + half, center.Y + half, center.Z + half));
            vecS.Add(new Vector3(center.X + half, center.Y + half, center.Z - half));

            var vc = vecS;
            var vecS1 = new ListEx<Vector3>();
            // The reordering picks the visiting order of the eight corners, and each recursive
            // call permutes it for its own sub-cube.
            vecS1.Add(vc[v0]);
            vecS1.Add(vc[v1]);
            vecS1.Add(vc[v2]);
            vecS1.Add(vc[v3]);
            vecS1.Add(vc[v4]);
            vecS1.Add(vc[v5]);
            vecS1.Add(vc[v6]);
            vecS1.Add(vc[v7]);

            vc = vecS1;
            --iterations;

            // As in hilbert2D, iterations 0 returns the 8 corners, and the default of 1 returns 8
            // × 8 = 64 points.
            if (iterations >= 0)
            {
                var vecS2 = new ListEx<Vector3>();
                vecS2.AddRange(hilbert3D(vc[0], half, iterations, v0, v3, v4, v7, v6, v5, v2, v1));
                vecS2.AddRange(hilbert3D(vc[1], half, iterations, v0, v7, v6, v1, v2, v5, v4, v3));
                vecS2.AddRange(hilbert3D(vc[2], half, iterations, v0, v7, v6, v1, v2, v5, v4, v3));
                vecS2.AddRange(hilbert3D(vc[3], half, iterations, v2, v3, v0, v1, v6, v7, v4, v5));
                vecS2.AddRange(hilbert3D(vc[4], half, iterations, v2, v3, v0, v1, v6, v7, v4, v5));
                vecS2.AddRange(hilbert3D(vc[5], half, iterations, v4, v3, v2, v5, v6, v1, v0, v7));
                vecS2.AddRange(hilbert3D(vc[6], half, iterations, v4, v3, v2, v5, v6, v1, v0, v7));
                vecS2.AddRange(hilbert3D(vc[7], half, iterations, v6, v5, v2, v1, v0, v3, v4, v7));
                return vecS2;
            }
            return vc;
        }
        /// <summary>
        /// 高斯曲线点
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        public static ListEx<double> gosper(int size = 1)
        {

            // Rewrites the string steps times, replacing each character that has a rule and
            // copying the others; if steps is 0, the loop never runs and null is returned.
            string fractalize(JsObj<object> config)
            {
                string fractal = null;
                var seed = config["axiom"].ToString();
                // The casts unbox, so "steps", "size" and "angle" must be stored as exactly int,
                // int and double.
                var iterations = (int)config["steps"];
                for (var i = 0; i < iterations; i++)
                {
                    fractal = string.Empty;
                    for (int j = 0; j < seed.Length; j++)
                    {
                        var p = seed[j].ToString();
                        var rules = config["rules"] as JsObj<string>;
                        if (rules.has(p))
                        {
                            fractal += rules[p];
                        }
                        else
                        {
                            fractal += p;
                        }
                    }
                    seed = fractal;
                }
                return fractal;
            }

            // Turtle walk that starts at (0,0,0): '+' and '−' turn by the angle, 'F' steps forward
            // and appends x, y, 0, and every other character, including A and B, is ignored.
            ListEx<double> toPoints(JsObj<object> config)
            {
                var x = (double)0.0;
                var y = (double)0.0;
                var angle = (double)0.0;
                var arr = new ListEx<double>();
                arr.Add(0);
                arr.Add(0);
                arr.Add(0);
                var fractal = config["fractal"].ToString();
                var aNagle = (double)config["angle"];
                var stepSize = (int)config["size"];
                for (int i = 0; i < fractal.Length; i++)
                {
                    switch (fractal[i])
                    {
                        case '+':
                            angle += aNagle;
                            break;
                        case '-':
                            angle -= aNagle;
                            break;
                        case 'F':
                            x += stepSize * Math.Cos(angle);
                            // y is negated, so a positive angle moves toward negative y; for
                            // example, after one '+' at π/3, a step of 1 moves by (0.5, −0.866).
                            y += -stepSize * Math.Sin(angle);
                            arr.Push(x, y, 0d);
                            break;
                    }
                }
                return arr;
            }

            // Four rewrites of axiom "A" with the two Gosper rules.
            var gosper = fractalize(new JsObj<object>()
            {
                ["axiom"] = "A",
                ["steps"] = 4,
                ["rules"] = new JsObj<string>()
                {
                    ["A"] = "A+BF++BF-FA--FAFA-BF+",
                    ["B"] = "-FA+BFBF++BF+FA--FA-B"
                }
            });
            // The result is a flat list of x, y, z triples, starting with the origin, with steps
            // of length size and turns of π/3 (60°).
            return toPoints(new JsObj<object>()
            {
                ["fractal"] = gosper,
                ["size"] = size,
                ["angle"] = Math.PI / 3
            });
        }

    }
}
