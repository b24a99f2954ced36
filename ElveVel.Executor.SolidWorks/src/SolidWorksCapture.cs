/*
 * Isolates the per-user SolidWorks journal folder for one run, calls SolidWorks objects by name
 * through reflection, measures part bodies, and holds the options for a native capture.
 * SwJournalScope.Begin takes a named mutex and writes a recovery record of the current registry
 * value. It then points the value at a fresh per-run folder. Dispose or RestoreAfterExit puts the
 * original back, and a later Begin uses a left-over record to repair an interrupted run.
 * SwLateBound wraps late-bound get, set and invoke calls, and SwMeasure turns bodies, mass
 * properties and extreme points into millimetre measurements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using ElveVel.Executor.Core;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// The SolidWorks journal folder is per-user HKCU state.  A run points it at
    /// its own unique child folder and restores the value it displaced when it is
    /// done.
    ///
    /// A machine-wide mutex guards reading, isolating, restoring and recovering the
    /// journal setting, so operations cannot race on the same registry value.
    ///
    /// While the original setting is displaced, a per-version recovery record lets
    /// the next run repair an interrupted restore.
    /// </summary>
    internal sealed class SwJournalScope : IDisposable
    {
        /// <summary>
        /// Registry value under the version's ExtReferences key; its data is the journal folder
        /// path SolidWorks uses.
        /// </summary>
        private const string ValueName = "SolidWorks Journal Folders";
        private readonly Mutex _mutex;
        private readonly RegistryKey _key;
        /// <summary>
        /// Displaced value and its registry kind, written back unchanged on restore so, for
        /// example, an ExpandString stays an ExpandString.
        /// </summary>
        private readonly object _original;
        private readonly RegistryValueKind _originalKind;
        private readonly Action<string> _log;
        private readonly string _registryPath;
        private readonly string _journalDir;
        private readonly string _recoveryPath;
        /// <summary>
        /// Makes a second Dispose a no-op, so it neither restores twice nor releases a mutex it no
        /// longer owns, which would throw.
        /// </summary>
        private bool _disposed;

        private SwJournalScope(
            Mutex mutex,
            RegistryKey key,
            object original,
            RegistryValueKind originalKind,
            string registryPath,
            string journalDir,
            string recoveryPath,
            Action<string> log)
        {
            _mutex = mutex;
            _key = key;
            _original = original;
            _originalKind = originalKind;
            _registryPath = registryPath;
            _journalDir = journalDir;
            _recoveryPath = recoveryPath;
            _log = log;
        }

        /// <summary>
        /// One recovery record per SOLIDWORKS year key.
        /// </summary>
        internal static string RecoveryPath(int year)
        {
            // For year 2023 this gives
            // LocalApplicationData\ElveVel\solidworks-journal-original-2023.txt; the invariant
            // culture keeps the year as plain digits.
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "ElveVel",
                "solidworks-journal-original-" + year.ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        /// <summary>
        /// Record format is the kind name, a newline, then the value text. A non-string value is
        /// written as empty text because "as string" yields null and concatenation treats null as
        /// empty.
        /// </summary>
        private static void WriteRecovery(
            string recoveryPath,
            object value,
            RegistryValueKind kind)
        {
            // The UTF-8 encoder without a BOM keeps the first line a bare enum name, so
            // Enum.TryParse in RecoverAbandoned can read it.
            Directory.CreateDirectory(Path.GetDirectoryName(recoveryPath));
            File.WriteAllText(
                recoveryPath,
                kind + "\n" + (value as string),
                new UTF8Encoding(false));
        }

        /// <summary>
        /// Only IOException is swallowed; other failures, such as denied access, still propagate to
        /// the caller.
        /// </summary>
        private static void DeleteRecovery(string recoveryPath)
        {
            try
            {
                if (File.Exists(recoveryPath)) File.Delete(recoveryPath);
            }
            catch (IOException)
            {
                // Do not mask the still-correct restore or the original failure.
            }
        }

        /// <summary>
        /// Runs under the mutex before a new isolation. A record is applied only while the live
        /// value is still a private journal folder, meaning an earlier redirect was never undone.
        /// Otherwise the record is stale and is only deleted.
        /// </summary>
        private static void RecoverAbandoned(
            RegistryKey key,
            string recoveryPath,
            Action<string> log)
        {
            string current = key.GetValue(
                ValueName,
                null,
                RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            if (!File.Exists(recoveryPath))
            {
                // With no year-specific record and no private folder in place, there is nothing to
                // repair.
                if (!JournalIsolation.IsPrivateJournalFolder(current)) return;

                // Compatibility only: older records have no year in their name;
                // use one only while the current value is a private journal folder.
                recoveryPath = Path.Combine(
                    Path.GetDirectoryName(recoveryPath),
                    "solidworks-journal-original.txt");
                if (!File.Exists(recoveryPath)) return;
            }

            // A split count of 2 keeps any newlines inside the saved value in lines[1].
            string[] lines = File.ReadAllText(recoveryPath)
                .Split(new[] { '\n' }, 2);
            RegistryValueKind kind = RegistryValueKind.String;
            // A malformed record is not applied to the registry, but it is still deleted below.
            bool shapeValid = lines.Length == 2 &&
                Enum.TryParse(lines[0], out kind);
            if (shapeValid &&
                JournalIsolation.IsPrivateJournalFolder(current))
            {
                key.SetValue(ValueName, lines[1], kind);
                log("recovered the SolidWorks journal setting an interrupted run " +
                    "left isolated (" + current + " -> " + lines[1] + ")");
            }
            DeleteRecovery(recoveryPath);
        }

        /// <summary>
        /// Refuse a capture-only run while a journal recovery record, current or
        /// older-format, exists next to the given recovery path.
        /// </summary>
        internal static void RefuseOutstandingRecovery(string recoveryPath)
        {
            // Older record name without a year; its presence also counts as outstanding.
            string serialEntry = Path.Combine(
                Path.GetDirectoryName(recoveryPath),
                "solidworks-journal-original.txt");
            // The year-specific record is checked first and is the one named in the message when
            // both exist.
            string outstanding = File.Exists(recoveryPath)
                ? recoveryPath
                : File.Exists(serialEntry) ? serialEntry : null;
            if (outstanding != null)
            {
                throw new SwExportFailure(
                    "solidworks_launch",
                    "a serial SolidWorks session's journal recovery record exists at " +
                    outstanding + "; a serial session is running or its interrupted " +
                    "state is not yet recovered (one normal serial operation recovers " +
                    "it), so the capture-only member refuses");
            }
        }

        /// <summary>
        /// Maps the executable's file major version to a release year, e.g. major 31 gives 2023.
        /// Majors outside 20 to 100 are rejected before any registry path is built.
        /// </summary>
        internal static int YearOf(string exePath)
        {
            int major = FileVersionInfo.GetVersionInfo(exePath).FileMajorPart;
            if (major < 20 || major > 100)
            {
                throw new SwExportFailure(
                    "solidworks_launch",
                    "unsupported SolidWorks file major version " + major);
            }
            return major + 1992;
        }

        /// <summary>
        /// Order matters: take the mutex, open the key writable, require the value, refuse cohort
        /// records, repair any abandoned run, snapshot the original, write the recovery record, and
        /// only then redirect. The two flags tell the catch block exactly which steps to undo.
        /// </summary>
        internal static SwJournalScope Begin(string runDir, string exePath, Action<string> log)
        {
            int year = YearOf(exePath);
            string registryPath =
                @"Software\SolidWorks\SOLIDWORKS " + year +
                @"\ExtReferences";
            string recoveryPath = RecoveryPath(year);
            // This handle stays owned for the scope's lifetime and is released only by Dispose or
            // by the failure path below.
            Mutex mutex = new Mutex(false, "Local\\CadAgentSolidWorksJournalLaunch");
            bool held = false;
            RegistryKey key = null;
            object original = null;
            RegistryValueKind originalKind = RegistryValueKind.String;
            bool setApplied = false;
            bool recoveryCaptured = false;
            try
            {
                try
                {
                    // Five minutes covers a slow shutdown of a previous operation
                    // without waiting forever.
                    held = mutex.WaitOne(TimeSpan.FromMinutes(5));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still owned by this thread once the exception is
                    // thrown; whatever the dead owner left is handled by RecoverAbandoned.
                    held = true;
                }
                if (!held)
                    throw new SwExportFailure("solidworks_launch", "timed out waiting to isolate the SolidWorks journal");

                key = Registry.CurrentUser.OpenSubKey(registryPath, true);
                // The value must already exist; this code never creates the setting.
                if (key == null || Array.IndexOf(key.GetValueNames(), ValueName) < 0)
                {
                    throw new SwExportFailure(
                        "solidworks_launch",
                        "SolidWorks journal setting unavailable at HKCU\\" + registryPath);
                }
                SwJournalCohort.RefuseCohortRecords(key, year, log);
                RecoverAbandoned(key, recoveryPath, log);
                original = key.GetValue(
                    ValueName,
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames);
                // The kind is read separately because GetValue returns only the data.
                originalKind = key.GetValueKind(ValueName);
                // The record is on disk before the registry changes at the SetValue below, so an
                // interruption after the switch always leaves a record for the next Begin.
                WriteRecovery(recoveryPath, original, originalKind);
                recoveryCaptured = true;

                // Every run gets its own child folder under its run directory.
                string journalDir = Path.GetFullPath(
                    Path.Combine(runDir, "journal-" + Guid.NewGuid().ToString("N")));
                Directory.CreateDirectory(journalDir);
                key.SetValue(ValueName, journalDir, RegistryValueKind.String);
                setApplied = true;
                log("isolated SolidWorks journal in " + journalDir);

                return new SwJournalScope(
                    mutex,
                    key,
                    original,
                    originalKind,
                    registryPath,
                    journalDir,
                    recoveryPath,
                    log);
            }
            catch
            {
                // Rollback undoes only the steps that happened. The finally block releases the key
                // and mutex even if rollback throws, and the rethrow surfaces the original failure
                // rather than a rollback error.
                try
                {
                    if (setApplied)
                        key.SetValue(ValueName, original, originalKind);
                    if (recoveryCaptured)
                        DeleteRecovery(recoveryPath);
                }
                finally
                {
                    if (key != null) key.Dispose();
                    if (held) mutex.ReleaseMutex();
                    mutex.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Writes the original back whatever the live value is now, then frees the key and the
        /// mutex taken in Begin. Mutex ownership is per thread, so this must run on the thread that
        /// called Begin. The recovery record is not deleted here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                _key.SetValue(ValueName, _original, _originalKind);
                _log("restored SolidWorks journal setting");
            }
            finally
            {
                _key.Dispose();
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
        }

        /// <summary>
        /// Reacquires the mutex through a new handle and reopens the key. It restores only if the
        /// live value still ends with this run's folder name ("journal-" plus its GUID), so a value
        /// changed since then is left alone. The recovery record is deleted in either case.
        /// </summary>
        internal void RestoreAfterExit()
        {
            using (Mutex mutex = new Mutex(false, "Local\\CadAgentSolidWorksJournalLaunch"))
            {
                bool held;
                try { held = mutex.WaitOne(TimeSpan.FromMinutes(5)); }
                catch (AbandonedMutexException) { held = true; }
                if (!held) throw new SwExportFailure("solidworks_launch", "timed out restoring the SolidWorks journal after exit");

                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_registryPath, true))
                    {
                        if (key == null)
                            throw new SwExportFailure(
                                "solidworks_launch",
                                "SolidWorks journal setting disappeared after exit");
                        string current = key.GetValue(ValueName) as string;
                        if (current != null && current.EndsWith(
                            Path.GetFileName(_journalDir),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            key.SetValue(ValueName, _original, _originalKind);
                            _log("restored SolidWorks journal setting after exit");
                        }
                        DeleteRecovery(_recoveryPath);
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Calls COM members by name through Type.InvokeMember. When the object is null or the call
    /// throws, each Try method returns false with an error text instead of throwing.
    /// </summary>
    internal static class SwLateBound
    {
        // Each call beats the current watchdog first, so a long late-bound call
        // still shows activity.
        public static bool TryGet(object com, string member, out object value, out string error)
        {
            value = null;
            error = null;
            if (com == null) { error = "no object"; return false; }
            try
            {
                SwWatchdog.BeatCurrent(null);
                value = com.GetType().InvokeMember(
                    member, System.Reflection.BindingFlags.GetProperty,
                    null, com, null);
                return true;
            }
            catch (Exception e) { error = Describe(e); return false; }
        }

        public static bool TrySet(object com, string member, object value, out string error)
        {
            error = null;
            if (com == null) { error = "no object"; return false; }
            try
            {
                SwWatchdog.BeatCurrent(null);
                com.GetType().InvokeMember(
                    member, System.Reflection.BindingFlags.SetProperty,
                    null, com, new object[] { value });
                return true;
            }
            catch (Exception e) { error = Describe(e); return false; }
        }

        public static bool TryInvoke(
            object com, string member, object[] args, out object result, out string error)
        {
            result = null;
            error = null;
            if (com == null) { error = "no object"; return false; }
            try
            {
                SwWatchdog.BeatCurrent(null);
                result = com.GetType().InvokeMember(
                    member, System.Reflection.BindingFlags.InvokeMethod,
                    null, com, args);
                return true;
            }
            catch (Exception e) { error = Describe(e); return false; }
        }

        /// <summary>
        /// Describes whether an object is reached through IDispatch or a typed RCW.
        /// </summary>
        public static string Route(object com)
        {
            // A bare __ComObject is reached through IDispatch; any other runtime type is a typed
            // wrapper, and the text states that the route there was not confirmed.
            if (com == null) return "no object";
            Type t = com.GetType();
            if (t.FullName == "System.__ComObject") return "IDispatch (System.__ComObject)";
            return "typed RCW " + t.FullName + " (IDispatch routing unverified)";
        }

        /// <summary>
        /// Produces entries such as "Name='Part1'; Mass=(COMException 0x...: ...)" in member order;
        /// a failing member does not stop the rest.
        /// </summary>
        public static string ReadAll(object com, IEnumerable<string> members)
        {
            List<string> parts = new List<string>();
            foreach (string member in members)
            {
                object value;
                string error;
                if (TryGet(com, member, out value, out error))
                    parts.Add(member + "=" + Format(value));
                else
                    parts.Add(member + "=(" + error + ")");
            }
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Doubles and floats use round-trip "R" invariant formatting so no digits are lost.
        /// Strings are quoted, and arrays are reduced to their length.
        /// </summary>
        private static string Format(object value)
        {
            if (value == null) return "null";
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            string text = value as string;
            if (text != null) return "'" + text + "'";
            Array array = value as Array;
            if (array != null) return "array[" + array.Length + "]";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// InvokeMember wraps the target's exception in TargetInvocationException, so the inner one
        /// is reported to show the real type, the HRESULT as eight uppercase hex digits, and the
        /// message.
        /// </summary>
        private static string Describe(Exception e)
        {
            Exception cause = e is System.Reflection.TargetInvocationException && e.InnerException != null
                ? e.InnerException : e;
            return cause.GetType().Name + " 0x" + cause.HResult.ToString("X8") + ": " + cause.Message;
        }
    }

    /// <summary>
    /// Measurement helpers for the native member: solid and sheet body counts,
    /// mass properties, and an extreme-point bounding box.  All outputs are
    /// millimetre based.
    /// </summary>
    public sealed class SwMeasure
    {
        private readonly ISldWorks _sw;
        private readonly Action<string> _log;

        public SwMeasure(ISldWorks sw, Action<string> log)
        {
            _sw = sw;
            _log = log;
        }

        /// <summary>
        /// The cast to IPartDoc throws InvalidCastException for a document that is not a part. The
        /// second GetBodies2 argument asks for visible bodies only.
        /// </summary>
        public object[] SolidBodies(IModelDoc2 doc)
        {
            IPartDoc part = (IPartDoc)doc;
            object raw = SwCom.Call(
                () => part.GetBodies2((int)swBodyType_e.swSolidBody, true), "GetBodies2(solid)", _log, 6);
            return SwCom.Objs(raw);
        }

        public object[] SheetBodies(IModelDoc2 doc)
        {
            IPartDoc part = (IPartDoc)doc;
            object raw = SwCom.Call(
                () => part.GetBodies2((int)swBodyType_e.swSheetBody, true), "GetBodies2(sheet)", _log, 6);
            return SwCom.Objs(raw);
        }

        /// <summary>
        /// Volume and centroid come from mass properties of the selected solids. Surface area adds
        /// up the solid mass-property area and every sheet-body face area. The bounding box comes
        /// from extreme points of all bodies.
        /// </summary>
        public MeasuredState Measure(IModelDoc2 doc)
        {
            ModelDocExtension ext = doc.Extension;
            const double m2mm = 1000.0;
            const double m3tommm = 1e9;
            const int higherAccuracy = 2;

            object[] solids = SolidBodies(doc);
            object[] sheets = SheetBodies(doc);

            double volumeMm3 = 0.0;
            double surfaceAreaMm2 = 0.0;
            Vec3 centroid = new Vec3(0, 0, 0);

            // With no solids, volume stays 0 and the centroid stays at the origin.
            if (solids.Length > 0)
            {
                doc.ClearSelection2(true);
                SelectionMgr selMgr = (SelectionMgr)doc.SelectionManager;
                bool first = true;
                foreach (object b in solids)
                {
                    IBody2 body = (IBody2)b;
                    // The first select passes append=false to replace any selection, and later
                    // ones append, so the mass property covers exactly these solids.
                    SwCom.Call(() => body.Select(!first, 0), "body select for mass", _log, 6);
                    first = false;
                }
                IMassProperty2 mp = (IMassProperty2)SwCom.Call(
                    () => (object)((IModelDocExtension)ext).CreateMassProperty2(),
                    "CreateMassProperty2", _log, 6);
                if (mp == null) throw new SwExportFailure("verify_failed", "CreateMassProperty2 returned null");
                // The level is read back because the setter may not take effect; a mismatch fails
                // the measurement rather than reporting lower-accuracy numbers.
                mp.AccuracyLevel = higherAccuracy;
                if (mp.AccuracyLevel != higherAccuracy)
                    throw new SwExportFailure("verify_failed", "mass properties refused higher accuracy");
                if (!SwCom.Call(() => mp.Recalculate(), "mass Recalculate", _log, 6))
                    throw new SwExportFailure("verify_failed", "mass properties could not be recalculated");

                // SolidWorks reports SI units: 1e-6 m³ becomes 1000 mm³, and 0.01 m² becomes 10000
                // mm² through the two 1000 factors.
                volumeMm3 = mp.Volume * m3tommm;
                surfaceAreaMm2 = mp.SurfaceArea * m2mm * m2mm;
                double[] com = SwCom.Dbls(mp.CenterOfMass);
                centroid = new Vec3(com[0] * 1000.0, com[1] * 1000.0, com[2] * 1000.0);
                // Clears the selection made for the mass calculation and releases the
                // mass-property wrapper.
                doc.ClearSelection2(true);
                Marshal.ReleaseComObject(mp);
            }

            foreach (object b in sheets)
            {
                IBody2 body = (IBody2)b;
                object raw = SwCom.Call(() => body.GetFaces(), "GetFaces", _log, 6);
                foreach (object f in SwCom.Objs(raw))
                    surfaceAreaMm2 += ((IFace2)f).GetArea() * m2mm * m2mm;
            }

            // Starting at the opposite extremes lets the first extreme point in each direction
            // replace the start value.
            Vec3 mn = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
            Vec3 mx = new Vec3(double.MinValue, double.MinValue, double.MinValue);
            // Six axis directions: +X yields the maximum X and -X the minimum X, and likewise for
            // Y and Z. Each probe updates only the coordinate it points along.
            double[][] dirs = new double[][] {
                new[] {1.0, 0, 0}, new[] {-1.0, 0, 0},
                new[] {0, 1.0, 0}, new[] {0, -1.0, 0},
                new[] {0, 0, 1.0}, new[] {0, 0, -1.0} };
            foreach (object b in solids.Concat(sheets))
            {
                IBody2 body = (IBody2)b;
                foreach (double[] d in dirs)
                {
                    double ox = 0, oy = 0, oz = 0;
                    bool ok = SwCom.Call(
                        () => body.GetExtremePoint(d[0], d[1], d[2], out ox, out oy, out oz),
                        "GetExtremePoint", _log, 6);
                    // A single failed probe fails the whole measurement and names the body.
                    if (!ok) throw new SwExportFailure("verify_failed", "GetExtremePoint failed for body " + body.Name);
                    Vec3 p = new Vec3(ox * 1000.0, oy * 1000.0, oz * 1000.0);
                    if (d[0] > 0) mx.X = Math.Max(mx.X, p.X); else if (d[0] < 0) mn.X = Math.Min(mn.X, p.X);
                    if (d[1] > 0) mx.Y = Math.Max(mx.Y, p.Y); else if (d[1] < 0) mn.Y = Math.Min(mn.Y, p.Y);
                    if (d[2] > 0) mx.Z = Math.Max(mx.Z, p.Z); else if (d[2] < 0) mn.Z = Math.Min(mn.Z, p.Z);
                }
            }

            // With no bodies the bounds would still be ±MaxValue, so they are reset to the origin.
            if (solids.Length + sheets.Length == 0)
            {
                mn = new Vec3(0, 0, 0);
                mx = new Vec3(0, 0, 0);
            }

            return new MeasuredState
            {
                VolumeMm3 = volumeMm3,
                BboxMin = mn,
                BboxMax = mx,
                Centroid = centroid,
                SolidCount = solids.Length,
                SurfaceBodyCount = sheets.Length,
                SurfaceAreaMm2 = surfaceAreaMm2
            };
        }
    }

    /// <summary>
    /// Plain option fields for a native capture; only the executable path has a default.
    /// </summary>
    public sealed class SwNativeCaptureOptions
    {
        /// <summary>
        /// Default SolidWorks executable path; Begin reads this file's version to find the registry
        /// year key.
        /// </summary>
        public string SolidWorksExe = "C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe";
        public string SourcePath;
        public string OutputDir;
        public string RunDir;
        public string ExecutorVersion;
        public Action<string> Log;
        public Action<NativeCaptureProgress> Progress;
    }

}
