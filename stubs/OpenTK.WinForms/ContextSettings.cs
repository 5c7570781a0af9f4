// Stand-in for OpenTK.WinForms and the OpenTK 4 windowing types it brings (not served): the
// GLControlSettings members and enum values the drawing preview sets, and the GLFWException it catches.
using System;

namespace OpenTK.Windowing.Common
{
    public enum ContextProfile
    {
        Compatability
    }

    [Flags]
    public enum ContextFlags
    {
        Default = 0
    }
}

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    /// <summary>Raised when the control's OpenGL context cannot be made or made current.</summary>
    public class GLFWException : Exception
    {
        public GLFWException(string message, Exception inner = null) : base(message, inner) { }
    }
}

namespace OpenTK.WinForms
{
    /// <summary>Pixel format and context version asked of the control's OpenGL context.</summary>
    public sealed class GLControlSettings
    {
        public Version APIVersion { get; set; } = new Version(3, 3);
        public OpenTK.Windowing.Common.ContextProfile Profile { get; set; }
        public OpenTK.Windowing.Common.ContextFlags Flags { get; set; }
        public int NumberOfSamples { get; set; }
        public int RedBits { get; set; } = 8;
        public int GreenBits { get; set; } = 8;
        public int BlueBits { get; set; } = 8;
        public int AlphaBits { get; set; } = 8;
        public int DepthBits { get; set; } = 24;
        public int StencilBits { get; set; } = 8;
        public bool IsEventDriven { get; set; } = true;
    }
}
