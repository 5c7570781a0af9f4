/*
 * Accumulates elapsed time and a start count for named stages of the hatch code, and reports or
 * clears them as a group. Stop only pauses the stopwatch, so time adds up across repeated
 * Start/Stop pairs until Reset. The static HatchResult and HatchReset reach the shared timers held
 * as static fields of HatchTools and HatchSweepLine, so every caller in the process sees and
 * clears the same totals.
 */
using System.Diagnostics;

namespace AlbeDor.MathLib.Hatch
{
    public class DebugTimer
    {
        private Stopwatch timer;
        private string title;
        /// <summary>
        /// Number of Start calls since construction or the last Reset; ApplyResult uses zero to
        /// leave a timer out of the report.
        /// </summary>
        private int call = 0;

        public DebugTimer(string t)
        {
            timer = new Stopwatch();
            title = t;
            call = 0;
        }

        public void Start()
        {
            timer.Start();
            // The count goes up on every Start, even when the stopwatch is already running.
            call++;
        }
        public void Stop()
        {
            timer.Stop();
        }

        public void Reset()
        {
            timer.Reset();
            call = 0;
        }

        public string Result()
        {
            // Milliseconds divided by 1000.0 give seconds with a fraction, e.g. 1500 ms gives "1.5
            // sec"; ToString follows the current culture's decimal separator.
            return title + ": " + (timer.ElapsedMilliseconds / 1000.0).ToString() + " sec with " + call.ToString() + " calls";
        }

        static private string ApplyResult(DebugTimer timer)
        {
            // A timer that was never started since its last reset adds an empty string, so the
            // report lists only stages that ran.
            return timer.call > 0 ? timer.Result() + "\n" : "";
        }

        static public string HatchResult()
        {
            // Blank lines separate the four groups of timers in the report.
            string log = "";
            log += "\n";
            log += ApplyResult(HatchTools.step1);
            log += ApplyResult(HatchTools.step2);
            log += ApplyResult(HatchTools.step3);
            log += ApplyResult(HatchTools.step4);
            log += ApplyResult(HatchTools.step5);
            log += "\n";
            log += ApplyResult(HatchSweepLine.sw_step1);
            log += ApplyResult(HatchSweepLine.sw_step2);
            log += ApplyResult(HatchSweepLine.sw_step3);
            log += ApplyResult(HatchSweepLine.sw_stepTotal);
            log += "\n";
            log += ApplyResult(HatchSweepLine.int_step1);
            log += ApplyResult(HatchSweepLine.int_step2);
            log += ApplyResult(HatchSweepLine.int_step3);
            log += ApplyResult(HatchSweepLine.int_stepTotal);
            log += "\n";
            log += ApplyResult(HatchTools.eng_step1);
            log += ApplyResult(HatchTools.eng_step2);
            log += ApplyResult(HatchTools.eng_step3);
            log += ApplyResult(HatchTools.eng_step4);
            return log;
        }
        /// <summary>
        /// Clears both elapsed time and call count of every timer that HatchResult reports, so a
        /// later report covers only work done after this call.
        /// </summary>
        static public void HatchReset()
        {
            HatchTools.step1.Reset();
            HatchTools.step2.Reset();
            HatchTools.step3.Reset();
            HatchTools.step4.Reset();
            HatchTools.step5.Reset();

            HatchSweepLine.sw_step1.Reset();
            HatchSweepLine.sw_step2.Reset();
            HatchSweepLine.sw_step3.Reset();
            HatchSweepLine.sw_stepTotal.Reset();

            HatchSweepLine.int_step1.Reset();
            HatchSweepLine.int_step2.Reset();
            HatchSweepLine.int_step3.Reset();
            HatchSweepLine.int_stepTotal.Reset();

            HatchTools.eng_step1.Reset();
            HatchTools.eng_step2.Reset();
            HatchTools.eng_step3.Reset();
            HatchTools.eng_step4.Reset();
        }
    }
}
