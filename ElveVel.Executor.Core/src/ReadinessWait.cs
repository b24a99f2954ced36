/*
 * Polls a readiness probe until it succeeds, the watched process exits, or the timeout runs out,
 * and reports which happened along with the elapsed time and the last probe exception.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ElveVel.Executor.Core
{
    public static class ReadinessWait
    {
        public sealed class Result
        {
            public bool Ready;
            public bool Exited;
            public double ElapsedSeconds;
            public Exception LastProbeError;
        }

        public static Result UntilReady(Func<bool> isReady, Func<bool> hasExited,
            TimeSpan timeout, Action sleep = null)
        {
            if (isReady == null) throw new ArgumentNullException(nameof(isReady));
            if (hasExited == null) throw new ArgumentNullException(nameof(hasExited));
            if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
            var clock = Stopwatch.StartNew();
            var result = new Result();
            // A zero timeout skips the loop, leaving Ready and Exited both false. The check runs
            // only here, so the last sleep can push the elapsed time past the timeout.
            while (clock.Elapsed < timeout)
            {
                if (hasExited()) { result.Exited = true; break; }
                try
                {
                    if (isReady())
                    {
                        // Rechecked after success, so a probe that answered just before exit is
                        // reported as Exited, not Ready.
                        result.Exited = hasExited();
                        result.Ready = !result.Exited;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A throwing probe counts as not ready; polling continues and only the latest
                    // exception is kept.
                    result.LastProbeError = e;
                }
                if (hasExited()) { result.Exited = true; break; }
                (sleep ?? (() => Thread.Sleep(500)))();
            }
            result.ElapsedSeconds = clock.Elapsed.TotalSeconds;
            return result;
        }
    }
}
