using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// three.js BufferAttribute: a flat array read in items of itemSize numbers.
    /// arrObj is the array given; floating data is reachable as array (double[]), integer data as intArray (int[]).
    /// </summary>
    public class BufferAttribute
    {
        public string name = "";
        public object arrObj;
        public double[] array;
        public int[] intArray;
        public int itemSize;
        public int count;
        public bool normalized;
        public int usage = 35044; // StaticDrawUsage
        public int version;
        public int gpuType = 1015; // FloatType

        private bool _needsUpdate;
        public bool needsUpdate
        {
            get => _needsUpdate;
            set { _needsUpdate = value; if (value) version++; }
        }

        public BufferAttribute() { }

        public BufferAttribute(double[] array, int itemSize, bool normalized = false) { SetArray(array, itemSize, normalized); }
        public BufferAttribute(float[] array, int itemSize, bool normalized = false) { SetArray(array, itemSize, normalized); }
        public BufferAttribute(int[] array, int itemSize, bool normalized = false) { SetArray(array, itemSize, normalized); }
        public BufferAttribute(uint[] array, int itemSize, bool normalized = false) { SetArray(array, itemSize, normalized); }
        public BufferAttribute(ushort[] array, int itemSize, bool normalized = false) { SetArray(array, itemSize, normalized); }
        public BufferAttribute(byte[] array, int itemSize, bool normalized = false) { SetArray(array, itemSize, normalized); }

        /// <summary>The raw array as given (double[], float[], int[], uint[], ushort[] or byte[]).</summary>
        public Array RawArray => arrObj as Array;

        private void SetArray(Array raw, int itemSize, bool normalized)
        {
            this.itemSize = itemSize;
            this.normalized = normalized;
            arrObj = raw;
            array = null;
            intArray = null;
            switch (raw)
            {
                case null:
                    break;
                case double[] d:
                    array = d;
                    break;
                case float[] f:
                    array = Array.ConvertAll(f, x => (double)x);
                    break;
                case int[] i:
                    intArray = i;
                    break;
                case uint[] u:
                    intArray = Array.ConvertAll(u, x => (int)x);
                    break;
                case ushort[] s:
                    intArray = Array.ConvertAll(s, x => (int)x);
                    break;
                case byte[] b:
                    intArray = Array.ConvertAll(b, x => (int)x);
                    break;
            }
            int length = raw?.Length ?? 0;
            count = itemSize > 0 ? length / itemSize : 0;
        }

        /// <summary>Number of values stored.</summary>
        public int Length => array?.Length ?? intArray?.Length ?? 0;

        private double GetComponent(int index, int component)
        {
            int i = index * itemSize + component;
            return array != null ? array[i] : intArray[i];
        }

        private void SetComponent(int index, int component, double value)
        {
            int i = index * itemSize + component;
            if (array != null) array[i] = value; else intArray[i] = (int)value;
            if (arrObj is float[] f) f[i] = (float)value;
            else if (arrObj is uint[] u) u[i] = (uint)value;
            else if (arrObj is ushort[] s) s[i] = (ushort)value;
            else if (arrObj is byte[] b) b[i] = (byte)value;
        }

        public virtual double getX(int index) => GetComponent(index, 0);
        public virtual double getY(int index) => GetComponent(index, 1);
        public virtual double getZ(int index) => GetComponent(index, 2);
        public double getW(int index) => GetComponent(index, 3);

        /// <summary>The first component as an integer (index buffers).</summary>
        public int getIntX(int index) => intArray != null ? intArray[index * itemSize] : (int)array[index * itemSize];

        public BufferAttribute setX(int index, double x) { SetComponent(index, 0, x); return this; }
        public BufferAttribute setY(int index, double y) { SetComponent(index, 1, y); return this; }
        public BufferAttribute setZ(int index, double z) { SetComponent(index, 2, z); return this; }

        public BufferAttribute setXY(int index, double x, double y)
        {
            SetComponent(index, 0, x); SetComponent(index, 1, y);
            return this;
        }

        public BufferAttribute setXYZ(int index, double x, double y, double z)
        {
            SetComponent(index, 0, x); SetComponent(index, 1, y); SetComponent(index, 2, z);
            return this;
        }

        public BufferAttribute setUsage(int value)
        {
            usage = value;
            return this;
        }

        /// <summary>Deep copy of the source attribute's data and settings.</summary>
        public virtual BufferAttribute Copy(BufferAttribute source)
        {
            name = source.name;
            SetArray(source.arrObj is Array a ? (Array)a.Clone() : null, source.itemSize, source.normalized);
            count = source.count;
            usage = source.usage;
            gpuType = source.gpuType;
            return this;
        }

        public virtual BufferAttribute clone()
        {
            var res = (BufferAttribute)Activator.CreateInstance(GetType(), true);
            res.Copy(this);
            return res;
        }

        /// <summary>Transforms every item (a point) by the matrix.</summary>
        public BufferAttribute applyMatrix4(Matrix4 m)
        {
            var v = new Vector3();
            for (int i = 0; i < count; i++)
            {
                v.Set(getX(i), getY(i), getZ(i)).ApplyMatrix4(m);
                setXYZ(i, v.X, v.Y, v.Z);
            }
            return this;
        }

        /// <summary>Transforms every item (a normal) by the normal matrix.</summary>
        public BufferAttribute applyNormalMatrix(Matrix3 m)
        {
            var v = new Vector3();
            for (int i = 0; i < count; i++)
            {
                v.Set(getX(i), getY(i), getZ(i)).ApplyNormalMatrix(m);
                setXYZ(i, v.X, v.Y, v.Z);
            }
            return this;
        }

        /// <summary>Transforms every item (a direction) by the matrix.</summary>
        public BufferAttribute transformDirection(Matrix4 m)
        {
            var v = new Vector3();
            for (int i = 0; i < count; i++)
            {
                v.Set(getX(i), getY(i), getZ(i)).TransformDirection(m);
                setXYZ(i, v.X, v.Y, v.Z);
            }
            return this;
        }
    }

    public class Float32BufferAttribute : BufferAttribute
    {
        public Float32BufferAttribute() { }
        public Float32BufferAttribute(double[] array, int itemSize, bool normalized = false) : base(array, itemSize, normalized) { }
        public Float32BufferAttribute(float[] array, int itemSize, bool normalized = false) : base(array, itemSize, normalized) { }
        /// <summary>Allocates a zero-filled array of count values.</summary>
        public Float32BufferAttribute(int count, int itemSize, bool normalized = false) : base(new double[count], itemSize, normalized) { }
    }

    /// <summary>
    /// The attributes of a geometry by name, with the usual names as properties.
    /// </summary>
    public class BufferAttributes : JsObj<BufferAttribute>
    {
        private BufferAttribute Get(string key) => TryGetValue(key, out var v) ? v : null;
        private void Put(string key, BufferAttribute value)
        {
            if (value == null) Remove(key); else base[key] = value;
        }

        public BufferAttribute position { get => Get("position"); set => Put("position", value); }
        public BufferAttribute normal { get => Get("normal"); set => Put("normal", value); }
        public BufferAttribute uv { get => Get("uv"); set => Put("uv", value); }
        public BufferAttribute color { get => Get("color"); set => Put("color", value); }
        public BufferAttribute lineDistance { get => Get("lineDistance"); set => Put("lineDistance", value); }
    }
}

