/*
 * Holds a vector as three expression strings plus an optional point reference, for parameter sets
 * to evaluate later; it converts from Vector3 and Euler, compares by value with EQ, clones, and
 * round-trips through a property dictionary.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace AlbeDor.Core
{
	[Serializable]
	public class ParamVector : IConvertDictionary
	{
		#region Drawing Tool Parameter
		[PropertyOrder(0)]
		public string X { get; set; }
		[PropertyOrder(1)]
		public string Y { get; set; }
		[PropertyOrder(2)]
		public string Z { get; set; }
		[Description("关联的元素"), Category(nameof(ParamPointRef))]
		#endregion
		public ParamPointRef Ref { get; set; }
		public ParamVector() { }
		public ParamVector(object x, object y, object z)
		{
			X = Convert.ToString(x);
			Y = Convert.ToString(y);
			Z = Convert.ToString(z);
		}
		public ParamVector(Vector3 vec)
		{
			X = vec.X.ToString();
			Y = vec.Y.ToString();
			Z = vec.Z.ToString();
		}
		public ParamVector(Euler euler)
		{
			X = euler.X.ToString();
			Y = euler.Y.ToString();
			Z = euler.Z.ToString();
		}
		[Browsable(false)]
		public bool IsEmpty { get { return X == null && Y == null && Z == null; } }
		public object[] ToArray()
		{
			return new object[] { X, Y, Z };
		}
		public override string ToString()
		{
			return string.Empty;
		}

		/// <summary>
		/// clone
		/// </summary>
		/// <returns></returns>
		internal ParamVector Clone()
		{
			// Ref is shared, not copied, so the clone and the source point at the same
			// ParamPointRef object.
			var ret = new ParamVector
			{
				Ref = Ref,
				X = X, Y = Y, Z = Z
			};
			return ret;
		}

		internal static bool EQ(ParamVector a, ParamVector b)
		{
			if(a == b) { return true; }

			//有一个为空，返回false
			if ((a == null && b != null) || (a != null && b == null)) { return false; }

			// Ref is compared by reference, as ParamPointRef has no equality override, so two
			// separate refs with the same id, type and index make EQ false.
			return a.Ref == b.Ref && a.X == b.X && a.Y == b.Y && a.Z == b.Z;
		}

		public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
		{
			dict = dict ?? new Dictionary<string, PropertyObject>();
			dict.Add(nameof(X), X);
			dict.Add(nameof(Y), Y);
			dict.Add(nameof(Z), Z);
			dict.Add(nameof(Ref), Ref);
			return dict;
		}

		public void FromDictionary(Dictionary<string, PropertyObject> props)
		{
			X = props.GetString(nameof(X));
			Y = props.GetString(nameof(Y));
			Z = props.GetString(nameof(Z));
			Ref = props.GetObject<ParamPointRef>(nameof(Ref));
		}
	}
}
