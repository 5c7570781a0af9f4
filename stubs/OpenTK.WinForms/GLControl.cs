// Stand-in for OpenTK.WinForms.GLControl (not served): a WinForms control that owns an OpenGL
// context made with the served OpenTK 2.0.0. Under Mono on X11 (Xvfb with Mesa included) the
// window gets a GLX visual through Mono's X11 driver; on Windows it uses WGL.
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenTK.Graphics;
using OpenTK.Platform;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace OpenTK.WinForms
{
    public class GLControl : Control
    {
        private const string X11DriverType =
            "System.Windows.Forms.XplatUIX11, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
        private const BindingFlags StaticField = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        private readonly GLControlSettings settings;
        private GraphicsMode mode;
        private IntPtr visualInfo;
        private IWindowInfo windowInfo;
        private GraphicsContext context;
        private Exception creationError;
        private (IntPtr Display, int Screen, IntPtr Root)? x11;

        public GLControl(GLControlSettings settings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // OpenGL draws every pixel, so WinForms paints no background under it.
            SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            DoubleBuffered = false;
        }

        public bool HasValidContext => context != null && !context.IsDisposed;

        public IGraphicsContext Context => context;

        /// <summary>Mono's Control has no DeviceDpi, so the control asks its own Graphics.</summary>
        public new int DeviceDpi
        {
            get { using (var graphics = CreateGraphics()) return (int)Math.Round(graphics.DpiX); }
        }

        public void MakeCurrent()
        {
            RequireContext();
            context.MakeCurrent(windowInfo);
        }

        public void SwapBuffers()
        {
            RequireContext();
            context.SwapBuffers();
        }

        protected override void CreateHandle()
        {
            // Mono's X11 driver creates the window with the visual it is given here, and a GL
            // context can only draw into a window of a matching visual.
            if (X11Driver is Type driver)
            {
                mode = Mode();
                var display = (IntPtr)driver.GetField("DisplayHandle", StaticField).GetValue(null);
                var root = (IntPtr)driver.GetField("RootWindow", StaticField).GetValue(null);
                var screen = (int)driver.GetField("ScreenNo", StaticField).GetValue(null);
                var template = new XVisualInfo { VisualID = mode.Index ?? IntPtr.Zero, Screen = screen };
                var found = XGetVisualInfo(display, VisualIdMask | VisualScreenMask, ref template, out var count);
                if (found == IntPtr.Zero || count == 0)
                    throw new GLFWException("The X server offers no visual for the OpenGL mode " + mode + ".");
                var info = (XVisualInfo)Marshal.PtrToStructure(found, typeof(XVisualInfo));
                XFree(found);
                driver.GetField("CustomVisual", StaticField).SetValue(null, info.Visual);
                driver.GetField("CustomColormap", StaticField).SetValue(null, XCreateColormap(display, root, info.Visual, 0));
                visualInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(XVisualInfo)));
                Marshal.StructureToPtr(info, visualInfo, false);
                x11 = (display, screen, root);
                try { base.CreateHandle(); }
                finally
                {
                    // Later windows of the program keep Mono's default visual.
                    driver.GetField("CustomVisual", StaticField).SetValue(null, IntPtr.Zero);
                    driver.GetField("CustomColormap", StaticField).SetValue(null, IntPtr.Zero);
                }
                return;
            }
            mode = Mode();
            base.CreateHandle();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            try
            {
                windowInfo = x11 is var (display, screen, root)
                    ? Utilities.CreateX11WindowInfo(display, screen, Handle, root, visualInfo)
                    : Utilities.CreateWindowsWindowInfo(Handle);
                var version = settings.APIVersion;
                // A compatibility context comes from the legacy creation call, which gives the
                // highest compatibility version the driver has; the version is checked below.
                var compatibility = settings.Profile == OpenTK.Windowing.Common.ContextProfile.Compatability;
                context = compatibility
                    ? new GraphicsContext(mode, windowInfo, 1, 0, GraphicsContextFlags.Default)
                    : new GraphicsContext(mode, windowInfo, version.Major, version.Minor, GraphicsContextFlags.Default);
                context.MakeCurrent(windowInfo);
                context.LoadAll();
                var text = OpenTK.Graphics.OpenGL4.GL.GetString(OpenTK.Graphics.OpenGL4.StringName.Version) ?? "";
                var number = text.Split(' ')[0].Split('.');
                if (number.Length < 2 || !int.TryParse(number[0], out var major) || !int.TryParse(number[1], out var minor)
                    || major * 100 + minor < version.Major * 100 + version.Minor)
                    throw new GraphicsContextException(
                        $"OpenGL {version.Major}.{version.Minor} is required, the driver gives \"{text}\".");
            }
            catch (Exception error)
            {
                context?.Dispose();
                context = null;
                creationError = error;
            }
            base.OnHandleCreated(e);
            // As in OpenTK.WinForms, a context that cannot be made fails the handle creation.
            if (creationError != null)
                throw new GLFWException("No OpenGL context could be made for the preview window: " + creationError.Message, creationError);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            context?.Dispose();
            context = null;
            windowInfo?.Dispose();
            windowInfo = null;
            if (visualInfo != IntPtr.Zero) { Marshal.FreeHGlobal(visualInfo); visualInfo = IntPtr.Zero; }
            base.OnHandleDestroyed(e);
        }

        protected override void OnResize(EventArgs e)
        {
            if (HasValidContext) context.Update(windowInfo);
            base.OnResize(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        private void RequireContext()
        {
            if (!IsHandleCreated) CreateControl();
            _ = Handle;
            if (!HasValidContext)
                throw new GLFWException(
                    "No OpenGL context could be made for the preview window"
                    + (creationError is null ? "." : ": " + creationError.Message), creationError);
        }

        private GraphicsMode Mode()
        {
            var mode = new GraphicsMode(
                new ColorFormat(settings.RedBits, settings.GreenBits, settings.BlueBits, settings.AlphaBits),
                settings.DepthBits, settings.StencilBits, settings.NumberOfSamples);
            if (X11Driver is null) return mode;
            // OpenTK's own X11 mode selector picks the nearest GLX mode and visual the server has.
            var selector = typeof(GraphicsMode).Assembly.GetType("OpenTK.Platform.X11.X11GraphicsMode", true);
            var arguments = new object[] { mode, IntPtr.Zero, IntPtr.Zero };
            return (GraphicsMode)selector.GetMethod("SelectGraphicsMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(Activator.CreateInstance(selector, true), arguments);
        }

        private static Type X11Driver =>
            Type.GetType("Mono.Runtime") != null && Environment.OSVersion.Platform == PlatformID.Unix
                ? Type.GetType(X11DriverType) : null;

        private const int VisualIdMask = 0x1;
        private const int VisualScreenMask = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        private struct XVisualInfo
        {
            public IntPtr Visual;
            public IntPtr VisualID;
            public int Screen;
            public int Depth;
            public int Class;
            public long RedMask;
            public long GreenMask;
            public long BlueMask;
            public int ColormapSize;
            public int BitsPerRgb;
        }

        [DllImport("libX11")]
        private static extern IntPtr XGetVisualInfo(IntPtr display, int mask, ref XVisualInfo template, out int count);

        [DllImport("libX11")]
        private static extern int XFree(IntPtr data);

        [DllImport("libX11")]
        private static extern IntPtr XCreateColormap(IntPtr display, IntPtr window, IntPtr visual, int alloc);
    }
}
