/*
 * Base for uniform entries with an id, address, size and double cache; setValue forwards to a
 * per-instance delegate.
 */
using System;

namespace ThreeJs4Net
{
    public abstract class UniformItem : IUniform
    {
        protected string _id;
        public string id => _id;
        public int addr;
        public double[] cache;
        public int size;
        /// <summary>
        /// 原版JS SetValue为抽象方法，在SetValueV1,2,3...9n类中实现
        /// C#由于不支持非抽象类的方法重载，通过传入方法的方式重新实现
        /// </summary>
        public Action<UniformItem, object, WebGLTextures> setValueFunc;
        public void setValue(object v, WebGLTextures textures)
        {
            // setValueFunc must be assigned first, since invoking a null delegate throws
            // NullReferenceException.
            setValueFunc(this, v, textures);
        }

        public abstract void updateCache(double[] data);
    }
}
