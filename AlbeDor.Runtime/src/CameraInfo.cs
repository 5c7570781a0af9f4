using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// A saved 3D view camera (IDocument3dEditor.GetCameraInfo/SetCameraInfo).
    /// </summary>
    public class CameraInfo
    {
        public Vector3 Position { get; set; }
        public Vector3 Up { get; set; }
        public Vector3 Target { get; set; }
        public double Zoom { get; set; }
        public Quaternion Quaternion { get; set; }
    }
}
