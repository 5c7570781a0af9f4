/*
 * Holds drafting settings. The snap aperture size defaults to 25, and every set raises the static
 * SnapApertureChangedEvent with the old and new values, even when they are equal.
 */
namespace AlbeDor.Runtime
{
    // 制图设置 (捕捉/自动对象捕捉，其他固定参数设置)
    public class DraftingSettings
    {
        public int SnapApertureSize
        {
            get => snapApertureSize;
            set
            {
                var tmp = snapApertureSize;
                snapApertureSize = value;
                SnapApertureChangedEvent?.Invoke(tmp, snapApertureSize);
            }
        }
        public static event System.Action<int,int> SnapApertureChangedEvent;
        private int snapApertureSize = 25;
    }
}
