/*
 * Records the native-window and UI Automation state of an owned property-manager page from a
 * separate observer thread, then saves a cropped screenshot of it. Observe first does a
 * ready/start handshake with its owner. It then picks traversal roots from the current native
 * windows: a unique page-name match, a qualified wizard scroll view, or else only the windows
 * changed since the baseline. It walks the automation tree breadth-first within fixed bounds and
 * crops a PrintWindow render of the main frame through Capture. Ownership of the context is
 * rechecked repeatedly, failures become ObservationError plus a best-effort frame screenshot, and
 * _done is signalled in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        sealed partial class SimplePmpWindowProbe
        {
            /// <summary>
            /// Guard whose presence turns on the scroll-view root choice and the DPI switch in
            /// Observe; both construction paths go through one private constructor that rejects
            /// calls off the expected page or with the UI inactive.
            /// </summary>
            internal sealed class WizardScrollViewQualification
            {
                internal readonly int CommandId;
                /// <summary>
                /// Managed id of the thread that built the instance, captured at construction
                /// rather than on the observer thread.
                /// </summary>
                internal readonly int CadThreadId;
                internal readonly string PageName;
                internal readonly string SelectedFeatureReference;
                /// <summary>
                /// Passes no feature reference, so it succeeds only for the fixed command id
                /// checked in the private constructor.
                /// </summary>
                internal WizardScrollViewQualification(int commandId, string pageName, bool uiActive)
                    : this(commandId, pageName, uiActive, null) { }
                WizardScrollViewQualification(int commandId, string pageName, bool uiActive, string selectedFeatureReference)
                {
                    // Without a feature reference only command id 39 passes; with one, any command
                    // id passes. For example (39, matching page, true, null) succeeds but (40,
                    // matching page, true, null) throws, and a wrong page name or uiActive false
                    // always throws.
                    if ((selectedFeatureReference == null && commandId != 39) || pageName != "uiDveHwHoleSpec_c"
                        || !uiActive)
                        throw new SwExportFailure("precondition",
                            "Wizard scroll-view census requires the exact active native command/page");
                    CommandId = commandId;
                    PageName = pageName;
                    CadThreadId = Environment.CurrentManagedThreadId;
                    SelectedFeatureReference = selectedFeatureReference;
                }
                internal static WizardScrollViewQualification ForOwnedFeatureEdit(int observedCommandId,
                    string pageName, bool uiActive, string selectedFeatureReference)
                {
                    // The reference must be non-blank and decode as Base64 to at least one byte;
                    // malformed Base64 makes Convert throw FormatException instead of
                    // SwExportFailure.
                    if (string.IsNullOrWhiteSpace(selectedFeatureReference)
                        || Convert.FromBase64String(selectedFeatureReference).Length == 0)
                        throw new SwExportFailure("precondition",
                            "Wizard edit observation requires the actual selected feature reference");
                    // The observed command id is passed through unchanged, so with a valid
                    // reference the command-id test no longer applies.
                    return new WizardScrollViewQualification(observedCommandId, pageName, uiActive,
                        selectedFeatureReference);
                }
            }
            /// <summary>
            /// Callback shape for native window enumeration: a window handle plus caller data,
            /// returning a bool.
            /// </summary>
            delegate bool EnumProc(IntPtr window, IntPtr data);
            /// <summary>
            /// Sequential layout keeps the four ints in native RECT order for GetWindowRect; Width
            /// and Height are derived, e.g. Left 100 and Right 350 give Width 250.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
            struct Rect { public int Left, Top, Right, Bottom; public int Width => Right - Left; public int Height => Bottom - Top; }
            /// <summary>
            /// Signature is what Observe compares with the baseline entry for the same handle to
            /// decide whether a window changed; Data is the JSON recorded for it.
            /// </summary>
            sealed class Window { public IntPtr Handle; public Rect Bounds; public JsonValue.Object Data; public string Signature; }
            void Observe()
            {
                // Tells the owner this thread is running, then blocks until the owner releases the
                // start signal.
                _ready.Set(); _start.Wait();
                var contextRestore = IntPtr.Zero;
                try
                {
                    // Gives the owner 750 ms to cancel; a stop in that time ends the run with no
                    // error and no files, though finally still signals done.
                    if (_stop.Wait(750)) return;
                    if (!OwnsContext()) throw new NotSupportedException("owned GUID/PID context lost before observation");
                    // Create this observer thread's DPI conversion before foreign HWND metadata.
                    if (_scrollViewQualification != null)
                    {
                        // Applied only on the scroll-view path; a zero return means the switch
                        // failed, and the previous context returned here is restored in finally.
                        contextRestore = SetThreadDpiAwarenessContext(new IntPtr(-4));
                        if (contextRestore == IntPtr.Zero)
                            throw new NotSupportedException("physical-pixel observer DPI context unavailable");
                    }
                    var currentWindows = Windows();
                    // A window counts as changed when its handle is absent from the baseline or
                    // its signature differs.
                    var changed = currentWindows.Values.Where(window => !_baseline.TryGetValue(window.Handle.ToInt64(), out var old) || old.Signature != window.Signature).ToArray();
                    var observationSnapshot = new JsonValue.Object();
                    var changedWindows = new JsonValue.Array();
                    foreach (var window in changed) changedWindows.Add(window.Data);
                    observationSnapshot.Add("changed_native_windows", changedWindows);
                    observationSnapshot.Add("page_name_from_cad_thread", new JsonValue.String(_pageName));
                    var roots = new List<System.Windows.Automation.AutomationElement>();
                    Rect? cropBounds = null; string cropBasis = null; Window qualifiedScrollView = null;
                    // Matches on class name or window text equal to the page name; an empty page
                    // name yields no matches, leaving the choice to later branches.
                    var namedPageMatches = currentWindows.Values.Where(w =>
                        !string.IsNullOrEmpty(_pageName)
                        && (w.Data.Get("class").AsString() == _pageName
                            || (w.Data.Get("text") as JsonValue.String)?.Value == _pageName))
                        .ToArray();
                    // Exactly one match becomes the sole root and the crop; two or more abort
                    // because the crop would be ambiguous.
                    if (namedPageMatches.Length == 1)
                    {
                        roots.Add(System.Windows.Automation.AutomationElement.FromHandle(namedPageMatches[0].Handle));
                        cropBounds = namedPageMatches[0].Bounds;
                        cropBasis = "unique_native_page_class_or_text_child_hwnd";
                    }
                    else if (namedPageMatches.Length > 1)
                        throw new NotSupportedException("native page class/text matches multiple owned child windows");
                    else if (_scrollViewQualification != null)
                    {
                        var pre = new JsonValue.Object();
                        // Qualification details go into pre, stored as the before-state that the
                        // post-traversal check is paired with.
                        qualifiedScrollView = QualifiedWizardScrollView(currentWindows, pre);
                        roots.Add(System.Windows.Automation.AutomationElement.FromHandle(qualifiedScrollView.Handle));
                        cropBounds = qualifiedScrollView.Bounds;
                        cropBasis = "unique_owned_wizard_scrollview_with_exact_native_button_descendants";
                        observationSnapshot.Add("qualified_scroll_view_before", pre);
                    }
                    else
                    {
                        // Up to 128 changed windows become roots but no crop bounds are set, so
                        // elements are still recorded and the run then fails at the crop check.
                        foreach (var window in changed.Take(128)) roots.Add(System.Windows.Automation.AutomationElement.FromHandle(window.Handle));
                        cropBasis = "changed_native_controls_partial_only";
                    }
                    observationSnapshot.Add("crop_basis", new JsonValue.String(cropBasis));
                    if (_scrollViewQualification != null)
                        observationSnapshot.Add(
                            "observer_dpi_context", new JsonValue.String("per_monitor_v2_physical_pixels"));
                    // Written before traversal so the chosen crop basis survives even if the tree
                    // walk throws.
                    SimpleProbeWrite(_output, "ui-observation-partial.json", observationSnapshot);
                    var recordedElements = new JsonValue.Array(); observationSnapshot.Add("uia_elements", recordedElements);
                    // Breadth-first queue of (element, depth); seen removes duplicates by runtime
                    // id joined with dots, and visited counts every dequeue, including duplicates
                    // and foreign-process elements.
                    var seen = new HashSet<string>(StringComparer.Ordinal); var queue = new Queue<Tuple<System.Windows.Automation.AutomationElement, int>>(); foreach (var root in roots) queue.Enqueue(Tuple.Create(root, 0)); var visited = 0;
                    while (queue.Count > 0)
                    {
                        // Hard cap of 1024 dequeues, so an oversized tree fails instead of running
                        // on.
                        if (++visited > 1024) throw new NotSupportedException("UIA native control tree exceeds bound");
                        if (!OwnsContext()) throw new NotSupportedException("owned document changed during native control reads");
                        // Elements already seen or belonging to another process are skipped, and
                        // their children are never enqueued.
                        var item = queue.Dequeue(); var element = item.Item1; var id = string.Join(".", element.GetRuntimeId()); if (!seen.Add(id)) continue; var info = element.Current; if (info.ProcessId != _pid) continue;
                        var entry = new JsonValue.Object(); entry.Add("runtime_id", new JsonValue.String(id)); entry.Add("depth", new JsonValue.Number(item.Item2)); entry.Add("automation_id", new JsonValue.String(info.AutomationId ?? "")); entry.Add("class", new JsonValue.String(info.ClassName ?? "")); entry.Add("control_type", new JsonValue.String(info.ControlType.ProgrammaticName)); entry.Add("name", new JsonValue.String(info.Name ?? "")); entry.Add("enabled", new JsonValue.Bool(info.IsEnabled)); entry.Add("offscreen", new JsonValue.Bool(info.IsOffscreen)); entry.Add("native_hwnd", new JsonValue.String(info.NativeWindowHandle.ToString()));
                        // Toggle, value, selection (first 64 names) and expand state are added
                        // only when the element supports each pattern.
                        if (element.TryGetCurrentPattern(System.Windows.Automation.TogglePattern.Pattern, out var tp)) entry.Add("toggle_state", new JsonValue.String(((System.Windows.Automation.TogglePattern)tp).Current.ToggleState.ToString()));
                        if (element.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out var vp)) { entry.Add("value", new JsonValue.String(((System.Windows.Automation.ValuePattern)vp).Current.Value ?? "")); entry.Add("value_read_only", new JsonValue.Bool(((System.Windows.Automation.ValuePattern)vp).Current.IsReadOnly)); }
                        if (element.TryGetCurrentPattern(System.Windows.Automation.SelectionPattern.Pattern, out var sp)) { var selected = new JsonValue.Array(); foreach (System.Windows.Automation.AutomationElement child in ((System.Windows.Automation.SelectionPattern)sp).Current.GetSelection().Cast<System.Windows.Automation.AutomationElement>().Take(64)) selected.Add(new JsonValue.String(child.Current.Name ?? "")); entry.Add("selected_names", selected); }
                        if (element.TryGetCurrentPattern(System.Windows.Automation.ExpandCollapsePattern.Pattern, out var ec)) entry.Add("expand_state", new JsonValue.String(((System.Windows.Automation.ExpandCollapsePattern)ec).Current.ExpandCollapseState.ToString()));
                        // The partial file is rewritten after every element, so a later failure
                        // leaves everything read so far on disk.
                        recordedElements.Add(entry); SimpleProbeWrite(_output, "ui-observation-partial.json", observationSnapshot);
                        // Children are enqueued only below depth 24, so the deepest recorded level
                        // is 24; a queue already holding 1024 items or lost ownership aborts the
                        // walk.
                        if (item.Item2 < 24) { var child = System.Windows.Automation.TreeWalker.RawViewWalker.GetFirstChild(element); while (child != null) { if (queue.Count >= 1024 || !OwnsContext()) throw new NotSupportedException("UIA traversal exceeds bound or lost context"); queue.Enqueue(Tuple.Create(child, item.Item2 + 1)); child = System.Windows.Automation.TreeWalker.RawViewWalker.GetNextSibling(child); } }
                    }
                    if (!OwnsContext()) throw new NotSupportedException("owned context changed before retaining UI observation");
                    // Reached on the changed-windows path, which never sets bounds; the partial
                    // JSON already holds the recorded elements.
                    if (!cropBounds.HasValue) throw new NotSupportedException("native page bounds remain unqualified; partial controls retained");
                    observationSnapshot.Add("crop_bounds", Bounds(cropBounds.Value));
                    if (qualifiedScrollView != null)
                    {
                        var post = new JsonValue.Object();
                        // Re-runs qualification on a fresh window list; the handle and all four
                        // edges must match exactly, so any move or resize during traversal aborts
                        // before capture.
                        var confirmed = QualifiedWizardScrollView(Windows(), post);
                        if (confirmed.Handle != qualifiedScrollView.Handle
                            || confirmed.Bounds.Left != cropBounds.Value.Left
                            || confirmed.Bounds.Top != cropBounds.Value.Top
                            || confirmed.Bounds.Right != cropBounds.Value.Right
                            || confirmed.Bounds.Bottom != cropBounds.Value.Bottom)
                            throw new NotSupportedException("qualified Wizard scroll-view identity/bounds changed before capture");
                        observationSnapshot.Add("qualified_scroll_view_after", post);
                    }
                    Capture(cropBounds.Value);
                    if (!OwnsContext()) throw new NotSupportedException("owned context changed before retaining UI metadata");
                    // The final file and ObservationComplete are set only after capture and a last
                    // ownership check.
                    SimpleProbeWrite(_output, "ui-observation.json", observationSnapshot); ObservationComplete = true;
                }
                catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException || exception is IOException || exception is InvalidOperationException || exception is NotSupportedException || exception is System.Windows.Automation.ElementNotAvailableException || exception is ArgumentException)
                {
                    // Only the exception types in the filter become ObservationError; any other
                    // type propagates, while finally still restores DPI and signals done.
                    ObservationError = exception.GetType().Name + ": " + exception.Message;
                    // Uses the whole main frame as the crop under a separate file name; a failure
                    // here is appended to the existing error instead of replacing it.
                    try { if (OwnsContext() && GetWindowRect(_frame, out var frameOnly)) Capture(frameOnly, "owned-mainframe-partial.png"); }
                    catch (Exception frame) when (frame is System.Runtime.InteropServices.ExternalException || frame is IOException || frame is InvalidOperationException || frame is NotSupportedException || frame is ArgumentException) { ObservationError += "; partial screenshot unavailable: " + frame.Message; }
                }
                finally { if (contextRestore != IntPtr.Zero) SetThreadDpiAwarenessContext(contextRestore); _done.Set(); }
            }
            void Capture(Rect crop, string filename = "propertymanager.png")
            {
                // The frame must have a positive size of at most 10000 pixels in each direction.
                if (!OwnsContext() || !GetWindowRect(_frame, out var frame) || frame.Width <= 0 || frame.Height <= 0 || frame.Width > 10000 || frame.Height > 10000) throw new NotSupportedException("native screenshot frame unavailable");
                // The crop must lie entirely inside the frame rectangle, both taken in the same
                // screen coordinates.
                if (crop.Width <= 0 || crop.Height <= 0 || crop.Left < frame.Left || crop.Top < frame.Top || crop.Right > frame.Right || crop.Bottom > frame.Bottom) throw new NotSupportedException("native page crop bounds are unavailable/ambiguous");
                using (var full = new System.Drawing.Bitmap(frame.Width, frame.Height))
                {
                    // Renders the whole frame window into the bitmap's device context; the DC is
                    // released even when PrintWindow fails.
                    using (var graphics = System.Drawing.Graphics.FromImage(full)) { var device = graphics.GetHdc(); try { if (!PrintWindow(_frame, device, 2)) throw new NotSupportedException("native PrintWindow failed"); } finally { graphics.ReleaseHdc(device); } }
                    // Crop offsets are made relative to the frame, e.g. a frame at (100,50) and a
                    // crop at (300,200) of size 400x600 clone the rectangle (200,150,400,600).
                    using (var bitmap = full.Clone(new System.Drawing.Rectangle(crop.Left - frame.Left, crop.Top - frame.Top, crop.Width, crop.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb)) { if (!OwnsContext()) throw new NotSupportedException("owned context lost before screenshot save"); bitmap.Save(Path.Combine(_output, filename), System.Drawing.Imaging.ImageFormat.Png); }
                }
            }
        }
        /// <summary>
        /// Plain data holder for one dimension of a child; the two properties below are recomputed
        /// from its fields on every read.
        /// </summary>
        sealed class MultiThreadDepthTarget
        {
            public string ChildReference;
            public string DimensionName;
            public double OriginalValue;
            // The owning child is named by the dimension's owner part (see Qualifies), and its
            // persistent reference is the child reference.
            public string FeatureName => Core.DimensionName.OwnerFeature(DimensionName);
            public string FeatureReferenceBase64 => ChildReference;
        }
    }
}
