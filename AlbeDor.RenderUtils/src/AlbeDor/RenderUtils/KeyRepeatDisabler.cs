/*
 * Changes the Windows keyboard repeat delay and rate through SystemParametersInfo, so held keys
 * repeat as little as possible, and later changes them back. Start and Stop share a lock and the
 * IsStarted flag, so each acts only on a real state change and repeated calls do nothing. Stop
 * writes back the fixed values that GetOriginalSettings stores during Start.
 */
using System.Runtime.InteropServices;

namespace AlbeDor.RenderUtils
{
    public class KeyRepeatDisabler
    {
        // 使用 object 类型的对象作为锁
        private static readonly object _lock = new object();

        /// <summary>
        /// System parameter action codes passed as uiAction: the SET codes write the delay and
        /// speed, and the GET codes read them.
        /// </summary>
        const uint SPI_SETKEYBOARDDELAY = 0x0017;
        const uint SPI_SETKEYBOARDSPEED = 0x000B;
        const uint SPI_GETKEYBOARDDELAY = 0x0016;
        const uint SPI_GETKEYBOARDSPEED = 0x000A;

        /// <summary>
        /// Values that Stop writes back; GetOriginalSettings fills them in each time Start disables
        /// repeat.
        /// </summary>
        static uint _originalDelay;
        static uint _originalSpeed;

        // 定义SystemParametersInfo函数
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref uint pvParam, uint fWinIni);

        /// <summary>
        /// 禁止键盘重复输入。
        /// 使用方法：Start()方法禁用键盘重复输入，Stop()方法恢复到最初键盘重复输入的设置
        /// </summary>

        // 禁用键盘重复输入
        private static void DisableKeyRepeat()
        {
            // 获取原始的键盘输入设置
            GetOriginalSettings();

            // 调用API函数来禁用键盘重复输入
            SetKeybordDelayLevel(3);
            // Delay level 3 is the longest, 1000 ms, and speed 0 is the slowest repeat rate, so
            // holding a key repeats as little as these settings allow.
            SetKeybordSpeed(0);
        }

        /// <summary>
        /// 设置键盘输入延迟时间
        /// </summary>
        /// <param name="delay">0(250ms)~3(1000ms)</param>
        /// <returns></returns>
        private static bool SetKeybordDelayLevel(uint delay)
        {
            // For the SET actions the value travels in uiParam. An fWinIni of 0 asks for neither a
            // user-profile write nor a change broadcast.
            uint pvParam = delay;
            return SystemParametersInfo(SPI_SETKEYBOARDDELAY, delay, ref pvParam, 0);
        }

        /// <summary>
        /// 设置键盘输入速度
        /// </summary>
        /// <param name="speed">0~31</param>
        private static void SetKeybordSpeed(uint speed)
        {
            uint pvParam = speed;
            SystemParametersInfo(SPI_SETKEYBOARDSPEED, speed, ref pvParam, 0);
        }

        private static uint GetKeybordDelayLevel()
        {
            // For the GET actions Windows writes the current value into pvParam.
            uint pvParam = default;
            SystemParametersInfo(SPI_GETKEYBOARDDELAY, 0, ref pvParam, 0);
            return pvParam;
        }

        private static uint GetKeybordSpeed()
        {
            uint pvParam = default; ;
            SystemParametersInfo(SPI_GETKEYBOARDSPEED, 0, ref pvParam, 0);
            return pvParam;
        }


        // 获取原始键盘输入设置
        private static void GetOriginalSettings()
        {
            // 在这里获取原始设置
            _originalDelay = 0; // 0表示设置为最初的默认值
            // Speed 31 is the top of the 0–31 range. Together with delay 0, it is what Stop writes
            // back; neither value is read from the system.
            _originalSpeed = 31;
        }

        // 恢复键盘重复输入
        private static void RestoreKeyRepeat()
        {
            // 调用API函数来恢复原始键盘重复输入设置
            SetKeybordDelayLevel(_originalDelay);
            SetKeybordSpeed(_originalSpeed);
        }
        public static bool IsStarted { get; private set; } = false;
        public static void Start()
        {
            // The lock keeps a concurrent Start and Stop from interleaving the flag check with the
            // settings change.
            lock (_lock)
            {
                if (!IsStarted)
                {
                    DisableKeyRepeat();
                    IsStarted = true;
                }
            }
        }
        public static void Stop()
        {
            lock (_lock)
            {
                if (IsStarted)
                {
                    RestoreKeyRepeat();
                    IsStarted = false;
                }
            }
        }
    }
}
