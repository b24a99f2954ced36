using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ElveVel.Executor.Core;
using SWC = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// The autostart-guard contract: serialize SolidWorks users, snapshot their toggle +
    /// integer preferences, install unattended values, restore the snapshot on job end — and on crash
    /// recovery restore any snapshot left behind by a crashed prior session.
    /// </summary>
    public sealed class SwPrefGuard : IDisposable
    {
        private readonly SWC.ISldWorks _sw;
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so only guards in the
        /// same session are serialized.
        /// </summary>
        private const string Mutex = @"Local\CadAgentSolidWorksPreferences";
        private readonly string _file;
        private readonly Mutex _mutex;
        private readonly int[] _toggles, _ints;
        private readonly Dictionary<int, bool> _savedT = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> _savedI = new Dictionary<int, int>();
        // Restore state, guarded by _restoreLock:
        private readonly HashSet<int> _restoredT = new HashSet<int>();
        private readonly HashSet<int> _restoredI = new HashSet<int>();
        private readonly object _restoreLock = new object();
        private readonly Action<string> _log;
        private bool _released;

        /// <summary>The PreferenceSnapshot transaction file (per-user LocalApplicationData).</summary>
        public static string SnapshotPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElveVel", "solidworks-pref-snapshot.txt");

        /// <summary>
        /// Blocks up to five minutes for the cross-process mutex. On success the guard owns it
        /// until Dispose. On any failure it is released and disposed before the exception
        /// propagates.
        /// </summary>
        public SwPrefGuard(SWC.ISldWorks sw, string file, IEnumerable<int> toggles, IEnumerable<int> ints,
                           Action<string> logger = null)
        {
            _sw = sw; _file = file;
            _log = logger ?? (_ => { });
            // Copied once so later changes to the caller's sequences cannot change which
            // preferences are recovered, captured or restored.
            _toggles = new List<int>(toggles).ToArray();
            _ints = new List<int>(ints).ToArray();
            _mutex = new Mutex(false, Mutex);
            bool got = false;
            try
            {
                try { got = _mutex.WaitOne(TimeSpan.FromMinutes(5)); }
                catch (AbandonedMutexException) { got = true; /* previous session crashed; we now own it */ }
                // Thrown with got false, so the catch below disposes the mutex without releasing
                // it.
                if (!got) throw new SwExportFailure("solidworks_preferences", "timed out waiting to protect SolidWorks preferences");

                // Crash recovery: a snapshot left by a prior (crashed) session holds the TRUE owner
                // state — restore it before capturing, or we'd snapshot our own stale changes.
                if (PreferenceSnapshot.RestoreOutstanding(_file, _toggles, _ints,
                        (id, v) => SwCom.Call(() => { _sw.SetUserPreferenceToggle(id, v); }, "recover preference toggle " + id, _log),
                        (id, v) =>
                        {
                            // Unlike the toggle path, a false result here aborts the claim.
                            if (!SwCom.Call(() => _sw.SetUserPreferenceIntegerValue(id, v), "recover preference int " + id, _log))
                                throw new SwExportFailure("solidworks_preferences", "failed to recover preference int " + id);
                        }))
                    _log("restored operator preferences from " + _file);

                // Captured only after recovery, so the snapshot holds the operator's values rather
                // than leftovers from a crashed run.
                var snap = PreferenceSnapshot.Capture(_toggles, _ints, _sw.GetUserPreferenceToggle, _sw.GetUserPreferenceIntegerValue);
                foreach (var kv in snap.Toggles) _savedT[kv.Key] = kv.Value;
                foreach (var kv in snap.Integers) _savedI[kv.Key] = kv.Value;
                // The file must exist before ApplyUnattended runs, so a crash between the two can
                // still be undone on the next claim.
                snap.Persist(_file);   // failure here aborts the claim (we hold the mutex)
            }
            catch
            {
                // ReleaseMutex throws on a mutex this thread does not own, hence the got check.
                if (got) _mutex.ReleaseMutex();
                _mutex.Dispose();
                throw;
            }
        }

        /// <summary>The unattended values: no startup, rollback or auto-recovery dialogs.</summary>
        public void ApplyUnattended(Action<string> log)
        {
            SwCom.Call(() =>
            {
                _sw.SetUserPreferenceToggle(10, false);
                _sw.SetUserPreferenceToggle(96, false);
                _sw.SetUserPreferenceToggle(100, false);
                _sw.SetUserPreferenceToggle(77, false);
                _sw.SetUserPreferenceIntegerValue(306, 2);
                _sw.SetUserPreferenceToggle(329, false);
                _sw.SetUserPreferenceToggle(249, false);
                _sw.SetUserPreferenceToggle(9, false);
                _sw.SetUserPreferenceToggle(95, false);
                _sw.SetUserPreferenceToggle(278, false);
                _sw.SetUserPreferenceToggle(290, true);
                _sw.SetUserPreferenceToggle(691, false);
                _sw.SetUserPreferenceToggle(220, false);
                // Neutral-import knit options; we set them and verify they stuck.
                _sw.SetUserPreferenceToggle(686, true);
                // The setter's return value alone is not trusted; both values are read back, and
                // any mismatch throws.
                if (!_sw.SetUserPreferenceIntegerValue(577, 0) || _sw.GetUserPreferenceIntegerValue(577) != 0 || !_sw.GetUserPreferenceToggle(686))
                    throw new SwExportFailure("solidworks_preferences", "SolidWorks refused the neutral-import knit options");
                _sw.SetUserPreferenceIntegerValue(75, 214);
            }, "set unattended prefs", log);
        }

        /// <summary>Restore the snapshot (final results + failure paths); the mutex is released at Dispose.</summary>
        public int RestoreValues()
        {
            // Serialized with ResumeUnattended.
            lock (_restoreLock)
            {
                if (_released) return 0;   // mutex already released; never restore un-owned
                return RestoreValuesLocked();
            }
        }

        /// <summary>
        /// Caller must hold _restoreLock. Returns the number of values not restored in this pass.
        /// Example: with 3 toggles where one set throws, it returns 1 and keeps the file, and the
        /// next call retries only that toggle.
        /// </summary>
        private int RestoreValuesLocked()
        {
            int failed = 0;
            // Retry only failed/unrestored values. The file is deleted only when every value was
            // confirmed; a failure leaves it for crash recovery.
            int newly = 0;
            foreach (var kv in _savedT)
            {
                if (_restoredT.Contains(kv.Key)) continue;
                try { _sw.SetUserPreferenceToggle(kv.Key, kv.Value); _restoredT.Add(kv.Key); newly++; }
                catch (Exception e) { failed++; _log("preference restore failed for toggle " + kv.Key + ": " + e.Message); }
            }
            foreach (var kv in _savedI)
            {
                if (_restoredI.Contains(kv.Key)) continue;
                try
                {
                    // A refused set counts as a failure just like an exception, so the key stays
                    // eligible for retry.
                    if (!_sw.SetUserPreferenceIntegerValue(kv.Key, kv.Value)) throw new SwExportFailure("solidworks_preferences", "SolidWorks refused the value");
                    _restoredI.Add(kv.Key); newly++;
                }
                catch (Exception e) { failed++; _log("preference restore failed for int " + kv.Key + ": " + e.Message); }
            }
            // newly counts only this pass; if the file is already gone, nothing is logged.
            if (failed > 0)
                _log("WARNING: " + failed + " operator preference(s) were NOT restored; the snapshot is at " + _file);
            else if (File.Exists(_file))
            { File.Delete(_file); _log("restored " + newly + " operator preference(s)"); }
            return failed;
        }

        /// <summary>
        /// Re-apply the unattended values after having restored them. The original operator
        /// snapshot is kept (persisted back if a restore already deleted it) and the restored
        /// sets are cleared. Serialized with RestoreValues.
        /// </summary>
        public void ResumeUnattended()
        {
            lock (_restoreLock)
            {
                if (_released) return;
                // A full restore deletes the file; it is rewritten from memory so crash recovery
                // still has the operator values once unattended values are back in place.
                if (!File.Exists(_file))
                {
                    var snap = new PreferenceSnapshot();
                    foreach (var kv in _savedT) snap.Toggles.Add(kv.Key, kv.Value);
                    foreach (var kv in _savedI) snap.Integers.Add(kv.Key, kv.Value);
                    snap.Persist(_file);
                }
                // Cleared so the next restore writes every saved value again.
                _restoredT.Clear();
                _restoredI.Clear();
                ApplyUnattended(_log);
            }
        }

        /// <summary>
        /// The finally releases the mutex even if the restore throws. _released makes later
        /// RestoreValues and ResumeUnattended calls no-ops. A mutex is thread-affine, so this must
        /// run on the constructing thread.
        /// </summary>
        public void Dispose()
        {
            lock (_restoreLock)
            {
                if (_released) return;
                try { RestoreValuesLocked(); }
                finally { _released = true; _mutex.ReleaseMutex(); _mutex.Dispose(); }
            }
        }

    }
}
