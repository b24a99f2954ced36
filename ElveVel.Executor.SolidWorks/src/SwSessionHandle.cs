/*
 * Lists the direct child processes of a given pid from a Toolhelp process snapshot, and defines
 * the record that holds an owned SolidWorks session. Children opens the snapshot, ReadChildren
 * walks its entries, and the snapshot handle is closed even if the walk throws. Each child is
 * returned as "exe:pid". A failed snapshot or an interrupted walk gives null rather than a partial
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SWConst = SolidWorks.Interop.swconst;
using SWApp = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    internal static class ProcessTree
    {
        private const uint SnapshotFlags = 0x00000002;

        /// <summary>
        /// Field order, sequential layout, Unicode strings and the 260-character name must match
        /// the native entry structure read by Process32FirstW and Process32NextW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>Direct children only; null when the snapshot itself is unreadable.</summary>
        public static List<string> Children(int parentPid)
        {
            IntPtr snap = CreateToolhelp32Snapshot(SnapshotFlags, 0);
            // Both a zero handle and the invalid-handle value -1 mean no snapshot was taken, so
            // there is nothing to close.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1))
            {
                return null;
            }
            try
            {
                return ReadChildren(snap, parentPid);
            }
            finally
            {
                CloseHandle(snap);
            }
        }

        private static List<string> ReadChildren(IntPtr snapshot, int parentPid)
        {
            var out_ = new List<string>();
            // dwSize must be set to the managed struct's marshalled size before the first call, or
            // the native walk does not fill the entry.
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf(typeof(ProcessEntry32)) };
            bool haveEntry = Process32FirstW(snapshot, ref entry);
            while (haveEntry)
            {
                // An entry that names itself as its own parent is not counted as a child.
                if ((int)entry.th32ParentProcessID == parentPid && (int)entry.th32ProcessID != parentPid)
                {
                    out_.Add(entry.szExeFile + ":" + entry.th32ProcessID);
                }
                haveEntry = Process32NextW(snapshot, ref entry);
            }
            int error = Marshal.GetLastWin32Error();
            return error == 18 ? out_ : null; // ERROR_NO_MORE_FILES ends a clean walk; anything else is unreadable
        }
    }

    /// <summary>
    /// An owned SolidWorks session: the COM application, its process, and how long it took to start.
    /// </summary>
    public sealed class SwSessionHandle
    {
        // Owned session.
        public SWApp.ISldWorks Sw;
        /// <summary>
        /// ReadOwned compares this pid with the COM object's reported process id to detect a
        /// changed session.
        /// </summary>
        public int Pid;              // the sldworks.exe pid
        /// <summary>
        /// ReadOwned refuses to read when this is null or the process has exited.
        /// </summary>
        public Process Proc;         // the live handle onto that pid
        public long? CreationFileTime; // ownership check evidence
        public double RotSeconds;
        public double StartupSeconds;

        public KillOnCloseJob Job;
    }
}
