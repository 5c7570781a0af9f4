/*
 * Event data that carries one elapsed-time value, which code outside this assembly can read but
 * not set.
 */
using System;

namespace ThreeJs4Net
{
    public class FrameEventArgs : EventArgs
    {
        private double elapsed;

        public double Time
        {
            get { return elapsed; }
            internal set { elapsed = value; }
        }

        public FrameEventArgs()
        {
        }

        public FrameEventArgs(double elapsed)
        {
            Time = elapsed;
        }
    }
}
