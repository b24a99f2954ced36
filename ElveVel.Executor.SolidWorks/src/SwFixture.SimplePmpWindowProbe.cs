/*
 * Watches the native windows of one SolidWorks process while a page is shown. Prepare checks the
 * owned frame when asked, snapshots every window of the process as a baseline and starts a
 * background STA observer thread, then blocks until the ready event is set. Start releases that
 * thread, Stop wakes it early and waits for it to end, and WaitForObservation waits on the done
 * event. Four reset events carry this handshake between threads. The page name, completion flag
 * and error string are volatile so writes on one thread are seen on the other. Each window census
 * is bounded, and each window is described as JSON evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        sealed partial class SimplePmpWindowProbe
        {
            /// <summary>
            /// Returns the thread's previous DPI awareness context, or zero when the switch fails;
            /// Prepare uses that return to decide whether to restore.
            /// </summary>
            [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
            [DllImport("user32.dll", SetLastError = true)] static extern bool GetWindowRect(IntPtr window, out Rect bounds);
            [DllImport("user32.dll", SetLastError = true)] static extern bool PrintWindow(IntPtr window, IntPtr device, uint flags);
            [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr data);
            [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr data);
            [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
            [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
            [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int max);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr window, StringBuilder text, int max);
            [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr window);

            // A census larger than this is refused rather than truncated.
            const int WindowBound = 4096;

            /// <summary>
            /// The owned document's frame window; OwnsContext checks it anew each time because the
            /// handle can stop being a window.
            /// </summary>
            readonly IntPtr _frame;
            /// <summary>
            /// Every censused window must belong to this process id, compared as an unsigned value
            /// against GetWindowThreadProcessId.
            /// </summary>
            readonly int _pid;
            // The GUID that names the owned document; the frame title must carry it.
            readonly string _token;
            readonly string _output;
            // When set, Prepare itself refuses a frame that is not the owned context; otherwise the
            // caller asserts it after Prepare.
            readonly bool _assertOnPrepare;
            /// <summary>
            /// Optional. When present, Prepare reads the baseline in a switched DPI context, and
            /// QualifiedWizardScrollView records its fields in evidence.
            /// </summary>
            readonly WizardScrollViewQualification _scrollViewQualification;
            /// <summary>
            /// Prepare blocks on this event, with no timeout, after starting the observer thread.
            /// </summary>
            readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
            /// <summary>
            /// Stop sets this together with _stop, so a thread still waiting for Start wakes and
            /// can see that it was stopped.
            /// </summary>
            readonly ManualResetEventSlim _start = new ManualResetEventSlim(false);
            readonly ManualResetEventSlim _stop = new ManualResetEventSlim(false);
            /// <summary>
            /// WaitForObservation and Stop both wait on this event.
            /// </summary>
            readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
            /// <summary>
            /// Every window of the process as Prepare found it, keyed by handle value; it is
            /// written before the observer thread starts.
            /// </summary>
            Dictionary<long, Window> _baseline;
            /// <summary>
            /// Volatile so a name stored by SetPageName on one thread is visible to another thread
            /// that reads it.
            /// </summary>
            volatile string _pageName;
            Thread _observer;

            /// <summary>
            /// Volatile because these are shared across threads; Stop writes ObservationError only
            /// while it is still null, so an earlier error is kept.
            /// </summary>
            internal volatile bool ObservationComplete;
            internal volatile string ObservationError;

            internal SimplePmpWindowProbe(IntPtr frame, int pid, string token, string output, bool assertOnPrepare,
                WizardScrollViewQualification scrollViewQualification)
            {
                // A zero frame, a non-positive PID or an empty GUID fails before any state is
                // stored.
                if (frame == IntPtr.Zero || pid <= 0 || string.IsNullOrEmpty(token))
                    throw new SwExportFailure("precondition", "native window observer needs the owned frame, PID and GUID");
                // The scroll-view qualification must come from the CAD thread that builds this probe.
                if (scrollViewQualification != null && scrollViewQualification.CadThreadId != Environment.CurrentManagedThreadId)
                    throw new SwExportFailure("precondition", "Wizard scroll-view qualification was built on another thread");
                _frame = frame;
                _pid = pid;
                _token = token;
                _output = output;
                _assertOnPrepare = assertOnPrepare;
                _scrollViewQualification = scrollViewQualification;
            }

            /// <summary>
            /// Takes the window baseline and arms the observer thread, which then waits for Start.
            /// </summary>
            internal void Prepare()
            {
                // A second Prepare is refused, so the baseline and the observer thread are each
                // created at most once.
                if (_observer != null) throw new InvalidOperationException("native window observer is already prepared");
                if (_assertOnPrepare) AssertOwnedWindow();
                // The baseline is read in the DPI context the observer switches to, so its bounds
                // compare with the observed ones.
                var contextRestore = _scrollViewQualification != null ? SetThreadDpiAwarenessContext(new IntPtr(-4)) : IntPtr.Zero;
                try { _baseline = Windows(); }
                finally { if (contextRestore != IntPtr.Zero) SetThreadDpiAwarenessContext(contextRestore); }
                // A background thread does not keep the process alive. STA is set before Start
                // because a thread's apartment cannot change once it runs.
                _observer = new Thread(Observe) { IsBackground = true, Name = "simple-pmp-window-probe" };
                _observer.SetApartmentState(ApartmentState.STA);
                _observer.Start();
                _ready.Wait();
            }

            internal void Start()
            {
                // Calling Start before Prepare is an error, not a no-op.
                if (_observer == null) throw new InvalidOperationException("native window observer was not prepared");
                _start.Set();
            }

            internal void SetPageName(string pageName) { _pageName = pageName; }

            /// <summary>
            /// Waits up to the given time for the observer to finish; false when it is still running.
            /// </summary>
            internal bool WaitForObservation(int milliseconds)
            {
                // An unprepared probe counts as finished and returns true at once.
                return _observer == null || _done.Wait(milliseconds);
            }

            /// <summary>
            /// Releases an observer still waiting for Start or its first delay, and waits for it to end.
            /// </summary>
            internal void Stop()
            {
                // Stop does nothing when nothing was prepared.
                if (_observer == null) return;
                // _stop is set before _start, so a thread woken by _start already finds the stop
                // request.
                _stop.Set();
                _start.Set();
                // After 30 s without the done signal a timeout error is recorded, but only if no
                // other error is already present.
                if (!_done.Wait(30000) && ObservationError == null)
                    ObservationError = "native window observer did not stop within 30 s";
            }

            internal void AssertOwnedWindow()
            {
                if (!OwnsContext())
                    throw new SwExportFailure("precondition", "native frame is not the owned GUID/PID SolidWorks context");
            }

            /// <summary>
            /// The frame still exists, belongs to the selected process and shows the owned document.
            /// </summary>
            bool OwnsContext()
            {
                // Three checks in turn: the handle is still a window, its owning process is the
                // selected PID, and its title contains the GUID regardless of case.
                if (!IsWindow(_frame)) return false;
                GetWindowThreadProcessId(_frame, out uint owner);
                if (owner != (uint)_pid) return false;
                // The title is read into a 1024-character buffer, so at most 1023 characters are
                // searched for the GUID.
                var title = new StringBuilder(1024);
                GetWindowText(_frame, title, title.Capacity);
                return title.ToString().IndexOf(_token, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Every window of the selected process: its top-level windows and all their descendants,
            /// keyed by handle.
            /// </summary>
            Dictionary<long, Window> Windows()
            {
                // handles keeps first-seen order, and seen keeps a window reached both as a root
                // and as a descendant from being listed twice.
                var handles = new List<IntPtr>();
                var seen = new HashSet<long>();
                // Child callback: once more than WindowBound handles are held it returns false,
                // which ends that root's walk. For example, with 4097 handles held no more are
                // added and the bound check below throws.
                EnumProc collect = (window, data) =>
                {
                    if (handles.Count > WindowBound) return false;
                    if (seen.Add(window.ToInt64())) handles.Add(window);
                    return true;
                };
                var roots = new List<IntPtr>();
                // Top-level pass: keeps only windows owned by the selected PID, and stops the
                // enumeration once more than WindowBound roots are held.
                EnumWindows((window, data) =>
                {
                    GetWindowThreadProcessId(window, out uint owner);
                    if (owner == (uint)_pid) roots.Add(window);
                    return roots.Count <= WindowBound;
                }, IntPtr.Zero);
                // Each root is added before its descendants; EnumChildWindows walks descendants at
                // every depth, not only direct children.
                foreach (var root in roots)
                {
                    if (seen.Add(root.ToInt64())) handles.Add(root);
                    EnumChildWindows(root, collect, IntPtr.Zero);
                }
                // Over the bound, the whole census fails rather than returning a partial one.
                if (handles.Count > WindowBound) throw new NotSupportedException("native window census exceeds bound");
                var windows = new Dictionary<long, Window>();
                foreach (var handle in handles)
                {
                    // Descendants are checked for owner again, because a child window can belong
                    // to another process.
                    GetWindowThreadProcessId(handle, out uint owner);
                    if (owner != (uint)_pid) continue;
                    var window = Describe(handle);
                    // A window whose bounds cannot be read, such as one destroyed since
                    // enumeration, is left out of the census.
                    if (window != null) windows[handle.ToInt64()] = window;
                }
                return windows;
            }

            static Window Describe(IntPtr handle)
            {
                // A failed GetWindowRect is the only way to describe nothing. Class and title
                // reads are unchecked, so a failed read leaves an empty string.
                if (!GetWindowRect(handle, out var bounds)) return null;
                var className = new StringBuilder(256);
                GetClassName(handle, className, className.Capacity);
                var text = new StringBuilder(1024);
                GetWindowText(handle, text, text.Capacity);
                var visible = IsWindowVisible(handle);
                var data = new JsonValue.Object();
                // Handles are written as decimal strings of their 64-bit value, the same form
                // qualified_hwnd uses.
                data.Add("hwnd", new JsonValue.String(handle.ToInt64().ToString()));
                data.Add("parent_hwnd", new JsonValue.String(GetParent(handle).ToInt64().ToString()));
                data.Add("class", new JsonValue.String(className.ToString()));
                // An empty title is written as JSON null, not as an empty string.
                data.Add("text", text.Length == 0 ? (JsonValue)new JsonValue.Null() : new JsonValue.String(text.ToString()));
                data.Add("visible", new JsonValue.Bool(visible));
                data.Add("bounds", Bounds(bounds));
                // The signature joins class, title, visibility and the four edges, so two
                // descriptions compare equal only when all of these match. For example, class A
                // with an empty title, visible, at 0,0,10,20 gives "A||True|0,0,10,20".
                return new Window
                {
                    Handle = handle,
                    Bounds = bounds,
                    Data = data,
                    Signature = className + "|" + text + "|" + visible + "|" + bounds.Left + "," + bounds.Top + "," + bounds.Right + "," + bounds.Bottom,
                };
            }

            /// <summary>
            /// Writes the four edges plus Width and Height as the Rect reports them, all six as
            /// numbers.
            /// </summary>
            static JsonValue.Object Bounds(Rect bounds)
            {
                var o = new JsonValue.Object();
                o.Add("left", new JsonValue.Number(bounds.Left, true));
                o.Add("top", new JsonValue.Number(bounds.Top, true));
                o.Add("right", new JsonValue.Number(bounds.Right, true));
                o.Add("bottom", new JsonValue.Number(bounds.Bottom, true));
                o.Add("width", new JsonValue.Number(bounds.Width, true));
                o.Add("height", new JsonValue.Number(bounds.Height, true));
                return o;
            }

            /// <summary>
            /// The one visible, non-empty scroll-view window of the owned process that holds native
            /// button descendants. The candidates and the qualification are recorded in evidence; none
            /// or several refuse the crop.
            /// </summary>
            Window QualifiedWizardScrollView(Dictionary<long, Window> windows, JsonValue.Object evidence)
            {
                // The qualification is copied into evidence first, so it is recorded even when the
                // search below throws. A non-null qualification is required because its fields are
                // read directly.
                var qualification = new JsonValue.Object();
                qualification.Add("command_id", new JsonValue.Number(_scrollViewQualification.CommandId, true));
                qualification.Add("page_name", new JsonValue.String(_scrollViewQualification.PageName));
                qualification.Add("cad_thread_id", new JsonValue.Number(_scrollViewQualification.CadThreadId, true));
                qualification.Add("selected_feature_reference", _scrollViewQualification.SelectedFeatureReference == null
                    ? (JsonValue)new JsonValue.Null() : new JsonValue.String(_scrollViewQualification.SelectedFeatureReference));
                evidence.Add("qualification", qualification);
                // The candidates array is attached before it is filled, so rows added later still
                // appear in evidence.
                var candidates = new JsonValue.Array();
                evidence.Add("candidates", candidates);
                var qualified = new List<Window>();
                foreach (var window in windows.Values)
                {
                    var className = window.Data.Get("class").AsString();
                    // Matches any class name containing ScrollView, regardless of case; the window
                    // must then be visible with positive width and height.
                    if (className.IndexOf("ScrollView", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!((JsonValue.Bool)window.Data.Get("visible")).Value || window.Bounds.Width <= 0 || window.Bounds.Height <= 0) continue;
                    // Counts windows whose class is exactly Button and that have this candidate
                    // anywhere in their parent chain; every window is scanned for each candidate.
                    var buttons = windows.Values.Count(other => other.Data.Get("class").AsString() == "Button"
                        && IsDescendant(other.Handle, window.Handle));
                    var row = new JsonValue.Object();
                    row.Add("window", window.Data);
                    row.Add("button_descendants", new JsonValue.Number(buttons, true));
                    // Every visible scroll view is recorded as a candidate, including those with
                    // no buttons, but only those with at least one button qualify.
                    candidates.Add(row);
                    if (buttons > 0) qualified.Add(window);
                }
                // Zero matches and several matches both refuse. For example, two scroll views that
                // each hold buttons give a count of 2 in the message.
                if (qualified.Count != 1)
                    throw new NotSupportedException("owned Wizard scroll view is absent or ambiguous (" + qualified.Count + ")");
                evidence.Add("qualified_hwnd", new JsonValue.String(qualified[0].Handle.ToInt64().ToString()));
                return qualified[0];
            }

            static bool IsDescendant(IntPtr window, IntPtr ancestor)
            {
                // The walk starts at the parent, so a window is never its own descendant. It gives
                // up after 64 steps and returns false for deeper chains.
                var current = GetParent(window);
                for (var depth = 0; current != IntPtr.Zero && depth < 64; depth++, current = GetParent(current))
                    if (current == ancestor) return true;
                return false;
            }
        }
    }
}
