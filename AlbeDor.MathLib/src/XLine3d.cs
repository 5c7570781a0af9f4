/*
 * Models an unbounded line in 3D: Origin is stored in the base Start, Dir gives the direction, and
 * Next is the point one Dir along. Rotation and matrix transforms move Start and rebuild Dir from
 * the moved Next, while Translate moves only Start. GetPoints samples two points 100000 lengths of
 * Dir away on either side of Start.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib;

public class XLine3d : Curve3d {
  public override Curve3dType Type => Curve3dType.XLine3d;
  #region 属性
  public Vector3 Dir { get; set; }
  /// <summary>
  /// Clones Start first, so adding Dir leaves Start unchanged.
  /// </summary>
  public Vector3 Next => Start.Clone().Add(Dir);
  public Vector3 Origin { get => Start; set => Start = value; }
  

  public XLine3d() {
  }

  public XLine3d(Vector3 origin = null, Vector3 dir = null) {
    if (origin == null) {
      origin = new Vector3();
    }

    if (dir==null) {
      dir = new Vector3(1,0,0);
    }
    Origin = origin;
    Dir = dir;
  }

  public override Vector3 GetStartPoint() {
    return Start;
  }

  public override Vector3 GetEndPoint() {
    // A line has no end, so both ends report Start.
    return Start;
  }


  public override Curve2d ToCurve2d() {
    return new Ray2d(Start.ToVector2(), Dir.ToVector2());
  }

  public override Vector3 GetStartTangent() {
    //曲线的起始方向。
    return new Vector3().SubVectors(Next, Start).Normalize();
  }

  /// <summary>
  /// div is ignored: the result is always two points, at Start + 100000 Dir and Start - 100000 Dir.
  /// </summary>
  public override List<Vector3> GetPoints(int div) {
    return new List<Vector3> {
      Start.Clone().AddScaledVector(Dir, 100000),
      Start.Clone().AddScaledVector(Dir, -100000),
    };
  }

  public override List<Vector3> GetPoints() {
    return GetPoints(2);
  }

  public XLine3d Set(Vector3 origin, Vector3 dir) {
    // Copies into the existing Origin and Dir vectors, so anything sharing them sees the change;
    // Copy instead replaces them with clones.
    Origin.Copy(origin);
    Dir.Copy(dir);
    return this;
  }

  public override void Copy(Curve3d src) {
    // A src that is not an XLine3d makes v null, and the next line throws.
    XLine3d v = src as XLine3d;
    Origin = v.Origin.Clone();
    Dir = v.Dir.Clone();
  }


  public override Curve3d Clone() {
    XLine3d v = new XLine3d();
    v.Copy(this);
    return v;
  }

  #endregion
  #region 转换
  public override Curve3d Translate(Vector3 offset) {
    // Only Start moves, since translation does not change a direction.
    Start.Add(offset);
    return this;
  }

  /// <summary>
  /// 方向取反
  /// </summary>
  /// <returns></returns>
  public override Curve3d Reverse() {
    Dir.Negate();
    return this;
  }

  /// <summary>
  /// Next is built and rotated before Start moves, so both points come from the original line;
  /// Dir is then rebuilt as a unit vector.
  /// </summary>
  public override Curve3d RotateRoundAxis(Vector3 origin, Vector3 axis, double angle) {
    Vector3 next = Next.RotateRoundAxis(origin, axis, angle);
    Start.RotateRoundAxis(origin, axis, angle);
    Dir = new Vector3().SubVectors(next, Start).Normalize();
    return this;
  }

  //应用矩阵变换
  public XLine3d ApplyMatrix4(Matrix4 matrix) {
    return (XLine3d)ApplyMatrix4Core(matrix);
  }

  /// <summary>
  /// Same order as rotation: transform Next, built from the original Start, then transform Start,
  /// and rebuild Dir as their normalized difference.
  /// </summary>
  protected override Curve3d ApplyMatrix4Core(Matrix4 matrix) {
    Vector3 next = Next.ApplyMatrix4(matrix);
    Start.ApplyMatrix4(matrix);
    Dir = new Vector3().SubVectors(next, Start).Normalize();
    return this;
  }

  // 判断点是否在构造线上
  public override bool IsPointOn(Vector3 p, double epsilon = 0.001) {
    var p1 = new Vector3().SubVectors(p, Origin);
    // The origin itself counts as on the line; any other point's unit offset must match Dir's unit
    // vector or its negation within epsilon.
    if (GeoUtil.Vec3EQ(p1, new Vector3(), epsilon)) return true;
    p1.Normalize();
    var d = Dir.Clone().Normalize();
    return GeoUtil.Vec3EQ(p1, d, epsilon) || GeoUtil.Vec3EQ(p1.Clone().Negate(), d, epsilon);
  }
  #endregion

  public override bool Equals(Curve3d obj) {
    if (obj is not XLine3d o) {return false;}
    return Origin.Equals(o.Origin) && Dir.Equals(o.Dir); 
  }
}

public sealed class XLine3Context {
  /// <summary>
  /// readonly fixes which Vector3 each field holds, but the components of those vectors can still
  /// be changed.
  /// </summary>
  public readonly Vector3 _originP = new Vector3();
  public readonly Vector3 _dir = new Vector3();
  
}
