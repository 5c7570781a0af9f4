/*
 * Keeps a run of points, measures each gap between neighbouring points, and shows that gap as a
 * rounded length label placed at an offset set by DimLinePoint. PointByPointData holds four
 * parallel lists. DimTexts[i], IsDefaultTexts[i] and IsDefaultTextStrings[i] belong to the gap
 * from DimPoints[i] to DimPoints[i + 1], so each list has one entry fewer than DimPoints. Editing
 * methods such as Create, Delete and UpdateDimPoint compute new points and labels and assign them
 * through the properties, which route through SetProp to raise change events and reset the
 * bounding box. A false flag pins a label's position or text against these automatic updates until
 * a Reset method sets it back to true.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class DimPointByPoint : LcDim
    {
        /// <summary>
        /// Property indices for the five properties backed by PointByPointData. The PropertyData
        /// attributes, GetProp and SetProp all key on these numbers, so they must agree in all
        /// three places.
        /// </summary>
        public const int PN_DimLinePoint = 10301;
        public const int PN_DimPoints = 10302;
        public const int PN_DimTexts = 10303;
        public const int PN_IsDefaultTexts = 10304;
        public const int PN_IsDefaultTextStrings = 10305;

        /// <summary>
        /// Last direction computed by TextDir. It is rewritten on every read.
        /// </summary>
        private Vector2 textDir;

        /// <summary>
        /// Distance under which UpdateDimPoint and UpdateDimLinePoint treat two points as the same.
        /// Such a move is either ignored or turned into a Delete that merges the point into its
        /// neighbour.
        /// </summary>
        public const double DELTA = 0.01;

        /// <summary>
        /// Typed view of DimData. The as cast yields null if DimData holds another type, and every
        /// point, text and flag property below reads and writes through it.
        /// </summary>
        public PointByPointData PointByPointData
        {
            get { return this.DimData as PointByPointData; }
            set { this.DimData = value; }
        }

        [PropertyData(PropertyIndex = PN_DimLinePoint)]
        public Vector2 DimLinePoint
        {
            get { return PointByPointData.DimLinePoint; }
            // Writes go through SetProps, so SetProp raises the before and after change events and
            // resets the bounding box. The four list properties below work the same way.
            set
            { SetProps((PN_DimLinePoint, value)); }
        }

        [PropertyData(PropertyIndex = PN_DimPoints)]
        public List<Vector2> DimPoints
        {
            get { return PointByPointData.DimPoints; }
            set
            { SetProps((PN_DimPoints, value)); }
        }

        [PropertyData(PropertyIndex = PN_DimTexts)]
        public List<LcText> DimTexts
        {
            get { return PointByPointData.DimTexts; }
            set
            { SetProps((PN_DimTexts, value)); }
        }

        [PropertyData(PropertyIndex = PN_IsDefaultTexts)]
        public List<bool> IsDefaultTexts
        {
            get { return PointByPointData.IsDefaultTexts; }
            set
            { SetProps((PN_IsDefaultTexts, value)); }
        }

        [PropertyData(PropertyIndex = PN_IsDefaultTextStrings)]
        public List<bool> IsDefaultTextStrings
        {
            get { return PointByPointData.IsDefaultTextStrings; }
            set
            { SetProps((PN_IsDefaultTextStrings, value)); }
        }

        /// <summary>
        /// Unit vector from the first point to DimLinePoint. Extension lines and label offsets use
        /// this one direction for every point.
        /// </summary>
        public Vector2 ELineDir
        {
            get { return (this.DimLinePoint - this.DimPoints[0]).Normalize(); }
        }

        /// <summary>
        /// Distance from the first point to DimLinePoint. GetCurves and the label placement use it
        /// as how far the dimension segments sit from the points along ELineDir.
        /// </summary>
        public double ELineLenth
        {
            get { return (this.DimLinePoint - this.DimPoints[0]).Length(); }
        }

        /// <summary>
        /// Unit vector from the first point to the last one. Only the two ends matter, so inner
        /// points lying off that line do not change it.
        /// </summary>
        public Vector2 DLineDir
        {
            get
            {
                return (this.DimPoints.Last() - this.DimPoints.First()).Normalize();
            }
        }

        public Vector2 DimPointStart
        {
            get { return this.DimPoints[0]; }
        }

        Vector2 TextDir { 
            get
            {
                // The direction is computed again on each read, so ResetTextLocation and
                // ResetTextsLocation follow the points and the line as they are now, for example
                // after the dimension is turned.
                this.textDir = GetTextDir();
                return this.textDir;
            }
        }

        /// <summary>
        /// PointByPointData must be set before the lists, because each list setter ends in SetProp,
        /// which writes into PointByPointData. DimScale 100 multiplies every style length, so a
        /// style TextHeight of 3.5 gives labels 350 units high.
        /// </summary>
        public DimPointByPoint()
        {
            this.Type = BuiltinElementType.DimPointByPoint;
            this.PointByPointData = new PointByPointData();
            this.DimTexts = new List<LcText>();
            this.DimPoints = new List<Vector2>();
            this.IsDefaultTexts = new List<bool>();
            this.IsDefaultTextStrings = new List<bool>();
            this.Layer = "PUB_DIM";
            this.DimScale = 100; 
        }

        /// <summary>
        /// 创建逐点对齐标注
        /// </summary>
        /// <param name="dimPoints"></param>
        /// <param name="dimLinePoint"></param>
        public DimPointByPoint(List<Vector2> dimPoints, Vector2 dimLinePoint,LcDocument document):this()
        {
            // The style is created on first use so that the DimStyles lookup further down finds
            // it.
            if(!document.DimStyles.Has("_FY_ARCH"))
            {
                Create_FY_ARCH(document);
            }
            // Points are cloned, and any point that List.Contains already finds in DimPoints is
            // skipped, so a repeated input point does not create a zero-length gap.
            foreach (var p in dimPoints)
            {
                if(!this.DimPoints.Contains(p))
                {
                    this.DimPoints.Add(p.Clone());
                }
            }
            this.DimLinePoint = dimLinePoint.Clone();
            var dLineDir = this.DLineDir;
            var eLineDir = this.ELineDir;
            var eLineLenth = this.ELineLenth;
            // Angle of the first-to-last direction in degrees. The branch below combines it with
            // the sign of Cross to choose which way along ELineDir labels are pushed and how they
            // are rotated.
            var angle = MathEx.RadianToDegree(dLineDir.Angle());
            var dimStyle = document.DimStyles["_FY_ARCH"];
            double textHeight = dimStyle.TextHeight*this.DimScale;
            double textOffset = dimStyle.TextOffset*this.DimScale;
            var dimTexts = new List<LcText>();
            var isDefaultTexts = new List<bool>();
            var isDefaultTextStrings = new List<bool>();
            Vector2 textDir;
            double tempAngle;
            // For angles above 90 up to 270, the rotation becomes angle - 180, which falls between
            // -90 and 90, and the push direction is flipped compared with the other branch.
            // GetTextDir repeats the same choice for later edits.
            if (angle > 90 && angle <= 270)
            {
                if (dLineDir.Cross(eLineDir) > 0)
                {
                    textDir = -eLineDir;
                }
                else
                {
                    textDir = eLineDir;
                }
                tempAngle = angle - 180;
            }
            else
            {
                if (dLineDir.Cross(eLineDir) > 0)
                {
                    textDir = eLineDir;
                }
                else
                {
                    textDir = -eLineDir;
                }
                tempAngle = angle;
            }
            // One label per gap, so DimTexts ends with one entry fewer than DimPoints. Both flags
            // start as true for each label.
            for (int i = 0; i < this.DimPoints.Count - 1; i++)
            {
                var text = new LcText();
                text.Height = textHeight;
                text.TextStyleName = dimStyle.TextStyle;
                text.AlignmentMode = Core.Enums.Alignment.Middle;
                text.Layer = this.Layer;
                // Math.Round rounds half to even by default, so a gap of 1000.5 shows as 1000 and
                // a gap of 1001.5 shows as 1002.
                text.TextString = Math.Round(this.DimPoints[i].DistanceTo(this.DimPoints[i + 1])).ToString();
                text.Rotation = tempAngle;
                // The label sits at the gap midpoint shifted by ELineLenth along ELineDir, then
                // pushed half the text height plus the offset along textDir. Example: gap
                // (0,0)-(1000,0), DimLinePoint (0,800), height 350 and offset 100 give (500,800)
                // plus 275, which is (500,1075) when textDir equals ELineDir.
                text.Location = ((this.DimPoints[i] + eLineDir * eLineLenth + (this.DimPoints[i + 1] + eLineDir * eLineLenth))/2)
                    + (textDir * (text.Height / 2 + textOffset));
                text.Color = dimStyle.TextColor;
                dimTexts.Add(text);
                isDefaultTexts.Add(true);
                isDefaultTextStrings.Add(true);
            }
            // The lists are assigned whole at the end, so each one passes through its setter once.
            this.DimTexts = dimTexts;
            this.IsDefaultTexts = isDefaultTexts;
            this.IsDefaultTextStrings = isDefaultTextStrings;
        }

        /// <summary>
        /// Sets the style name to the one the constructor creates, and gives each current label
        /// this document and this element as its parent.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);
            this.DimStyleName = "_FY_ARCH";
            foreach (var text in this.DimTexts)
            {
                text.Document = document;
                text.Parent = this;
            }
        }

        /// <summary>
        /// The element is built through the document's CreateObject and filled by Copy, so the copy
        /// gets its own cloned PointByPointData.
        /// </summary>
        public override LcElement Clone()
        {
            var entity = this.Document.CreateObject<DimPointByPoint>();
            entity.Copy(this);
            return entity;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var dim = src as DimPointByPoint;
            // The cloned source data replaces whatever base.Copy left in DimData. src must be a
            // DimPointByPoint, or dim is null.
            this.PointByPointData = dim.PointByPointData.Clone();
        }

        /// <summary>
        /// For n points this returns 2n - 1 lines. Each point gets an extension line running from
        /// offsetLength to ELineLenth plus exceedingLength along ELineDir, and each pair of
        /// consecutive points gets a segment joining them, shifted by ELineLenth. Example: offset
        /// 300 and exceeding 250 (style values 3.0 and 2.5 at scale 100) with ELineLenth 800 make
        /// each extension line run from 300 to 1050 out from its point.
        /// </summary>
        public override Curve2d[] GetCurves()
        {
            var curves = new List<Curve2d>();
            var exceedingLength = this.ExceedingLength_ExtensionLine*this.DimScale;
            var offsetLength = this.OffsetLength_ExtensionLine*this.DimScale;
            var dir = this.ELineDir;
            var lenth = this.ELineLenth;
            for (int i = 0; i < this.DimPoints.Count - 1; i++)
            {
                curves.Add(new Line2d(this.DimPoints[i] + dir * offsetLength, this.DimPoints[i] + dir * (lenth + exceedingLength)));
                curves.Add(new Line2d(this.DimPoints[i] + dir * lenth, this.DimPoints[i + 1] + dir * lenth));
            }
            // Adds the extension line of the last point, which the loop stops short of.
            curves.Add(new Line2d(this.DimPoints.Last() + dir * offsetLength, this.DimPoints.Last() + dir * (lenth + exceedingLength)));
            return curves.ToArray();
        }

        /// <summary>
        /// The box covers all points, DimLinePoint and each label's own bounding box.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            var box = new Box2(null, null);
            box.Union(new Box2().SetFromPoints(this.DimPoints));
            box.Union(new Box2().SetFromPoints(new Vector2[] { this.DimLinePoint }));
            foreach (var text in this.DimTexts)
            {
                box.Union(text.BoundingBox);
            }
            return box;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Cheap bounding-box rejection first. After that, a hit by any drawn line or by any
            // label returns true.
            if(!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            var curves = GetCurves();
            // The foreach cast to Line2d holds because GetCurves creates only Line2d objects.
            foreach (Line2d curve in curves)
            {
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, curve.Start, curve.End))
                {
                    return true;
                }
            }
            foreach (var text  in this.DimTexts)
            {
                if (text.IntersectWithBox(testPoly, intersectChildren))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The transform is applied to a ShallowClone of the data, and the result is assigned back
        /// through the PointByPointData setter. Translate, Mirror, Rotate and Scale follow the same
        /// pattern.
        /// </summary>
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            var pointByPointData = this.PointByPointData.ShallowClone();
            pointByPointData.ApplyMatrix(matrix);
            this.PointByPointData = pointByPointData;
            return this;
        }

        public override void Translate(double dx, double dy)
        {
            var pointByPointData = this.PointByPointData.ShallowClone();
            pointByPointData.Translate(new Vector2(dx, dy));
            this.PointByPointData = pointByPointData;
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var pointByPointData = this.PointByPointData.ShallowClone();
            pointByPointData.Mirror(axisStart, axisEnd);
            this.PointByPointData = pointByPointData;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle is skipped, and DimData is left as it is.
            if (rotateAngle != 0)
            {
                var pointByPointData = this.PointByPointData.ShallowClone();
                pointByPointData.Rotate(basePoint, rotateAngle);
                this.PointByPointData = pointByPointData;
            }
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // A factor of 1 is skipped. DimScale is multiplied too, so lengths derived from it
            // grow with the geometry: factor 2 on DimScale 100 gives 200, which doubles new text
            // heights and extension-line lengths.
            if (scaleFactor != 1)
            {
                var pointByPointData = this.PointByPointData.ShallowClone();
                pointByPointData.Scale(scaleFactor, matrix3);
                this.PointByPointData = pointByPointData;
                this.DimScale *= scaleFactor;
            }
        }

        protected override object GetProp(int propId)
        {
            // Base properties take precedence. Only a null from the base falls through to this
            // class's indices, and an unknown index returns that null.
            var result = base.GetProp(propId);
            if(result == null)
            {
                switch (propId)
                {
                    case PN_DimLinePoint:
                        return this.DimLinePoint;
                    case PN_DimPoints:
                        return this.DimPoints;
                    case PN_DimTexts:
                        return this.DimTexts;
                    case PN_IsDefaultTexts:
                        return this.IsDefaultTexts;
                    case PN_IsDefaultTextStrings:
                        return this.IsDefaultTextStrings;
                }
            }
            return result;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base handles its own indices first. Each case below wraps the write in before
            // and after change events and resets the bounding box. The as cast stores null when
            // the value has the wrong type.
            var result = base.SetProp(propId, propVal);
            if (result)
            { return true; }
            switch (propId)
            {
                case PN_DimLinePoint:
                    this.OnPropertyChangedBefore("DimLinePoint", this.DimLinePoint, propVal);
                    var oldDimLinePoint = this.DimLinePoint;
                    this.PointByPointData.DimLinePoint = propVal as Vector2;
                    this.OnPropertyChangedAfter("DimLinePoint", oldDimLinePoint, this.DimLinePoint);
                    this.ResetBoundingBox();
                    return true;
                case PN_DimPoints:
                    this.OnPropertyChangedBefore("DimPoints", this.DimPoints, propVal);
                    var oldDimPoints = this.DimPoints;
                    this.PointByPointData.DimPoints = propVal as List<Vector2>;
                    this.OnPropertyChangedAfter("DimPoints", oldDimPoints, this.DimPoints);
                    this.ResetBoundingBox();
                    return true;
                case PN_DimTexts:
                    this.OnPropertyChangedBefore("DimTexts", this.DimTexts, propVal);
                    var oldDimTexts = this.DimTexts;
                    this.PointByPointData.DimTexts = propVal as List<LcText>;
                    this.OnPropertyChangedAfter("DimTexts", oldDimTexts, this.DimTexts);
                    this.ResetBoundingBox();
                    return true;
                case PN_IsDefaultTexts:
                    this.OnPropertyChangedBefore("IsDefaultTexts", this.IsDefaultTexts, propVal);
                    var old_IsDefaultTexts = this.IsDefaultTexts;
                    this.PointByPointData.IsDefaultTexts = propVal as List<bool>;
                    this.OnPropertyChangedAfter("IsDefaultTexts", old_IsDefaultTexts, this.IsDefaultTexts);
                    this.ResetBoundingBox();
                    return true;
                case PN_IsDefaultTextStrings:
                    this.OnPropertyChangedBefore("IsDefaultTextStrings", this.IsDefaultTextStrings, propVal);
                    var old_IsDefaultTextStrings = this.IsDefaultTextStrings;
                    this.PointByPointData.IsDefaultTextStrings = propVal as List<bool>;
                    this.OnPropertyChangedAfter("IsDefaultTextStrings", old_IsDefaultTextStrings, this.IsDefaultTextStrings);
                    this.ResetBoundingBox();
                    return true;
            }
            return result;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Labels are stored as locations and strings, with a single TextAngle taken from the
            // first label. DimTexts must therefore be non-empty, and every label comes back with
            // that same rotation.
            dict = base.ToDictionary(dict);
            dict.Add("DimLinePoint", this.DimLinePoint);
            dict.Add("DimPoints", this.DimPoints);
            dict.Add("DimTextPoints", this.DimTexts.Select(t => t.Location).ToList());
            dict.Add("DimTextStrings", this.DimTexts.Select(t => t.TextString).ToList());
            dict.Add("TextAngle", this.DimTexts[0].Rotation);
            dict.Add("IsDefaultTexts", this.IsDefaultTexts);
            dict.Add("IsDefaultTextStrings", this.IsDefaultTextStrings);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Values are written straight into PointByPointData and bypass SetProp, so loading
            // raises no change events and does not reset the bounding box.
            this.PointByPointData.DimLinePoint = props.GetVector2("DimLinePoint");
            this.PointByPointData.DimPoints = props.GetVector2Array<List<Vector2>>("DimPoints");
            this.PointByPointData.IsDefaultTexts = props.GetList<bool>("IsDefaultTexts");
            this.PointByPointData.IsDefaultTextStrings = props.GetList<bool>("IsDefaultTextStrings");
            // Data without IsDefaultTextStrings gets one true per IsDefaultTexts entry, or none if
            // IsDefaultTexts is also missing. For example, three IsDefaultTexts flags yield three
            // trues.
            if (this.PointByPointData.IsDefaultTextStrings == null || this.PointByPointData.IsDefaultTextStrings.Count == 0)
            {
                this.PointByPointData.IsDefaultTextStrings = new List<bool>();
                for (int i = 0; i < this.PointByPointData.IsDefaultTexts?.Count; i++)
                {
                    this.PointByPointData.IsDefaultTextStrings.Add(true);
                }
            }
            var textPts = props.GetVector2Array<List<Vector2>>("DimTextPoints");
            var texts = props.GetList<string>("DimTextStrings");
            var angle = props.GetDouble("TextAngle");
            var dimTexts = new List<LcText>();
            // Labels are rebuilt from this element's style values scaled by DimScale. textPts and
            // texts are paired by position, so texts needs at least as many entries as textPts.
            for (int i = 0; i < textPts.Count; i++)
            {
                var text = new LcText();
                text.Height = this.TextHeight*this.DimScale;
                text.TextStyleName = this.TextStyle;
                text.AlignmentMode = Core.Enums.Alignment.Middle;
                text.Rotation = angle;
                text.Color = this.TextColor;
                text.Location = textPts[i];
                text.TextString = texts[i];
                text.Layer = this.Layer;
                SetText(text);
                dimTexts.Add(text);
            }
            this.PointByPointData.DimTexts = dimTexts;
        }

        /// <summary>
        /// Turns the element into one DimAligned per label. Each one spans DimPoints[i] to
        /// DimPoints[i + 1], with its dimension-line point placed ELineLenth along ELineDir from
        /// the second point.
        /// </summary>
        public override List<LcElement> ExplodeLcElement()
        {
            var result = new List<LcElement>();
            var lenth = this.ELineLenth;
            var dir = this.ELineDir;
            // The exploded parts get a style with DimScale baked into its lengths and DimScale set
            // to 1. Its name is the style name plus && and the scale, for example _FY_ARCH&&100,
            // and it is added once per name, then reused by later explodes.
            var dimStyleName = this.DimStyleName + "&&" + this.DimScale.ToString();
            if (!this.Document.DimStyles.Has(dimStyleName))
            {
                var style = (this.Document.DimStyles[this.DimStyleName].Clone() as LcDimStyle);
                style.Name = dimStyleName;
                style.ExceedingLength_ExtensionLine = this.ExceedingLength_ExtensionLine * this.DimScale;
                style.OffsetLength_ExtensionLine = this.OffsetLength_ExtensionLine * this.DimScale;
                style.ArrowSize = this.ArrowSize * this.DimScale;
                style.FixedLength_ExtensionLine = this.FixedLength_ExtensionLine * this.DimScale;
                style.TextHeight = this.TextHeight * this.DimScale;
                style.TextOffset = this.TextOffset * this.DimScale;
                style.DimScale = 1;
                style.Initilize(this.Document);
                this.Document.DimStyles.Add(style);
            }
            for (int i = 0; i < this.DimTexts.Count; i++)
            {
                var first = this.DimPoints[i].Clone();
                var last = this.DimPoints[i + 1].Clone();
                var dimLine = last + lenth * dir;
                var dim = new DimAligned(first, last, dimLine);
                dim.TextLocation = this.DimTexts[i].Location;
                // A user-typed string is passed on as ReplaceTextString, and a user-placed label
                // turns off UsingDefaultTextPosition. Default labels keep DimAligned's own
                // settings for both.
                if (!this.IsDefaultTextStrings[i])
                {
                    dim.ReplaceTextString = this.DimTexts[i].TextString;
                }
                if (!this.IsDefaultTexts[i])
                {
                    dim.UsingDefaultTextPosition = false;
                }
                dim.Initilize(this.Document);
                // DimStyleName is assigned after Initilize, so the scaled style is the one that
                // stays set, whatever Initilize assigns.
                dim.DimStyleName = dimStyleName;
                dim.CopyStyle(this);
                result.Add(dim);
            }
            return result;
        }

        /// <summary>
        /// Inserts a new point at the foot of point on the line through the first and last points,
        /// and returns its index. It returns -1 when the foot lies within 1 of an existing point.
        /// Index 0 means the point goes before the start, Count means it is appended after the last
        /// point, and any other index splits an existing gap.
        /// </summary>
        public int Create(Vector2 point)
        {
            var foot = Line2d.FindFoot(this.DimPoints.First(), this.DimPoints.Last(), point);
            foreach (var op in this.DimPoints)
            {
                // This check also returns early when the foot equals the start point, before that
                // case can reach the Normalize below.
                if (foot.Similarity(op, 1))
                {
                    return -1;
                }
            }
            var newPts = this.DimPoints.Clone();
            var newTexts = this.DimTexts.Clone();
            var newIsDefaultTexts = this.IsDefaultTexts.Clone();
            var newIsDefaultTextStrings = this.IsDefaultTextStrings.Clone();
            var dir = this.ELineDir;
            var lenth = this.ELineLenth;
            var dLineDir = this.DLineDir;
            int index = -1;
            // A foot whose direction from the start differs from DLineDir lies before the first
            // point, so the new point is prepended.
            if (!(foot - this.DimPointStart).Normalize().Similarity(dLineDir, 1e-5))
            {
                index = 0;
            }
            else
            {
                var dis = this.DimPointStart.DistanceTo(foot);
                var i = 1;
                // Finds the first point farther from the start than the foot. If none is farther,
                // i ends at Count and the point is appended. Example: with points at 0, 1000 and
                // 3000 along DLineDir and a foot at 1500, i stops at 2, so the foot goes between
                // 1000 and 3000.
                for (; i < this.DimPoints.Count; i++)
                {
                    if (this.DimPoints[0].DistanceTo(this.DimPoints[i]) > dis)
                    {
                        break;
                    }
                }
                index = i;
            }
            var newText = new LcText();
            SetText(newText);
            newText.Height = this.TextHeight * this.DimScale;
            newText.TextStyleName = TextStyle;
            newText.AlignmentMode = Core.Enums.Alignment.Middle;
            newText.Rotation = this.DimTexts[0].Rotation;
            newText.Layer = this.Layer;
            newText.Color = this.TextColor;
            // New labels keep the first label's offset from the midpoint of its gap. With the
            // first label at (500,1075) over gap (0,0)-(1000,0), a new gap (3000,0)-(4000,0) gets
            // its label at (3500,1075).
            var dimTextCenter = (this.DimPoints[0] + this.DimPoints[1]) / 2;
            if (index == 0)
            {
                newPts.Insert(0, foot);
                newText.Location = this.DimTexts[0].Location + (newPts[0] + newPts[1]) / 2 - dimTextCenter;
                newText.TextString = Math.Round(newPts[0].DistanceTo(newPts[1])).ToString();
                newTexts.Insert(0, newText);
                newIsDefaultTexts.Insert(0, true);
                newIsDefaultTextStrings.Insert(0, true);
                // DimLinePoint moves with the new first point, so ELineDir and ELineLenth, which
                // are measured from DimPoints[0], keep their values.
                this.DimLinePoint = newPts[0] + dir * lenth;
            }
            else if (index == this.DimPoints.Count) 
            {
                newText.Location = this.DimTexts[0].Location + (newPts.Last() + foot) / 2 - dimTextCenter;
                newText.TextString = Math.Round(foot.DistanceTo(newPts.Last())).ToString();
                newPts.Add(foot);
                newTexts.Add(newText);
                newIsDefaultTexts.Add(true);
                newIsDefaultTextStrings.Add(true);
            }
            else
            {
                var first = this.DimPoints[index - 1];
                var second = this.DimPoints[index];
                newText.Location = this.DimTexts[0].Location + (second + foot) / 2 - dimTextCenter;
                newText.TextString = Math.Round(second.DistanceTo(foot)).ToString();
                // Inserting splits gap index-1. Its label is moved to the new gap only if its
                // position is still default, and re-measured only if its text is still default; a
                // user-placed label or typed text is left unchanged.
                if (this.IsDefaultTexts[index-1])
                {
                    newTexts[index-1].Location = this.DimTexts[0].Location + (first + foot) / 2 - dimTextCenter;
                }
                if (this.IsDefaultTextStrings[index-1])
                {
                    newTexts[index-1].TextString = Math.Round(first.DistanceTo(foot)).ToString();
                }

                newPts.Insert(index, foot);
                newTexts.Insert(index, newText);
                newIsDefaultTexts.Insert(index, true);
                newIsDefaultTextStrings.Insert(index, true);
            }
            // Each list is assigned through its own setter, and each raises its own change events.
            this.DimPoints = newPts;
            this.DimTexts = newTexts;
            this.IsDefaultTexts = newIsDefaultTexts;
            this.IsDefaultTextStrings = newIsDefaultTextStrings;
            return index;
        }

        /// <summary>
        /// Removes the point at index and merges or drops the label of a gap next to it. It returns
        /// false and changes nothing when only two points remain, since two is the minimum for one
        /// gap. isPre picks which neighbouring label survives when a middle point is deleted.
        /// </summary>
        public bool Delete(int index,bool isPre = true)
        {
            if(DimPoints.Count == 2)
            {
                return false;
            }
            var newPts = this.DimPoints.Clone();
            var newTexts = this.DimTexts.Clone();
            var newIsDefaultTexts = this.IsDefaultTexts.Clone();
            var newIsDefaultTextStrings = this.IsDefaultTextStrings.Clone();
            if (index == 0)
            {
                // Direction and length are read before the points change. DimLinePoint is then
                // rebuilt from the new first point, so the dimension segments keep their offset.
                var dir = this.ELineDir;
                var lenth = this.ELineLenth;
                newTexts.RemoveAt(index);
                newIsDefaultTexts.RemoveAt(index);
                newIsDefaultTextStrings.RemoveAt(index);
                newPts.RemoveAt(index);
                DimPoints = newPts;
                DimTexts = newTexts;
                IsDefaultTexts = newIsDefaultTexts;
                IsDefaultTextStrings = newIsDefaultTextStrings;
                DimLinePoint = this.DimPointStart + dir * lenth;
                return true;
            }
            if (index == this.DimPoints.Count - 1)
            {
                // Removing the last point drops the last gap's label, which sits at index - 1.
                newTexts.RemoveAt(index-1);
                newIsDefaultTexts.RemoveAt(index-1);
                newIsDefaultTextStrings.RemoveAt(index-1);
                newPts.RemoveAt(index);
                DimPoints = newPts;
                DimTexts = newTexts;
                IsDefaultTexts = newIsDefaultTexts;
                IsDefaultTextStrings = newIsDefaultTextStrings;
                return true;
            }
            var pre = this.DimPoints[index - 1];
            var next = this.DimPoints[index + 1];
            // Example with points A, B, C, D and index 1. With isPre, the B-C label is kept and
            // relabelled with the A-C distance, and the A-B label is removed. Without isPre, the
            // A-B label is kept and relabelled, and the B-C label is removed. The kept label's
            // string is re-measured whatever its IsDefaultTextStrings flag says.
            if (isPre)
            {
                newTexts[index].TextString = Math.Round(pre.DistanceTo(next)).ToString();
                if (IsDefaultTexts[index])
                {
                    var dimTextCenter = (this.DimPoints[0] + this.DimPoints[1]) / 2;
                    // Same placement rule as in Create: newTexts[0]'s offset from the midpoint of
                    // DimPoints[0]-DimPoints[1] is applied to the midpoint of pre and next.
                    newTexts[index].Location = newTexts[0].Location + (pre + next) / 2 - dimTextCenter;
                }
                newTexts.RemoveAt(index - 1);
                newIsDefaultTexts.RemoveAt(index - 1);
                newIsDefaultTextStrings.RemoveAt(index - 1);
            }
            else
            {
                newTexts[index-1].TextString = Math.Round(pre.DistanceTo(next)).ToString();
                if(IsDefaultTexts[index-1])
                {
                    var dimTextCenter = (this.DimPoints[0] + this.DimPoints[1]) / 2;
                    newTexts[index-1].Location = newTexts[0].Location + (pre + next) / 2 - dimTextCenter;
                }
                newTexts.RemoveAt(index);
                newIsDefaultTexts.RemoveAt(index);
                newIsDefaultTextStrings.RemoveAt(index);
            }
            newPts.RemoveAt(index);
            DimPoints = newPts;
            DimTexts = newTexts;
            IsDefaultTexts = newIsDefaultTexts;
            IsDefaultTextStrings = newIsDefaultTextStrings;
            return true;
        }

        /// <summary>
        /// Returns the first point whose infinite line along ELineDir passes within 1e-3 of point.
        /// A hit anywhere along a point's extension line counts, not only at the point itself.
        /// Returns -1 when no line matches.
        /// </summary>
        public int GetDimPointIndex(Vector2 point)
        {
            for (int i = 0; i < this.DimPoints.Count; i++)
            {
                if (new XLine2d(this.DimPoints[i], this.ELineDir).IsPointOn(point,1e-3))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 获取区间索引（下边起）
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public int GetIntervalIndex(Vector2 point)
        {
            var foot = Line2d.FindFoot(this.DimPoints.First(), this.DimPoints.Last(), point);
            var dim = this.DLineDir;
            if (!(foot - this.DimPointStart).Normalize().Similarity(dim, 1e-5))
            {
                return -1;
            }
            var dis = this.DimPointStart.DistanceTo(foot);
            for (int i = 1; i < this.DimPoints.Count; i++)
            {
                if (this.DimPoints[0].DistanceTo(this.DimPoints[i]) > dis)
                {
                    return i - 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// 更新标注点
        /// </summary>
        /// <param name="index"></param>
        /// <param name="point"></param>
        /// <param name="isAxisUpdate">坐标轴位置同步更新（因为标注点位置变化）</param>
        /// <param name="isDraging">拖拽中</param>
        /// <returns></returns>
        public bool UpdateDimPoint(int index, Vector2 point, bool isAxisUpdate = false,bool isDraging = false)
        {
            var dim = this.DLineDir;
            var eLine = this.ELineDir;
            var foot = Line2d.FindFoot(this.DimPoints.First(), this.DimPoints.Last(), point);
            // isAlong is true when the foot's direction from the first point differs from
            // DLineDir, that is, when the foot lies before the first point.
            var isAlong = !(foot - this.DimPoints.First()).Normalize().Similarity(dim, 1e-5);
            // Unless dragging, a move that keeps the point within DELTA does nothing and returns
            // false.
            if (foot.Similarity(this.DimPoints[index],DELTA)&&!isDraging)
            {
                return false;
            }
            var newPts = this.DimPoints.Clone();
            if (index == 0)
            {
                var next = this.DimPoints[index + 1];
                // Moving the first point onto the next one deletes it.
                if (foot.Similarity(next, DELTA))
                {
                    return this.Delete(index, true);
                }
                var nextDis = next.DistanceTo(this.DimPointStart);
                var footDis = foot.DistanceTo(this.DimPointStart);
                // The first point may move freely before the start, but not past the next point.
                if (!isAlong && footDis > nextDis)
                {
                    return false;
                }
                // dimLineFoot is the projection onto the line through the start and DimLinePoint.
                // Without isAxisUpdate, the move's component along that line is added to every
                // other point as offsetVec, and the first point takes point itself rather than its
                // foot. With isAxisUpdate, only the first point moves, to the foot.
                var dimLineFoot = Line2d.FindFoot(this.DimLinePoint, this.DimPointStart, point);
                Vector2 offsetVec = Vector2.Zero;
                if (!isAxisUpdate)
                {
                    offsetVec = dimLineFoot - this.DimPointStart;
                }
                var pts = new List<Vector2>();
                for (int i = 1; i < this.DimPoints.Count; i++)
                {
                    pts.Add(this.DimPoints[i] + offsetVec);
                }
                // The first label is re-measured from the foot and shifted by how far its gap's
                // midpoint moved. Example: old gap (0,0)-(1000,0) and foot (-500,0) move the
                // midpoint from (500,0) to (250,0), so the label moves by (-250,0).
                if (this.IsDefaultTextStrings[index])
                {
                    this.DimTexts[index].TextString = Math.Round(next.DistanceTo(foot)).ToString();
                }
                if (this.IsDefaultTexts[index])
                {
                    var dimTextCenter = (this.DimPoints[0] + this.DimPoints[1]) / 2;
                    this.DimTexts[index].Location = this.DimTexts[0].Location + (next + foot) / 2 - dimTextCenter;
                }
                // Without isAxisUpdate, ELineLenth is replaced by the distance from dimLineFoot to
                // DimLinePoint. DimLinePoint is then rebuilt from the new first point along the
                // eLine captured before any change.
                var lenth = this.ELineLenth;
                if(!isAxisUpdate)
                {
                    pts.Insert(0, point);
                    lenth = dimLineFoot.DistanceTo(this.DimLinePoint);
                }
                else
                {
                    pts.Insert(0, foot);
                }
                this.DimPoints = pts;
                this.DimLinePoint = this.DimPointStart + (lenth*eLine);
            }
            else if (index == this.DimPoints.Count - 1)
            {
                // The last point is rejected if its foot falls before the start, or nearer the
                // start than the previous point. Landing on the previous point deletes it.
                if (isAlong)
                {
                    return false;
                }
                var pre = this.DimPoints[index - 1];
                if (foot.Similarity(pre, DELTA))
                {
                    return this.Delete(index, true);
                }
                var preDis = pre.DistanceTo(this.DimPointStart);
                var footDis = foot.DistanceTo(this.DimPointStart);
                if (footDis < preDis)
                {
                    return false;
                }
                // Same offsetVec rule as for the first point, applied to every point except the
                // last.
                var dimLineFoot = Line2d.FindFoot(this.DimLinePoint, this.DimPointStart, point);
                Vector2 offsetVec = Vector2.Zero;
                if (!isAxisUpdate)
                {
                    offsetVec = dimLineFoot - this.DimPointStart;
                }
                var pts = new List<Vector2>();
                for (int i = 0; i < this.DimPoints.Count - 1; i++)
                {
                    pts.Add(this.DimPoints[i] + offsetVec);
                }
                if(!isAxisUpdate)
                {
                    pts.Add(point);
                }
                else
                {
                    pts.Add(foot);
                }
                // Only the last gap's label changes, and it follows its flags as in the
                // first-point case.
                if (this.IsDefaultTextStrings[index - 1])
                {
                    this.DimTexts[index - 1].TextString = Math.Round(pre.DistanceTo(foot)).ToString();
                }
                if (this.IsDefaultTexts[index - 1])
                {
                    var dimTextCenter = (this.DimPoints[0] + this.DimPoints[1]) / 2;
                    this.DimTexts[index - 1].Location = this.DimTexts[0].Location + (pre + foot) / 2 - dimTextCenter;
                }
                this.DimPoints = pts;
            }
            else
            {
                var pre = this.DimPoints[index - 1];
                var next = this.DimPoints[index + 1];
                // Landing on either neighbour deletes the point. With isPre, the label of the gap
                // toward next survives; otherwise the label toward pre survives.
                if (foot.Similarity(pre, DELTA))
                {
                    return this.Delete(index, true);
                }
                if(foot.Similarity(next, DELTA))
                {
                    return this.Delete(index, false);
                }
                var preDis = pre.DistanceTo(this.DimPoints[0]);
                var nextDis = next.DistanceTo(this.DimPoints[0]);
                var footDis = foot.DistanceTo(this.DimPoints[0]);
                // A middle point must stay between its neighbours, measured by distance from the
                // start, and must not fall before the start.
                if (footDis < preDis || footDis > nextDis)
                {
                    return false;
                }
                if (isAlong)
                {
                    return false;
                }
                // Both gaps the point touches are re-measured and re-placed, each only as far as
                // its flags allow. The work is done on a copy of the labels list, which is
                // assigned back at the end.
                var clonTexts = this.DimTexts.Clone();
                if (this.IsDefaultTextStrings[index - 1])
                {
                    clonTexts[index - 1].TextString = Math.Round(pre.DistanceTo(foot)).ToString();
                }
                var dimTextCenter = (this.DimPoints[0] + this.DimPoints[1]) / 2;
                // The base location is captured before either label moves. When index is 1, label
                // index - 1 is the first label itself, and moving it first would shift the
                // reference used for label index.
                var dimCenter = clonTexts[0].Location.Clone();
                if (this.IsDefaultTexts[index - 1])
                {
                    clonTexts[index - 1].Location = dimCenter + (pre + foot) / 2 - dimTextCenter;
                }
                if (this.IsDefaultTextStrings[index])
                {
                    clonTexts[index].TextString = Math.Round(next.DistanceTo(foot)).ToString();
                }
                if (this.IsDefaultTexts[index])
                {
                    clonTexts[index].Location = dimCenter + (next + foot) / 2 - dimTextCenter;
                }
                // Unlike the two end cases, a middle point takes the foot rather than point, and
                // no other point is shifted.
                newPts.RemoveAt(index);
                newPts.Insert(index, foot);
                this.DimPoints = newPts;
                this.DimTexts = clonTexts;
            }
            return true;
        }

        /// <summary>
        /// Moves DimLinePoint to the foot of point on the line through the first point and
        /// DimLinePoint. Unless dragging, a move within DELTA is ignored.
        /// </summary>
        public void UpdateDimLinePoint(Vector2 point, bool isDraging = false)
        {
            var foot = Line2d.FindFoot(this.DimPoints[0], this.DimLinePoint, point);
            if (foot.Similarity(this.DimLinePoint, DELTA)&&!isDraging)
            {
                return;
            }
            var dir = (foot - this.DimPointStart).Normalize();
            // When the foot stays on the same side, default labels move by the same step as
            // DimLinePoint. For example, moving it from (0,800) to (0,1000) moves each default
            // label by (0,200), while pinned labels stay put.
            if(dir.Similarity(this.ELineDir,1e-5))
            {
                var offsetV = foot - this.DimLinePoint;
                for (int i = 0; i < this.DimTexts.Count;i++)
                {
                    if(this.IsDefaultTexts[i])
                    {
                        this.DimTexts[i].Location = this.DimTexts[i].Location + offsetV;
                    }
                }
                this.DimLinePoint = foot;
                return;
            }
            // When the foot crosses to the other side of the first point, ELineDir flips. Default
            // labels are then rebuilt from their gap midpoints with the new direction and length,
            // and pushed to the side chosen by the same angle and Cross rule as GetTextDir. Label
            // rotation is left unchanged.
            var dLineDir = this.DLineDir;
            var angle = MathEx.RadianToDegree(dLineDir.Angle());
            var eLineDir = dir;
            var dimTextOffset = this.TextOffset*this.DimScale;
            var eLineLenth = foot.DistanceTo(this.DimPointStart);
            for (int i = 0; i < this.DimTexts.Count; i++)
            {
                if(this.IsDefaultTexts[i])
                {
                    var text = this.DimTexts[i];
                    if (angle > 90 && angle <= 270)
                    {
                        if (dLineDir.Cross(eLineDir) > 0)
                        {
                            text.Location = ((this.DimPoints[i] + this.DimPoints[i + 1]) / 2) +
                        (eLineDir * eLineLenth) - (eLineDir * (text.Height / 2 + dimTextOffset));
                        }
                        else
                        {
                            text.Location = ((this.DimPoints[i] + this.DimPoints[i + 1]) / 2) +
                        (eLineDir * eLineLenth) + (eLineDir * (text.Height / 2 + dimTextOffset));
                        }
                    }
                    else
                    {
                        if (dLineDir.Cross(eLineDir) > 0)
                        {
                            text.Location = ((this.DimPoints[i] + this.DimPoints[i + 1]) / 2) +
                        (eLineDir * eLineLenth) + (eLineDir * (text.Height / 2 + dimTextOffset));
                        }
                        else
                        {
                            text.Location = ((this.DimPoints[i] + this.DimPoints[i + 1]) / 2) +
                        (eLineDir * eLineLenth) - (eLineDir * (text.Height / 2 + dimTextOffset));
                        }
                    }
                }
            }
            this.DimLinePoint = foot;
        }

        /// <summary>
        /// Marks the label as user-placed, so later point edits and DimLinePoint moves leave its
        /// position alone until ResetTextLocation or ResetTextsLocation runs.
        /// </summary>
        public void UpdateDimTextLocation(int index,Vector2 point)
        {
            var newTexts = this.DimTexts.Clone();
            var newIsDefaultTexts = this.IsDefaultTexts.Clone();
            newTexts[index].Location = point;
            newIsDefaultTexts[index] = false;
            DimTexts = newTexts;
            IsDefaultTexts = newIsDefaultTexts;
        }

        /// <summary>
        /// Marks the label as user-typed, so re-measuring in Create and UpdateDimPoint keeps this
        /// text until ResetTextString or ResetTextsString runs.
        /// </summary>
        public void UpdateDimTextString(int index,string text)
        {
            var newTexts = this.DimTexts.Clone();
            var newIsDefaultTextStrings = this.IsDefaultTextStrings.Clone();
            newTexts[index].TextString = text;
            newIsDefaultTextStrings[index] = false;
            DimTexts = newTexts;
            IsDefaultTextStrings = newIsDefaultTextStrings;
        }

        /// <summary>
        /// Splits gap index into count equal parts by calling Create at each inner division point;
        /// count 1 adds nothing. The gap's label is reset first, so the first Create re-measures
        /// and moves it. Example: a gap from 0 to 1200 with count 4 gets points at 300, 600 and
        /// 900, each gap labelled 300.
        /// </summary>
        public void AverageInterval(int index,int count)
        {
            if(!this.IsDefaultTextStrings[index])
            {
                ResetTextString(index);
            }
            if(!this.IsDefaultTexts[index])
            {
                ResetTextLocation(index);
            }
            var pt1 = this.DimPoints[index];
            var pt2 = this.DimPoints[index + 1];
            var step = (pt2 - pt1) / count;
            for (int i = 1; i < count; i++)
            {
                Create(pt1 + step * i);
            }
        }

        /// <summary>
        /// Re-measures one gap and flags its text as default again. The label is edited in place,
        /// while the flag list is replaced through its setter.
        /// </summary>
        public void ResetTextString(int index)
        {
            var newIsDefaultTextStrings = this.IsDefaultTextStrings.Clone();
            this.DimTexts[index].TextString = Math.Round(this.DimPoints[index].DistanceTo(this.DimPoints[index + 1])).ToString();
            newIsDefaultTextStrings[index] = true;
            IsDefaultTextStrings = newIsDefaultTextStrings;
        }

        /// <summary>
        /// Only user-typed texts are re-measured; default texts are left as they are.
        /// </summary>
        public void ResetTextsString()
        {
            var newIsDefaultTextStrings = this.IsDefaultTextStrings.Clone();
            for (int i = 0;i < this.DimTexts.Count;i++)
            {
                if(!this.IsDefaultTextStrings[i])
                {
                    this.DimTexts[i].TextString = Math.Round(this.DimPoints[i].DistanceTo(this.DimPoints[i + 1])).ToString();
                    newIsDefaultTextStrings[i] = true;
                }
            }
            IsDefaultTextStrings = newIsDefaultTextStrings;
        }

        /// <summary>
        /// Puts the label back at its default place: the gap midpoint, plus ELineLenth along
        /// ELineDir, plus half its height and the text offset along TextDir. This is the same
        /// formula the constructor uses.
        /// </summary>
        public void ResetTextLocation(int index)
        {
            var dim = this.DLineDir;
            var eLine = this.ELineDir;
            var eLineLenth = this.ELineLenth;
            var angle = MathEx.RadianToDegree(dim.Angle());
            var dimTextOffset = this.TextOffset * DimScale;
            var textDir = this.TextDir;
            var newIsDefaultTexts = this.IsDefaultTexts.Clone();
            this.DimTexts[index].Location = ((this.DimPoints[index] + this.DimPoints[index + 1]) / 2) +
                        (eLine * eLineLenth) + (textDir * (this.DimTexts[index].Height / 2 + dimTextOffset));
            newIsDefaultTexts[index] = true;
            IsDefaultTexts = newIsDefaultTexts;
        }

        /// <summary>
        /// Same formula as ResetTextLocation, applied only to labels flagged as user-placed.
        /// </summary>
        public void ResetTextsLocation()
        {
            var dim = this.DLineDir;
            var eLine = this.ELineDir;
            var eLineLenth = this.ELineLenth;
            var dimTextOffset = this.TextOffset * DimScale;
            var textDir = this.TextDir;
            var newIsDefaultTexts = this.IsDefaultTexts.Clone();
            for (int i = 0; i < this.DimTexts.Count; i++)
            {
                if(!this.IsDefaultTexts[i])
                {
                    this.DimTexts[i].Location = ((this.DimPoints[i] + this.DimPoints[i + 1]) / 2) +
                        (eLine * eLineLenth) + (textDir * (this.DimTexts[i].Height / 2 + dimTextOffset));
                    newIsDefaultTexts[i] = true;
                }
            }
            IsDefaultTexts = newIsDefaultTexts;
        }

        protected override void ResetDimScale(double dimScale)
        {
            base.ResetDimScale(dimScale);
        }

        /// <summary>
        /// Picks the side along ELineDir that labels are pushed to. The choice flips with the sign
        /// of Cross, and flips again when the first-to-last angle lies above 90 and up to 270
        /// degrees, matching the constructor and UpdateDimLinePoint.
        /// </summary>
        private Vector2 GetTextDir()
        {
            var dLineDir = this.DLineDir;
            var eLineDir = this.ELineDir;

            var angle = MathEx.RadianToDegree(dLineDir.Angle());
            Vector2 textDir;
            if (angle > 90 && angle <= 270)
            {
                if (dLineDir.Cross(eLineDir) > 0)
                {
                    textDir = -eLineDir;
                }
                else
                {
                    textDir = eLineDir;
                }
            }
            else
            {
                if (dLineDir.Cross(eLineDir) > 0)
                {
                    textDir = eLineDir;
                }
                else
                {
                    textDir = -eLineDir;
                }
            }
            return textDir;
        }

        /// <summary>
        /// Adds the style this element uses to the document, initialising it before adding. Its
        /// lengths and text sizes are in units that the constructor multiplies by DimScale, so at
        /// scale 100 a TextHeight of 3.5 becomes 350.
        /// </summary>
        public static void Create_FY_ARCH(LcDocument document)
        {
            var newStyle = new LcDimStyle();
            newStyle.Name = "_FY_ARCH";
            newStyle.BaselineSpacing = 0;
            newStyle.ExceedingLength_ExtensionLine = 2.5;
            newStyle.OffsetLength_ExtensionLine = 3.0;
            newStyle.ArrowType_Start = "建筑标记";
            newStyle.ArrowType_End = "建筑标记";
            newStyle.ArrowSize = 1;
            newStyle.TextColor = ValueFrom.ColorList["白"];
            newStyle.TextHeight = 3.5;
            newStyle.TextOffset = 1;
            newStyle.TextMove = Core.Enums.DimTextMoveType.None;
            newStyle.DimScale = 1.0;
            newStyle.Precision = ValueFrom.DimPrecisions[0];
            newStyle.Separator = '.';
            newStyle.Initilize(document);
            document.DimStyles.Add(newStyle);
        }
    }
}
