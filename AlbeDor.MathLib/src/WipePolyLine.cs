/*
 * Runs each eraser segment in order over the pieces left by the earlier ones, so every segment
 * cuts what the previous ones kept.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    public static class WipePolyLine
    {
	    #region 最外层入口
	    //第一个Curve2d为擦除曲线
	    public static List<Curve2d> Wipe(Polyline2d wipePL, Curve2d curve)
	    {
		    List<Curve2d> ret = new List<Curve2d> () {
			    curve
		    };
		    foreach (Curve2d wipecurve in wipePL.Curve2ds) {
			    ret = wipecurve.Wipe(ret);
		    }

		    return ret;
	    }
	    #endregion
    }


}
