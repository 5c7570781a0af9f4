/*
 * Keeps the point data of a multi-leader and the element that exposes it. MLeaderData holds a list
 * of points plus two single points and moves them: Translate adds a vector, while Scale, Rotate,
 * Mirror and ApplyMatrix each build or take a Matrix3 and run ApplyMatrix3 on all three fields.
 * DimMLeader reads its point properties through the MLeaderData object and sends each write of its
 * state properties to SetProps with a numeric id. The text properties read the first LcText and
 * write all of them. Clone creates an empty element, copies this one into it and then initializes
 * it with the same document.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Point data for a multi-leader; Clone copies each point so the copy shares no Vector2 with
    /// the source.
    /// </summary>
    public class MLeaderData
    {
        public List<Vector2> DimPoints;
        public Vector2 LeaderLinePoint;
        public Vector2 TextBaseLinePoint;
        /// <summary>
        /// Leaves all three fields null, so Clone, Translate and the transforms throw until
        /// DimPoints, LeaderLinePoint and TextBaseLinePoint are set.
        /// </summary>
        public MLeaderData()
        {
        }

        public MLeaderData Clone()
        {
            return new MLeaderData()
            {
                DimPoints = DimPoints.Select((v) => v.Clone()).ToList(),
                LeaderLinePoint = LeaderLinePoint.Clone(),
                TextBaseLinePoint = TextBaseLinePoint.Clone(),
            };
        }

        public void Translate(Vector2 vec)
        {
            // Translate builds a new list; DimPoints shared with other holders keep the old
            // positions.
            DimPoints = DimPoints.Select(point => point.Add(vec)).ToList();
            LeaderLinePoint += vec;
            TextBaseLinePoint += vec;
        }

        /// <summary>
        /// Unlike Translate, Scale, Rotate, Mirror and ApplyMatrix keep the same DimPoints list
        /// object and only call ApplyMatrix3 on its items. Here scaleFactor is not used; only the
        /// matrix is applied.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            // The Select is forced with ToList only to run ApplyMatrix3 on each point; the list it
            // returns is dropped.
            DimPoints.Select((dimPoint) => { return dimPoint.ApplyMatrix3(matrix3); }).ToList();
        }

        /// <summary>
        /// rotateAngle is passed to Matrix3.RotateInRadian, so the caller gives the angle in
        /// radians, not degrees.
        /// </summary>
        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            DimPoints.Select((dimPoint) => { return dimPoint.ApplyMatrix3(matrix3); }).ToList();
        }

        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The mirror axis is the infinite line through axisStart and axisEnd; the same matrix
            // is applied to all three fields.
            Matrix3 matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            DimPoints.Select((dimPoint) => { return dimPoint.ApplyMatrix3(matrix3); }).ToList();

        }
        /// <summary>
        /// Changes this instance and returns it, so calls can be chained.
        /// </summary>
        public MLeaderData ApplyMatrix(Matrix3 matrix3)
        {
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            DimPoints.Select((dimPoint) => { return dimPoint.ApplyMatrix3(matrix3); }).ToList();
            return this;
        }
    }
    /// <summary>
    /// A multi-leader element; every state field goes through SetProps by property id, except
    /// DimTexts, which is set directly.
    /// </summary>
    public class DimMLeader : LcElement
    {
        #region 属性

        /// <summary>
        /// Backing field read by the MLeaderData getter; the setter never writes it directly but
        /// passes the value to SetProps with PN_LeaderData.
        /// </summary>
        private MLeaderData mLeaderData;
        public const int PN_LeaderData = 10100;
        /// <summary>
        /// 坐标对象
        /// </summary>
        public MLeaderData MLeaderData
        {
            get
            {
                return mLeaderData;
            }
            set
            {
                SetProps((PN_LeaderData, value));
            }
        }

        public const int PN_DimPoints = 10101;
        /// <summary>
        /// 引出线起点坐标
        /// </summary>
        public List<Vector2> DimPoints
        {
            get
            {
                // Reads through MLeaderData, so this and the other point getters throw
                // NullReferenceException while it is null, as it is after the default constructor.
                return MLeaderData.DimPoints;
            }
            set
            {
                SetProps((PN_DimPoints, value));
            }
        }

        public const int PN_LeaderLinePoint = 10102;
        /// <summary>
        /// 引出线终点坐标
        /// </summary>
        public Vector2 LeaderLinePoint
        {
            get
            {
                return MLeaderData.LeaderLinePoint;
            }
            set
            {
                SetProps((PN_LeaderLinePoint, value));
            }
        }


        public const int PN_TextBaseLinePoint = 10103;
        /// <summary>
        /// z字线中线段位置坐标
        /// </summary>
        public Vector2 TextBaseLinePoint
        {
            get
            {
                return MLeaderData.TextBaseLinePoint;
            }
            set
            {
                SetProps((PN_TextBaseLinePoint, value));
            }
        }

        private List<LcText> dimTexts;
        /// <summary>
        /// DimTexts is the only state field here that is assigned directly, with no property id, so
        /// a new list bypasses SetProps.
        /// </summary>
        public List<LcText> DimTexts
        {
            get
            {
                return dimTexts;
            }
            set
            {
                dimTexts = value;
            }
        }
        public double TextHeight
        {
            get
            {
                // Reads the first text only; throws when DimTexts is null or empty, while the
                // setters write all texts.
                return DimTexts[0].Height;
            }
            set
            {
                // An empty list leaves nothing changed, while a null DimTexts throws. After a
                // write, every text has the same value as the one the getter reads.
                DimTexts.ForEach((t) =>
                {
                    t.Height = value;
                });
            }
        }

        public string TextStyle
        {
            get
            {
                // Returns the style of the first text only. If the texts have been given different
                // styles directly, the others are not reported.
                return DimTexts[0].TextStyleName;
            }
            set
            {
                DimTexts.ForEach((t) =>
                {
                    t.TextStyleName = value;
                });
            }
        }

        public string TextColor
        {
            get
            {
                return DimTexts[0].Color;
            }
            set
            {
                DimTexts.ForEach((t) =>
                {
                    t.Color = value;
                });
            }
        }

        /// <summary>
        /// Defaults to 0 until a value is set through SetProps with PN_TextOffset.
        /// </summary>
        private double textOffset;//文字离尺寸线的距离
        public const int PN_TextOffset = 10104;
        /// <summary>
        /// 文字离尺寸线的距离
        /// </summary>
        public double TextOffset
        {
            get
            {
                return textOffset;
            }
            set
            {
                SetProps((PN_TextOffset, value));
            }
        }

        private string arrowStyle;
        public const int PN_ArrowStyle = 10105;
        public string ArrowStyle
        {
            get
            {
                return arrowStyle;
            }
            set
            {
                SetProps((PN_ArrowStyle, value));
            }
        }

        private double arrowSize;
        public const int PN_ArrowSize = 10106;
        public double ArrowSize
        {
            get
            {
                return arrowSize;
            }
            set
            {
                SetProps((PN_ArrowSize, value));
            }
        }

        /// <summary>
        /// DimScale is an int, unlike TextOffset and ArrowSize, so only whole scale factors can be
        /// stored.
        /// </summary>
        private int dimScale;
        public const int PN_DimScale = 10107;
        public int DimScale
        {
            get
            {
                return dimScale;
            }
            set
            {
                SetProps((PN_DimScale, value));
            }
        }

        #endregion
        #region 方法

        public override LcElement Clone()
        {
            DimMLeader clone = new DimMLeader();
            // Copy runs before Initilize, so the clone already holds the copied state when it is
            // tied to this element's Document.
            clone.Copy(this);
            clone.Initilize(Document);
            return clone;
        }

        /// <summary>
        /// Leaves mLeaderData and dimTexts null. Callers must assign MLeaderData and DimTexts
        /// before reading any point or text property.
        /// </summary>
        public DimMLeader()
        {

        }
        #endregion
    }
}
