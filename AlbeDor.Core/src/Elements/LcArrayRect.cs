using AlbeDor.Core.Elements.Basic;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 矩形阵列：XNumber rows spaced by XVector and YNumber columns spaced by YVector, each copy
    /// a block reference of BaseLcBlock placed from BasePoint.
    /// </summary>
    public class LcArrayRect : LcArray
    {
        public int XNumber { get; set; }
        public int YNumber { get; set; }
        public Vector2 XVector { get; set; } = new Vector2();
        public Vector2 YVector { get; set; } = new Vector2();

        /// <summary>Position of the last copy along XVector.</summary>
        public Vector2 XEndPoint => BasePoint.Clone().AddScaledVector(XVector, System.Math.Max(XNumber - 1, 0));
        /// <summary>Position of the last copy along YVector.</summary>
        public Vector2 YEndPoint => BasePoint.Clone().AddScaledVector(YVector, System.Math.Max(YNumber - 1, 0));
        /// <summary>Position of the copy in the last row and column.</summary>
        public Vector2 EndPoint => XEndPoint.AddScaledVector(YVector, System.Math.Max(YNumber - 1, 0));

        public LcArrayRect() : base()
        {
            this.Type = BuiltinElementType.ArrayRect;
        }

        public void ResAllElements()
        {
            this.Elements.Clear();
            for (int i = 0; i < XNumber; i++)
            {
                for (int j = 0; j < YNumber; j++)
                {
                    var lcBlockRef = new LcBlockRef(BaseLcBlock);
                    lcBlockRef.Initilize(Document);
                    lcBlockRef.InsertPoint = BasePoint.Clone().AddScaledVector(XVector, i).AddScaledVector(YVector, j);
                    Elements.Add(lcBlockRef);
                }
            }
        }

        public void Set(Vector2 basePoint = null, int? xNumber = null, int? yNumber = null, Vector2 xVector = null, Vector2 yVector = null)
        {
            if (basePoint != null && basePoint != BasePoint)
            {
                OnPropertyChangedBefore(nameof(BasePoint), BasePoint, basePoint);
                var old = BasePoint;
                BasePoint = basePoint;
                OnPropertyChangedAfter(nameof(BasePoint), old, BasePoint);
            }
            if (xNumber != null && xNumber.Value != XNumber)
            {
                OnPropertyChangedBefore(nameof(XNumber), XNumber, xNumber);
                var old = XNumber;
                XNumber = xNumber.Value;
                OnPropertyChangedAfter(nameof(XNumber), old, XNumber);
            }
            if (yNumber != null && yNumber.Value != YNumber)
            {
                OnPropertyChangedBefore(nameof(YNumber), YNumber, yNumber);
                var old = YNumber;
                YNumber = yNumber.Value;
                OnPropertyChangedAfter(nameof(YNumber), old, YNumber);
            }
            if (xVector != null && xVector != XVector)
            {
                OnPropertyChangedBefore(nameof(XVector), XVector, xVector);
                var old = XVector;
                XVector = xVector;
                OnPropertyChangedAfter(nameof(XVector), old, XVector);
            }
            if (yVector != null && yVector != YVector)
            {
                OnPropertyChangedBefore(nameof(YVector), YVector, yVector);
                var old = YVector;
                YVector = yVector;
                OnPropertyChangedAfter(nameof(YVector), old, YVector);
            }
            ResAllElements();
        }

        public override LcElement Clone()
        {
            var array = Document.CreateObject<LcArrayRect>();
            array.Copy(this);
            array.Initilize(Document);
            return array;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var array = src as LcArrayRect;
            XNumber = array.XNumber;
            YNumber = array.YNumber;
            XVector = array.XVector?.Clone();
            YVector = array.YVector?.Clone();
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey("XNumber"))
                XNumber = props.GetInt("XNumber");
            if (props.ContainsKey("YNumber"))
                YNumber = props.GetInt("YNumber");
            if (props.ContainsKey("XVector"))
                XVector = props.GetVector2("XVector");
            if (props.ContainsKey("YVector"))
                YVector = props.GetVector2("YVector");
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("XNumber", XNumber);
            dict.Add("YNumber", YNumber);
            if (XVector != null)
                dict.Add("XVector", XVector);
            if (YVector != null)
                dict.Add("YVector", YVector);
            return dict;
        }
    }
}
