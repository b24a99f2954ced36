/*
 * Reads SolidWorks geometry and selections for chamfer, edge-flange, thread and Hole Wizard
 * features and turns them into JSON evidence records. Most helpers throw NotSupportedException
 * rather than return partial data when an entity, count or identity cannot be established.
 * Selection-based readers open the feature's selection access, read the selections inside a try
 * block and release access in finally, so reads happen between those two calls. The Hole Wizard
 * catalog lookup, sibling-sketch search and producer-face census use the shared _sw application
 * object for catalog data and same-object tests. NativeHoleSelection sends planar faces and edges
 * to their detailed readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Builds the record for a chamfer side face: the surface kind name, the parameters for a
        /// plane, sphere, cylinder or cone, and a proven interior point. Any other surface kind
        /// gets only its kind and the interior point. Missing geometry throws instead of leaving a
        /// field out.
        /// </summary>
        private static JsonValue.Object SideFaceEvidence(IEdge edge, IFace2 face, double stepM)
        {
            var record = new JsonValue.Object();
            Surface surface = (Surface)face.GetSurface();
            if (surface == null) throw new NotSupportedException("chamfer side face has no surface");
            int surfaceKind = surface.Identity();
            record.Add("surface_kind", S(SurfaceKind(surfaceKind)));
            // Only planes get an outward normal, computed by OutwardNormal at a point sampled on
            // the edge, so that point must exist first.
            if (surfaceKind == (int)swSurfaceTypes_e.swSurfaceTypePlane)
            {
                record.Add("plane_params_m", Numbers(surface.PlaneParams));
                double[] point = SwEdgeGeometry.SamplePointM(edge);
                if (point == null) throw new NotSupportedException("chamfer side plane has no edge sample for its outward normal");
                double[] normal = SwEdgeGeometry.OutwardNormal(face, point);
                if (normal == null) throw new NotSupportedException("chamfer side plane outward normal unavailable");
                record.Add("outward_normal_model", Numbers(normal));
            }
            else if (surfaceKind == (int)swSurfaceTypes_e.swSurfaceTypeSphere)
                record.Add("sphere_params_m", Numbers(surface.SphereParams));
            else if (surfaceKind == (int)swSurfaceTypes_e.swSurfaceTypeCylinder)
                record.Add("cylinder_params_m", Numbers(surface.CylinderParams));
            else if (surfaceKind == (int)swSurfaceTypes_e.swSurfaceTypeCone)
                record.Add("cone_params_m", Numbers(surface.ConeParams));
            // stepM goes straight to PointInsideFace. The found point is scaled by MToMm and
            // stored under a millimetre key, while surface parameters stay in metres.
            double[] proven = SwEdgeGeometry.PointInsideFace(edge, face, stepM);
            if (proven == null) throw new NotSupportedException("no point inside a chamfer side face could be proven");
            record.Add("interior_point_mm", Numbers(proven, MToMm));
            return record;
        }

        /// <summary>
        /// Checks the edge-flange context before the feature: the document is a part, the owner is
        /// an EdgeFlange, there is exactly one solid body and no sheet bodies, that body is sheet
        /// metal, and the selected edge matches exactly one of its edges. The record is returned
        /// only after every check passes, so its counts are always 1 and 0 and both flags are true.
        /// </summary>
        private JsonValue.Object EdgeFlangeSheetBodyContext(
            IModelDoc2 doc, IFeature owner, IEdge selected)
        {
            // part is null when doc is not a part, but the type test on the next line throws
            // before part is used.
            IPartDoc part = doc as IPartDoc;
            if (!(doc is IPartDoc)) throw new NotSupportedException("edge-flange sheet context requires a part");
            if (owner.GetTypeName2() != "EdgeFlange")
                throw new NotSupportedException("edge-flange context owner type unavailable");
            JsonValue.Object feature = SheetTabFeatureReference(doc, owner);
            object[] solids = SwCom.Objs(part.GetBodies2(
                (int)swBodyType_e.swSolidBody, false));
            object[] surfaces = SwCom.Objs(part.GetBodies2(
                (int)swBodyType_e.swSheetBody, false));
            // Every body is type-checked before the counts are compared, so an unreadable body is
            // reported as that and not as a wrong body count.
            if (solids.Any(item => !(item is IBody2)) ||
                surfaces.Any(item => !(item is IBody2)))
                throw new NotSupportedException("edge-flange body census contains an unreadable body");
            if (solids.Length != 1 || surfaces.Length != 0)
                throw new NotSupportedException("edge-flange sheet context requires exactly one current solid and no surfaces");
            IBody2 body = (IBody2)solids[0];
            if (!body.IsSheetMetal())
                throw new NotSupportedException("edge-flange sole current body is not sheet metal");
            object returned = body.GetEdges();
            if (returned == null) throw new NotSupportedException("edge-flange current body edges unavailable");
            object[] bodyEdges = SwCom.Objs(returned);
            // An empty edge list is rejected here, so the match count below cannot pass by
            // accident.
            if (bodyEdges.Length == 0 || bodyEdges.Any(item => !(item is IEdge)))
                throw new NotSupportedException("edge-flange current body edge list is empty or unreadable");
            int matched = 0;
            // The foreach cast to IEdge cannot fail because every item was checked above. All
            // edges are counted, not just the first match, so an edge that matches two body edges
            // is rejected.
            foreach (IEdge edge in bodyEdges) if (SheetTabSame(selected, edge)) matched++;
            if (matched != 1)
                throw new NotSupportedException("selected edge must match exactly one edge of the sole current sheet body");
            var result = new JsonValue.Object();
            result.Add("schema", S("sheet_edge_body_context.v1"));
            result.Add("state", S("before_feature"));
            result.Add("context_feature", feature);
            result.Add("solid_count", new JsonValue.Number(solids.Length, true, false));
            result.Add("surface_count", new JsonValue.Number(surfaces.Length, true, false));
            result.Add("body_is_sheet_metal", new JsonValue.Bool(true));
            result.Add("selected_edge_belongs_to_sole_body", new JsonValue.Bool(true));
            return result;
        }

        /// <summary>
        /// Reads edges through caller-supplied selection callbacks. access opens selection access,
        /// get returns the selected objects, and release runs in finally even when reading throws.
        /// Each edge record gets its geometry from ReadEdgeGeometry, and the optional perEdge
        /// callback can add fields to the same record. If access returns false the method throws
        /// before the try block, so release is not called.
        /// </summary>
        private JsonValue.Array SelectedEdges(IModelDoc2 doc,
            Func<bool> access, Action release, Func<object> get,
            Action<IEdge, JsonValue.Object> perEdge = null)
        {
            if (!access()) throw new NotSupportedException("AccessSelections returned false");
            try
            {
                object[] raw = SwCom.Objs(get());
                // Any null entry aborts the whole read, with a message such as "1 of 3 selected
                // edges are unavailable".
                int missing = raw.Count(item => item == null);
                if (missing > 0) throw new NotSupportedException($"{missing} of {raw.Length} selected edges are unavailable");
                var edges = new JsonValue.Array();
                foreach (IEdge edge in raw.Cast<IEdge>())
                {
                    var record = new JsonValue.Object();
                    ReadEdgeGeometry(record, doc, edge);
                    if (perEdge != null) perEdge(edge, record);
                    edges.Add(record);
                }
                return edges;
            }
            finally { release(); }
        }

        /// <summary>
        /// Rejects NaN and positive or negative infinity, so only finite native values reach N.
        /// </summary>
        private static JsonValue NativeHoleNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new NotSupportedException("native numeric property is nonfinite");
            return N(value);
        }

        /// <summary>
        /// Returns JSON null when the sketch point is not part of a slot. Otherwise it records the
        /// slot's settings, sizes, centre and points, reading each field through ReadField with its
        /// own lambda.
        /// </summary>
        private JsonValue WizardPositionSlot(ISketch sketch,
            ISketchPoint point)
        {
            ISketchSlot slot = point.GetSketchSlot();
            if (slot == null) return new JsonValue.Null();
            var record = new JsonValue.Object();
            ReadField(record, "creation_type",
                () => N(slot.CreationType));
            ReadField(record, "length_type", () => N(slot.LengthType));
            ReadField(record, "length_si",
                () => NativeHoleNumber(slot.Length));
            ReadField(record, "width_si", () => NativeHoleNumber(slot.Width));
            ReadField(record, "center_arc_direction",
                () => N(slot.CenterArcDirection));
            ReadField(record, "center_point_si",
                () => Numbers(((IMathPoint)slot.GetCenterPoint()).ArrayData));
            ReadField(record, "center_point_handle",
                () => PointInfo(sketch, slot.GetCenterPointHandle()));
            ReadField(record, "slot_points", () =>
            {
                var points = new JsonValue.Array();
                // Slot points can arrive as sketch points, math points or bare doubles, and each
                // form is recorded differently. Any other object type throws.
                foreach (object raw in SwCom.Objs(slot.GetSlotPoints()))
                {
                    if (raw is ISketchPoint sketchPoint)
                        points.Add(PointInfo(sketch, sketchPoint));
                    else if (raw is IMathPoint mathPoint)
                        points.Add(Numbers(mathPoint.ArrayData));
                    else if (raw is double number)
                        points.Add(NativeHoleNumber(number));
                    else
                        throw new NotSupportedException("native slot points have an unread object type");
                }
                return points;
            });
            return record;
        }

        /// <summary>
        /// Returns the wizard hole's standard index, fastener type and size, plus a source tag. A
        /// negative FastenerType2 means the native API gave no fastener id, so it is looked up in
        /// the hole-standards catalog. The hole type gives a family, the family gives a general
        /// type code, and that code picks the catalog. In it the standard must match both the index
        /// and the name exactly once, and then the fastener name must match exactly once. For
        /// example, fastener rows (5,"A") and (7,"B") with FastenerType "B" resolve fastener to 7.
        /// </summary>
        internal JsonValue.Object WizardCatalogIdentity(
            IWizardHoleFeatureData2 hole)
        {
            int standard = hole.Standard2;
            int fastener = hole.FastenerType2;
            // A negative standard index cannot be resolved on either path, so it is rejected
            // before any catalog work.
            if (standard < 0)
                throw new NotSupportedException(
                    "native Wizard standard index is unavailable");
            var result = new JsonValue.Object();
            // fromTable is fixed here and later sets source, even though fastener itself is
            // overwritten by the lookup.
            bool fromTable = fastener < 0;
            if (fromTable)
            {
                string family = NativeHoleContracts.FamilyForHole(
                    NativeHoleContracts.HoleTypeName(hole.Type));
                int generalType =
                    NativeHoleContracts.GeneralTypeCode(family);
                IHoleStandardsData catalog = _sw.GetHoleStandardsData(
                    generalType) as IHoleStandardsData;
                string catalogContext = $"general={generalType}, standard={standard}";
                if (catalog == null) throw new NotSupportedException(
                    $"native Wizard catalog factory unavailable ({catalogContext})");
                try
                {
                    // Standard ids and names come back as parallel arrays, and a length mismatch
                    // would make the index pairing meaningless.
                    if (!catalog.GetHoleStandards(out object standardsRaw, out object namesRaw))
                        throw new NotSupportedException(
                            $"native Wizard catalog standards enumeration unavailable ({catalogContext})");
                    object[] standards = SwCom.Objs(standardsRaw);
                    object[] names = SwCom.Objs(namesRaw);
                    if (standards.Length != names.Length)
                        throw new NotSupportedException(
                            $"native Wizard catalog standard identities inconsistent ({catalogContext})");
                    string standardName = null;
                    int standardCount = 0;
                    for (int index = 0; index < standards.Length; index++)
                    {
                        // Both the numeric id and the exact ordinal name must match. Counting
                        // every hit rejects both no match and duplicate rows.
                        if (Convert.ToInt32(standards[index]) == standard &&
                            string.Equals((string)names[index], hole.Standard,
                                StringComparison.Ordinal))
                        {
                            standardName = (string)names[index];
                            standardCount++;
                        }
                    }
                    if (standardCount != 1)
                        throw new NotSupportedException(
                            $"native Wizard catalog standard ID/name has no unique identity ({catalogContext})");
                    if (!catalog.GetFastenerTypes(standardName,
                        out object classesRaw, out object namesByClass))
                        throw new NotSupportedException(
                            $"native Wizard catalog fastener enumeration unavailable ({catalogContext})");
                    object[] classes = SwCom.Objs(classesRaw);
                    object[] classNames = SwCom.Objs(namesByClass);
                    if (classes.Length != classNames.Length)
                        throw new NotSupportedException(
                            "native catalog row identities are inconsistent");
                    // Every fastener row is kept as a candidate, matched or not, so the record
                    // shows the full table the match was chosen from.
                    var candidates = new JsonValue.Array();
                    int classCount = 0;
                    for (int index = 0; index < classes.Length; index++)
                    {
                        var candidate = new JsonValue.Object();
                        candidate.Add("id", N(Convert.ToInt32(classes[index])));
                        candidate.Add("name", S((string)classNames[index]));
                        candidates.Add(candidate);
                        if (string.Equals((string)classNames[index], hole.FastenerType,
                            StringComparison.Ordinal))
                        {
                            // Overwrites the negative fastener value. After the loop passes the
                            // single-match check, this is the id written to catalog.fastener_type.
                            fastener = Convert.ToInt32(classes[index]);
                            classCount++;
                        }
                    }
                    if (classCount != 1)
                        throw new NotSupportedException(
                            "native catalog class has no unique typed table identity");
                    var native = new JsonValue.Object();
                    native.Add("general_type", S(family));
                    native.Add("standard_name", S(hole.Standard));
                    native.Add("fastener_name", S(hole.FastenerType));
                    native.Add("candidates", candidates);
                    result.Add("native_table", native);
                }
                finally
                {
                    // catalog cannot be null here because null threw before the try. The COM
                    // reference is released even when enumeration throws.
                    if (Marshal.IsComObject(catalog))
                        Marshal.ReleaseComObject(catalog);
                }
            }
            var catalogResult = new JsonValue.Object();
            catalogResult.Add("standard", N(standard));
            catalogResult.Add("fastener_type", N(fastener));
            catalogResult.Add("size", S(hole.FastenerSize));
            result.Add("catalog", catalogResult);
            result.Add("source", S(
                fromTable ? "native_catalog_table" : "native_api"));
            return result;
        }

        /// <summary>
        /// Walks the owner's sub-features in order and returns the one whose specific feature is
        /// the given sketch. Identity is tested with the application's IsSame, not with .NET
        /// reference equality. Exactly one match is required.
        /// </summary>
        private IFeature WizardLocationSketchFeature(
            IFeature owner, ISketch sketch)
        {
            if (_sw == null)
                throw new NotSupportedException(
                    "native sketch identity service unavailable");
            IFeature match = null;
            var siblings = new HashSet<string>(StringComparer.Ordinal);
            IFeature sibling = (IFeature)owner.GetFirstSubFeature();
            while (sibling != null)
            {
                // A repeated name throws, which rejects duplicate child names and also stops a
                // cyclic sub-feature chain from looping forever.
                if (!siblings.Add(sibling.Name))
                    throw new NotSupportedException(
                        "duplicate or cyclic Wizard sketch child identity");
                object specific = sibling.GetSpecificFeature2();
                if (specific is ISketch child &&
                    _sw.IsSame(child, sketch) == (int)swObjectEquality.swObjectSame)
                {
                    // A second match throws instead of keeping the first.
                    if (match != null)
                        throw new NotSupportedException(
                            "multiple native children claim the Wizard location sketch");
                    match = sibling;
                }
                sibling = (IFeature)sibling.GetNextSubFeature();
            }
            if (match == null)
                throw new NotSupportedException(
                    "Wizard location sketch has no identity-matched child feature");
            return match;
        }

        /// <summary>
        /// Turns one Hole Wizard selection into a record by kind. A vertex gives a point in
        /// millimetres, a sketch point gives its sketch point info, a planar face gives a
        /// producer-face census, and anything else gives generic entity geometry. Edges also get
        /// their adjacent-face topology. A null selection becomes JSON null.
        /// </summary>
        private JsonValue NativeHoleSelection(IModelDoc2 doc, object selected)
        {
            if (selected == null) return new JsonValue.Null();
            JsonValue.Object record;
            if (selected is IVertex vertex)
            {
                record = new JsonValue.Object();
                record.Add("kind", S("vertex"));
                ReadField(record, "point_mm",
                    () => Numbers(vertex.GetPoint(), MToMm));
            }
            else if (selected is ISketchPoint point)
            {
                record = new JsonValue.Object();
                record.Add("kind", S("sketch_point"));
                ReadField(record, "point", () =>
                    PointInfo(point.GetSketch(), point));
            }
            else if (selected is IFace2 selectedFace &&
                selectedFace.GetSurface() is ISurface selectedSurface &&
                selectedSurface.IsPlane())
            {
                record = NativeHolePlanarFaceReference(doc, selectedFace);
            }
            else
                record = EntityGeometry(doc, selected);
            if (selected is IEdge edge)
                ReadField(record, "native_topology",
                    () => NativeThreadEdgeTopology(doc, edge));
            // The persistent reference is added only when the record built above lacks one, so an
            // existing value is never replaced.
            if (!record.TryGet("persistent_reference", out JsonValue ignored))
                ReadField(record, "persistent_reference", () =>
                    InspectionEvidence.PersistentReference(
                        doc.Extension.GetPersistReference3(selected)));
            return record;
        }

        /// <summary>
        /// Starts from SheetTabSupport, requires the face and its producing feature to round-trip
        /// their persistent references, then lists every face that feature owns. Each owned face
        /// must have a unique reference that round-trips, and exactly one of them must be the
        /// selected face. The list is then sorted by reference so its order does not depend on the
        /// API's enumeration order.
        /// </summary>
        private JsonValue.Object NativeHolePlanarFaceReference(
            IModelDoc2 doc, IFace2 face)
        {
            JsonValue.Object result = SheetTabSupport(doc, face);
            IFeature selectedFeature = face.GetFeature() as IFeature;
            if (selectedFeature == null ||
                !PersistentEntityReferenceRoundTrips(doc, selectedFeature) ||
                !PersistentEntityReferenceRoundTrips(doc, face))
                throw new NotSupportedException(
                    "native selected face/producer identity did not round-trip");
            result.Add("persistent_reference_roundtrip", new JsonValue.Bool(true));
            result.Add("owner_feature",
                NativeSketchFeatureIdentity(doc, selectedFeature));
            result.Add("owner_feature_reference_roundtrip", new JsonValue.Bool(true));
            var owned = new List<JsonValue.Object>();
            var references = new HashSet<string>(StringComparer.Ordinal);
            int selectedCount = 0;
            foreach (object raw in SwCom.Objs(selectedFeature.GetFaces()))
            {
                if (!(raw is IFace2 owned_face))
                    throw new NotSupportedException(
                        "native selected-face producer census is unreadable");
                string persistent = InspectionEvidence.PersistentReference(
                    doc.Extension.GetPersistReference3(owned_face)).AsString();
                // A duplicate persistent reference throws, so each reference identifies one face
                // in the sorted list.
                if (!references.Add(persistent) ||
                    !PersistentEntityReferenceRoundTrips(doc, owned_face))
                    throw new NotSupportedException(
                        "native selected-face producer census identity did not round-trip");
                // A face counts as selected if either the live same-object test or the
                // persistent-reference comparison says so.
                bool selectedFlag =
                    _sw.IsSame(owned_face, face) == (int)swObjectEquality.swObjectSame ||
                    SamePersistentEntity(doc, owned_face, face);
                if (selectedFlag) selectedCount++;
                JsonValue.Object geometry = EntityGeometry(doc, owned_face);
                geometry.Add("selected", new JsonValue.Bool(selectedFlag));
                geometry.Add("persistent_reference", S(persistent));
                geometry.Add("persistent_reference_roundtrip", new JsonValue.Bool(true));
                owned.Add(geometry);
            }
            if (selectedCount != 1)
                throw new NotSupportedException(
                    "native selected face is not one exact face in its producer census");
            // The ordinal sort puts "A1" before "B0" before "b0", because uppercase letters sort
            // before lowercase.
            owned.Sort((left, right) => StringComparer.Ordinal.Compare(
                left.Get("persistent_reference").AsString(),
                right.Get("persistent_reference").AsString()));
            var faces = new JsonValue.Array();
            foreach (JsonValue.Object geometry in owned) faces.Add(geometry);
            result.Add("owner_faces", faces);
            return result;
        }

        /// <summary>
        /// Records a thread starting edge before the feature: its persistent reference, whether
        /// that reference round-trips, and, for each adjacent face, its geometry, reference,
        /// round-trip flag and producing feature. Round-trip results here are recorded as flags,
        /// not enforced. A non-face entry or a face without a producing feature throws.
        /// </summary>
        private JsonValue.Object NativeThreadEdgeTopology(
            IModelDoc2 doc, IEdge edge)
        {
            var result = new JsonValue.Object();
            result.Add("state", S("before_feature"));
            result.Add("edge_reference",
                InspectionEvidence.PersistentReference(
                    doc.Extension.GetPersistReference3(edge)));
            result.Add("edge_reference_roundtrip",
                new JsonValue.Bool(PersistentEntityReferenceRoundTrips(doc, edge)));
            var adjacent = new JsonValue.Array();
            foreach (object raw in SwCom.Objs(edge.GetTwoAdjacentFaces2()))
            {
                if (!(raw is IFace2 face))
                    throw new NotSupportedException(
                        "native Thread starting edge lacks two readable adjacent faces");
                var record = new JsonValue.Object();
                record.Add("geometry", EntityGeometry(doc, face));
                record.Add("face_reference",
                    InspectionEvidence.PersistentReference(
                        doc.Extension.GetPersistReference3(face)));
                record.Add("face_reference_roundtrip",
                    new JsonValue.Bool(PersistentEntityReferenceRoundTrips(doc, face)));
                if (!(face.GetFeature() is IFeature producer))
                    throw new NotSupportedException(
                        "native Thread edge face has no producing feature identity");
                record.Add("source_feature",
                    InspectionFeatureReference(doc, producer));
                record.Add("source_feature_reference_roundtrip",
                    new JsonValue.Bool(PersistentEntityReferenceRoundTrips(doc, producer)));
                adjacent.Add(record);
            }
            // Checked after the loop, so an edge reporting only one adjacent face throws here.
            if (adjacent.Items.Count != 2)
                throw new NotSupportedException(
                    "native Thread starting edge adjacency is incomplete");
            result.Add("adjacent_faces", adjacent);
            return result;
        }

        /// <summary>
        /// Opens the wizard hole's selection access once and reads Face, Vertex and the
        /// end-condition reference inside it. The accessed flag is passed to each read, and access
        /// is released in finally only if it was granted.
        /// </summary>
        private JsonValue.Object WizardHoleNativeSelections(
            IModelDoc2 doc, IWizardHoleFeatureData2 hole)
        {
            var result = new JsonValue.Object();
            result.Add("state", S("before_feature"));
            bool accessed = hole.AccessSelections(doc, null);
            try
            {
                ReadField(result, "Face", () =>
                    ReadAccessedNativeSelection(accessed,
                        () => NativeHoleSelection(doc, hole.Face)));
                ReadField(result, "Vertex", () =>
                    ReadAccessedNativeSelection(accessed,
                        () => NativeHoleSelection(doc, hole.Vertex)));
                ReadField(result, "end_condition_reference", () =>
                    ReadAccessedNativeSelection(accessed, () =>
                    {
                        // The reference type comes back as an out value and is stored beside the
                        // entity record.
                        object reference = hole.GetEndConditionReference(
                            out int referenceType);
                        var record = new JsonValue.Object();
                        record.Add("reference_type", N(referenceType));
                        record.Add("entity",
                            NativeHoleSelection(doc, reference));
                        return record;
                    }));
            }
            finally
            {
                // Release is called only when AccessSelections returned true.
                if (accessed) hole.ReleaseSelectionAccess();
            }
            // A fixed marker string is always written here, since no catalog override is read from
            // this interface.
            result.Add("catalog_override_evidence",
                S("unavailable_in_native_interface"));
            return result;
        }

    }
}
