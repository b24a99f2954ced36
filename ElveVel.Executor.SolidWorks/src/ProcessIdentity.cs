/*
 * Identifies processes by process ID plus creation time, so a reused ID is not mistaken for the
 * original process, and can kill a process through the handle it was launched with.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks {
  internal static class ProcessIdentity {
    const uint ProcessQueryLimitedInformation = 0x1000;
    const int ErrorInvalidParameter = 87;
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr h, out long c, out long e, out long k, out long u);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateProcess(IntPtr h, uint code);
    internal static void TerminateRetained(Process process) {
      // Kills through the Process object's own handle rather than reopening by ID.
      if (!TerminateProcess(process.Handle, 71)) throw new InvalidOperationException("TerminateProcess failed on the retained launch handle: " + Marshal.GetLastWin32Error());
    }
    public static CohortLiveness Probe(int pid, long creationFiletime) {
      IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
      // Error 87 from OpenProcess is taken as no process with this ID; any other open failure,
      // such as access denial, is reported as Unavailable.
      if (h == IntPtr.Zero) return Marshal.GetLastWin32Error() == ErrorInvalidParameter ? CohortLiveness.Absent : CohortLiveness.Unavailable;
      try {
        long c,e,k,u; if (!GetProcessTimes(h,out c,out e,out k,out u)) return CohortLiveness.Unavailable;
        // A differing creation time means the ID now belongs to another process.
        if (c != creationFiletime) return CohortLiveness.Absent;
        // A nonzero exit time is taken as exited.
        return e == 0 ? CohortLiveness.Running : CohortLiveness.Absent;
      } finally { CloseHandle(h); }
    }
    public static long CurrentCreationFiletime() { return RawCreationFiletime(Process.GetCurrentProcess().Handle); }
    public static long CreationFiletime(Process process) { return RawCreationFiletime(process.Handle); }
    /// <summary>
    /// Unlike Probe, a failed time query throws here instead of returning a status.
    /// </summary>
    public static long RawCreationFiletime(IntPtr processHandle) { long c,e,k,u; if(!GetProcessTimes(processHandle,out c,out e,out k,out u))throw new InvalidOperationException("GetProcessTimes failed for a process identity probe: "+Marshal.GetLastWin32Error()); return c; }
  }
}
