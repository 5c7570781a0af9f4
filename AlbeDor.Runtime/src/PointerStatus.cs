/*
 * Holds the latest pointer press, move, release and wheel positions, the wheel delta and the
 * button state as plain settable properties.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public class PointerStatus
    {
        public Vector2 PressedPosition { get; set; }
        public Vector2 MovedPosition { get; set; }
        public Vector2 ReleasedPosition { get; set; }
        public Vector2 WheelPosition { get; set; }
        public Vector2 WheelDelta { get; set; }
        public PointerButtons Buttons { get; set; }
    }
}
