/*
 * Finds and reads dialog windows owned by one process using Win32 window enumeration. Visible
 * keeps the visible dialog-class top-level windows of that process. It flags children that look
 * like progress bars or answer controls, and maintains a caller-owned first-seen map so repeated
 * calls can measure how long a dialog has been open. ReadText then fills in a sighting's title and
 * body. It reads static children with a time-limited WM_GETTEXT and falls back to UI Automation on
 * a background thread when they yield nothing. NativeRefused is an exception carrying only a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    internal static class SwDialogs
    {
        private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam,
            StringBuilder lParam, uint flags, uint timeoutMs, out IntPtr result);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
        const uint WM_GETTEXT = 0x000D;
        /// <summary>
        /// Makes SendMessageTimeout return at once instead of waiting when the target window's
        /// thread is hung.
        /// </summary>
        const uint SMTO_ABORTIFHUNG = 0x0002;
        const int GWL_STYLE = -16;

        /// All visible #32770 (dialog-class) windows of the given process.
        /// <paramref name="firstSeen"/> is the caller's handle -> FirstSeenUtc
        /// map, pruned to the current sightings.
        public static List<DialogSighting> Visible(int pid,
            Dictionary<long, DateTime> firstSeen, DateTime nowUtc)
        {
            // Returning true from either callback continues enumeration, so every window is
            // visited.
            var found = new List<DialogSighting>();
            EnumWindows((hwnd, _) =>
            {
                uint windowPid;
                GetWindowThreadProcessId(hwnd, out windowPid);
                if ((int)windowPid != pid || !IsWindowVisible(hwnd)) return true;
                string className = ClassName(hwnd);
                if (className != "#32770") return true;
                long handle = hwnd.ToInt64();
                DateTime first;
                // A handle seen before keeps its original first-seen time, and a new handle is
                // stamped with nowUtc.
                if (!firstSeen.TryGetValue(handle, out first)) firstSeen[handle] = first = nowUtc;
                var sighting = new DialogSighting
                {
                    Handle = handle, ClassName = className,
                    Visible = true, Enabled = IsWindowEnabled(hwnd), FirstSeenUtc = first,
                };
                // Child classification only sets flags to true, so any single matching child is
                // enough.
                EnumChildWindows(hwnd, (child, __) =>
                {
                    string childClass = ClassName(child);
                    if (childClass == "msctls_progress32") sighting.HasProgressBar = true;
                    else if (childClass == "DirectUIHWND") sighting.HasAnswerControl = true;
                    else if (childClass == "Button" && IsWindowVisible(child))
                    {
                        // Only push buttons (BS_PUSHBUTTON, BS_DEFPUSHBUTTON) count
                        // as answers; group boxes and other button styles do not.
                        long buttonType = GetWindowLongPtr(child, GWL_STYLE).ToInt64() & 0xF;
                        if (buttonType == 0 || buttonType == 1)
                            sighting.HasAnswerControl = true;
                    }
                    return true;
                }, IntPtr.Zero);
                found.Add(sighting);
                return true;
            }, IntPtr.Zero);
            var live = new HashSet<long>();
            foreach (DialogSighting sighting in found) live.Add(sighting.Handle);
            // The keys are copied first because removing from a dictionary while enumerating it
            // throws. Handles not sighted this pass are dropped, so a dialog that reappears starts
            // a fresh first-seen time.
            foreach (long handle in new List<long>(firstSeen.Keys))
                if (!live.Contains(handle)) firstSeen.Remove(handle);
            return found;
        }

        /// Title plus the text of every visible static child, ordered by child
        /// enumeration, falling back to UI Automation when none has text.
        public static void ReadText(DialogSighting dialog)
        {
            IntPtr hwnd = new IntPtr(dialog.Handle);
            // Titles longer than the 512-character buffer are truncated.
            var title = new StringBuilder(512);
            GetWindowText(hwnd, title, title.Capacity);
            dialog.Title = title.ToString().Trim();
            var texts = new List<string>();
            EnumChildWindows(hwnd, (child, _) =>
            {
                if (ClassName(child) != "Static" || !IsWindowVisible(child)) return true;
                var buffer = new StringBuilder(2048);
                IntPtr result;
                // If the child does not answer within 1000 ms, or is hung, the buffer stays empty
                // and the child contributes nothing.
                SendMessageTimeout(child, WM_GETTEXT, new IntPtr(buffer.Capacity), buffer,
                    SMTO_ABORTIFHUNG, 1000, out result);
                string text = buffer.ToString().Trim();
                if (text.Length > 0) texts.Add(text);
                return true;
            }, IntPtr.Zero);
            // Texts are joined with single spaces, and automation is consulted only when no static
            // child produced text.
            dialog.Text = texts.Count > 0 ? string.Join(" ", texts) : ReadAutomationText(hwnd);
        }

        // Text drawn inside DirectUIHWND children is invisible to WM_GETTEXT;
        // UI Automation reads it. It runs on a background thread under a hard
        // timeout so that it cannot wedge the executor.
        private static string ReadAutomationText(IntPtr hwnd)
        {
            // The thread writes result through the closure. If Join times out after 3000 ms, "" is
            // returned and the background thread is left running without blocking process exit.
            string result = "";
            var reader = new Thread(() =>
            {
                try
                {
                    var root = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
                    var texts = root.FindAll(System.Windows.Automation.TreeScope.Descendants,
                        new System.Windows.Automation.PropertyCondition(
                            System.Windows.Automation.AutomationElement.ControlTypeProperty,
                            System.Windows.Automation.ControlType.Text));
                    var seen = new List<string>();
                    foreach (System.Windows.Automation.AutomationElement text in texts)
                    {
                        string name = (text.Current.Name ?? "").Trim();
                        // Duplicate names are dropped, keeping first-seen order.
                        if (name.Length > 0 && !seen.Contains(name)) seen.Add(name);
                    }
                    result = string.Join(" ", seen);
                }
                catch (Exception) { result = ""; }
            });
            reader.IsBackground = true;
            reader.Start();
            return reader.Join(3000) ? result : "";
        }

        /// <summary>
        /// Class names longer than the 256-character buffer are truncated, which is ample for the
        /// class names compared here.
        /// </summary>
        private static string ClassName(IntPtr hwnd)
        {
            var buffer = new StringBuilder(256);
            GetClassName(hwnd, buffer, buffer.Capacity);
            return buffer.ToString();
        }
    }

    internal sealed class NativeRefused : Exception
    {
        public NativeRefused(string message) : base(message) { }
    }
}
