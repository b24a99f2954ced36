using System;
using System.Collections.Generic;
using System.IO;

namespace ElveVel.Executor.SolidWorks
{
    public sealed class SwWeldmentProfiles
    {
        private sealed class Prepared
        {
            public string Path;
            public string Backup;
        }

        private readonly string _root;
        private readonly string _backupRoot;
        private readonly Action<string> _log;
        private readonly List<Prepared> _prepared = new List<Prepared>();

        public SwWeldmentProfiles(string root, string backupRoot, Action<string> log)
        {
            _root = Path.GetFullPath(root);
            _backupRoot = Path.GetFullPath(backupRoot);
            _log = log ?? (_ => { });
        }

        /// <summary>How many profile paths have been handed out so far; DiscardSince takes it
        /// back.</summary>
        public int Mark { get { return _prepared.Count; } }

        /// <summary>The full path for a profile file under the profile folder, with its folder
        /// created. A file already at that path is copied aside first, so discarding puts it back.
        /// IO and access failures propagate to the caller.</summary>
        public string Prepare(string relativePath)
        {
            string full = Path.GetFullPath(Path.Combine(_root, relativePath));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            string backup = null;
            if (File.Exists(full))
            {
                Directory.CreateDirectory(_backupRoot);
                backup = Path.Combine(_backupRoot, _prepared.Count + "-" + Path.GetFileName(full));
                File.Copy(full, backup, true);
            }
            _prepared.Add(new Prepared { Path = full, Backup = backup });
            return full;
        }

        /// <summary>Takes back every profile prepared after the mark, newest first: the written
        /// file is deleted and any file it replaced is restored.</summary>
        public void DiscardSince(int mark)
        {
            for (int i = _prepared.Count - 1; i >= Math.Max(0, mark); i--)
            {
                Prepared entry = _prepared[i];
                try
                {
                    if (entry.Backup != null) File.Copy(entry.Backup, entry.Path, true);
                    else if (File.Exists(entry.Path)) File.Delete(entry.Path);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    _log("weldment profile could not be discarded: " + entry.Path + ": " + e.Message);
                }
                _prepared.RemoveAt(i);
            }
        }

        /// <summary>Takes back every profile this run prepared.</summary>
        public void DiscardAll()
        {
            DiscardSince(0);
        }
    }
}
