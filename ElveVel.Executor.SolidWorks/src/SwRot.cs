using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ElveVel.Executor.Core;
using SWC = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// ROT bind by exact ProcId, and the startup wait. The ROT moniker display name
    /// "SolidWorks_PID_&lt;pid&gt;" identifies the owned session.
    /// </summary>
    public static class SwRot
    {
        /// <summary>
        /// Both return an HRESULT; 0 is S_OK.
        /// </summary>
        [DllImport("ole32.dll")] private static extern int GetRunningObjectTable(uint reserved, out IRunningObjectTable prot);
        [DllImport("ole32.dll")] private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

        private static System.Collections.Generic.List<IMoniker> EnumMonikers(IRunningObjectTable rot)
        {
            var list = new System.Collections.Generic.List<IMoniker>();
            rot.EnumRunning(out IEnumMoniker e);
            e.Reset();
            var m = new IMoniker[1];
            // Next returns non-zero at the end of the list; m[0] is cleared so an entry is never
            // added twice.
            while (e.Next(1, m, IntPtr.Zero) == 0 && m[0] != null) { list.Add(m[0]); m[0] = null; }
            return list;
        }

        /// <summary>
        /// Polls the ROT about once a second and returns null on timeout instead of throwing; poll
        /// errors are logged and retried. The timeout is checked after each poll, so at least one
        /// poll always runs.
        /// </summary>
        public static SWC.ISldWorks BindByPid(int pid, int timeoutMs, Action<string> log)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    if (GetRunningObjectTable(0, out var rot) == 0)
                    {
                        foreach (var mk in EnumMonikers(rot))
                        {
                            // A fresh bind context per moniker, released on both the match and
                            // no-match paths.
                            CreateBindCtx(0, out var bc);
                            mk.GetDisplayName(bc, null, out var name);
                            // Exact comparison, so pid 12 never binds to "SolidWorks_PID_123".
                            if (name == "SolidWorks_PID_" + pid)
                            {
                                rot.GetObject(mk, out var obj);
                                // A matching name whose object is not ISldWorks is skipped and
                                // retried on a later poll.
                                if (obj is SWC.ISldWorks isw)
                                {
                                    log("ROT bind after " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
                                    Marshal.ReleaseComObject(bc);
                                    return isw;
                                }
                            }
                            Marshal.ReleaseComObject(bc);
                        }
                    }
                }
                catch (Exception e) { log("ROT poll error: " + e.Message); }
                if (sw.ElapsedMilliseconds >= timeoutMs) return null;
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Wait for StartupProcessCompleted. A dead owner (<paramref name="owner"/> exited) is a
        /// distinct failure with its exit code rather than scanning the whole timeout. Returns the
        /// elapsed seconds; throws <see cref="SwExportFailure"/> on owner death or timeout. The
        /// caller still owns the session and must dispose it on any failure.
        /// </summary>
        public static double WaitStartup(SWC.ISldWorks sw, Process owner, int timeoutS, Action<string> log)
        {
            // Stops early when the owner exits instead of waiting out the whole timeout.
            var r = ReadinessWait.UntilReady(() => sw.StartupProcessCompleted, () => owner.HasExited,
                TimeSpan.FromSeconds(timeoutS));
            if (r.Ready) { log("StartupProcessCompleted after " + r.ElapsedSeconds.ToString("0.0") + " s"); return r.ElapsedSeconds; }
            string comErr = r.LastProbeError == null ? "none"
                : r.LastProbeError.GetType().Name + " (HRESULT 0x" + r.LastProbeError.HResult.ToString("X8") + "): " + r.LastProbeError.Message;
            if (r.Exited)
            {
                // ExitCode may throw InvalidOperationException if it cannot be read;
                // report that instead of faking an exit code.
                string code;
                try { code = owner.ExitCode.ToString(); } catch (Exception e) { code = "unavailable (" + e.GetType().Name + ")"; }
                var msg = "owned SLDWORKS pid " + owner.Id + " exited during startup after " + r.ElapsedSeconds.ToString("0.0") +
                          " s, code " + code + "; last StartupProcessCompleted COM error: " + comErr;
                log(msg);
                // A separate failure code from the timeout below distinguishes a dead process from
                // one that never finished starting.
                throw new SwExportFailure("solidworks_launch", msg);
            }
            var t = "StartupProcessCompleted did not become true for owned SLDWORKS pid " + owner.Id + " within " + timeoutS + " s; last COM error: " + comErr;
            log(t);
            throw new SwExportFailure("solidworks_bind", t);
        }
    }
}
