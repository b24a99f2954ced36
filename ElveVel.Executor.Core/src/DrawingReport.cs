/*
 * Holds the measured results of one drawing export and turns them into a JSON tree, alongside
 * helpers that reduce GTOL feature-control-frame XML to a canonical string for comparison. A
 * caller fills DrawingReport's public fields and lists, then calls ToJson once. Str, Int and Num
 * map absent values to JSON null, so the output keeps every key even when nothing was measured.
 * GtolFrameXml parses a frame, prunes it recursively and reserializes it without formatting, so
 * equal content gives equal strings.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>Measured truth about one drawing export.</summary>
    public sealed class DrawingReport
    {
        /// <summary>
        /// Written as the "schema" key, the first key of every ToJson result.
        /// </summary>
        public const string SchemaName = "solidworks_drawing_report.v1";

        public string PlanId;
        public string ModelPlanId;
        public string ExecutorVersion;
        public string SolidWorksRevision;
        public string ErrorKind;
        public string ErrorDetail;

        public readonly List<DrawingViewRecord> Views = new List<DrawingViewRecord>();
        public readonly List<DrawingAnnotationRecord> Annotations = new List<DrawingAnnotationRecord>();
        /// <summary>Decisions taken during the run and not attached to one view.</summary>
        public readonly List<string> Notes = new List<string>();
        public ExportReport Model;     // the linked model's own export
        public DrawingLinkRecord Link;

        public string SavedPath;
        public string SavedSha256;
        public string ModelSavedPath;
        public string ModelSavedSha256;
        /// <summary>
        /// The nullable reopen counts and SavedBytes serialize as JSON null when unset, so an
        /// unmeasured count is told apart from zero.
        /// </summary>
        public long? SavedBytes;
        public bool Reopened;
        public int? ReopenWhatsWrong;
        public int? ReopenDangling;
        public int? ReopenNativeFound;
        public int? ReopenForeignVisible;
        public int? ReopenThreadsSuppressed;
        public double TotalMs;

        /// <summary>
        /// Counts annotations whose Outcome equals the given string exactly; an annotation whose
        /// Outcome is null matches no non-null outcome.
        /// </summary>
        public int Count(string outcome) { return Annotations.Count(a => a.Outcome == outcome); }

        /// <summary>Whether threads count as shown: hidden cosmetic threads count only where a callout
        /// carries them.</summary>
        public static bool CountsAsShown(bool cosmeticThread, bool threadsDisplayed, bool hasCallout)
        {
            // False only when a thread is cosmetic, threads are hidden and no callout exists; for
            // example, (true, false, true) gives true because the callout carries the thread.
            return !(cosmeticThread && !threadsDisplayed) || hasCallout;
        }

        /// <summary>
        /// Builds a fresh object tree on each call from the current field values, so later changes
        /// to the report appear only in a later call.
        /// </summary>
        public JsonValue ToJson()
        {
            var o = new JsonValue.Object();
            o.Add("schema", new JsonValue.String(SchemaName));
            o.Add("plan_id", Str(PlanId));
            o.Add("model_plan_id", Str(ModelPlanId));
            o.Add("executor_version", Str(ExecutorVersion));
            o.Add("solidworks_revision", Str(SolidWorksRevision));
            o.Add("error_kind", Str(ErrorKind));
            o.Add("error_detail", Str(ErrorDetail));
            o.Add("saved_path", Str(SavedPath));
            o.Add("saved_sha256", Str(SavedSha256));
            o.Add("saved_bytes", SavedBytes.HasValue ? (JsonValue)new JsonValue.Number(SavedBytes.Value, true, false) : new JsonValue.Null());
            o.Add("model_saved_path", Str(ModelSavedPath));
            o.Add("model_saved_sha256", Str(ModelSavedSha256));
            // The reopen figures go into their own nested object rather than at the top level.
            var re = new JsonValue.Object();
            re.Add("reopened", new JsonValue.Bool(Reopened));
            re.Add("whats_wrong_count", Int(ReopenWhatsWrong));
            re.Add("dangling_annotations", Int(ReopenDangling));
            re.Add("native_annotations_found", Int(ReopenNativeFound));
            re.Add("foreign_visible_annotations", Int(ReopenForeignVisible));
            re.Add("cosmetic_threads_suppressed", Int(ReopenThreadsSuppressed));
            o.Add("reopen", re);
            var counts = new JsonValue.Object();
            // Only these four annotation outcomes get a count; an annotation with any other
            // outcome is listed under "annotations" but counted in none of them.
            foreach (var kv in new[] { "native", "graphics", "fallback", "lost" }) counts.Add(kv, new JsonValue.Number(Count(kv), true, false));
            counts.Add("native_views", new JsonValue.Number(Views.Count(v => v.Outcome == "native"), true, false));
            // Every view whose Outcome is not exactly "native", including a null Outcome, counts
            // here, so native_views plus graphics_views always equals Views.Count.
            counts.Add("graphics_views", new JsonValue.Number(Views.Count(v => v.Outcome != "native"), true, false));
            o.Add("counts", counts);
            var vs = new JsonValue.Array();
            foreach (var v in Views)
            {
                var ov = new JsonValue.Object();
                ov.Add("id", Str(v.Id));
                ov.Add("sheet", Str(v.Sheet));
                ov.Add("kind", Str(v.Kind));
                ov.Add("outcome", Str(v.Outcome));
                ov.Add("reason", Str(v.Reason));
                ov.Add("solidworks_name", Str(v.SolidWorksName));
                ov.Add("model_component", Str(v.ModelComponent));
                ov.Add("model_path", Str(v.ModelPath));
                ov.Add("origin_error_mm", Num(v.OriginErrorMm));
                ov.Add("rotation_error", Num(v.RotationError));
                // Each view carries a nested object for its planned, native and ink center-mark
                // counts.
                var cm = new JsonValue.Object();
                cm.Add("planned", Int(v.CenterMarksPlanned));
                cm.Add("native", Int(v.CenterMarksNative));
                cm.Add("ink", Int(v.CenterMarksInk));
                ov.Add("center_marks", cm);
                vs.Add(ov);
            }
            o.Add("views", vs);
            var ans = new JsonValue.Array();
            foreach (var a in Annotations)
            {
                var oa = new JsonValue.Object();
                oa.Add("id", Str(a.Id));
                oa.Add("pmi", Str(a.Pmi));
                oa.Add("sheet", Str(a.Sheet));
                oa.Add("view", Str(a.View));
                oa.Add("planned_kind", Str(a.PlannedKind));
                oa.Add("outcome", Str(a.Outcome));
                oa.Add("reason", Str(a.Reason));
                oa.Add("solidworks_name", Str(a.SolidWorksName));
                oa.Add("entry_solidworks_name", Str(a.EntrySolidWorksName));
                oa.Add("measured_value", Num(a.MeasuredValue));
                oa.Add("attached_entities", Int(a.AttachedEntities));
                oa.Add("view_geometry_anchors", Int(a.ViewGeometryAnchors));
                ans.Add(oa);
            }
            o.Add("annotations", ans);
            var no = new JsonValue.Array();
            foreach (var n in Notes) no.Add(new JsonValue.String(n));
            o.Add("notes", no);
            // A linked model's own report is embedded whole through its ToJson, or written as
            // null.
            o.Add("model", Model != null ? (JsonValue)Model.ToJson() : new JsonValue.Null());
            o.Add("link", Link != null ? Link.ToJson() : (JsonValue)new JsonValue.Null());
            // Math.Round uses banker's rounding here, so 12.25 becomes 12.2 and 12.35 becomes
            // 12.4.
            o.Add("total_ms", new JsonValue.Number(System.Math.Round(TotalMs, 1), false, false));
            return o;
        }

        /// <summary>
        /// A null string becomes JSON null rather than an empty string.
        /// </summary>
        private static JsonValue Str(string s) { return s != null ? (JsonValue)new JsonValue.String(s) : new JsonValue.Null(); }
        private static JsonValue Int(int? v) { return v.HasValue ? (JsonValue)new JsonValue.Number(v.Value, true, false) : new JsonValue.Null(); }
        /// <summary>
        /// NaN and infinities become null, because JSON has no literal for them; finite values pass
        /// through Json.R6 first.
        /// </summary>
        private static JsonValue Num(double? v) { return v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) ? (JsonValue)new JsonValue.Number(Core.Json.R6(v.Value), false, false) : new JsonValue.Null(); }
    }

    /// <summary>
    /// Normalization for comparing planned and SolidWorks-read-back GTOL Feature Control Frame XML.
    ///
    /// Empty elements (other than the tolerance symbol) and explicit <c>false</c> flags are dropped, and
    /// numbers are rounded to six places, so two spellings of the same frame compare equal.
    /// </summary>
    public static class GtolFrameXml
    {
        /// <summary>
        /// Null and empty input both normalize to "", so they compare equal with each other.
        /// </summary>
        public static string Normalize(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return "";
            XElement root;
            // Every unparseable input gives the same marker string, so SameContent treats any two
            // unparseable frames as equal.
            try { root = XElement.Parse(xml); } catch (System.Xml.XmlException) { return "<unparseable>"; }
            Prune(root, isRoot: true);
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The geometric symbol and the primary tolerance value of a frame.</summary>
        public static System.Tuple<string, string> Seed(string xml)
        {
            // Unlike Normalize, malformed XML is not caught here, and the XmlException reaches the
            // caller.
            var root = XElement.Parse(xml);
            var sym = (string)root.Element("ToleranceSymbol") ?? "";
            // A missing range element or value defaults to "0", and a missing symbol to "", before
            // both are trimmed.
            var tol = (string)root.Element("ToleranceRangeInfo")?.Element("PrimaryToleranceValue") ?? "0";
            return System.Tuple.Create(sym.Trim(), tol.Trim());
        }

        /// <summary>Whether two frames are equal once normalized.</summary>
        public static bool SameContent(string planned, string readBack)
        {
            // Both sides go through the same pruning, so element order still matters; only empty
            // elements, false flags and number spelling are ignored.
            return Normalize(planned) == Normalize(readBack);
        }

        private static void Prune(XElement element, bool isRoot)
        {
            // The children are copied to a list first so that removing one during the loop does
            // not disturb the walk over the rest.
            foreach (var child in element.Elements().ToList())
            {
                // Pruning runs depth-first, so a parent whose children were all removed and that
                // has no text of its own is itself removed as an empty leaf.
                Prune(child, isRoot: false);
                // An empty ToleranceSymbol is kept, so a frame with no symbol still differs from
                // one whose symbol element is absent.
                if (!child.HasElements && string.IsNullOrWhiteSpace(child.Value) && child.Name.LocalName != "ToleranceSymbol")
                {
                    child.Remove();
                    continue;
                }
                double number;
                // Numbers are parsed with the invariant culture and rewritten in round-trip form,
                // so "1.50" and "1.5" both become "1.5"; NaN and infinity text stays as written.
                if (!child.HasElements && double.TryParse(child.Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number))
                {
                    child.Value = Core.Json.R6(number).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (!child.HasElements && child.Value == "false")
                {
                    // Only the exact lowercase text "false" is dropped; "False" and "true" remain.
                    child.Remove();
                }
            }
        }
    }
}
