/*
 * Adds a bounds-checked indexer on top of the subclass's GetElement and SetElement, with the
 * element size taken from Unsafe.SizeOf<T>; the object-based setter converts through
 * Convert.ChangeType, which throws on values it cannot convert.
 */
using System;
using System.Runtime.CompilerServices;

namespace ThreeJs4Net.bvh;

// 泛型类型化数组
public abstract class TypedArray<T> : TypedArray where T : struct {

	protected TypedArray(byte[] buffer, int byteOffset, int length)
		: base(buffer, byteOffset, length, Unsafe.SizeOf<T>())
    { }

	protected override object GetValue(int index) => GetElement(index);
	protected override void SetValue(int index, object value) => SetElement(index, (T)Convert.ChangeType(value, typeof(T)));

	public T this[int index] {
		get {
			if(index < 0 || index >= this._length)
				throw new IndexOutOfRangeException();
			return GetElement(index);
		}
		set {
			if (index < 0 || index >= this._length)
				throw new IndexOutOfRangeException();
			SetElement(index, value);
		}
	}

	protected abstract T GetElement(int index);

	protected abstract void SetElement(int index, T value);
}
