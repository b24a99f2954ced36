/*
 * Reads JSON plan fragments into typed plan objects and rejects any that break the schema by
 * throwing PlanSchemaError, whose message carries a dotted location such as
 * drawing_link.components[name] built up as the readers go deeper. LoadDrawingLinkDocument parses
 * text and passes the root to LoadDrawingLink, which checks the schema tag, the source document
 * name, each component row and the assembly checkpoint. LoadSwAdvancedHoleDefinition reads near
 * and far element lists through LoadSwAdvancedHoleElement, passing down its baseline and callout
 * flags so each element's end-condition and callout controls are judged against them.
 * LoadMateEntityRef reads one mate target and enforces which probe may go with which entity kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
        // --- drawing link ----------------------------------------------------

        public static DrawingLink LoadDrawingLinkDocument(string text)
        {
            // Syntax errors from the JSON parser are rethrown as PlanSchemaError, so a caller gets
            // one error type for bad JSON and bad content alike; exceptions other than JsonError
            // pass through unchanged.
            JsonValue root;
            try { root = Json.Parse(text); }
            catch (JsonError err) { throw new PlanSchemaError("drawing link is not valid JSON: " + err.Message); }
            return LoadDrawingLink(root);
        }

        /// <summary>
        /// Checks the root object's keys, then the schema tag, kind and source name, then the
        /// components, and finally the kind-specific rules that tie components and the expected
        /// checkpoint to the link kind.
        /// </summary>
        public static DrawingLink LoadDrawingLink(JsonValue root)
        {
            var o = Obj(root, "drawing_link");
            CheckKeys(o, new HashSet<string> { "schema", "plan_id", "kind", "source_filename", "source_sha256", "configuration", "components", "expected" }, "drawing_link");
            // The schema field must be present, must be a JSON string, and must equal the exact
            // tag; a missing key, a non-string or any other text all fail the same way.
            if (!(o.TryGet("schema", out var sc) && sc is JsonValue.String s && s.Value == "solidworks_drawing_link.v1"))
                throw new PlanSchemaError("drawing_link.schema must be 'solidworks_drawing_link.v1'");
            string kind = LoadEnum(o, "kind", new HashSet<string> { "part", "assembly" }, "drawing_link");
            string source = LoadStr(o, "source_filename", "drawing_link", 400);
            // Path.GetFileName returns only the last segment, so a value like "sub/a.sldprt"
            // becomes "a.sldprt", no longer equals the input, and is rejected; the name must also
            // satisfy IsDocumentName for this kind, and the error text names .sldprt for a part
            // and .sldasm for an assembly.
            if (Path.GetFileName(source) != source || !DrawingLink.IsDocumentName(source, kind))
                throw new PlanSchemaError("drawing_link.source_filename must be a bare ." + (kind == "part" ? "sldprt" : "sldasm") + " name");
            var link = new DrawingLink
            {
                PlanId = LoadStr(o, "plan_id", "drawing_link", 40),
                Kind = kind,
                SourceFilename = source,
                SourceSha256 = (o.TryGet("source_sha256", out var sha) && !sha.IsNull()) ? LoadDigest(o, "source_sha256", "drawing_link") : null,
                Configuration = LoadOptStr(o, "configuration", "drawing_link", 200)
            };
            var comps = Obj(Get(o, "components", "drawing_link"), "drawing_link.components");
            // The limit is inclusive, so exactly 512 component entries are accepted and 513 fail.
            if (comps.Keys.Count() > 512)
                throw new PlanSchemaError("drawing_link.components exceeds " + 512 + " entries");
            foreach (var key in comps.Keys)
            {
                // Location prefix used in every error raised for this component row.
                string w = "drawing_link.components[" + key + "]";
                // Component keys must match PlanVocabulary.ComponentNameRe before the row under
                // them is read.
                if (!PlanVocabulary.ComponentNameRe.IsMatch(key)) throw new PlanSchemaError("drawing_link.components keys must match the component name pattern");
                // The key comes from comps.Keys, so the lookup finds a value and its boolean
                // result is not checked.
                comps.TryGet(key, out var cv);
                var row = Obj(cv, w);
                CheckKeys(row, new HashSet<string> { "source_document_path", "configuration" }, w);
                string path = LoadStr(row, "source_document_path", w, 400);
                // Unlike the top-level source name, a component path may contain folders with
                // either separator; only its leaf is checked, and null is passed as the kind, so
                // the error text allows either document extension.
                if (!DrawingLink.IsDocumentName(WindowsFileName(path), null))
                    throw new PlanSchemaError(w + ".source_document_path must name a .sldprt or .sldasm file");
                link.Components[key] = new LinkedComponent
                {
                    SourceDocumentPath = path,
                    Configuration = LoadOptStr(row, "configuration", w, 200)
                };
            }
            // An expected key that is absent or JSON null counts as missing.
            bool hasExpected = o.TryGet("expected", out var exv) && !exv.IsNull();
            // A part link must have an empty components object and no checkpoint, while an
            // assembly link must have a checkpoint; for example, kind "part" with one component
            // row fails here even though that row passed its own checks.
            if (kind == "part" && (link.Components.Count > 0 || hasExpected))
                throw new PlanSchemaError("drawing_link: a part link names no components and no assembly expectation");
            if (kind == "assembly" && !hasExpected)
                throw new PlanSchemaError("drawing_link.expected is required for an assembly link");
            if (hasExpected)
            {
                string w = "drawing_link.expected";
                var ex = Obj(exv, w);
                CheckKeys(ex, new HashSet<string> { "solid_count", "volume_mm3", "centroid", "bbox_min", "bbox_max" }, w);
                // Zero volume is accepted; only a negative value fails.
                double vol = LoadFloat(ex, "volume_mm3", w);
                if (vol < 0) throw new PlanSchemaError(w + ".volume_mm3 must not be negative");
                // solid_count is read with the bounds 1 and 100000 passed to LoadInt and then
                // narrowed to int.
                link.Expected = new Checkpoint
                {
                    SolidCount = (int)LoadInt(ex, "solid_count", w, 1, 100000),
                    VolumeMm3 = vol,
                    Centroid = LoadVec3(ex, "centroid", w),
                    BboxMin = LoadVec3(ex, "bbox_min", w),
                    BboxMax = LoadVec3(ex, "bbox_max", w)
                };
            }
            return link;
        }

        /// The leaf of a Windows path (never of a parsed URI).
        private static string WindowsFileName(string path)
        {
            // Takes whichever separator, backslash or slash, appears last: "C:\\parts/bolt.sldprt"
            // yields "bolt.sldprt", a path with no separator is returned whole, and a path ending
            // in a separator yields an empty string.
            int cut = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return cut >= 0 ? path.Substring(cut + 1) : path;
        }

        /// <summary>
        /// Reads one selection reference for an Advanced Hole element; the kind picks the one extra
        /// field allowed beside "kind".
        /// </summary>
        private static SwAdvancedHoleReference LoadSwAdvancedHoleReference(JsonValue value, string where)
        {
            var row = Obj(value, where);
            var kind = LoadStr(row, "kind", where);
            // face and surface both use the "face" field, plane uses "node_id", edge uses "edges"
            // and vertex uses "point_mm"; any other kind leaves field null.
            var field = kind is "face" or "surface" ? "face" :
                kind == "plane" ? "node_id" :
                kind == "edge" ? "edges" : kind == "vertex" ? "point_mm" : null;
            if (field == null) throw new PlanSchemaError(where + ": unknown native Advanced Hole selection kind");
            // The allowed key set is built after the kind is known, so a row whose extra field
            // does not match its kind fails here.
            CheckKeys(row, new HashSet<string> { "kind", field }, where);
            var result = new SwAdvancedHoleReference { Kind = kind };
            if (field == "face") result.Face = LoadFaceProbe(Get(row, field, where), where + ".face");
            if (field == "node_id") result.NodeId = LoadStr(row, field, where);
            if (field == "point_mm") result.PointMm = LoadVec3(row, field, where);
            if (field == "edges")
            {
                result.Edges = LoadEdgeProbeGroup(Get(row, field, where), where + ".edges");
                // The edge group's ExpectedCount must be exactly 1, so a group expecting zero or
                // two edges is rejected.
                if (result.Edges.ExpectedCount != 1)
                    throw new PlanSchemaError(where + ": requires exactly one edge");
            }
            return result;
        }

        /// <summary>
        /// Reads one near or far Advanced Hole element. It first checks the row generically against
        /// the contract for its element_type, then builds the concrete class, fills the common
        /// fields, and finally applies cross-field rules that depend on the definition-wide
        /// baseline and callout flags.
        /// </summary>
        private static SwAdvancedHoleElement LoadSwAdvancedHoleElement(
            JsonValue value,
            string where,
            bool baseline,
            bool callout)
        {
            var row = Obj(value, where);
            var elementType = LoadStr(row, "element_type", where);
            // The contract for this element type supplies the allowed keys and the lists of
            // required, choice, bool and driver fields used by the generic checks below.
            var contract = NativeHoleContracts.AdvancedElementContract(elementType);
            CheckKeys(row, new HashSet<string>((IEnumerable<string>)contract["keys"]), where);
            foreach (string required in (JsonValue.Array)contract["required"])
            {
                // A required field that is present but JSON null fails with a message naming that
                // field.
                if (Get(row, required, where) is JsonValue.Null)
                    throw new PlanSchemaError(where + "." + required + " cannot be null");
            }
            foreach (var entry in ((JsonValue.Object)contract.Get("choice_domains")).Items)
            {
                // Each choice field that appears in the row has its string passed to
                // NativeHoleContracts.AdvancedCode together with the domain name the contract
                // lists for it.
                if (row.ContainsKey(entry.Key))
                    NativeHoleContracts.AdvancedCode(
                        entry.Value.AsString(),
                        LoadStr(row, entry.Key, where));
            }
            // Each field the contract lists as bool, optional bool, length driver or angle driver
            // is read here with the matching loader, whichever element class the switch below
            // builds.
            foreach (string field in (JsonValue.Array)contract["bool_fields"])
                LoadBool(row, field, where);
            foreach (string field in (JsonValue.Array)contract["optional_bool_fields"])
                LoadOptBool(row, field, where);
            foreach (string field in ((JsonValue.Array)contract["length_driver_fields"]).Concat(
                         (JsonValue.Array)contract["angle_driver_fields"]))
                LoadOptVal(row, field, where);
            // These stay null unless the switch reads them, which only the counterbore,
            // countersink and taper-tap cases do; the baseline and end-condition checks below rely
            // on that, so straight and straight-tap elements never trip the endOverride or
            // useStandard tests.
            bool? endOverride = null;
            bool? useStandard = null;
            SwAdvancedHoleElement element;
            switch (elementType)
            {
                case "swAdvWzdCounterBore":
                    endOverride = LoadOptBool(row, "end_condition_override", where);
                    useStandard = LoadOptBool(row, "use_standard_depth", where);
                    element = new SwAdvancedCounterboreElement
                    {
                        EndConditionOverride = endOverride,
                        UseStandardDepth = useStandard
                    };
                    break;
                case "swAdvWzdCounterSink":
                    endOverride = LoadOptBool(row, "end_condition_override", where);
                    useStandard = LoadOptBool(row, "use_standard_depth", where);
                    element = new SwAdvancedCountersinkElement
                    {
                        EndConditionOverride = endOverride,
                        UseStandardDepth = useStandard,
                        AngleOverride = LoadBool(row, "angle_override", where),
                        Angle = LoadOptVal(row, "angle", where)
                    };
                    break;
                case "swAdvWzdStraight":
                    element = new SwAdvancedStraightElement
                    {
                        FitType = LoadStr(row, "fit_type", where),
                        ClassificationType = LoadStr(row, "classification_type", where),
                        HoleFit = LoadStr(row, "hole_fit", where),
                        ShaftFit = LoadStr(row, "shaft_fit", where),
                        Filter = LoadStr(row, "filter", where),
                        EndShape = LoadStr(row, "end_shape", where),
                        DrillPointAngleOverride = LoadBool(row, "drill_point_angle_override", where),
                        DrillPointAngle = LoadOptVal(row, "drill_point_angle", where)
                    };
                    break;
                case "swAdvWzdStraightTap":
                    element = new SwAdvancedStraightTapElement
                    {
                        CustomSizing = LoadStr(row, "custom_sizing", where),
                        ThreadClass = LoadStr(row, "thread_class", where),
                        ThreadClassOverride = LoadBool(row, "thread_class_override", where),
                        EndShape = LoadStr(row, "end_shape", where),
                        DrillPointAngleOverride = LoadBool(row, "drill_point_angle_override", where),
                        DrillPointAngle = LoadOptVal(row, "drill_point_angle", where),
                        Equation = LoadStr(row, "equation", where)
                    };
                    break;
                case "swAdvWzdTaperTap":
                    endOverride = LoadOptBool(row, "end_condition_override", where);
                    useStandard = LoadOptBool(row, "use_standard_depth", where);
                    element = new SwAdvancedTaperedTapElement
                    {
                        CustomSizing = LoadStr(row, "custom_sizing", where),
                        ThreadClass = LoadStr(row, "thread_class", where),
                        ThreadClassOverride = LoadBool(row, "thread_class_override", where),
                        EndConditionOverride = endOverride,
                        UseStandardDepth = useStandard
                    };
                    break;
                default:
                    // Element types outside the five handled cases are rejected.
                    throw new PlanSchemaError(where + ": unknown native Advanced Hole element");
            }

            element.ElementType = elementType;
            element.Catalog = LoadSwHoleCatalog(Get(row, "catalog", where), where + ".catalog");
            element.Orientation = LoadStr(row, "orientation", where);
            element.DiameterOverride = LoadBool(row, "diameter_override", where);
            element.Diameter = LoadOptVal(row, "diameter", where);
            element.EndCondition = LoadStr(row, "end_condition", where);
            element.BlindDepth = LoadOptVal(row, "blind_depth", where);
            element.OffsetDistance = LoadOptVal(row, "offset_distance", where);
            element.OffsetReverseDirection = LoadBool(row, "offset_reverse_direction", where);
            element.CalloutString = LoadStr(row, "callout_string", where);
            // When the key is absent the element has no selection entity; when it is present the
            // value is read as a reference with its own location suffix.
            element.SelectionEntity = row.ContainsKey("selection_entity")
                ? LoadSwAdvancedHoleReference(Get(row, "selection_entity", where), where + ".selection_entity")
                : null;

            // For example, diameter_override true with no diameter, or a diameter with
            // diameter_override false, both fail.
            RequireOverride(element.DiameterOverride, element.Diameter, "diameter");
            // Only values that are present are tested, so a null diameter or blind depth passes,
            // while a value of 0 fails.
            if (element.Diameter?.Value is <= 0 || element.BlindDepth?.Value is <= 0)
                throw new PlanSchemaError(where + ": diameter and blind depth must be positive");
            if (element is SwAdvancedCountersinkElement countersink)
            {
                RequireOverride(countersink.AngleOverride, countersink.Angle, "angle");
                RequirePositive(countersink.Angle);
            }
            if (element is SwAdvancedStraightElement straight)
            {
                RequireOverride(straight.DrillPointAngleOverride, straight.DrillPointAngle, "drill point angle");
                RequirePositive(straight.DrillPointAngle);
                // A flat-bottom straight hole may not set the drill point angle override; together
                // with the rule above, this means it also carries no drill point angle.
                if (straight.EndShape == "swEndShape_FlatBottom" && straight.DrillPointAngleOverride)
                    throw new PlanSchemaError(where + ": flat bottom has no drill point override");
            }
            if (element is SwAdvancedStraightTapElement tap)
            {
                // ThreadClass must be non-null exactly when thread_class_override is true.
                RequireOverride(tap.ThreadClassOverride, tap.ThreadClass, "thread class");
                RequireOverride(tap.DrillPointAngleOverride, tap.DrillPointAngle, "drill point angle");
                RequirePositive(tap.DrillPointAngle);
                if (tap.EndShape == "swEndShape_FlatBottom" && tap.DrillPointAngleOverride)
                    throw new PlanSchemaError(where + ": flat bottom has no drill point override");
            }
            if (element is SwAdvancedTaperedTapElement taperTap)
                RequireOverride(taperTap.ThreadClassOverride, taperTap.ThreadClass, "thread class");
            // A callout string is allowed only when the owning definition sets customize_callout.
            if (!callout && element.CalloutString != null)
                throw new PlanSchemaError(where + ": callout requires customize_callout");
            // With baseline dimensions the element may not set its own end condition, blind depth
            // or end_condition_override; without baseline it may not set use_standard_depth.
            if ((baseline && (element.EndCondition != null || element.BlindDepth != null ||
                              endOverride != null)) ||
                (!baseline && useStandard != null))
                throw new PlanSchemaError(where + ": inactive baseline/end controls");
            // For a non-baseline counterbore, countersink or taper tap, an explicit end condition
            // is accepted only when end_condition_override is true; a null end condition is not
            // affected.
            if (!baseline && element is SwAdvancedCounterboreElement or
                SwAdvancedCountersinkElement or SwAdvancedTaperedTapElement &&
                element.EndCondition != null && endOverride != true)
                throw new PlanSchemaError(where + ": end condition requires override");
            // Baseline elements are treated as offset-from-surface. For example, with baseline
            // false and end condition "swEndCondBlind", a blind depth of 5 passes, but an offset
            // distance would then fail the next check.
            string effective = baseline ? "swEndCondOffsetFromSurface" : element.EndCondition;
            if (element.BlindDepth != null && effective != "swEndCondBlind")
                throw new PlanSchemaError(where + ": blind depth is inactive");
            // Setting offset_reverse_direction to true counts as an offset control even when no
            // offset distance is given.
            if ((element.OffsetDistance != null || element.OffsetReverseDirection) &&
                effective != "swEndCondOffsetFromSurface")
                throw new PlanSchemaError(where + ": offset controls are inactive");
            // A selection entity is allowed only for offset-from-surface or up-to-selection;
            // up-to-selection additionally limits its kind to face, surface or plane.
            if (element.SelectionEntity != null && effective != "swEndCondOffsetFromSurface" &&
                effective != "swEndCondUpToSelection")
                throw new PlanSchemaError(where + ": selection entity is inactive");
            if (effective == "swEndCondUpToSelection" && element.SelectionEntity != null &&
                element.SelectionEntity.Kind is not "face" and not "surface" and not "plane")
                throw new PlanSchemaError(where + ": up-to-selection requires face, surface or plane");
            // An equation other than the user-defined value, including a null equation, means the
            // tap depth comes from the equation, so no blind depth or offset distance may be
            // given.
            if (element is SwAdvancedStraightTapElement automaticTap)
            {
                if (automaticTap.Equation != null && effective is not ("swEndCondBlind" or "swEndCondOffsetFromSurface"))
                    throw new PlanSchemaError(where + ": tap equation inactive");
                if (automaticTap.Equation != "swStraightTapHoleEquation_UserDefinedValue" &&
                    (element.BlindDepth != null || element.OffsetDistance != null))
                    throw new PlanSchemaError(where + ": automatic tap equation cannot have numeric depth");
            }
            return element;

            // An override flag is on exactly when its value is given.
            void RequireOverride(bool flag, object given, string name)
            {
                if (flag != (given != null))
                    throw new PlanSchemaError(where + ": " + name + (flag ? " override requires a value" : " value requires its override"));
            }
            // The qualified name calls the class-level RequirePositive; an unqualified call would
            // bind to this local function itself.
            void RequirePositive(Driver driver) => PlanLoader.RequirePositive(driver, where);
        }

        /// <summary>
        /// Reads a whole Advanced Hole definition: its owned positions, the near and far element
        /// lists, the optional far face and the optional tip flag, then checks that the far face
        /// and tip flag appear exactly when the element lists make them apply.
        /// </summary>
        private static SwAdvancedHoleDefinition LoadSwAdvancedHoleDefinition(JsonValue value, string where)
        {
            var row = Obj(value, where);
            CheckKeys(row, new HashSet<string>
            {
                "owned_positions", "near", "far", "far_face", "use_baseline_dimensions",
                "customize_callout", "is_depth_upto_tip"
            }, where);
            // Both flags are read before the initializer runs, because LoadElements captures them
            // and passes them to each element it loads.
            bool baseline = LoadBool(row, "use_baseline_dimensions", where);
            bool callout = LoadBool(row, "customize_callout", where);
            var result = new SwAdvancedHoleDefinition
            {
                OwnedPositions = LoadSwOwnedHolePositions(
                    Get(row, "owned_positions", where),
                    where + ".owned_positions"),
                Near = LoadElements("near", true),
                Far = LoadElements("far", false),
                UseBaselineDimensions = baseline,
                CustomizeCallout = callout
            };
            if (row.TryGet("far_face", out var rawFar) && rawFar is not JsonValue.Null)
                result.FarFace = LoadFaceProbe(rawFar, where + ".far_face");
            // A non-empty far list needs a far face, and a far face needs a non-empty far list.
            if ((result.Far.Length != 0) != (result.FarFace != null))
                throw new PlanSchemaError(where + ": far elements require exactly one far face");
            if (row.TryGet("is_depth_upto_tip", out var rawUpto) && rawUpto is not JsonValue.Null)
                result.IsDepthUptoTip = LoadBool(row, "is_depth_upto_tip", where);
            // Near is non-empty here because LoadElements rejects an absent, null or empty near
            // list, so the last index is at least 0.
            var last = result.Near[result.Near.Length - 1];
            string terminalShape = last is SwAdvancedStraightElement st ? st.EndShape
                : (last as SwAdvancedStraightTapElement)?.EndShape;
            // For example, with no far elements and a last near element of type straight,
            // drill-point end shape and end condition "swEndCondBlind", the tip argument applies
            // and is_depth_upto_tip must be present; with "swEndCondThroughAll" and baseline false
            // it must be absent or null.
            bool expectTipArgument = result.Far.Length == 0 &&
                                     terminalShape == "swEndShape_DrillPoint" &&
                                     (baseline || last.EndCondition is "swEndCondBlind" or
                                         "swEndCondOffsetFromSurface");
            // The tip flag counts as given only when the key is present and not JSON null.
            if (expectTipArgument != result.IsDepthUptoTip.HasValue)
                throw new PlanSchemaError(where + ": native shoulder/tip argument applicability mismatch");
            return result;

            // Near elements are required and non-empty; absent or null far elements read as none.
            SwAdvancedHoleElement[] LoadElements(string key, bool required)
            {
                if (!row.TryGet(key, out var list) || list.IsNull())
                {
                    if (required) throw new PlanSchemaError(where + "." + key + " is required");
                    return new SwAdvancedHoleElement[0];
                }
                // Each item's location includes its index, for example "near[2]", so errors point
                // at the failing element.
                if (!(list is JsonValue.Array items)) throw new PlanSchemaError(where + "." + key + " must be an array");
                if (required && items.Items.Count == 0) throw new PlanSchemaError(where + "." + key + " must not be empty");
                return items.Items
                    .Select((item, i) => LoadSwAdvancedHoleElement(item, where + "." + key + "[" + i + "]", baseline, callout))
                    .ToArray();
            }
        }

        /// <summary>
        /// Turns a Vec3 into a three-element array ordered X, Y, Z, the form the mate probe classes
        /// store.
        /// </summary>
        private static double[] ToArray(Vec3 v) => new[] { v.X, v.Y, v.Z };

        /// <summary>
        /// Reads one mate target. Each optional probe is loaded and checked against the entity kind
        /// as it is read; the occurrence, datum and probe-count rules are checked after all probes
        /// are loaded.
        /// </summary>
        private static MateEntityRef LoadMateEntityRef(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "occurrence", "interface", "subref", "entity", "feature", "face", "edge", "datum", "vertex", "sketch", "nested_occurrences" }, where);
            string entity = LoadEnum(o, "entity", MateEntityKinds, where);
            string iface = LoadOptStr(o, "interface", where);
            string subref = LoadOptStr(o, "subref", where);
            string feature = LoadOptStr(o, "feature", where);
            MateFaceProbe face = null;
            if (o.TryGet("face", out var fv) && !fv.IsNull())
            {
                var fo = Obj(fv, where + ".face");
                CheckKeys(fo, new HashSet<string> { "surface", "point_mm", "radius_mm" }, where + ".face");
                face = new MateFaceProbe
                {
                    Surface = LoadEnum(fo, "surface", PlanVocabulary.MateFaceSurfaces, where + ".face"),
                    PointMm = ToArray(LoadVec3(fo, "point_mm", where + ".face")),
                    RadiusMm = (fo.TryGet("radius_mm", out var rv) && !rv.IsNull()) ? LoadFloat(fo, "radius_mm", where + ".face") : (double?)null
                };
                // A plane surface requires a plane entity and a plane entity requires a plane
                // surface, and the entity must be plane or axis, so any non-plane face must belong
                // to an axis entity.
                if ((face.Surface == "plane") != (entity == "plane") ||
                    (entity != "plane" && entity != "axis"))
                    throw new PlanSchemaError(where + ": a " + face.Surface + " face cannot be a " + entity + " entity");
                // The radius must be absent for plane faces and present and greater than zero for
                // every other surface; for example, a cylinder face with radius_mm 0 fails.
                if ((face.RadiusMm == null) != (face.Surface == "plane") ||
                    (face.RadiusMm != null && face.RadiusMm <= 0))
                    throw new PlanSchemaError(where + ".face.radius_mm is required and positive exactly for revolved faces");
            }
            MateEdgeProbe edge = null;
            if (o.TryGet("edge", out var ev) && !ev.IsNull())
            {
                var ed = Obj(ev, where + ".edge");
                CheckKeys(ed, new HashSet<string> { "curve", "point_mm", "radius_mm" }, where + ".edge");
                edge = new MateEdgeProbe
                {
                    Curve = LoadEnum(ed, "curve", new HashSet<string> { "circle", "line" }, where + ".edge"),
                    PointMm = ToArray(LoadVec3(ed, "point_mm", where + ".edge")),
                    RadiusMm = (ed.TryGet("radius_mm", out var rv) && !rv.IsNull()) ? LoadFloat(ed, "radius_mm", where + ".edge") : (double?)null
                };
                // Edges only serve axis entities; a circle needs a radius above zero, and a line
                // must have no radius.
                if (entity != "axis" ||
                    (edge.Curve == "circle" && (edge.RadiusMm == null || edge.RadiusMm <= 0)) ||
                    (edge.Curve != "circle" && edge.RadiusMm != null))
                    throw new PlanSchemaError(where + ".edge needs an axis entity, and a positive radius_mm exactly for a circle");
            }
            MateVertexProbe vertex = null;
            if (o.TryGet("vertex", out var rvv) && !rvv.IsNull())
            {
                var vr = Obj(rvv, where + ".vertex");
                CheckKeys(vr, new HashSet<string> { "point_mm" }, where + ".vertex");
                vertex = new MateVertexProbe { PointMm = ToArray(LoadVec3(vr, "point_mm", where + ".vertex")) };
                if (entity != "point") throw new PlanSchemaError(where + ".vertex needs a point entity");
            }
            MateSketchProbe sketch = null;
            if (o.TryGet("sketch", out var sv) && !sv.IsNull())
            {
                var sr = Obj(sv, where + ".sketch");
                CheckKeys(sr, new HashSet<string> { "step_node_id", "kind", "point_mm", "end_mm" }, where + ".sketch");
                sketch = new MateSketchProbe
                {
                    StepNodeId = LoadStr(sr, "step_node_id", where + ".sketch"),
                    Kind = LoadEnum(sr, "kind", new HashSet<string> { "point", "line" }, where + ".sketch"),
                    PointMm = ToArray(LoadVec3(sr, "point_mm", where + ".sketch")),
                    EndMm = (sr.TryGet("end_mm", out var ev2) && !ev2.IsNull()) ? ToArray(LoadVec3(sr, "end_mm", where + ".sketch")) : null
                };
                // A sketch point must be a point entity without end_mm; a sketch line must be an
                // axis entity with end_mm.
                if (sketch.Kind == "point" && (entity != "point" || sketch.EndMm != null))
                    throw new PlanSchemaError(where + ".sketch: a sketch point is a point entity and carries no end_mm");
                if (sketch.Kind == "line" && (entity != "axis" || sketch.EndMm == null))
                    throw new PlanSchemaError(where + ".sketch: a sketch line is an axis entity and carries end_mm");
            }
            string occurrence = LoadStr(o, "occurrence", where);
            string[] nested = null;
            if (o.TryGet("nested_occurrences", out var noV) && !noV.IsNull())
            {
                // When the list is given, it must not be empty and no name may be longer than 200
                // characters.
                nested = LoadStrList(o, "nested_occurrences", where, 5);
                if (nested.Length == 0)
                    throw new PlanSchemaError(where + ".nested_occurrences must not be empty");
                if (nested.Any(name => name.Length > 200))
                    throw new PlanSchemaError(where + ".nested_occurrences contains an oversized name");
            }
            MateDatumRef datum = null;
            if (o.TryGet("datum", out var dv) && !dv.IsNull())
            {
                var dd = Obj(dv, where + ".datum");
                CheckKeys(dd, new HashSet<string> { "frame" }, where + ".datum");
                datum = new MateDatumRef { Frame = LoadTransform16(dd, "frame", where + ".datum") };
            }
            // A datum is present exactly when the occurrence is "@assembly"; so a component
            // entity, which may carry no datum, cannot use that occurrence.
            if ((datum != null) != (occurrence == "@assembly"))
                throw new PlanSchemaError(where + ": a datum entity is exactly an entity on occurrence '@assembly'");
            if (datum != null && nested != null)
                throw new PlanSchemaError(where + ": an assembly datum carries no nested_occurrences");
            if (entity == "component")
            {
                // A component entity names the whole occurrence, so it may have no interface,
                // subref or probe of any kind.
                if (iface != null || subref != null || feature != null || face != null || edge != null || datum != null || vertex != null || sketch != null)
                    throw new PlanSchemaError(where + ": a component entity carries no interface/feature");
            }
            else
            {
                // Counts the probes present; a named entity needs an interface and exactly one
                // probe, so feature plus face, or no probe at all, both fail.
                int probes = (feature != null ? 1 : 0) + (face != null ? 1 : 0) + (edge != null ? 1 : 0) +
                             (datum != null ? 1 : 0) + (vertex != null ? 1 : 0) + (sketch != null ? 1 : 0);
                if (iface == null || probes != 1)
                    throw new PlanSchemaError(where + ": a named entity needs an interface and exactly one of feature/face/edge/datum/vertex/sketch");
                // Because every probe except feature is excluded here, a subref may go only with a
                // feature probe, and its value must be in PlanVocabulary.SubrefKinds.
                if (subref != null && (face != null || edge != null || datum != null ||
                                       vertex != null || sketch != null || !PlanVocabulary.SubrefKinds.Contains(subref)))
                    throw new PlanSchemaError(where + ".subref must be one of origin|x_axis|y_axis|z_axis|xy_plane|xz_plane|yz_plane on a datum entity; got '" + subref + "'");
            }
            return new MateEntityRef { Occurrence = occurrence, NestedOccurrences = nested, Interface = iface, Subref = subref,
                Entity = entity, Feature = feature, Face = face, Edge = edge, Datum = datum, Vertex = vertex, Sketch = sketch };
        }
    }
}
