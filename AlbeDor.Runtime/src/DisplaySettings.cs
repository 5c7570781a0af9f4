/*
 * Holds display settings for the cursor, the marker display, the edit state, the model gray fade
 * and element colors. Most setters store the value and then raise a static Action<int,int> event
 * with the previous and the new value. ModelGrayFadeIntensity instead clamps to 0–90 and raises
 * its event only on a real change. ViewEleColor and ViewEleEdgeColor are plain properties with no
 * event.
 */
using System;
namespace AlbeDor.Runtime
{
    public class DisplaySettings
    {
        // 光标大小
        public int CursorSize
        {
            get => cursorSize;
            // Keeps the previous value before assigning so handlers receive (old, new). The event
            // fires on every set, even when the value does not change.
            set
            {
                var tmp = cursorSize;
                cursorSize = value;
                CursorSizeChangedEvent?.Invoke(tmp, cursorSize);
            }
        }
        private int cursorSize = 100;
        //远的标记显示控制设置
        public int ERDisplay
        {
            get => eRDisplay;
            set
            {
                var tmp = eRDisplay;
                eRDisplay = value;
                ERDisplayChangedEvent?.Invoke(tmp, eRDisplay);
            }
        }
        /// <summary>
        /// The events are static, so a handler hears changes from every DisplaySettings instance
        /// and cannot tell which one changed.
        /// </summary>
        public static event Action<int, int> ERDisplayChangedEvent;
        private int eRDisplay = 50;
        public int InEdit
        {
            get => inEdit;
            set
            {
                var tmp = inEdit;
                inEdit = value;
                InEditChangedEvent?.Invoke(tmp, inEdit);
            }
        }
        public static event Action<int, int> CursorSizeChangedEvent;


        public static event Action<int, int> InEditChangedEvent;
        private int inEdit = 70;

        // 模型灰显程度（0-90，建议用于灰化非当前编辑元素）
        public int ModelGrayFadeIntensity
        {
            get => modelGrayFadeIntensity;
            set
            {
                // Clamps into 0..90 before comparing, so 120 stores 90 and -5 stores 0.
                int newValue = Math.Max(0, Math.Min(90, value));
                // The comparison uses the clamped value, so setting 95 when the value is already
                // 90 raises no event.
                if (modelGrayFadeIntensity != newValue)
                {
                    int oldValue = modelGrayFadeIntensity;
                    modelGrayFadeIntensity = newValue;
                    ModelGrayFadeIntensityChangedEvent?.Invoke(oldValue, modelGrayFadeIntensity);
                }
            }
        }
        public static event Action<int, int> ModelGrayFadeIntensityChangedEvent;
        private int modelGrayFadeIntensity = 70;

        public int ViewEleColor { get; set; } = 0x008080;  // 视图图元名字颜色
        public int ViewEleEdgeColor { get; set; } = 0x0000FF; // 视图图元名字轮廓颜色
        public int BackGround2dColor
        {
            get => _backGround2dColor;
            set
            {
                var tmp = _backGround2dColor;
                _backGround2dColor = value;
                BackGround2dColorChangedEvent?.Invoke(tmp, value);
            }
        }
        public static event Action<int, int> BackGround2dColorChangedEvent;
        /// <summary>
        /// Has no initializer, so the 2D background color starts at 0.
        /// </summary>
        private int _backGround2dColor;
    }
}
