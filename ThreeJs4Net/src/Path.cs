/*
 * Describes a 2D outline as a list of drawing commands and turns them into geometry in two cached
 * stages. The commands come either from the fluent builder methods or from parsing a compact
 * string. genCurves walks the commands while tracking a current point and a current tangent, and
 * emits one curve per drawing command. genPoints samples those curves once and stores the result
 * in points. GmPathCmd holds one command letter with its arguments, with ints widened to doubles
 * so the casts in genCurves work. Changing segment counts clears the cached points, so the next
 * request resamples.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ThreeJs4Net
{
    public class GmPath : IGmPath
    {
        public string getId()
        {
            return id;
        }

        /// <summary>
        /// Averages the sampled points, so the result depends on segment counts rather than on the
        /// enclosed area; no points gives NaN.
        /// </summary>
        public Vector3 getCenter()
        {
            ListEx<Vector3> pts = genPoints().points;
            double x=0, y=0;
            foreach (Vector3 pt in pts)
            {
                x += pt.X;
                y+= pt.Y;
            }
            return new Vector3(x/pts.Length, y/pts.Length, 0);
        }

        public GeometryMaker gm;
        public string id;
        /// <summary>
        /// L:x:x,x,x
        /// a:x:x,x,r,left,cw
        /// </summary>
        public ListEx<GmPathCmd> cmds;
        /// <summary>
        /// When true, genPoints also drops the end point of the last curve, so no curve contributes
        /// its end.
        /// </summary>
        public bool closed;
        /// <summary>
        /// Filled by genCurves from cmds or appended through add; genPoints builds it only when it
        /// is null.
        /// </summary>
        public ListEx<GmCurve> curves;
        /// <summary>
        /// Cache of sampled points; genPoints returns early while it is non-null, and setDivCount
        /// resets it.
        /// </summary>
        public ListEx<Vector3> points;
        public bool isClosed { get { return closed; } }

        public GmPath()
        {
            cmds = new ListEx<GmPathCmd>();
        }

        public GmPath(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            this.cmds = new ListEx<GmPathCmd>();
        }

        /// <summary>
        /// Reads text like "S:0,0;L:10,0;L:10,10;C:". Each command letter sits just before a ':',
        /// and its arguments end two characters before the next ':', which leaves one separator
        /// character. For "S:0,0;L:" the first ':' is at 1 and the next at 7, so the arguments are
        /// Substring(2, 3) = "0,0".
        /// </summary>
        public GmPath parse(string pathStr)
        {
            this.cmds.Clear();
            int index = 0;
            int startindex = pathStr.IndexOf(':', index);
            while (startindex >= 0)
            {
                GmPathCmd cmd = new GmPathCmd(pathStr.Substring(startindex - 1, 1));
                index = startindex + 1;
                var nextindex = pathStr.IndexOf(':', index);
                string argstr = null;
                // If no ':' follows, nextindex is -1 and this command keeps an empty argument
                // list.
                if (nextindex >= 0)
                {
                    argstr = pathStr.Substring(index, nextindex - index - 2);
                    cmd.parseArgs(argstr);
                }
                this.cmds.Push(cmd);
                // A ':' at the very end stops parsing; its letter is not pushed as a command, and
                // only "C" there marks the path closed.
                if (nextindex == pathStr.Length - 1)
                {
                    var type = pathStr.Substring(nextindex - 1, 1);
                    if (type == "C")
                    {
                        this.closed = true;
                    }
                    break;
                }
                else
                {
                    startindex = nextindex;
                }
            }
            return this;
        }

        /// <summary>
        /// Sets the current point without drawing; later relative commands measure from it.
        /// </summary>
        public GmPath start(object x, object y)
        {
            this.cmds.Add(new GmPathCmd("S", x, y));
            return this;
        }

        /// <summary>
        /// Stores the tangent that the next hermite command passes as its start tangent; no curve
        /// is emitted.
        /// </summary>
        public GmPath tangent(object tgX, object tgY)
        {
            this.cmds.Add(new GmPathCmd("t", tgX, tgY));
            return this;
        }

        public GmPath line(object dx, object dy)
        {
            this.cmds.Add(new GmPathCmd("l", dx, dy));
            return this;
        }

        public GmPath lineTo(object x, object y)
        {
            this.cmds.Add(new GmPathCmd("L", x, y));
            return this;
        }

        public GmPath poly(params object[] xys)
        {
            this.cmds.Add(new GmPathCmd("p", xys));
            return this;
        }

        public GmPath polyTo(params object[] xys)
        {
            this.cmds.Add(new GmPathCmd("P", xys));
            return this;
        }

        /// <summary>
        /// dx, dy offsets the arc end from the current point; r, centerLeft and pathLeft pass
        /// unchanged to GmArc.
        /// </summary>
        public GmPath arc(object dx, object dy, object r, bool centerLeft, bool pathLeft)
        {
            this.cmds.Add(new GmPathCmd("a", dx, dy, r, centerLeft, pathLeft));
            return this;
        }

        public GmPath arcTo(object x, object y, object r, bool centerLeft, bool pathLeft)
        {
            this.cmds.Add(new GmPathCmd("A", x, y, r, centerLeft, pathLeft));
            return this;
        }

        /// <summary>
        /// The control offset is measured from the segment start, not from its end.
        /// </summary>
        public GmPath bezier(object dx, object dy, object dctrlX, object dctrlY)
        {
            this.cmds.Add(new GmPathCmd("b", dx, dy, dctrlX, dctrlY));
            return this;
        }

        public GmPath bezierTo(object x, object y, object ctrlX, object ctrlY)
        {
            this.cmds.Add(new GmPathCmd("B", x, y, ctrlX, ctrlY));
            return this;
        }

        /// <summary>
        /// genCurves passes the current tangent and then tgX, tgY to GmHermite, and tgX, tgY become
        /// the current tangent afterwards.
        /// </summary>
        public GmPath hermite(object dx, object dy, object tgX, object tgY)
        {
            this.cmds.Add(new GmPathCmd("h", dx, dy, tgX, tgY));
            return this;
        }

        public GmPath hermiteTo(object x, object y, object tgX, object tgY)
        {
            this.cmds.Add(new GmPathCmd("H", x, y, tgX, tgY));
            return this;
        }

        public GmPath close()
        {
            this.closed = true;
            return this;
        }

        public GmPath notClose()
        {
            this.closed = false;
            return this;
        }

        /// <summary>
        /// Curves added here are used by genPoints as they stand, but toCurves and setDivCount
        /// rebuild curves from cmds, which replaces them.
        /// </summary>
        public GmPath add(GmCurve _curve)
        {
            if (curves == null)
            {
                curves = new ListEx<GmCurve>();
            }
            this.curves.Add(_curve);
            return this;
        }

        /// <summary>
        /// Rebuilds curves from cmds, starting at the origin with a zero tangent. Lowercase letters
        /// are relative to the current point and uppercase ones are absolute. After each command
        /// the current point moves to that segment's end.
        /// </summary>
        public GmPath genCurves()
        {
            this.curves = new ListEx<GmCurve>();
            double currX = 0, currY = 0, tgx = 0, tgy = 0;
            foreach (GmPathCmd cmd in cmds)
            {
                switch (cmd.name)
                {
                    // S and t only update state, so continue moves to the next command without
                    // adding a curve.
                    case "S":
                        currX = (double)cmd.args[0];
                        currY = (double)cmd.args[1]; continue;
                    case "t":
                        tgx= (double)cmd.args[0];
                        tgy= (double)cmd.args[1]; continue; 
                    case "l":
                        var x1 = currX;
                        var y1 = currY;
                        currX += (double)cmd.args[0];
                        currY += (double)cmd.args[1];
                        curves.Add(new GmLine((x1), y1, (currX), (currY))); break;
                    case "L":
                        x1 = currX;
                        y1 = currY;
                        currX = (double)cmd.args[0];
                        currY = (double)cmd.args[1];
                        curves.Add(new GmLine(x1, y1, currX, currY)); break;
                    // Each x,y pair is an offset from the previous vertex; from (1,1), p:2,0,0,3
                    // gives the vertices (1,1), (3,1) and (3,4).
                    case "p":
                        var pts = new ListEx<double> { currX, currY };
                        for (int i = 0; i < cmd.args.Length; i += 2)
                        {
                            currX += (double)cmd.args[0 + i];
                            currY += (double)cmd.args[1 + i];
                            pts.Push(currX, currY);
                        }
                        curves.Add(new GmPolyline(pts.ToArray())); break;
                    // Pairs are absolute vertices, prefixed by the current point so the polyline
                    // joins the previous segment.
                    case "P":
                        var pts1 = new ListEx<double> { currX, currY };
                        for (int i = 0; i < cmd.args.Length; i += 2)
                        {
                            currX = (double)cmd.args[0 + i];
                            currY = (double)cmd.args[1 + i];
                            pts1.Push(currX, currY);
                        }
                        curves.Add(new GmPolyline(pts1.ToArray())); break;
                    case "a":
                        var x2 = currX;
                        var y2 = currY;
                        currX += (double)cmd.args[0];
                        currY += (double)cmd.args[1];
                        GmArc arc1 = new GmArc(x2, y2, (currX), (currY),
                            (double)cmd.args[2], (bool)cmd.args[3], (bool)cmd.args[4]);
                        curves.Add(arc1); break;
                    case "A":
                        var x3 = currX;
                        var y3 = currY;
                        currX = (double)cmd.args[0];
                        currY = (double)cmd.args[1];
                        GmArc arc2 = new GmArc(x3, y3, currX, currY,
                            (double)cmd.args[2], (bool)cmd.args[3], (bool)cmd.args[4]);
                        this.curves.Add(arc2); break;
                    // q and b are handled alike: from (10,0), b:5,5,2,3 ends at (15,5) with
                    // control point (12,3), because the control offset is added to the start
                    // point.
                    case "q":
                    case "b":
                        var x4 = currX;
                        var y4 = currY;
                        var x5 = (currX + (double)cmd.args[2]);
                        var y5 = (currY + (double)cmd.args[3]);
                        currX += (double)cmd.args[0];
                        currY += (double)cmd.args[1];
                        this.curves.Add(new GmBezier2((x4), (y4), (currX), (currY), x5, y5));
                        break;
                    case "Q":
                    case "B":
                        var x6 = currX;
                        var y6 = currY;
                        var x7 = (double)cmd.args[2];
                        var y7 = (double)cmd.args[3];
                        currX = (double)cmd.args[0];
                        currY = (double)cmd.args[1];
                        this.curves.Add(new GmBezier2((x6), (y6), (currX), (currY), x7, y7));
                        break;
                    // tgx and tgy are captured before being replaced, so the previous hermite's
                    // second tangent is passed as this segment's first tangent.
                    case "h":
                        var x8 = currX;
                        var y8 = currY;
                        var x11=tgx;
                        var y11=tgy;

                        currX += (double)cmd.args[0];
                        currY += (double)cmd.args[1];

                        tgx = (double)cmd.args[2];
                        tgy = (double)cmd.args[3];
                        this.curves.Add(new GmHermite(x8, y8,x11,y11,currX, currY,
                            tgx, tgy));
                        break;
                    case "H":
                        var x9 = currX;
                        var y9 = currY;
                        var x12 = tgx;
                        var y12 = tgy;

                        currX = (double)cmd.args[0];
                        currY = (double)cmd.args[1];
                        tgx = (double)cmd.args[2];
                        tgy = (double)cmd.args[3];
                        this.curves.Add(new GmHermite(x9, y9, x12,y12,currX, currY, tgx, tgy));
                        break;
                }
            }
            return this;
        }

        /// <summary>
        /// Samples the curves once and caches the result. Each curve contributes its points without
        /// its end, except the last curve on an open path, so shared joints appear once.
        /// </summary>
        public GmPath genPoints()
        {
            if(points!=null)
            {
                return this;
            }
            points = new ListEx<Vector3>();
            if (curves == null)
            {
                this.genCurves();
            }
            for (int i = 0; i < this.curves.Count; i++)
            {
                var curve = curves[i];

                if (i == curves.Count - 1 && closed==false)
                {
                    this.points.AddRange(curve.toPoints(gm, true));
                }
                else
                {
                    this.points.AddRange(curve.toPoints(gm, false));
                }
            }
            return this;
        }

        /// <summary>
        /// Flattens the cached points to x0,y0,x1,y1 and so on, sampling them first when needed.
        /// </summary>
        internal double[] getXYArray()
        {
            genPoints();
            var datas = new ListEx<double>();
            foreach (var pt in points)
            {
                datas.Push(pt.X, pt.Y);
            }
            return datas.ToArray();
        }

        /// <summary>
        /// Only closed and copies of cmds carry over, under a new id; curves and points are
        /// regenerated on demand.
        /// </summary>
        public GmPath clone()
        {
            var id = Guid.NewGuid().ToString();
            var path = new GmPath(this.gm, id);
            path.closed = this.closed;
            foreach (var cmd in this.cmds)
            {
                path.cmds.Add(cmd.clone());
            }
            return path;
        }

        public ListEx<GmCurve> toCurves()
        {
            return this.genCurves().curves;
        }

        public ListEx<Vector3> toPoints()
        {
            return this.genPoints().points;
        }

        public bool isRevese()
        {
            return false;
        }

        public void setDivCount(int[] divCounts)
        {
            // divCounts needs one entry per curve in command order. The curves are rebuilt from
            // cmds first, and clearing points makes genPoints resample with the new counts.
            genCurves().curves.ForEach((GmCurve c, int i) => { c.divCount = divCounts[i]; });
            points = null;
        }

        /// <summary>
        /// Uses the existing curves when present and builds them from cmds only when curves is
        /// null.
        /// </summary>
        public int[] getDivCount()
        {
            ListEx<int> divCounts = new ListEx<int>();
            (curves ?? genCurves().curves).ForEach((GmCurve c) => { divCounts.Push(c.divCount); });

            return divCounts.ToArray();
        }

        public ListEx<Vector3> toDivPoints(double divUnitLength)
        {
            return null;
        }
    }

    /// <summary>
    /// One path command: a letter and its argument list, shared by the builder, the parser and
    /// genCurves.
    /// </summary>
    public class GmPathCmd
    {
        public string name;
        public ListEx<object> args;

        public GmPathCmd(string name, params object[] args)
        {
            this.name = name;
            this.args = new ListEx<object>();
            // ints are widened to double inside the caller's array itself, because genCurves
            // unboxes numbers with (double) casts, which fail on a boxed int.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is int)
                {
                    args[i] = Convert.ToDouble(args[i]);
                }
            }
            this.args.AddRange(args);
        }

        /// <summary>
        /// x:0.3,12
        /// </summary>
        internal void parseArgs(string argsStr)
        {
            // Splits on commas and drops empty entries. "true" or "false" in any case become
            // bools, and tokens starting with a letter or '(' are skipped. The rest parse as
            // invariant-culture doubles, so "0.3,12" yields 0.3 and 12.
            var argstrs = argsStr.Trim().Split(new char[] { ',' }
            , StringSplitOptions.RemoveEmptyEntries);
            foreach (var argstr in argstrs)
            {
                if (argstr.ToLower() == "true" || argstr.ToLower() == "false")
                {
                    args.Push(bool.Parse(argstr));
                }
                else
                {
                    if (char.IsLetter(argstr[0]) || argstr[0] == '(')
                    {
                        continue;
                    }
                    else
                    {
                        args.Push(double.Parse(argstr, CultureInfo.InvariantCulture));
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// The clone gets its own argument list holding the same boxed doubles and bools, which are
        /// immutable.
        /// </summary>
        internal GmPathCmd clone()
        {
            GmPathCmd cmd = new GmPathCmd(this.name);
            foreach (var arg in this.args)
            {
                cmd.args.Add(arg);
            }
            return cmd;
        }
    }
}
