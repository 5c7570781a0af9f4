/*
 * Defines camera controls: a target point, switches for the whole control and its translate,
 * rotate and scale parts, event listeners, per-frame update, state clearing, focusing on a point,
 * normal and box, and cloning from another instance.
 */
using AlbeDor.MathLib;
using System;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    public interface ILcCameraControls
    {
        Vector3 Target { get; }

        void Enable(bool enabled);

        void EnableTranslate(bool enabled);

        void EnableRotate(bool enabled);

        void EnableScale(bool enabled);

        void AddEventListener(string type, ThreeJs4Net.EventHandler listener);

        void Dispose();

        void Update();

        void ClearState();

        void Focus(Vector3 center, Vector3 normal, Box3 boundingBox);

        void Clone(ILcCameraControls source);
    }
}
