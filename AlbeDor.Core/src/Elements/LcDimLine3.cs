/*
 * A two-point length dimension drawn on its work plane, whose ends follow two referenced 3D faces.
 * Assigning Start or End goes through SetProps to SetProp, which refreshes the cached length and
 * translates the element behind the matching reference along the dimension direction.
 * OnReferenceChanged works the other way: it projects a moved face onto the dimension line and
 * writes Start or End back. SetProp does not move the element whose reference equals _changedRef.
 * DimVectors is a static helper that turns picked references into 2D control points for a new
 * dimension.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class LcDimLine3 : LcDimension3
    {
        /// <summary>
        /// Property ids that SetProps, SetProp and GetProp use for the two endpoints.
        /// </summary>
        public const int PN_Start = 10111;
        public const int PN_End = 10112;

        /// <summary>
        /// Curve2 viewed as a Line2d. Start, End, Value and SetProp all read through it, so Curve2
        /// has to hold a Line2d.
        /// </summary>
        public Line2d Line => Curve2 as Line2d;
        public Vector2 Start {
            get => Line.Start;
            set
            {
                // The assignment goes through SetProps so it reaches SetProp with PN_Start, which
                // raises the change events and may move the referenced element.
                SetProps((PN_Start, value));
            }
        }

        public Vector2 End
        {
            get => Line.End;
            set
            {
                SetProps((PN_End, value));
            }
        }
        public double? Value
        {
            get => _value;
            set
            {
                // A new value keeps Start fixed and places End along the line direction. For
                // example, Start (0,0), direction (1,0) and 500 give End (500,0). A null value is
                // ignored, and _value itself is refreshed later by SetProp.
                if(value != null)
                {
                    End = Start.Clone().AddScaledVector(Line.Dir, value.Value);
                }
            }
        }
        public string Letter { get; set; } = "L";
        public double Distance { get; set; } = 120;
        public double Length
        {
            // Returns the cached _value, which the line constructor or SetProp sets. Assigning
            // Length moves End in the same way as Value.
            get => _value.Value;
            set => Value = value;
        }
        public bool HasEndLine { get; set; } = true;

        public LcDimLine3()
        {
            Type = BuiltinElementType.DimLengthObject3;
        }

        public LcDimLine3(LcList<LcReference> refArray, Line2d line)
            : this()
        {
            // Wraps an existing line, and _value starts as its length. SetProp and
            // OnReferenceChanged read refArray[0] as the start reference and refArray[1] as the
            // end reference.
            Curve2 = line;
            _value = line.Length;
            ReferenceArray = refArray;
        }
        /// <summary>
        /// 生成标注时添加距离标注控制列表。
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="references"></param>
        /// <param name="plane"></param>
        public static List<Vector2> DimVectors(Vector2 start, Vector2 end, List<Dim3Reference> references, Plane plane)
        {
            // Walks the references in order, anchoring the first at start and the second at end;
            // later references keep a new, unset anchor. A SolidPlane reference adds the projected
            // outer-loop vertex of the chosen face nearest the anchor, and a CurvePlane reference
            // adds a point taken from the curve. Other reference types add nothing, and neither
            // does a face index outside the list, so the result can be shorter than the input.
            List<Vector2> vecs = new();
            int length = references.Count;
            for (int i = 0; i < length; i++)
            {
                var reference = references[i];
                Vector2 anchor = new();
                if (i == 0)
                {
                    anchor = start.Clone();
                }
                else if(i == 1)
                {
                    anchor = end.Clone();
                }
                if (reference.Type == Dim3RefType.SolidPlane)
                {
                    //①布尔物体
                    var pathstr = reference.RefPaths[0];
                    // RefPaths[0] holds the face index. If it does not parse, TryParse leaves 0
                    // and the first face is used.
                    int.TryParse(pathstr, out int index);
                    var facelist = (reference.Element as LcSolid3d).Solid3d.TopoFaceModel.Surfaces;
                    if (index >=0 && facelist.Count> index)
                    {
                        var profiles = facelist[index].Profiles;
                        List<Tuple<Vector3, double>> vec2s = new();
                        foreach (var profile in profiles)
                        {
                            var vecList = profile.GetOutLoopVertexes();
                            for (int j = 0; j < vecList.Count; j++)
                            {
                                Vector3 vec = plane.ProjectPoint(vecList[j]);
                                double length1 = Vector2.Distance(anchor, vec.ToVector2());
                                vec2s.Add(new(vec,length1));
                            }
                        }
                        // Sorting by distance to the anchor, measured in the plane after
                        // projection, and taking the first gives the nearest vertex of the face.
                        List<Vector3> vecz = (from p in vec2s orderby p.Item2 select p.Item1).ToList();
                        vecs.Add(vecz.First().ToVector2());
                    }
                }
                else if (reference.Type == Dim3RefType.CurvePlane)
                {
                    var curve = (reference.Element as LcCurve3d);
                    Vector2 vec = new Vector2();
                    //① LcLine3d类型捕捉到的距离标注
                    if (curve is LcLine3d line)
                    {
                        Vector2 start1 = plane.ProjectPoint(line.Start).ToVector2();
                        Vector2 end1 = plane.ProjectPoint(line.End).ToVector2();
                        Line2d line2d = new(start1, end1);
                        // When PointLocation returns 0, the anchor itself is used. Any other
                        // result picks the projected endpoint nearer the anchor, and the start
                        // wins a tie.
                        int ptLeft = line2d.PointLocation(anchor);
                        if (ptLeft == 0)
                        {
                            vec = anchor;
                        }
                        else
                        {
                            vec = start1.DistanceTo(anchor) > end1.DistanceTo(anchor) ? end1 : start1;
                        }
                    }
                    // ②LcArc3d类型捕捉到距离标注
                    else if (curve is LcArc3d arc)
                    {
                        // Arcs, circles and ellipses contribute their projected centre. Any other
                        // curve adds the new Vector2() created above.
                        vec = plane.ProjectPoint(arc.Center).ToVector2();
                    }
                    // ③LcCircle3d
                    else if (curve is LcCircle3d cir)
                    {
                        vec = plane.ProjectPoint(cir.Center).ToVector2();
                    }
                    //④LcEllipse3d
                    else if (curve is LcEllipse3d ele3d)
                    {
                        vec = plane.ProjectPoint(ele3d.Center).ToVector2();
                    }
                    vecs.Add(vec);
                }
            }
            return vecs;
        }
        public static List<Vector2> DimVectors(Vector2 start, Vector2 end, LcList<LcReference> references, Plane plane)
        {
            // Uses the same anchor rule as the overload above, but for LcReference lists. Only
            // surface references add a point: each outer-loop vertex is taken to world space with
            // the element's Transform3d, projected onto the plane, and the one nearest the anchor
            // is kept.
            List<Vector2> vecs = new();
            int length = references.Count;
            for (int i = 0; i < length; i++)
            {
                var reference = references[i];
                Vector2 anchor = new();
                if (i == 0)
                {
                    anchor = start.Clone();
                }
                else if (i == 1)
                {
                    anchor = end.Clone();
                }
                if (reference.EleRefType == ElementReferenceType.REFERENCE_TYPE_SURFACE)
                {
                    var profiles = (reference.Ele.GetObjByRef(reference) as Surface3d).Profiles;
                    List<Tuple<Vector3, double>> vec2s = new();
                    foreach (var profile in profiles)
                    {
                        var vecList = profile.GetOutLoopVertexes();
                        for (int j = 0; j < vecList.Count; j++)
                        {
                            Vector3 vec = vecList[j];
                            vec.ApplyMatrix4((reference.Ele as IElement3d).Transform3d.Matrix);
                            Vector3 vec1 = plane.ProjectPoint(vec);
                            double length1 = Vector2.Distance(anchor, vec1.ToVector2());
                            vec2s.Add(new(vec1, length1));
                        }
                    }
                    List<Vector3> vecz = (from p in vec2s orderby p.Item2 select p.Item1).ToList();
                    vecs.Add(vecz.First().ToVector2());
                }
            }
            return vecs;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets the id first. Only when it declines are the endpoint ids handled
            // here, and any other id returns false.
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Start:
                        var oldStart = Start;
                        OnPropertyChangedBefore(nameof(Start), oldStart, propVal);
                        // The new point replaces the line start, and _value is refreshed only when
                        // the other end is already set.
                        Line.Start = propVal as Vector2;
                        if(Line.End != null)
                        {
                            _value = Line.Length;
                        }
                        // When the start has changed, the element behind ReferenceArray[0] is
                        // translated, unless that reference is _changedRef.
                        if (oldStart != Start)
                        {
                            var reference = ReferenceArray[0];
                            if (_changedRef != reference)
                            {
                                var ele3 = reference.Ele as IElement3d;
                                //移动标注
                                var transform = ele3.Transform3d;
                                var dir = Line.Dir;
                                var vec3 = dir.ToVector3();
                                // Only the part of the move along the line direction counts. For
                                // example, Start going from (0,0) to (30,40) on direction (1,0)
                                // gives dis 30, so the element shifts 30 units, and a move across
                                // the line gives 0 and no shift.
                                var dis = (Start - oldStart).Dot(dir);
                                vec3.SetLength(dis);
                                if (dis != 0)
                                {
                                    // The 2D direction is lifted into world space with the normal
                                    // matrix of the work plane transform, held in the thread
                                    // context's shared Matrix3. Then the element's Transform3d is
                                    // replaced by a translated clone.
                                    var m3 = ThreadContext.GetCurrThreadContext().Matrix3Ctx._m3;
                                    m3.GetNormalMatrix(WorkPlane.Transform3d.Matrix);
                                    vec3.ApplyMatrix3(m3);
                                    ele3.Transform3d = transform.Clone().Translate(vec3);
                                }
                            }
                        }
                        OnPropertyChangedAfter(nameof(Start), oldStart, propVal);
                        break;
                    case PN_End:
                        var old = End;
                        OnPropertyChangedBefore(nameof(End), old, propVal);
                        Line.End = propVal as Vector2;
                        if (Line.Start != null)
                        {
                            _value = Line.Length;
                        }
                        if (old != End)
                        {
                            // Mirrors the PN_Start case for ReferenceArray[1], measuring End minus
                            // old along the line direction.
                            var reference = ReferenceArray[1];
                            if (_changedRef != reference)
                            {
                                var ele3 = reference.Ele as IElement3d;
                                var transform = ele3.Transform3d;
                                var dir = Line.Dir;
                                var vec3 = dir.ToVector3();
                                var dis = (End - old).Dot(dir);
                                vec3.SetLength(dis);
                                if (dis != 0)
                                {
                                    var m3 = ThreadContext.GetCurrThreadContext().Matrix3Ctx._m3;
                                    m3.GetNormalMatrix(WorkPlane.Transform3d.Matrix);
                                    vec3.ApplyMatrix3(m3);
                                    ele3.Transform3d = transform.Clone().Translate(vec3);
                                }
                            }
                        }
                        OnPropertyChangedAfter(nameof(End), old, propVal);
                        break;
                    default:
                        return false;
                }
                return true;
            }
            // Ids the base class accepted also report success.
            return true;
        }

        protected override object GetProp(int propId)
        {
            // Base properties take precedence; the endpoint ids are answered only when the base
            // returns null.
            var val = base.GetProp(propId);
            if (val == null)
            {
                switch (propId)
                {
                    case PN_Start:
                        return Start;
                    case PN_End:
                        return End;
                }
            }
            return val;
        }
        protected override void OnReferenceChanged(LcReference reference)
        {
            // CaluPoint takes the start of the first curve in the outer loop of the surface's
            // first profile. It moves that point to world space with the element's transform, then
            // into this dimension's work plane with the inverted plane matrix, and projects it
            // onto the dimension line.
            Vector2 CaluPoint(LcReference refer)
            {
                var ele = refer.Ele as IElement3d;
                var point = (refer.Ele.GetObjByRef(refer) as Surface3d).Profiles[0].OuterLoop[0].Start.Clone();
                point.ApplyMatrix4(ele.Transform3d.Matrix);
                //投影到当前构件的 工作平面。
                point.ApplyMatrix4(WorkPlane.Transform3d.Matrix.Clone().Invert());
                var vec = point.ToVector2();
                vec = Line.PointProjection(vec);
                return vec;
            }
            var start = ReferenceArray[0];
            var end = ReferenceArray[1];
            var newVec = CaluPoint(reference);
            var oldValue = _value;
            var dir = Line.Dir;
            if (reference == start)
            {
                // An endpoint is reassigned only if it differs by more than 1E-8, so SetProp and
                // its element move run only for a real change.
                if (!GeoUtil.Vec2EQ(newVec, Start, 1E-8))
                {
                    Start = newVec;
                }
                // When locked, the length from before the change is kept by moving the opposite
                // end. For example, with length 500 and direction (1,0), a start moved to (10,0)
                // puts End at (510,0).
                if (IsLocked)
                {
                    var vec = dir.SetLength(oldValue.Value);
                    var point = Start.Clone().Add(vec);
                    if (!GeoUtil.Vec2EQ(point, End, 1E-8))
                    {
                        End = point;
                    }
                }

            }
            else if (reference == end)
            {
                if (!GeoUtil.Vec2EQ(newVec, End, 1E-8))
                {
                    End = newVec;
                }
                // Mirror case: End follows the reference, and a locked dimension pulls Start back
                // by the old length.
                if (IsLocked)
                {
                    var vec = dir.SetLength(oldValue.Value);
                    var point = End.Clone().Sub(vec);
                    if (!GeoUtil.Vec2EQ(point, Start, 1E-8))
                    {
                        Start = point;
                    }
                }
            }
        }
        // 副本
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var dm = (LcDimLine3)src;
            // Start and End go through their setters and so through SetProp. Length is applied
            // last and places End at Start plus Length along the line.
            Start = dm.Start;
            End = dm.End;
            Distance = dm.Distance;
            Letter = dm.Letter;
            Length = dm.Length;
        }
        public override LcElement Clone()
        {
            // Clone builds an empty dimension and takes its state from Copy.
            var ele = new LcDimLine3();
            ele.Copy(this);
            return ele;
        }
        //分别路由转普通数据
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // These keys are the ones FromDictionary reads back. Dictionary.Add throws if the base
            // has already written one of them.
            dict = base.ToDictionary(dict);
            dict.Add("Distance", Distance);
            dict.Add("Start", Start);
            dict.Add("End", End);
            dict.Add("Letter", Letter);
            dict.Add("Length", Length);
            return dict;
        }
        //分别路由转实例，加载
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Restoring through the setters runs SetProp for each end, and the final Length
            // assignment repositions End from Start.
            Start = props.GetVector2("Start");
            End = props.GetVector2("End");
            Distance = props.GetDouble("Distance");
            Letter = props.GetString("Letter");
            Length = props.GetDouble("Length");
        }
    }
}
