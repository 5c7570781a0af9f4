namespace ThreeJs4Net.bvh
{
    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Float32Array
    {
        public Float32Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 4)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Float64Array
    {
        public Float64Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 8)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Int8Array
    {
        public Int8Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 1)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Int16Array
    {
        public Int16Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 2)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Int32Array
    {
        public Int32Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 4)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Int64Array
    {
        public Int64Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 8)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Uint8Array
    {
        public Uint8Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 1)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Uint16Array
    {
        public Uint16Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 2)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Uint32Array
    {
        public Uint32Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 4)
        {
        }
    }

    /// <summary>A view over buffer from byteOffset; without a length it runs to the end of the buffer.</summary>
    public partial class Uint64Array
    {
        public Uint64Array(byte[] buffer, int byteOffset = 0, int? length = null)
            : base(buffer, byteOffset, length ?? ((buffer?.Length ?? 0) - byteOffset) / 8)
        {
        }
    }

}
