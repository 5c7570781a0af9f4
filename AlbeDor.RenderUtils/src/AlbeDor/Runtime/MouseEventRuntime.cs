/*
 * Mouse event data: position, button, click count, modifier keys, scroll deltas and a cancel flag.
 * Location reuses one stored vector that is refreshed from X and Y on every read.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime;

public class MouseEventRuntime
{
    /// <summary>
    /// 是否取消操作
    /// </summary>
    public bool Cancel { get; set; }
    public LcKeyModifiers KeyModifiers { get; set; }
    public LcMouseButtons Button { get; set; }
    public int Clicks { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// 滚轮滚动的矢量值
    /// </summary>
    public float DeltaY { get; set; }
    public float DeltaX { get; set; }
    /// <summary>
    /// 滚轮滚动的矢量值
    /// </summary>
    public float DeltaWheel { get; set; }
    Vector2 location = new Vector2();
    /// <summary>
    /// Each read first writes the current X and Y into the stored vector.
    /// </summary>
    public Vector2 Location => location.Set(X, Y);

    public MouseEventRuntime Clone()
    {
        // Cancel is not copied, so the clone starts with Cancel false.
        return new MouseEventRuntime
        {
            KeyModifiers = this.KeyModifiers,
            Button = this.Button,
            X = this.X,
            Y = this.Y,
            DeltaX = this.DeltaX,
            DeltaY = this.DeltaY,
            DeltaWheel = this.DeltaWheel,
            location = location.Clone(),
            Clicks = this.Clicks,
        };
    }
}
