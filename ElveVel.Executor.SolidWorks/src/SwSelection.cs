/*
 * Checks that the owned SolidWorks session is still the expected hidden process, then reads its
 * active part document and every entry in its selection manager into a JSON object. ReadOwned
 * first builds a document block with path, title, stamp identity and a state verdict from
 * DocumentState. It then hands each selected entity to ReadOne, which sends faces, edges and
 * vertices to their own readers and reports every other type as unsupported. Face and edge readers
 * map their owning features to stamp bindings through ProvenanceJson. Every failure before the
 * selection loop, or inside the manager reads, returns a Failure object instead of partial
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElveVel.Executor.Core;
using J = ElveVel.Executor.Core.JsonValue;
using Str = ElveVel.Executor.Core.JsonValue.String;
using Num = ElveVel.Executor.Core.JsonValue.Number;
using Obj = ElveVel.Executor.Core.JsonValue.Object;
using Arr = ElveVel.Executor.Core.JsonValue.Array;
using Bool = ElveVel.Executor.Core.JsonValue.Bool;
using SWConst = SolidWorks.Interop.swconst;
using SWApp = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Reads the live selection manager of the owned session's active part and reports the picks as JSON: kind,
    /// picked/closest coordinates, and the owning features' managed ref-node ids from the provenance stamp.
    /// Nothing here saves, rebuilds, or re-exports. Coordinates leave this file in millimetres. Error kinds:
    /// no_active_session, no_active_document, unsupported_document, selection_unreadable, selection_unavailable.
    /// </summary>
    public static class SwSelection
    {
        /// <summary>SolidWorks API length unit is metres; everything leaving this file is millimetres.</summary>
        private const double MToMm = 1000.0;

        /// <summary>Standalone command: always reports selection_unavailable; the referencing flow uses <see cref="ReadOwned"/>.</summary>
        public static Obj Read() =>
            Failure("selection_unavailable", "SolidWorks references require an isolated selection handoff");

        /// <summary>Reads the current live SelectionMgr of the owned session's active part document.</summary>
        internal static Obj ReadOwned(SwSessionHandle handle, Action<string> log)
        {
            // Runs before any COM call, so a missing handle, a missing COM or process object, or
            // an exited process never reaches the SolidWorks API.
            if (handle == null || handle.Sw == null || handle.Proc == null || handle.Proc.HasExited)
            {
                return Failure("no_active_session", "the owned SolidWorks session is not running");
            }
            var sw = handle.Sw;
            try
            {
                // Refuses the read when the COM object now reports a different process id than the
                // one recorded at launch, or when the application has become visible, so only the
                // hidden session started under this pid is read.
                if (sw.GetProcessID() != handle.Pid || sw.Visible)
                {
                    return Failure("no_active_session", "the owned SolidWorks session identity changed");
                }
            }
            catch (Exception e)
            {
                // Any COM exception while verifying identity is reported as a lost session rather
                // than surfacing to the caller.
                return Failure("no_active_session", "the owned SolidWorks session could not be verified: " + e.Message);
            }

            SWApp.IModelDoc2 doc = null;
            // A throwing IActiveDoc2 and a null document are both reported as no_active_document,
            // with different details.
            try { doc = (SWApp.IModelDoc2)sw.IActiveDoc2; }
            catch (Exception e) { return Failure("no_active_document", "IActiveDoc2 failed: " + e.Message); }
            if (doc == null)
            {
                return Failure("no_active_document", "the session has no active document");
            }
            int docType = 0;
            // If the type cannot be read it stays 0, so the check below rejects the document and
            // the message reads "document of type 0".
            try { docType = doc.GetType(); } catch { /* unreadable doc type: leave 0 */ }
            // Only part documents continue; assemblies and drawings get a named kind in the
            // message, and any other value is reported by number.
            if (docType != (int)SWConst.swDocumentTypes_e.swDocPART)
            {
                return Failure("unsupported_document",
                    "the active document is a " + DocumentKind(docType)
                    + "; references come from a part exported by this app - open the .sldprt itself");
            }

            var result = new Obj();
            result.Add("schema", new Str("solidworks_selection.v1"));
            result.Add("session_pid", new Num(handle.Pid, true, false));

            // Document state against the stamp: unchanged = still at export state;
            // modified = unsaved changes or disagreeing variables; unverifiable = no usable stamp or unreadable state.
            var docObj = new Obj();
            string pathName = null;
            // An unsaved document may give no path; the JSON then carries an empty string rather
            // than null.
            try { pathName = doc.GetPathName(); } catch { /* unsaved document: ok */ }
            docObj.Add("path", new Str(pathName ?? ""));
            try { docObj.Add("title", new Str(doc.GetTitle() ?? "")); }
            catch { docObj.Add("title", new Str("")); }
            // A missing stamp and an unparsable one both leave stamp null, so the parse error is
            // only logged and the document is reported as unstamped and unverifiable rather than
            // as a failure.
            ProvenanceStamp stamp = null; string stampText = SwExporter.ReadStampOf(doc);
            if (stampText != null)
            {
                try { stamp = ProvenanceStamp.ParseText(stampText); }
                catch (ProvenanceStamp.StampError error) { log("selection: stamp present but unreadable: " + error.Message); }
            }
            docObj.Add("stamped", new Bool(stamp != null));
            // The cast gives both branches a common JsonValue type, so an unstamped document gets
            // an explicit JSON null.
            docObj.Add("stamp", stamp == null ? (J)new J.Null() : stamp.IdentityJson());
            docObj.Add("kind", new Str("part"));
            string detail;
            string state = DocumentState(doc, stamp, out detail);
            docObj.Add("state", new Str(state));
            docObj.Add("state_detail", new Str(detail));
            result.Add("document", docObj);

            var selections = new Arr();
            int accepted = 0;
            // An exception from the count or type reads abandons the whole result, including the
            // document block already built, and returns selection_unreadable.
            try
            {
                SWApp.SelectionMgr selMgr = (SWApp.SelectionMgr)doc.SelectionManager;
                // Mark -1 asks for selections under every mark, and the loop uses the manager's
                // 1-based indexes from 1 to count inclusive.
                int count = selMgr.GetSelectedObjectCount2(-1);
                for (int i = 1; i <= count; i++)
                {
                    int type = selMgr.GetSelectedObjectType3(i, -1);
                    object sel = null;
                    // If the object cannot be fetched, sel stays null; ReadOne's type tests then
                    // fail and the entry is reported as unsupported with its select type.
                    try { sel = selMgr.GetSelectedObject6(i, -1); }
                    catch { /* mark-unreadable: reads below degrade per-field */ }
                    var reading = ReadOne(sw, doc, selMgr, i, type, sel, stamp, log);
                    // ReadOne returns an object for every entry, unsupported ones included, so
                    // selection_count counts unsupported picks too.
                    if (reading != null) { selections.Add(reading); accepted++; }
                }
            }
            catch (Exception e)
            {
                return Failure("selection_unreadable", "the selection manager read failed: " + e.Message);
            }
            result.Add("selection_count", new Num(accepted, true, false));
            result.Add("selections", selections);
            return result;
        }

        /// <summary>One picked entity; a type the app does not export as a reference is reported as "unsupported".</summary>
        private static Obj ReadOne(
            SWApp.ISldWorks sw,
            SWApp.IModelDoc2 doc,
            SWApp.SelectionMgr selMgr,
            int index,
            int type,
            object selected,
            ProvenanceStamp stamp,
            Action<string> log)
        {
            // Both the reported select type and the runtime interface must match; a face type
            // whose object does not cast falls through to the unsupported record.
            if (type == (int)SWConst.swSelectType_e.swSelFACES && selected is SWApp.IFace2 face)
            {
                return ReadFace(sw, doc, selMgr, index, face, stamp, log);
            }
            if (type == (int)SWConst.swSelectType_e.swSelEDGES && selected is SWApp.IEdge edge)
            {
                return ReadEdge(sw, doc, selMgr, index, edge, stamp, log);
            }
            if (type == (int)SWConst.swSelectType_e.swSelVERTICES && selected is SWApp.IVertex vertex)
            {
                return ReadVertex(selMgr, index, vertex);
            }
            var unsupported = new Obj();
            unsupported.Add("kind", new Str("unsupported"));
            unsupported.Add("select_type", new Num(type, true, false));
            return unsupported;
        }

        /// <summary>
        /// Projects the pick point onto the face, evaluates the surface there, and treats the first
        /// three values as the normal, flipping it when the face runs opposite to its surface's
        /// sense.
        /// </summary>
        private static Obj ReadFace(
            SWApp.ISldWorks sw, SWApp.IModelDoc2 doc, SWApp.SelectionMgr selMgr, int index,
            SWApp.IFace2 face, ProvenanceStamp stamp, Action<string> log)
        {
            var obj = new Obj();
            obj.Add("kind", new Str("face"));
            double[] pick = PickPoint(selMgr, index);
            double[] closest = null;
            try
            {
                // The closest point is taken from the first three returned values; if the pick
                // failed, PickPoint supplied the origin, so this is the face point nearest the
                // origin.
                double[] cp = SwCom.Dbls(face.GetClosestPointOn(pick[0], pick[1], pick[2]));
                if (cp.Length >= 3) { closest = new[] { cp[0], cp[1], cp[2] }; }
            }
            catch (Exception e) { log("selection: GetClosestPointOn failed: " + e.Message); }
            // When projection fails, the raw pick point is used both for point_mm and as the
            // surface evaluation point.
            double[] point = closest ?? pick;

            double[] normal = null;
            try
            {
                var surface = (SWApp.Surface)face.GetSurface();
                double[] n = SwCom.Dbls(surface.EvaluateAtPoint(point[0], point[1], point[2]));
                if (n.Length >= 3)
                {
                    normal = new[] { n[0], n[1], n[2] };
                    bool sense = true;
                    try { sense = face.FaceInSurfaceSense(); } catch { /* sense unknown: raw normal */ }
                    // A face whose sense is false points the other way from its surface, so all
                    // three components are negated; if the sense cannot be read, the unflipped
                    // normal is kept.
                    if (!sense)
                    {
                        for (int k = 0; k < 3; k++) { normal[k] = -normal[k]; }
                    }
                }
            }
            catch (Exception e) { log("selection: EvaluateAtPoint failed: " + e.Message); }
            obj.Add("point_mm", VecJson(point, MToMm));
            if (normal != null) { obj.Add("normal_mm", VecJson(normal, 1.0)); } // unit vector: metres == mm
            // The API area is in square metres; multiplying by 1e6 gives mm², so 0.0001 m² becomes
            // 100.
            try { obj.Add("area_mm2", new Num(Json.R6(face.GetArea() * 1.0e6))); }
            catch { /* area unreadable: omit */ }

            var owners = new List<SWApp.Feature>();
            // A face has at most one owning feature; a null owner leaves the list empty and
            // provenance_candidates is then an empty array.
            AddOwner(owners, FaceOwner(face));
            obj.Add("provenance_candidates", ProvenanceJson(sw, doc, owners, stamp, "face_owning_feature"));
            return obj;
        }

        /// <summary>
        /// Collects up to three samples: start vertex, end vertex and the edge point closest to the
        /// pick. point_mm stays the raw pick, unlike a face, which reports its projected point.
        /// </summary>
        private static Obj ReadEdge(
            SWApp.ISldWorks sw, SWApp.IModelDoc2 doc, SWApp.SelectionMgr selMgr, int index,
            SWApp.IEdge edge, ProvenanceStamp stamp, Action<string> log)
        {
            var obj = new Obj();
            obj.Add("kind", new Str("edge"));
            double[] pick = PickPoint(selMgr, index);
            var samples = new List<double[]>();
            try
            {
                object start = edge.GetStartVertex();
                object end = edge.GetEndVertex();
                // A null start or end vertex is skipped, so samples_mm can hold fewer than three
                // points.
                if (start != null) { samples.Add(SwCom.Dbls(((SWApp.Vertex)start).GetPoint())); }
                if (end != null) { samples.Add(SwCom.Dbls(((SWApp.Vertex)end).GetPoint())); }
            }
            catch (Exception e) { log("selection: edge vertices unreadable: " + e.Message); }
            try
            {
                double[] cp = SwCom.Dbls(edge.GetClosestPointOn(pick[0], pick[1], pick[2]));
                if (cp.Length >= 3) { samples.Add(new[] { cp[0], cp[1], cp[2] }); }
            }
            catch (Exception e) { log("selection: edge GetClosestPointOn failed: " + e.Message); }

            obj.Add("point_mm", VecJson(pick, MToMm));
            var sampleArr = new Arr();
            foreach (double[] s in samples) { sampleArr.Add(VecJson(s, MToMm)); }
            obj.Add("samples_mm", sampleArr);
            // Length comes from SwEdgeGeometry in millimetres already, and is omitted when that
            // helper returns null.
            double? lengthMm = SwEdgeGeometry.LengthMm(edge);
            if (lengthMm != null) { obj.Add("length_mm", new Num(Json.R6(lengthMm.Value))); }

            var owners = new List<SWApp.Feature>();
            try
            {
                // Owners from both adjacent faces are deduplicated by name, so an edge between two
                // faces of the same feature yields one candidate feature.
                foreach (object f in SwCom.Objs(edge.GetTwoAdjacentFaces()))
                {
                    if (f is SWApp.IFace2 adjacent) { AddOwner(owners, FaceOwner(adjacent)); }
                }
            }
            catch (Exception e) { log("selection: adjacent faces unreadable: " + e.Message); }
            obj.Add("provenance_candidates", ProvenanceJson(sw, doc, owners, stamp, "edge_adjacent_face_feature"));
            return obj;
        }

        /// <summary>
        /// Uses the vertex's own coordinates and falls back to the pick point only when GetPoint
        /// throws; vertices never carry provenance candidates.
        /// </summary>
        private static Obj ReadVertex(SWApp.SelectionMgr selMgr, int index, SWApp.IVertex vertex)
        {
            var obj = new Obj();
            obj.Add("kind", new Str("vertex"));
            double[] point;
            try { point = SwCom.Dbls(vertex.GetPoint()); }
            catch { point = PickPoint(selMgr, index); }
            obj.Add("point_mm", VecJson(point, MToMm));
            obj.Add("provenance_candidates", new Arr());
            return obj;
        }

        /// <summary>The managed pick point; falls back to the origin when the API returns nothing.</summary>
        private static double[] PickPoint(SWApp.SelectionMgr selMgr, int index)
        {
            try
            {
                // Mark -1 matches the other manager reads; an array shorter than three values, or
                // a throw, leaves the origin.
                double[] p = SwCom.Dbls(selMgr.GetSelectionPoint2(index, -1));
                if (p.Length >= 3) { return new[] { p[0], p[1], p[2] }; }
            }
            catch { /* no selection point: origin */ }
            // A new double[3] is all zeros, so a failed read reports the point (0, 0, 0).
            return new double[3];
        }

        private static SWApp.Feature FaceOwner(SWApp.IFace2 face)
        {
            try
            {
                // A failed GetFeature or a failed cast both give null, which AddOwner ignores.
                return (SWApp.Feature)face.GetFeature();
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps the list unique by feature name and ignores null candidates; the first feature
        /// seen under a name wins.
        /// </summary>
        private static void AddOwner(List<SWApp.Feature> owners, SWApp.Feature candidate)
        {
            if (candidate == null) { return; }
            foreach (SWApp.Feature f in owners)
            {
                if (f.Name == candidate.Name) { return; }
            }
            owners.Add(candidate);
        }

        /// <summary>Owner features whose persist reference matches a stamp binding; [] when there is no stamp
        /// or no binding matches.</summary>
        private static Arr ProvenanceJson(
            SWApp.ISldWorks sw, SWApp.IModelDoc2 doc, List<SWApp.Feature> owners, ProvenanceStamp stamp, string source)
        {
            var arr = new Arr();
            // Without a stamp there are no bindings to compare, so every owner is left unreported.
            if (stamp == null) { return arr; }
            foreach (SWApp.Feature owner in owners)
            {
                byte[] ownerRef = null;
                // If the persist reference is unreadable or is not a byte array, ownerRef stays
                // null and every binding is skipped for this owner.
                try { ownerRef = doc.Extension.GetPersistReference3(owner) as byte[]; }
                catch { /* unreadable persist ref: skip */ }
                // Each owner is compared with every binding, so one feature can produce several
                // items when several bindings share its persistent id.
                foreach (StampBinding bind in stamp.Bindings)
                {
                    if (bind.PersistRef == null || ownerRef == null) { continue; }
                    bool same = false;
                    // Only a return of 1 counts as a match; a throwing comparison counts as no
                    // match.
                    try { same = doc.Extension.IsSamePersistentID(ownerRef, bind.PersistRef) == 1; }
                    catch { /* compare unavailable: no match */ }
                    if (!same) { continue; }
                    var item = new Obj();
                    item.Add("source", new Str(source));
                    item.Add("name", new Str(owner.Name));
                    item.Add("role", new Str(bind.Role ?? ""));
                    var nodes = new Arr();
                    foreach (string id in bind.NodeIds) { nodes.Add(new Str(id)); }
                    item.Add("node_ids", nodes);
                    arr.Add(item);
                }
            }
            return arr;
        }

        /// <summary>
        /// Names assemblies and drawings for the unsupported-document message and reports any other
        /// type by its number.
        /// </summary>
        private static string DocumentKind(int docType)
        {
            if (docType == (int)SWConst.swDocumentTypes_e.swDocASSEMBLY) { return "assembly"; }
            if (docType == (int)SWConst.swDocumentTypes_e.swDocDRAWING) { return "drawing"; }
            return "document of type " + docType;
        }

        /// <summary>Mutation baseline for selection provenance. unchanged: still at the stamped export state
        /// (safe to machine-export). modified: unsaved changes, or a stamped global variable disagrees — a
        /// conservative signal only (user-unit formatting can trip it without a real definition change).
        /// unverifiable: the stamp predates baselines, its hash inputs could not be read, or a document-type
        /// change crossed the binding's host source. Read-only throughout.</summary>
        private static string DocumentState(SWApp.IModelDoc2 doc, ProvenanceStamp stamp, out string detail)
        {
            // The checks run in order: no stamp, then a stamp without baselines, then the live
            // reads; the first two return before touching the document.
            if (stamp == null)
            {
                detail = "the document carries no readable provenance stamp";
                return "unverifiable";
            }
            if (!stamp.IsV2)
            {
                detail = "the stamp (" + stamp.Schema + ") predates document-state baselines";
                return "unverifiable";
            }
            var reasons = new List<string>();
            // Unsaved changes add a reason but do not stop the later checks, so every reason found
            // appears in the detail.
            try { if (doc.GetSaveFlag()) { reasons.Add("the document has unsaved changes"); } }
            catch { /* save flag unreadable: no verdict from it */ }
            try
            {
                // StampDrift returns a description of what changed, or null when its check finds
                // nothing.
                string changed = SwDefinitionHash.StampDrift(doc, stamp);
                if (changed != null) { reasons.Add(changed); }
                // Renamed equations keep one authored identity in current saves. The helper also
                // accepts the pre-original-name save shape, whose values are positional.
                SWApp.EquationMgr eqMgr = (SWApp.EquationMgr)doc.GetEquationMgr();
                // For each stamped variable, the name is resolved through the stamp, and the first
                // global equation that defines that name supplies the live value.
                foreach (var pair in stamp.Variables)
                {
                    string variableName = stamp.VariableOriginalName(pair.Key);
                    bool missing = true;
                    for (int i = 0; i < eqMgr.GetCount(); i++)
                    {
                        if (!eqMgr.get_GlobalVariable(i)) { continue; }
                        string define = SwInspector.DefinedName(eqMgr.get_Equation(i));
                        if (define != variableName) { continue; }
                        missing = false;
                        // Both values pass through Json.R6 before comparing, so only differences
                        // that survive that rounding count as drift.
                        if (Json.R6(eqMgr.get_Value(i)) != Json.R6(pair.Value))
                        {
                            reasons.Add("global '" + variableName + "' is "
                                        + Json.R6(eqMgr.get_Value(i)).ToString(CultureInfo.InvariantCulture)
                                        + ", exported " + Json.R6(pair.Value).ToString(CultureInfo.InvariantCulture));
                        }
                        // The first matching global decides; later equations that define the same
                        // name are not checked.
                        break;
                    }
                    // A stamped variable with no matching global counts as a change.
                    if (missing) { reasons.Add("global '" + variableName + "' is missing"); }
                }
            }
            catch (Exception e)
            {
                // Any exception here discards all reasons gathered so far, the unsaved-changes
                // flag included, and the verdict becomes unverifiable.
                detail = "the document state could not be read: " + e.Message;
                return "unverifiable";
            }
            // Reasons are joined with "; ", so one detail string can list, for example, unsaved
            // changes and a differing global together.
            detail = reasons.Count == 0 ? "matches the export's recorded state" : string.Join("; ", reasons.ToArray());
            return reasons.Count == 0 ? "unchanged" : "modified";
        }

        /// <summary>
        /// Error results keep the same schema tag as successful reads but carry no document or
        /// selection fields.
        /// </summary>
        private static Obj Failure(string errorKind, string detail)
        {
            var result = new Obj();
            result.Add("schema", new Str("solidworks_selection.v1"));
            result.Add("error_kind", new Str(errorKind));
            result.Add("error_detail", new Str(detail));
            return result;
        }

        private static Arr VecJson(double[] values, double scale)
        {
            var arr = new Arr();
            // Emits at most three components, each scaled then rounded; 0.0125 m with scale 1000
            // becomes 12.5. An array shorter than three gives a shorter JSON array.
            for (int k = 0; k < 3 && k < values.Length; k++) { arr.Add(new Num(Json.R6(values[k] * scale))); }
            return arr;
        }
    }
}
