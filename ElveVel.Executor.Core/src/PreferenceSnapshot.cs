using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Crash-recoverable native preference state. Every value is read in the SAME native
    /// call. Unit measurements are whole units, double metres, double radians, or double
    /// seconds. Units 3 and 4 are the native localized digit and decimal separator.
    /// Tail-read only the 1/2/3 MRU, which is not global configuration and stays localized.
    /// </summary>
    public sealed class PreferenceSnapshot
    {
        public readonly Dictionary<int, bool> Toggles = new Dictionary<int, bool>();
        public readonly Dictionary<int, int> Integers = new Dictionary<int, int>();

        /// <summary>Returns actual native readback, never the old sentinel or write request.</summary>
        public static PreferenceSnapshot Capture(int[] toggles, int[] ints,
            Func<int, bool> getToggle, Func<int, int> getInt)
        {
            var snapshot = new PreferenceSnapshot();
            // Add throws on an id repeated in the request arrays, before anything is persisted.
            foreach (int t in toggles) snapshot.Toggles.Add(t, getToggle(t));
            foreach (int i in ints) snapshot.Integers.Add(i, getInt(i));
            return snapshot;
        }

        public void Persist(string file)
        {
            var lines = new List<string>();
            // bool prints "True" or "False", which bool.TryParse in Read accepts back.
            foreach (var t in Toggles) lines.Add("toggle " + t.Key + " = " + t.Value);
            // Invariant culture, matching the invariant parse in Read, so values like -1
            // round-trip.
            foreach (var i in Integers)
                lines.Add("int " + i.Key + " = " + i.Value.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The temporary file sits beside the target with a unique name, so the move stays in
            // one folder and concurrent writers never share a temporary file.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllLines(temp, lines);
                // Forces the bytes to disk before the rename, so the committed file is not only in
                // the OS cache.
                using (var flushed = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite))
                    flushed.Flush(true);
                // File.Move throws if file already exists, so an outstanding snapshot is never
                // replaced.
                File.Move(temp, file);
            }
            finally
            {
                // Removes the temporary file on any failure. After a successful move it no longer
                // exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Strict recovery reader for a snapshot that was conservatively committed before
        /// mutation. Unknown, malformed, duplicated, or partial rows are corruption; restoration
        /// never invents a value and never deletes the recovery marker in this method.
        /// </summary>
        public static PreferenceSnapshot Read(string file, int[] toggles, int[] ints)
        {
            var snapshot = new PreferenceSnapshot();
            bool legacyUnit3Integer = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                // Splits on " = " exactly. A row with no separator, or with more than one, is
                // rejected.
                string[] row = raw.Split(new[] { " = " }, StringSplitOptions.None);
                if (row.Length != 2)
                    throw new InvalidDataException("invalid preference snapshot at " + file);
                string[] key = row[0].Split(' ');
                if (key.Length != 2 ||
                    !int.TryParse(key[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                  out int id))
                    throw new InvalidDataException("invalid preference snapshot at " + file);
                // An accepted row names a requested id, parses, and has not been seen before.
                // Anything else falls through to the checks below.
                if (key[0] == "toggle" && Array.IndexOf(toggles, id) >= 0 &&
                    bool.TryParse(row[1], out bool value) &&
                    !snapshot.Toggles.ContainsKey(id))
                    snapshot.Toggles.Add(id, value);
                else if (key[0] == "int" && Array.IndexOf(ints, id) >= 0 &&
                         int.TryParse(row[1], NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out int intValue) &&
                         !snapshot.Integers.ContainsKey(id))
                    snapshot.Integers.Add(id, intValue);
                else if (key[0] == "int" && id == 291 && !legacyUnit3Integer &&
                         int.TryParse(row[1], NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out int legacyValue))
                    // An interim revision persisted the same representation-3 tag and its
                    // ordinary integer native value instead of the native token. Accept only
                    // the legacy one-row shape, normalize to an absent token, and let the
                    // ordinary completeness/set-readback checks restore that native state.
                    legacyUnit3Integer = true;
                else throw new InvalidDataException("invalid preference snapshot at " + file);
            }
            // Every requested id must have been read exactly once. An empty file passes only when
            // both request arrays are empty.
            if (snapshot.Toggles.Count != toggles.Length ||
                snapshot.Integers.Count != ints.Length)
                throw new InvalidDataException("incomplete preference snapshot at " + file);
            return snapshot;
        }

        /// <summary>
        /// Restore an outstanding snapshot exactly once. Missing marker is success; malformed
        /// marker/native readback leaves the marker in place for fail-closed recovery.
        /// </summary>
        public static bool RestoreOutstanding(string file, int[] toggles, int[] ints,
            Action<int, bool> setToggle, Action<int, int> setInt)
        {
            // No marker means nothing is outstanding. This is reported as false, not as an error.
            if (!File.Exists(file)) return false;
            // Read throws on corrupt data before any setter runs, and the marker stays in place.
            PreferenceSnapshot saved = Read(file, toggles, ints);
            foreach (var t in saved.Toggles) setToggle(t.Key, t.Value);
            foreach (var i in saved.Integers) setInt(i.Key, i.Value);
            // Deleted only after every setter has returned. If a setter throws, the marker stays
            // so the next call restores all values again.
            File.Delete(file);
            return true;
        }
    }
}
