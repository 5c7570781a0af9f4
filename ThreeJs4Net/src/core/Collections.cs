using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>A typed array with a used Count inside its Capacity; Push appends, Grow enlarges keeping the contents.</summary>
    public class ArrayEx<T>
    {
        public T[] RawArray;
        public int Count;

        public ArrayEx(int capacity = 0)
        {
            RawArray = new T[Math.Max(0, capacity)];
        }

        public int Capacity => RawArray.Length;

        /// <summary>Makes room for at least capacity items; the used items stay.</summary>
        public void Grow(int capacity)
        {
            if (capacity > RawArray.Length)
                Array.Resize(ref RawArray, capacity);
        }

        public void Clear() => Count = 0;

        public void Push(params T[] items)
        {
            if (Count + items.Length > RawArray.Length)
                Grow(Math.Max(Count + items.Length, RawArray.Length * 2));
            Array.Copy(items, 0, RawArray, Count, items.Length);
            Count += items.Length;
        }

        public T this[int index]
        {
            get => RawArray[index];
            set => RawArray[index] = value;
        }
    }

    /// <summary>three.js Interpolant: values of samples at parameter positions, evaluated at any t.</summary>
    public abstract class Interpolant
    {
        public double[] ParameterPositions;
        public double[] SampleValues;
        public int ValueSize;
        public double[] ResultBuffer;

        protected Interpolant(double[] parameterPositions, double[] sampleValues, int sampleSize, double[] resultBuffer = null)
        {
            ParameterPositions = parameterPositions;
            SampleValues = sampleValues;
            ValueSize = sampleSize;
            ResultBuffer = resultBuffer ?? new double[sampleSize];
        }

        /// <summary>The value at t: before the first or after the last position the end sample, else Interpolate_.</summary>
        public double[] evaluate(double t)
        {
            var pp = ParameterPositions;
            if (pp.Length == 0) return ResultBuffer;
            if (t <= pp[0]) return CopySampleValue_(0);
            if (t >= pp[pp.Length - 1]) return CopySampleValue_(pp.Length - 1);
            int i1 = 1;
            while (i1 < pp.Length && pp[i1] < t) i1++;
            return Interpolate_(i1, pp[i1 - 1], t, pp[i1]);
        }

        public virtual double[] CopySampleValue_(int index)
        {
            Array.Copy(SampleValues, index * ValueSize, ResultBuffer, 0, ValueSize);
            return ResultBuffer;
        }

        public abstract double[] Interpolate_(int i1, double t0, double t, double t1);
    }

    /// <summary>three.js KeyframeTrack: a named property's values at times.</summary>
    public abstract class KeyframeTrack
    {
        public string Name;
        public double[] Times;
        public double[] Values;
        public int Interpolation;
        public string ValueTypeName;
        public string ValueBufferType;
        public int DefaultInterpolation = 2301; // InterpolateLinear

        protected KeyframeTrack(string name, double[] times, double[] values, int? interpolation = null)
        {
            Name = name;
            Times = times;
            Values = values;
            Interpolation = interpolation ?? DefaultInterpolation;
        }

        public abstract Interpolant InterpolantFactoryMethodLinear(double[] result);

        public abstract Interpolant InterpolantFactoryMethodSmooth(double[] result);
    }
}

namespace ThreeJs4Net.Ttf.Internal
{
    /// <summary>Reads the big-endian numbers of TrueType/OpenType tables.</summary>
    internal class TypefaceReader
    {
        private readonly System.IO.BinaryReader _reader;

        public TypefaceReader(System.IO.Stream stream)
        {
            _reader = new System.IO.BinaryReader(stream);
        }

        public ushort ReadUInt16()
        {
            var b = _reader.ReadBytes(2);
            if (b.Length < 2) throw new System.IO.EndOfStreamException();
            return (ushort)((b[0] << 8) | b[1]);
        }
    }
}

namespace ThreeJs4Net
{
    public static class ListIndexExt
    {
        /// <summary>JS-style forEach: the action gets each item and its index.</summary>
        public static void ForEach<T>(this List<T> list, Action<T, int> action)
        {
            for (int i = 0; i < list.Count; i++) action(list[i], i);
        }
    }
}
