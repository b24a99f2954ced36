/*
 * Times the successive phases of building one sketch. Each Mark logs the time since construction
 * or since the previous Mark, restarts the stopwatch and sends a watchdog beat, so consecutive
 * calls measure back-to-back intervals.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    internal sealed class SketchPhaseTimer
    {
        private readonly Action<string> _log;
        private readonly string _sketch;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public SketchPhaseTimer(Action<string> log, string sketch)
        {
            _log = log;
            _sketch = sketch;
        }

        public void Mark(string phase, int items)
        {
            // The invariant culture keeps the decimal point as '.' in every locale, for example
            // 1.5 seconds prints as "1.50".
            _log("sketch " + _sketch + ": " + phase + " (" + items + ") took "
                + _watch.Elapsed.TotalSeconds.ToString("0.00",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " s");
            // Restarting after logging makes the next Mark report only its own phase and not a
            // running total.
            _watch.Restart();
            SwWatchdog.BeatCurrent("sketch " + _sketch + " " + phase);
        }
    }
}