namespace ThreeJs4Net
{
    /// <summary>three.js InterleavedBuffer: one array holding several attributes, stride values per item.</summary>
    public class InterleavedBuffer
    {
        public double[] array;
        public int stride;
        public int count;
        public int version;

        public InterleavedBuffer(double[] array, int stride)
        {
            this.array = array;
            this.stride = stride;
            count = array != null && stride > 0 ? array.Length / stride : 0;
        }

        public bool needsUpdate
        {
            get => false;
            set { if (value) version++; }
        }
    }

    /// <summary>An interleaved buffer advanced once per instance (meshPerAttribute instances per item).</summary>
    public class InstancedInterleavedBuffer : InterleavedBuffer
    {
        public int meshPerAttribute;

        public InstancedInterleavedBuffer(double[] array, int stride, int meshPerAttribute = 1, bool normalized = false) : base(array, stride)
        {
            this.meshPerAttribute = meshPerAttribute;
        }
    }

    /// <summary>three.js InterleavedBufferAttribute: itemSize values at offset within each item of an interleaved buffer.</summary>
    public class InterleavedBufferAttribute : BufferAttribute
    {
        public InterleavedBuffer data;
        public int offset;

        public InterleavedBufferAttribute(InterleavedBuffer data, int itemSize, int offset, bool normalized = false)
        {
            this.data = data;
            this.itemSize = itemSize;
            this.offset = offset;
            this.normalized = normalized;
            count = data.count;
        }

        public override double getX(int index) => data.array[index * data.stride + offset];
        public override double getY(int index) => data.array[index * data.stride + offset + 1];
        public override double getZ(int index) => data.array[index * data.stride + offset + 2];
    }

    /// <summary>three.js LineSegmentsGeometry: each segment is an instance with instanceStart/instanceEnd.</summary>
    public class LineSegmentsGeometry : BufferGeometry
    {
        public LineSegmentsGeometry()
        {
            type = "LineSegmentsGeometry";
            setAttribute("position", new Float32BufferAttribute(new double[] { -1, 2, 0, 1, 2, 0, -1, 1, 0, 1, 1, 0, -1, 0, 0, 1, 0, 0, -1, -1, 0, 1, -1, 0 }, 3));
            setAttribute("uv", new Float32BufferAttribute(new double[] { -1, 2, 1, 2, -1, 1, 1, 1, -1, -1, 1, -1, -1, -2, 1, -2 }, 2));
            setIndex(new[] { 0, 2, 1, 2, 3, 1, 2, 4, 3, 4, 5, 3, 4, 6, 5, 6, 7, 5 });
        }

        /// <summary>Segments from pairs of points (x, y, z, x, y, z per segment).</summary>
        public LineSegmentsGeometry setPositions(double[] array)
        {
            var instanceBuffer = new InstancedInterleavedBuffer(array, 6, 1);
            setAttribute("instanceStart", new InterleavedBufferAttribute(instanceBuffer, 3, 0));
            setAttribute("instanceEnd", new InterleavedBufferAttribute(instanceBuffer, 3, 3));
            computeBoundingBox();
            return this;
        }

        public LineSegmentsGeometry fromWireframeGeometry(BufferGeometry geometry)
        {
            var pos = geometry.attributes.position;
            var array = new double[pos?.count * 3 ?? 0];
            for (int i = 0; i < (pos?.count ?? 0); i++)
            {
                array[i * 3] = pos.getX(i);
                array[i * 3 + 1] = pos.getY(i);
                array[i * 3 + 2] = pos.getZ(i);
            }
            return setPositions(array);
        }
    }
}
