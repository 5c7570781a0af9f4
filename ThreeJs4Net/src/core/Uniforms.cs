using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net
{
    /// <summary>Turns uniform values (numbers, vectors, colours, matrices, arrays of them) into floats.</summary>
    internal static class UniformValues
    {
        public static float[] ToFloats(object value)
        {
            switch (value)
            {
                case null: return new float[0];
                case float f: return new[] { f };
                case double d: return new[] { (float)d };
                case int i: return new float[] { i };
                case uint u: return new float[] { u };
                case bool b: return new[] { b ? 1f : 0f };
                case float[] fa: return fa;
                case double[] da: return Array.ConvertAll(da, x => (float)x);
                case int[] ia: return Array.ConvertAll(ia, x => (float)x);
                case Color c: return new[] { (float)c.R, (float)c.G, (float)c.B };
                case IIOArray io: return Array.ConvertAll(io.ToArray(), x => (float)x);
                case System.Collections.IEnumerable list:
                    var all = new List<float>();
                    foreach (var item in list) all.AddRange(ToFloats(item));
                    return all.ToArray();
                default: return new[] { Convert.ToSingle(value) };
            }
        }

        public static bool SameAsCache(UniformItem u, float[] data)
        {
            if (u.cache != null && u.cache.Length == data.Length)
            {
                bool same = true;
                for (int i = 0; i < data.Length && same; i++) same = u.cache[i] == data[i];
                if (same) return true;
            }
            u.updateCache(Array.ConvertAll(data, x => (double)x));
            return false;
        }

        /// <summary>Uploads count values of the uniform's GL type at addr.</summary>
        public static void Upload(int addr, int type, int count, float[] data, WebGLTextures textures)
        {
            switch ((ActiveUniformType)type)
            {
                case ActiveUniformType.Float: GL.Uniform1(addr, count, data); break;
                case ActiveUniformType.FloatVec2: GL.Uniform2(addr, count, data); break;
                case ActiveUniformType.FloatVec3: GL.Uniform3(addr, count, data); break;
                case ActiveUniformType.FloatVec4: GL.Uniform4(addr, count, data); break;
                case ActiveUniformType.FloatMat2: GL.UniformMatrix2(addr, count, false, data); break;
                case ActiveUniformType.FloatMat3: GL.UniformMatrix3(addr, count, false, data); break;
                case ActiveUniformType.FloatMat4: GL.UniformMatrix4(addr, count, false, data); break;
                case ActiveUniformType.Int:
                case ActiveUniformType.Bool:
                    GL.Uniform1(addr, count, Array.ConvertAll(data, x => (int)x)); break;
                case ActiveUniformType.IntVec2:
                case ActiveUniformType.BoolVec2:
                    GL.Uniform2(addr, count, Array.ConvertAll(data, x => (int)x)); break;
                case ActiveUniformType.IntVec3:
                case ActiveUniformType.BoolVec3:
                    GL.Uniform3(addr, count, Array.ConvertAll(data, x => (int)x)); break;
                case ActiveUniformType.IntVec4:
                case ActiveUniformType.BoolVec4:
                    GL.Uniform4(addr, count, Array.ConvertAll(data, x => (int)x)); break;
                case ActiveUniformType.UnsignedInt:
                    GL.Uniform1(addr, count, Array.ConvertAll(data, x => (uint)x)); break;
                default:
                    // Samplers: the value names the texture unit.
                    GL.Uniform1(addr, count, Array.ConvertAll(data, x => (int)x)); break;
            }
        }

        public static int[] TextureUnits(object value, int count, WebGLTextures textures)
        {
            var units = new int[count];
            for (int i = 0; i < count; i++)
                units[i] = textures?.allocateTextureUnit() ?? i;
            var list = value as System.Collections.IList;
            for (int i = 0; i < count; i++)
            {
                var tex = list != null ? (i < list.Count ? list[i] as Texture : null) : value as Texture;
                if (tex != null) textures?.setTexture2D(tex, units[i]);
            }
            return units;
        }

        public static bool IsSampler(int type)
        {
            var t = (ActiveUniformType)type;
            return t.ToString().StartsWith("Sampler") || t.ToString().StartsWith("IntSampler") || t.ToString().StartsWith("UnsignedIntSampler");
        }
    }

    /// <summary>A uniform holding one value (three.js SingleUniform).</summary>
    public class SingleUniform : UniformItem
    {
        public readonly WebGLActiveInfo activeInfo;

        public SingleUniform(string id, WebGLActiveInfo activeInfo, int addr)
        {
            _id = id;
            this.activeInfo = activeInfo;
            this.addr = addr;
            size = activeInfo.size;
            setValueFunc = (u, v, textures) =>
            {
                if (UniformValues.IsSampler(activeInfo.type))
                {
                    var units = UniformValues.TextureUnits(v, 1, textures);
                    GL.Uniform1(u.addr, units[0]);
                    return;
                }
                var data = UniformValues.ToFloats(v);
                if (UniformValues.SameAsCache(u, data)) return;
                UniformValues.Upload(u.addr, activeInfo.type, 1, data, textures);
            };
        }

        public override void updateCache(double[] data)
        {
            cache = (double[])data.Clone();
        }
    }

    /// <summary>A uniform holding an array of values (three.js PureArrayUniform).</summary>
    public class PureArrayUniform : UniformItem
    {
        public readonly WebGLActiveInfo activeInfo;

        public PureArrayUniform(string id, WebGLActiveInfo activeInfo, int addr)
        {
            _id = id;
            this.activeInfo = activeInfo;
            this.addr = addr;
            size = activeInfo.size;
            setValueFunc = (u, v, textures) =>
            {
                if (UniformValues.IsSampler(activeInfo.type))
                {
                    var units = UniformValues.TextureUnits(v, u.size, textures);
                    GL.Uniform1(u.addr, units.Length, units);
                    return;
                }
                var data = UniformValues.ToFloats(v);
                if (UniformValues.SameAsCache(u, data)) return;
                UniformValues.Upload(u.addr, activeInfo.type, u.size, data, textures);
            };
        }

        public override void updateCache(double[] data)
        {
            cache = (double[])data.Clone();
        }
    }

    public static class ReflectionExt
    {
        public static bool HasField(this object obj, string name)
            => obj != null && obj.GetType().GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) != null;

        public static bool HasMethod(this object obj, string name)
            => obj != null && obj.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Any(m => m.Name == name);

        /// <summary>Calls the public method of that name whose parameter count matches the arguments.</summary>
        public static object InvokeMethod(this object obj, string name, params object[] args)
        {
            var method = obj.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(obj.GetType().Name, name);
            return method.Invoke(obj, args);
        }

        /// <summary>Writes the values as floats from offset (the float form of IIOArray.ToArray).</summary>
        public static float[] ToArray(this IIOArray value, float[] array, int offset = 0)
        {
            var values = value.ToArray();
            array ??= new float[offset + values.Length];
            for (int i = 0; i < values.Length; i++) array[offset + i] = (float)values[i];
            return array;
        }
    }
}
