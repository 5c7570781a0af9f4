using System;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>Chooses how an object is tracked.</summary>
    public delegate ObjectTrackingStrategy TrackingStrategySelector(Object3D obj);

    public enum Object3DChangeType
    {
        ChildAdded,
        ChildRemoved,
        TransformChanged,
        MassiveTagChanged,
        ObjectRegistered,
        ObjectUnregistered,
    }

    [Flags]
    public enum ObjectTrackingFlags
    {
        None = 0,
        HasTransformUpdate = 1,
        HasChildrenChanges = 2,
        HasMassiveTagUpdate = 4,
    }

    public enum GroupChangeType
    {
        ChildAdded,
        ChildRemoved,
        TransformChanged,
        GroupRegistered,
        GroupUnregistered,
    }

    /// <summary>Shaded view draws each merged material's shading material; Real draws the materials themselves.</summary>
    public enum RenderModeType
    {
        Shading,
        Real,
    }

    /// <summary>The merged-model manager as its users see it.</summary>
    public interface IMassiveModelManager
    {
        void AddObject(Object3D obj);
        bool RemoveObject(Object3D obj);
        void ProcessUpdates();
        void Clear();
    }

    /// <summary>Fills a mapped region of a GL buffer.</summary>
    public delegate void FillBufferAction<T>(Span<T> span) where T : unmanaged;

    public delegate void FillVertexBufferAction(Span<float> span);

    public delegate void FillIndexBufferAction(Span<uint> span);
}
