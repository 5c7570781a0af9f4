using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public class PropertyObject
    {
        /// <summary>
        /// No conversion here reads Type; each method checks the runtime type of Value instead.
        /// </summary>
        public PropertyObjectType Type;
        public object Value;

        public PropertyObject(PropertyObjectType type, object value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Convert To String Type
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Throws when Value is null; ToParamCurve and ToParamPLineCurve use this to get the
            // enum name from a nested "Type" value.
            return Value.ToString();
        }

        /// <summary>
        /// Convert To Bool Type
        /// </summary>
        /// <returns></returns>
        public bool ToBool()
        {
            // Goes through IConvertible, so the string "true" or any nonzero number gives true,
            // and a null Value gives false.
            return Convert.ToBoolean(Value);
        }

        /// <summary>
        /// Convert To Uint Type
        /// </summary>
        /// <returns></returns>
        public uint ToUInt()
        {
            // Fractional values are rounded to the nearest integer, and a negative value such as
            // -1 throws OverflowException.
            return Convert.ToUInt32(Value);
        }

        /// <summary>
        /// Convert To Int Type
        /// </summary>
        /// <returns></returns>
        public int ToInt()
        {
            // Fractional values round half to even, so 2.5 gives 2 and 3.5 gives 4.
            return Convert.ToInt32(Value);
        }

        /// <summary>
        /// Convert To Long Type
        /// </summary>
        /// <returns></returns>
        public long ToLong()
        {
            return Convert.ToInt64(Value);
        }

        /// <summary>
        /// Convert To Float Type
        /// </summary>
        /// <returns></returns>
        public float ToFloat()
        {
            return Convert.ToSingle(Value);
        }

        /// <summary>
        /// Convert To Double Type
        /// </summary>
        /// <returns></returns>
        public double ToDouble()
        {
            return Convert.ToDouble(Value);
        }

        public DateTime ToDateTime()
        {
            return Convert.ToDateTime(Value);
        }

        /// <summary>
        /// Convert To Double Type Array
        /// </summary>
        /// <returns></returns>
        public double[] ToDoubleArray()
        {
            // Returns null unless Value is a List<PropertyObject>, so a scalar or dictionary value
            // gives null here instead of an exception.
            if (!(Value is List<PropertyObject> List)) return null;

            List<double> value = new List<double>();
            List.ForEach(p =>
            {
                // A null element becomes 0, so [1.5, null, 2] yields {1.5, 0, 2}; the array keeps
                // the list's length and order.
                value.Add(p?.ToDouble() ?? 0);
            });
            return value.ToArray();
        }

        /// <summary>
        /// Convert To Long Type Array
        /// </summary>
        /// <returns></returns>
        public long[] ToLongArray()
        {
            if (!(Value is List<PropertyObject> List)) return null;

            List<long> value = new List<long>();
            List.ForEach(p =>
            {
                // Each element goes through Convert.ToInt64, so 2.5 becomes 2 and 3.5 becomes 4.
                value.Add(p.ToLong());
            });
            return value.ToArray();
        }

        public Matrix3 ToMatrix3()
        {
            double[] doubles = ToDoubleArray();
            return new Matrix3().FromArray(doubles);
        }

        public Matrix4 ToMatrix4()
        {
            double[] doubles = ToDoubleArray();
            return new Matrix4().FromArray(doubles);
        }

        public Vector2 ToVector2()
        {
            double[] doubles = ToDoubleArray();
            return new Vector2().FromArray(doubles);
        }

        public (double, double) ToTupleDouble2()
        {
            double[] doubles = ToDoubleArray();
            // Needs at least two elements; any further ones are ignored, so [3, 4, 5] gives (3,
            // 4).
            return (doubles[0], doubles[1]);
        }

        public (long, long) ToTupleLong2()
        {
            long[] longs = ToLongArray();
            return (longs[0], longs[1]);
        }

        public List<Vector2> ToVector2Array()
        {
            // Casts directly, so Value must be a List<PropertyObject> whose items are themselves
            // numeric lists; for example, [[0,0],[1,2]] gives two Vector2 values, each built by
            // ToVector2.
            var List = (List<PropertyObject>)Value;
            List<Vector2> value = new List<Vector2>();
            List.ForEach(p =>
            {
                value.Add(p.ToVector2());
            });
            return value;
        }

        /// <summary>
        /// Convert To Vector3 Type
        /// </summary>
        /// <returns></returns>
        public Vector3 ToVector3()
        {
            double[] doubles = ToDoubleArray();
            return new Vector3().FromArray(doubles);
        }

        public Euler ToEuler()
        {
            double[] doubles = ToDoubleArray();
            return new Euler().FromArray(doubles);
        }

        public Quaternion ToQuaternion()
        {
            double[] doubles = ToDoubleArray();
            return new Quaternion().FromArray(doubles);
        }

        public Transform3d ToTransform3()
        {
            // Expects a dictionary with Origin, Position, Euler and Scales entries, each copied in
            // place into the matching component of a Transform3d created with null arguments.
            var Dic = Value as Dictionary<string, PropertyObject>;
            Transform3d transform3 = new Transform3d(null, null, null, null);
            transform3.Origin.Copy(Dic.GetVector3("Origin"));
            transform3.Position.Copy(Dic.GetVector3("Position"));
            transform3.Euler.Copy(Dic.GetEuler("Euler"));
            transform3.Scales.Copy(Dic.GetVector3("Scales"));
            return transform3;
        }

        public WorkPlane ToWorkPlane()
        {
            var Dic = Value as Dictionary<string, PropertyObject>;
            WorkPlane workPlane = new WorkPlane();
            workPlane.Origin.Copy(Dic.GetVector3("Origin"));
            workPlane.XAxis.Copy(Dic.GetVector3("XAxis"));
            workPlane.YAxis.Copy(Dic.GetVector3("YAxis"));
            workPlane.ZAxis.Copy(Dic.GetVector3("ZAxis"));
            // Called only after all four vectors are copied, so it works on the loaded values.
            workPlane.UpdateMatrix();
            return workPlane;
        }

        public Curve2d ToCurve2d()
        {
            // The "Type" entry is read as an integer and cast to Curve2dType to choose the
            // subclass, then the whole dictionary is handed to FromDictionary to fill it; a
            // non-dictionary Value or a missing or null "Type" gives null.
            if (Value is Dictionary<string, PropertyObject> Dic && Dic.TryGetValue("Type", out PropertyObject TypePP) && TypePP != null)
            {
                Curve2d curve2d = JsonUtils.CreateCurve2d((Curve2dType)TypePP.ToInt());
                JsonUtils.FromDictionary(curve2d, Dic);
                return curve2d;
            }
            return null;
        }

        public Curve3d ToCurve3d()
        {
            // Same scheme as ToCurve2d, with Curve3dType choosing the subclass.
            if (Value is Dictionary<string, PropertyObject> Dic && Dic.TryGetValue("Type", out PropertyObject TypePP) && TypePP != null)
            {
                Curve3d curve3d = JsonUtils.CreateCurve3d((Curve3dType)TypePP.ToInt());
                JsonUtils.FromDictionary(curve3d, Dic);
                return curve3d;
            }
            return null;
        }

        public ParamCurve ToParamCurve()
        {
            if (Value is Dictionary<string, PropertyObject> Dic && Dic.TryGetValue("Type", out PropertyObject TypePP) && TypePP != null)
            {
                // Here "Type" holds an enum name rather than a number: Enum.Parse also accepts a
                // numeric string and throws ArgumentException for an unknown name.
                ParamCurve paramCurve = ParamCurveUtils.CreateParamCurve((ParamCurveType)Enum.Parse(typeof(ParamCurveType), TypePP.ToString()));
                paramCurve.FromDictionary(Dic);
                return paramCurve;
            }
            return null;
        }

        public ParamPLineCurve ToParamPLineCurve()
        {
            if (Value is Dictionary<string, PropertyObject> Dic && Dic.TryGetValue("Type", out PropertyObject TypePP) && TypePP != null)
            {
                // Same scheme as ToParamCurve, with the PLineItemType name choosing the subclass.
                ParamPLineCurve paramPLineCurve = ParamCurveUtils.CreateParamPLineCurve((PLineItemType)Enum.Parse(typeof(PLineItemType), TypePP.ToString()));
                paramPLineCurve.FromDictionary(Dic);
                return paramPLineCurve;
            }
            return null;
        }

        public LcLineTypeCommonDefinition ToLcLineTypeDefinition()
        {
            // Two stored forms are accepted: a dictionary with Name, Description, Length and
            // optional DrawCommands, or any other value whose string form is passed to
            // ParseDefinition.
            if (Value is Dictionary<string, PropertyObject> Dic)
            {
                string name = Dic.GetString("Name");
                string desc = Dic.GetString("Description");
                var lenght = Dic.GetDouble("Length");
                Dic.TryGetValue("DrawCommands", out PropertyObject commandsJP);
                var commands = commandsJP?.ToDoubleArray();

                return new LcLineTypeCommonDefinition(name, desc, lenght, commands);
            }
            else
            {
                LcLineTypeCommonDefinition lineTypeDefinition = new LcLineTypeCommonDefinition();
                lineTypeDefinition.ParseDefinition(Value.ToString());
                return lineTypeDefinition;
            }
        }

        public T ToElement<T>(LcDocument doc = null) where T : LcElement
        {
            if (Value is Dictionary<string, PropertyObject> Dic && Dic.Count > 0)
            {
                // An empty dictionary or a non-dictionary Value returns default, which is null for
                // a class T; otherwise the element is cast to T, and the cast throws
                // InvalidCastException for an element of another type.
                return (T)JsonReaderExt.ReadElementObject(Dic, doc);
            }

            return default;
        }
    }
}
