namespace ThreeJs4Net.MassiveModeManager.Core;

/// <summary>A pool handing out reusable objects.</summary>
public interface IObjectPool<T> where T : class
{
    T Get();
    void Return(T item);
    void Clear();
}
