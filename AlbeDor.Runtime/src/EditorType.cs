using System;

namespace AlbeDor.Runtime
{
    [Flags]
    public enum EditorType
    {
        /// <summary>
        /// Despite Flags, Model3d (3) equals Drawing|Paper and View3d (5) equals Drawing|Component,
        /// so compare these with equality, not bitwise tests.
        /// </summary>
        None = 0,
        Drawing = 1,
        Paper = 2,
        Model3d = 3,
        Component = 4,
        View3d = 5,
        /// <summary>The solid (topology) 3D editor.</summary>
        TopoSolid3d = 6,
        /// <summary>An editor hosted in a UI control.</summary>
        UiControl = 7
    }
}
