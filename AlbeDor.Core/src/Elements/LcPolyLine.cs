/*
 * Keeps a 2D polyline element as an ordered list of line and arc segments plus a matching list of
 * per-segment (start, end) widths, and mirrors both lists into the Polyline2d held in Curve. Every
 * change to Curve2ds, LineWidths, IsClosed or Curve goes through SetProp, which raises
 * before/after change notifications, re-attaches the lists to the document and the owning
 * polyline, and resets the bounding box. A 1-based CurrentIndex picks a vertex for interactive
 * editing; GetCurveIndex, GetCurrentPoint and SetCurrentCurvePos turn it into a segment index.
 * Copying, stretching, matrix transforms and dictionary serialization all work on the segment
 * list.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using static AlbeDor.Core.Elements.LcPolyLine;
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Polyline element whose geometry is the Polyline2d stored in the base Curve; curve2ds and
    /// lineWidths are the observable copies of its segment and width lists.
    /// </summary>
    public class LcPolyLine : LcCurve2d
    {
        private LcListCurve curve2ds;
        private LcListLineWidths lineWidths;

        /// <summary>
        /// Kind of a polyline segment.
        /// </summary>
        public enum PlineSegmentType
        {
            Line,
            Arc
        }
        /// <summary>
        /// Plain segment record; Center, StartAngle, EndAngle, Angle and Radius describe the Arc
        /// case, and StartWidth and EndWidth give its width at each end.
        /// </summary>
        public class PlineSegment
        {
            public PlineSegmentType Type;
            public Vector2 Start;
            public Vector2 End;

            public Vector2 Center;
            public double StartAngle;

            public double EndAngle;
            public double Angle;

            public double StartWidth;
            public double EndWidth;
            public double Radius;
        }

        /// <summary>
        /// Property ids handled by SetProp and GetProp in addition to the base ids.
        /// </summary>
        public const int PN_Curve2ds = 10101;
        public const int PN_IsClosed = 10102;
        public  const int PN_LineWidths = 10103;
        /// <summary>
        /// 1-based vertex index: with n segments, 1 is the start of the first segment and n + 1 is
        /// the end of the last.
        /// </summary>
        private  int currentIndex = 1;

         /// <summary>
         /// Setting it raises before and after change notifications, even when the value is the
         /// same.
         /// </summary>
         public int CurrentIndex
        {
            get { return currentIndex; }
            set
            {
                var oldIndex = currentIndex;
                OnPropertyChangedBefore(nameof(CurrentIndex), oldIndex, value);
                currentIndex = value;
                OnPropertyChangedAfter(nameof(CurrentIndex), oldIndex, value);
            }
        }

        public LcPolyLine() : base()
        {
            Type = BuiltinElementType.PloyLine;
            PolyLine = new Polyline2d();
            Curve2ds = new LcListCurve();
        }

        /// <summary>
        /// IsClosed is set first because setting it rebuilds Curve2ds from PolyLine, and the list
        /// passed in must be the one that remains.
        /// </summary>
        public LcPolyLine(bool IsClosed, LcListCurve Curve2ds) : this()
        {
            this.IsClosed = IsClosed;
            this.Curve2ds = Curve2ds;
        }

        /// <summary>
        /// For the last vertex (CurrentIndex == Count + 1) it returns the end of the last segment;
        /// otherwise the start of segment CurrentIndex - 1. Example with 3 segments: index 4 gives
        /// the end of segment 2, and index 2 gives the start of segment 1.
        /// </summary>
        public Vector2 GetCurrentPoint()
        {
            Vector2 point = null;
            int index =  GetCurveIndex();
            if (CurrentIndex== Curve2ds.Count + 1)
            {
                point = Curve2ds[index].GetPoints().Last();
            }
            else
            {
                point = Curve2ds[index].GetPoints().First();
            }
            return point;
        }

        /// <summary>
        /// Returns (0, 0) when LineWidths has no entry for the current segment, so a width list
        /// shorter than the segment list is allowed.
        /// </summary>
        public (double, double) GetCurrentLineWidth()
        {
            int index =  GetCurveIndex();
            if (LineWidths.Count > index)
            {
                return LineWidths[index];
            }
            return (0,0);
        }

        /// <summary>
        /// Maps the vertex index to a segment index. The last vertex (Count + 1) belongs to the
        /// last segment, Count - 1; every other vertex k belongs to segment k - 1. Example with 3
        /// segments: 4 gives 2, and 1 gives 0.
        /// </summary>
        public int GetCurveIndex()
        {
            var n= 0;
            if (CurrentIndex == Curve2ds.Count + 1)
            {
                n = CurrentIndex - 2 ;
            }
            else
            {
                n = CurrentIndex - 1;
            }
            return n;
        }

        /// <summary>
        /// Splits the polyline into separate LcLine and LcArc elements, one for each line or arc
        /// segment, in segment order; segments of any other curve type are left out.
        /// </summary>
        public override List<LcElement> ExplodeLcElement()
        {
            List<LcElement> lcElements = new List<LcElement>();
            for (int i = 0; i < Curve2ds.Count; i++)
            {
                var cur2d = Curve2ds[i];
                if (cur2d is Line2d line2d)
                {
                    lcElements.Add(new LcLine(line2d.Start.Clone(), line2d.End.Clone()));
                }
                else if (cur2d is Arc2d arc2d)
                {
                    LcArc lcArc = new LcArc(arc2d.Center.Clone(), arc2d.Radius, arc2d.StartAngle, arc2d.EndAngle);
                    // The arc's Curve is replaced with a clone of the source arc, so the new
                    // element keeps that arc's own geometry object instead of only the values
                    // passed to the constructor.
                    lcArc.Curve = arc2d.Clone();
                    lcElements.Add(lcArc);
                }
            }
            return lcElements;
        }

        /// <summary>
        /// Moves the vertex at CurrentIndex to pos. An inner vertex is shared by two segments, so
        /// the end of the previous segment and the start of the next are both updated.
        /// </summary>
        public void SetCurrentCurvePos(Vector2 pos)
        {

            // Works on a clone and puts it back with SetLcItem, so the change goes through the
            // list's item replacement instead of changing the stored curve directly.
            void RefreshStart(int index, Vector2 point)
            {
                var cur2d = Curve2ds[index].Clone();
                GetStart(cur2d).Copy(point);
                Curve2ds.SetLcItem(index, cur2d);
            }


            void RefreshEnd(int index, Vector2 point)
            {
                var cur2d = Curve2ds[index].Clone();
                GetEnd(cur2d).Copy(point);
                Curve2ds.SetLcItem(index, cur2d);
            }
            // The first vertex has no previous segment.
            if (CurrentIndex == 1)
            {
                RefreshStart(0, pos);
                return;
            }
            // The last vertex has no following segment; it is the end of segment Count - 1.
            if (CurrentIndex == Curve2ds.Count + 1)
            {
                RefreshEnd(CurrentIndex - 2, pos);
                return;
            }
            // Example: CurrentIndex 3 updates the end of segment 1 and the start of segment 2.
            RefreshEnd(CurrentIndex - 2, pos);
            RefreshStart(CurrentIndex - 1, pos);
        }

        /// <summary>
        /// Passed to the lists as their polyline getter, so they can reach the owning element.
        /// </summary>
        protected LcPolyLine GetPL(){  return this; }
        /// <summary>
        /// Refills PolyLine's own segment list in place, keeping that list instance, with no change
        /// notification.
        /// </summary>
        public void RefreshPloyline(LcListCurve curve2Ds)
        {
            PolyLine.Curve2ds.Clear();
            foreach (var item in curve2Ds)
            {
                PolyLine.Curve2ds.Add(item);
            }
        }

        public void RefreshLineWidths(LcListLineWidths lineWidths)
        {
            PolyLine.LineWidths.Clear();
            foreach (var item in lineWidths)
            {
                PolyLine.LineWidths.Add(item);
            }
        }

        /// <summary>
        /// A null value is rejected with false before any id is checked.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (propVal is null)
                return false;

            // A new underlying curve replaces the geometry, so both observable lists are rebuilt
            // from the new PolyLine's segments and widths.
            if (propId == PN_Curve)
            {
                var oldValue = Curve;

                OnPropertyChangedBefore(nameof(Curve), Curve, propVal);
                _curve = propVal as Curve2d;

                // The fields can still be null when Curve is set before Curve2ds, as in the
                // constructor.
                if (curve2ds == null)
                {
                    curve2ds = new LcListCurve();
                }
                if (lineWidths == null)
                {
                    lineWidths = new LcListLineWidths();
                }

                var _curve2ds = curve2ds;

                // The lists are detached from the document and from the owner before they are
                // cleared and refilled, then attached again afterwards.
                _curve2ds.Set(null, nameof(Curve2ds));
                _curve2ds.SetPolylineGetter(null);
                _curve2ds.Clear();

                var _lineWidths = lineWidths;

                _lineWidths.Set(null, nameof(LineWidths));
                _lineWidths.SetPolylineGetter(null);
                _lineWidths.Clear();

                _curve2ds.AddRange(PolyLine.Curve2ds);
                _curve2ds.Set(GetDocument, nameof(Curve2ds), this);
                _curve2ds.SetPolylineGetter(GetPL);

                _lineWidths.AddRange(PolyLine.LineWidths);
                _lineWidths.Set(GetDocument, nameof(LineWidths), this);
                _lineWidths.SetPolylineGetter(GetPL);

                // The bounding box is reset before the after-notification, so listeners see the
                // new extents.
                ResetBoundingBox();
                OnPropertyChangedAfter(nameof(Curve), oldValue, Curve);
                return true;
            }
            else
            {
                // Base ids take priority; only ids the base does not handle reach the switch.
                if (base.SetProp(propId, propVal))
                    return true;
                switch (propId)
                {
                    case PN_Curve2ds:
                        {
                            var oldValue = Curve2ds;
                            OnPropertyChangedBefore(nameof(Curve2ds), Curve2ds, propVal);
                            // A hard cast: a value of another type throws InvalidCastException,
                            // while null was already rejected above.
                            this.curve2ds = (LcListCurve)propVal;

                            this.curve2ds?.Set(GetDocument, nameof(Curve2ds), this);
                            this.curve2ds?.SetPolylineGetter(GetPL);

                            // PolyLine gets a new List built from the observable list, not the
                            // same instance.
                            PolyLine.Curve2ds = this.curve2ds?.ToList();
                            OnPropertyChangedAfter(nameof(Curve2ds), oldValue, Curve2ds);
                        }
                        break;
                    case PN_IsClosed:
                        {
                            OnPropertyChangedBefore(nameof(IsClosed), IsClosed, propVal);
                            bool oldValue = IsClosed;
                            // After the flag is set, Curve2ds is rebuilt from PolyLine's segments
                            // through the property setter, so a nested Curve2ds change is raised
                            // inside the IsClosed change.
                            this.PolyLine.IsClosed = (bool)propVal;
                            Curve2ds = PolyLine.Curve2ds.ToLcListCurve();
                            OnPropertyChangedAfter(nameof(IsClosed), oldValue, IsClosed);
                            break;
                            
                        }

                    case PN_LineWidths:
                        {
                            var oldValue = LineWidths;
                           
                            OnPropertyChangedBefore(nameof(LineWidths), oldValue, propVal);
                            // A soft cast: a value of the wrong type stores null and sets
                            // PolyLine.LineWidths to null.
                            this.lineWidths = propVal as LcListLineWidths;
                            this.lineWidths?.Set(GetDocument, nameof(LineWidths), this);
                            this.lineWidths?.SetPolylineGetter(GetPL);

                            PolyLine.LineWidths = this.lineWidths?.ToList();
                            OnPropertyChangedAfter(nameof(LineWidths), oldValue, propVal);
                        }
                        break;
                    default:
                        return false;
                }
                ResetBoundingBox();
                return true;
            }


        }




        /// <summary>
        /// A non-null base value wins, so the polyline ids are looked up only when the base returns
        /// null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var value = base.GetProp(propId);
            if (value != null) return value;
            switch (propId)
            {
                case PN_Curve2ds:
                    return Curve2ds;
                case PN_IsClosed:
                    return IsClosed;
                case PN_LineWidths:
                    return LineWidths;
                default: return null;

            }
        }



        public virtual LcListCurve Curve2ds
        {
            get { return curve2ds; }
            set
            {
                this.SetProps((PN_Curve2ds, value));
            }
        }

        public virtual LcListLineWidths LineWidths
        {
            get { return lineWidths; }
            set
            {
                this.SetProps((PN_LineWidths, value));
            }
        }

        /// <summary>
        /// Null when Curve holds something other than a Polyline2d.
        /// </summary>
        public Polyline2d PolyLine
        {
            get { return Curve as Polyline2d; }
            set { Curve = value; }
        }
        public bool IsClosed
        {
            get { return PolyLine.IsClosed; }
            set
            {
                this.SetProps((PN_IsClosed, value));
            }
        }
        public override Curve2d[] GetCurves()
        {
            return Curve2ds.ToArray();
        }

        /// <summary>
        /// 获取曲线的起点
        /// </summary>
        public static Vector2 GetStart(Curve2d cur2d)
        {
            return cur2d.GetPoints(1).FirstOrDefault();
        }

        /// <summary>
        /// 获取曲线的终点
        /// </summary>
        public static Vector2 GetEnd(Curve2d cur2d)
        {
            return cur2d.GetPoints(1).LastOrDefault();
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includeChildren = null)
        {
            return PolyLine.IncludedBox(testPoly);
        }

        public override LcElement Clone()
        {
            return ClonePolylineCore();
        }

        /// <summary>
        /// Creates the copy through Document, so the element must belong to a document.
        /// </summary>
        protected virtual LcElement ClonePolylineCore()
        {
            var pl = Document.CreateObject<LcPolyLine>();
            pl.Copy(this);
            return pl;
        }

        /// <summary>
        /// IsClosed is copied before the segments because setting it rebuilds Curve2ds; the
        /// deep-cloned list assigned afterwards replaces that rebuilt list.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var pl = (LcPolyLine)src;
            IsClosed = pl.IsClosed;
            List<Curve2d> curve2Ds = new List<Curve2d>();
            foreach (var item in pl.Curve2ds)
            {
                curve2Ds.Add(item.Clone());
            }
            Curve2ds = curve2Ds.ToLcListCurve();
            
        }

        /// <summary>
        /// Line segments add only their two endpoints; other segments, such as arcs, are sampled
        /// with GetPoints(8), so an arc's box comes from those sampled points.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            return new Box2(null, null).SetFromPoints(Curve2ds.SelectMany(
                                                         n => n is Line2d ?
                                                         new Vector2[] {
                                                             ((Line2d)n).Start.Clone(),
                                                             ((Line2d)n).End.Clone()
                                                         } :
                                                         n.GetPoints(8)).ToList());

        }

        /// <summary>
        /// After the base transform, widths and a numeric line weight are scaled by the X scale
        /// only. Example: scale X 3 turns width (2, 4) into (6, 12). A LineWeight of "0.5" with
        /// scale 2 becomes "1"; zero or non-numeric weights stay as they are.
        /// </summary>
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            base.ApplyMatrix(matrix);
            matrix.GetScale(out double scaleSX, out double scaleSY);

            for (int i = 0; i < LineWidths.Count; i++)
            {
                var (sw,ew)=LineWidths[i];
                LineWidths.SetLcItem(i,(sw*scaleSX,ew*scaleSX));
            }

            if (double.TryParse(LineWeight, out double lineWeightValue) && lineWeightValue != 0)
            {
                LineWeight = (lineWeightValue * scaleSX).ToString();
            }

            return this;
        }



        /// <summary>
        /// Stretches each segment by its own endpoints against selectBox. If both ends are inside,
        /// the segment moves by translate; if one is inside, only that end moves; if neither is
        /// inside, the segment is unchanged. A vertex shared by two segments is tested by each, so
        /// both neighbours move it.
        /// </summary>
        public override void Stretch(Vector2 translate, Box2 selectBox)
        {
            var pl = this;
            for (int i = 0; i < pl.curve2ds.Count; i++)
            {
                // Works on a clone; every slot is written back with SetLcItem, even when nothing
                // changed.
                var _curve = pl.curve2ds[i].Clone();

                if (_curve is Arc2d)
                {
                    Arc2d _arc2d = (Arc2d)_curve;
                    if ((selectBox.ContainsPoint(_arc2d.Startp) && selectBox.ContainsPoint(_arc2d.Endp)))
                    {
                        _curve.Move(translate);
                    }
                    else
                    {
                        Vector2 _startp = new Vector2();
                        Vector2 _endp = new Vector2();
                        //计算该圆弧的中点到起终点中点的距离
                        double Distance = Vector2.Distance(new Vector2((_arc2d.Startp.X + _arc2d.Endp.X) / 2, (_arc2d.Startp.Y + _arc2d.Endp.Y) / 2), _arc2d.Midp);
                        Matrix3 matrix = new Matrix3();
                        if (selectBox.ContainsPoint(_arc2d.Startp) || selectBox.ContainsPoint(_arc2d.Endp))
                        {
                            if (selectBox.ContainsPoint(_arc2d.Startp))
                            {
                                _startp = _arc2d.Startp + translate;
                                _endp = _arc2d.Endp;
                            }
                            else
                            {
                                _startp = _arc2d.Startp;
                                _endp = _arc2d.Endp + translate;
                            }

                            var center = new Vector2((_startp.X + _endp.X) / 2, (_startp.Y + _endp.Y) / 2);
                            // The new midpoint lies on the side of the chord given by the arc's
                            // direction: the new end is rotated a quarter turn about the chord
                            // midpoint, -90 degrees for a counter-clockwise arc and +90 for a
                            // clockwise one, then normalized to a unit direction.
                            if (!_arc2d.IsClockwise)
                            {
                                matrix = Matrix3.RotateInRadian(-Math.PI / 2, center);
                            }
                            else
                            {
                                matrix = Matrix3.RotateInRadian(Math.PI / 2, center);
                            }
                            var point = (matrix.MultiplyPoint(_endp) - center).Normalize();
                            Vector2 midp = center + Distance * point;//计算拖动后的圆弧中点
                            // Builds the new arc from three points: start, midpoint and end.
                            _curve = Arc2d.CreateARC(_startp, midp, _endp);
                        }

                    }


                }
                else
                {
                    var line2d = (Line2d)_curve;
                    if (selectBox.ContainsPoint(line2d.Start) && selectBox.ContainsPoint(line2d.End))
                    {
                        _curve.Move(translate);
                    }
                    else if (selectBox.ContainsPoint(line2d.Start) || selectBox.ContainsPoint(line2d.End))
                    {
                        if (selectBox.ContainsPoint(line2d.Start))
                        {
                            line2d.Start = line2d.Start + translate;
                        }
                        else
                        {
                            line2d.End = line2d.End+ translate;
                        }
                        _curve =line2d;
                    }

                }
                pl.curve2ds.SetLcItem(i, _curve);
            }


        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return PolyLine.IntersectBox(testPoly);
        }

        /// <summary>
        /// Widths are written only when at least one entry is non-zero, each as "start_end" text.
        /// Example: (1.5, 2) becomes "1.5_2". The number format follows the current culture.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(IsClosed), IsClosed);
            dict.Add(nameof(Curve2ds), Curve2ds);
            if (LineWidths is not null)
            {
                if (LineWidths.Any(lw => lw.Item1 != 0 || lw.Item2 !=0 ))
                {
                    var lws = new List<string>();
                    foreach (var item in LineWidths)
                    {
                        var width = item.Item1 + "_" +item.Item2;
                        lws.Add(width);
                    }
                    dict.Add(nameof(LineWidths), lws);
                }
            }
            return dict;
        }

        /// <summary>
        /// Widths are parsed back from the "start_end" text with double.Parse and appended to the
        /// existing LineWidths list, not written to a new one.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            IsClosed = props.GetBool(nameof(IsClosed));
            Curve2ds = props.GetCurve2dArray<LcListCurve, Curve2d>(nameof(Curve2ds));
            if(props.ContainsKey(nameof(LineWidths))) 
            {
                var lws = props.GetList<string>(nameof(LineWidths));
                foreach (var item in lws)
                {
                    var values = item.Split('_');
                    var sw = double.Parse(values[0]);
                    var ew = double.Parse(values[1]);
                    LineWidths.Add((sw, ew));
                }                    
            }
        }

        /// <summary>
        /// Returns the start of the first segment and the end of the last; First throws on an empty
        /// segment list.
        /// </summary>
        public override List<Vector2> GetStartPEndP()
        {
            List<Vector2> vs = new List<Vector2>();
            var curve2ds = this.curve2ds.ToList();
            vs.Add(GetStart(curve2ds.First()));
            vs.Add(GetEnd(curve2ds.Last()));
            return vs;
        }
    }

}
