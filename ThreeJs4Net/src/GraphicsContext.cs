/*
 * Adapts a caller-supplied delegate to IGraphicsContext: IsCurrent invokes it on every read, and
 * this class never raises RenderFrame.
 */
using System;

namespace ThreeJs4Net
{
    public class GraphicsContext : IGraphicsContext
    {
        private readonly Func<bool> isCurrent;

        public GraphicsContext(Func<bool> isCurrent)
        {
            this.isCurrent = isCurrent;
        }

        public bool IsCurrent => this.isCurrent.Invoke();

#pragma warning disable CS0067
        public event EventHandler<FrameEventArgs> RenderFrame;
#pragma warning restore CS0067
    }
}
