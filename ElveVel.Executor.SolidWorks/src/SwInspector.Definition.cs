/*
 * Builds the feature rows of an inspection census. Write records one feature's identity, type,
 * state, definition and dimensions, then recurses into its sub-features, so a parent's row
 * precedes its descendants' rows in the shared array. FeatureDefinition picks a reader for the
 * native definition: first by the definition object's interface, then by type name, and otherwise
 * through a chain of reader scopes whose entry for the matching kind is filled before its fields
 * are read one at a time. ExtrudeDefinition is the extrude branch of that chain and builds its own
 * scope links on the outer scope it is given. EthContext turns a built definition's property
 * bindings into role and dimension-name pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Writes the feature's row, then the rows of its sub-features (each naming its parent),
        /// into features, and returns the feature's own row. A feature with no persistent
        /// reference has no public identity and gets no row (null); it clears complete, since the
        /// census then lacks it.
        /// </summary>
        private JsonValue.Object Write(IModelDoc2 doc, Feature feature, string parentName, JsonValue.Array features, ref bool complete)
        {
            // Reports the feature being inspected to the watchdog before the native calls for it
            // begin.
            SwWatchdog.BeatCurrent("inspect feature " + feature.Name);
            var row = new JsonValue.Object();
            JsonValue id;
            // If the persistent reference is refused, the feature gets no row and its sub-features
            // are never visited, so complete is cleared to mark the census as short.
            try { id = InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(feature)); }
            catch (NotSupportedException) { complete = false; return null; }
            // The same reference value fills both id and persistent_reference, and name and
            // native_name both take the native name.
            row.Add("id", id);
            row.Add("name", S(feature.Name));
            row.Add("native_name", S(feature.Name));
            row.Add("type", S(feature.GetTypeName2()));
            // A top-level feature has a null parent_name; a sub-feature carries the name of its
            // direct parent.
            row.Add("parent_name", parentName == null ? (JsonValue)new JsonValue.Null() : S(parentName));
            row.Add("persistent_reference", id);
            // Each field goes through its own ReadField, so a failing definition read still leaves
            // the dimensions read, and vice versa.
            ReadField(row, "suppressed", () => new JsonValue.Bool(feature.IsSuppressed()));
            // The out flag from the error-code call is discarded; only the code is recorded.
            ReadField(row, "error_code", () => N(feature.GetErrorCode2(out bool _)));
            ReadField(row, "definition", () => FeatureDefinition(doc, feature));
            ReadField(row, "dimensions", () => FeatureDimensions(feature));
            // Only a feature whose specific object is a sketch gets a sketch field.
            if (feature.GetSpecificFeature2() is ISketch sketch)
                ReadField(row, "sketch", () => SketchInfo(doc, sketch));
            // The row is added before the sub-features are walked, so the array lists a parent
            // ahead of all its descendants.
            features.Add(row);
            // Sub-feature names are checked for repeats, so a cyclic sub-feature chain stops.
            var children = new HashSet<string>(StringComparer.Ordinal);
            for (var sub = feature.GetFirstSubFeature() as Feature; sub != null; sub = sub.GetNextSubFeature() as Feature)
            {
                // A repeated name under the same parent throws out of Write rather than clearing
                // complete, so it aborts instead of giving a shorter census.
                if (!children.Add(sub.Name)) throw new NotSupportedException("duplicate or cyclic native sub-feature identity under " + feature.Name);
                // Passes this feature's name as the parent and shares complete by reference, so a
                // missing reference at any depth clears it for the top-level call.
                Write(doc, sub, feature.Name, features, ref complete);
            }
            // The returned row is the same object already placed in features.
            return row;
        }

        /// <summary>
        /// The feature's native definition. Holes, threads, linked parts, weld beads, reference
        /// axes and helixes use their own readers; the other kinds read each setting through a
        /// reader scope, one field at a time, so an unreadable setting is recorded on the row and
        /// the rest are still read. A kind with no reader is marked not_supported.
        /// </summary>
        private JsonValue FeatureDefinition(IModelDoc2 doc, IFeature feature)
        {
            var row = new JsonValue.Object();
            // The definition can be null or match none of the interfaces below; it then falls
            // through to the unmapped branch.
            object data = feature.GetDefinition();
            // Case order decides the reader when the object answers to more than one interface;
            // for example, advanced holes are tested before simple holes.
            switch (data)
            {
                // Both hole kinds return as soon as their readers have filled row, without using
                // the scope chain.
                case IAdvancedHoleFeatureData advanced:
                    AdvancedHoleDefinition(doc, feature, advanced, row);
                    return row;
                case ISimpleHoleFeatureData2 simple:
                    SimpleHoleDefinition(doc, feature, simple, row);
                    return row;
                // Thread properties are written directly, but the selections go through ReadField,
                // so only the selection read can fail on its own.
                case IThreadFeatureData thread:
                    row.Add("definition_kind", S("thread"));
                    row.Add("native_properties", ThreadNativeProperties(thread));
                    ReadField(row, "native_selections", () => ThreadNativeSelections(doc, thread));
                    return row;
                case IDerivedPartFeatureData linked:
                    // A linked part returns the row built by its own reader, not the row created
                    // above.
                    return LinkedPartDefinition(doc, (Feature)feature, linked);
            }
            // These kinds are known by their type; their readers take the feature itself.
            switch (feature.GetTypeName2())
            {
                case "WeldBeadFeat":
                    WeldBeadDefinition(doc, feature, row);
                    return row;
                case "RefAxis":
                    row.Add("definition_kind", S("reference_axis"));
                    ReadField(row, "axis", () => RefAxisGeometry(doc, (Feature)feature));
                    return row;
                case "Helix":
                    row.Add("definition_kind", S("helix"));
                    ReadField(row, "sketch", () => SubFeatureRow(FirstSubFeature(feature, "ProfileFeature"), false));
                    ReadField(row, "segments", () => ReferenceCurveEvidence(feature));
                    return row;
            }
            // The reader scopes are linked inner to outer as the readers expect; every reader
            // reaches the document, the feature and this row through the outermost one.
            var root = new FeatureDefinitionScope { inspector = this, doc = doc, feature = feature, data = data, row = row };
            var outer = new FeatureDefinitionOuterScope { root = root };
            var baseFlange = new BaseFlangeScope { outer = outer };
            var sketchedBend = new SketchedBendScope { baseFlange = baseFlange };
            var oneBend = new OneBendScope { sketchedBend = sketchedBend };
            var edgeFlange = new EdgeFlangeScope { oneBend = oneBend };
            // The cosmetic-thread scope reaches the edge-flange scope through seven nested link
            // objects; the innermost one holds edgeFlange.
            var cosmeticThread = new ThreadScope { outer = new ThreadToEdgeFlangeLink1 { outer = new ThreadToEdgeFlangeLink2 { outer = new ThreadToEdgeFlangeLink3 { outer = new ThreadToEdgeFlangeLink4 { outer = new ThreadToEdgeFlangeLink5 { outer = new ThreadToEdgeFlangeLink6 { outer = new ThreadToEdgeFlangeLink7 { edgeFlange = edgeFlange } } } } } } } };
            var wizardHole = new WizardHoleScope { cosmeticThread = cosmeticThread };
            var sweep = new SweepScope { wizardHole = wizardHole };
            var circular = new CircularPatternScope { sweepFeature = sweep };
            var linear = new LinearPatternScope { circularPattern = circular };
            var mirrorPattern = new MirrorPatternScope { linearPattern = linear };
            var mirrorSolid = new MirrorSolidScope { mirrorPatternScope = mirrorPattern };
            // Each case stores its typed definition in the matching scope before handing that
            // scope's methods to ReadField. The methods are delegates run inside ReadField, so the
            // field must already be set.
            switch (data)
            {
                // Wizard-hole properties are written directly; catalog identity and positions come
                // from the scope, and selections come from a separate reader.
                case IWizardHoleFeatureData2 wizard:
                    row.Add("definition_kind", S("hole_wizard"));
                    row.Add("native_properties", WizardHoleNativeProperties(wizard));
                    wizardHole.hole = wizard;
                    ReadField(row, "native_catalog_identity", wizardHole.CatalogIdentity);
                    ReadField(row, "native_selections", () => WizardHoleNativeSelections(doc, wizard));
                    ReadField(row, "positions", wizardHole.HolePositions);
                    break;
                case ICosmeticThreadFeatureData thread:
                    row.Add("definition_kind", S("cosmetic_thread"));
                    cosmeticThread.thread = thread;
                    ReadField(row, "edge", cosmeticThread.ThreadEdge);
                    break;
                case IBaseFlangeFeatureData flange:
                    row.Add("definition_kind", S("base_flange"));
                    baseFlange.flange = flange;
                    ReadField(row, "thickness_mm", baseFlange.Thickness);
                    ReadField(row, "bend_radius_mm", baseFlange.BendRadius);
                    ReadField(row, "reverse_thickness", baseFlange.ReverseThickness);
                    ReadField(row, "k_factor", baseFlange.KFactor);
                    ReadField(row, "use_gauge_table", baseFlange.UseGaugeTable);
                    ReadField(row, "custom_bend_allowance", baseFlange.CustomBendAllowance);
                    ReadField(row, "sheet_tab", baseFlange.SheetTab);
                    break;
                case ISketchedBendFeatureData bend:
                    row.Add("definition_kind", S("sketched_bend"));
                    sketchedBend.bend = bend;
                    ReadField(row, "bend_angle", sketchedBend.BendAngle);
                    ReadField(row, "bend_radius_mm", sketchedBend.BendRadius);
                    ReadField(row, "position_type", sketchedBend.PositionType);
                    ReadField(row, "reverse_direction", sketchedBend.ReverseDirection);
                    ReadField(row, "use_default_bend_radius", sketchedBend.UseDefaultBendRadius);
                    ReadField(row, "use_default_bend_allowance", sketchedBend.UseDefaultBendAllowance);
                    ReadField(row, "custom_bend_allowance", sketchedBend.CustomBendAllowance);
                    ReadField(row, "fixed_face", sketchedBend.FixedFace);
                    // Created faces are read from the feature itself rather than through the bend
                    // scope.
                    ReadField(row, "created_faces", () => BendCreatedFaces(doc, feature));
                    break;
                case IOneBendFeatureData bendComponent:
                    row.Add("definition_kind", S("one_bend"));
                    oneBend.bendComponent = bendComponent;
                    ReadField(row, "bend_angle", oneBend.BendAngle);
                    ReadField(row, "bend_radius_mm", oneBend.BendRadius);
                    ReadField(row, "bend_allowance_type", oneBend.BendAllowanceType);
                    ReadField(row, "k_factor", oneBend.KFactor);
                    ReadField(row, "bend_down", oneBend.BendDown);
                    break;
                case IEdgeFlangeFeatureData wall:
                    row.Add("definition_kind", S("edge_flange"));
                    edgeFlange.wall = wall;
                    ReadField(row, "use_default_bend_allowance", edgeFlange.UseDefaultBendAllowance);
                    ReadField(row, "custom_bend_allowance", edgeFlange.CustomBendAllowance);
                    ReadField(row, "offset_dim_type", edgeFlange.OffsetDimType);
                    ReadField(row, "use_default_bend_relief", edgeFlange.UseDefaultBendRelief);
                    ReadField(row, "auto_relief_type", edgeFlange.AutoReliefType);
                    ReadField(row, "use_relief_ratio", edgeFlange.UseReliefRatio);
                    ReadField(row, "relief_ratio", edgeFlange.ReliefRatio);
                    ReadField(row, "gap_distance_mm", edgeFlange.GapDistance);
                    ReadField(row, "bend_radius_mm", edgeFlange.BendRadius);
                    ReadField(row, "bend_angle", edgeFlange.BendAngle);
                    ReadField(row, "use_default_bend_radius", edgeFlange.UseDefaultBendRadius);
                    ReadField(row, "offset_distance_mm", edgeFlange.OffsetDistance);
                    ReadField(row, "offset_type", edgeFlange.OffsetType);
                    ReadField(row, "position_type", edgeFlange.PositionType);
                    ReadField(row, "relief_width_mm", edgeFlange.ReliefWidth);
                    ReadField(row, "relief_depth_mm", edgeFlange.ReliefDepth);
                    // The edge list is built inside WithSelectionAccess, which receives the
                    // scope's access call and the wall's release call.
                    ReadField(row, "edges", () => WithSelectionAccess(edgeFlange.AccessSelections, wall.ReleaseSelectionAccess, () =>
                    {
                        var edges = new JsonValue.Array();
                        foreach (object selected in SwCom.Objs(edgeFlange.Edges()))
                        {
                            // Any selected object that is not an edge throws, so the edges reader
                            // never returns a partial list.
                            var edge = selected as IEdge ?? throw new NotSupportedException("edge flange selection is not an edge");
                            var item = EntityGeometry(doc, edge);
                            // Each edge gets its own scope sharing the root, so sheet_body_context
                            // is read and recorded per edge.
                            ReadField(item, "sheet_body_context", new EdgeFlangeEdgeScope { root = root, edge = edge }.SheetBodyContext);
                            edges.Add(item);
                        }
                        return edges;
                    }));
                    break;
                case ISweepFeatureData sweepData:
                    row.Add("definition_kind", S("sweep"));
                    sweep.sweep = sweepData;
                    ReadField(row, "profile_sketch", sweep.ProfileSketch);
                    ReadField(row, "path_sketch", sweep.PathSketch);
                    ReadField(row, "path_type", sweep.PathType);
                    ReadField(row, "circular_profile", sweep.CircularProfile);
                    ReadField(row, "tangent_propagation", sweep.TangentPropagation);
                    ReadField(row, "merge_smooth_faces", sweep.MergeSmoothFaces);
                    ReadField(row, "is_thin_feature", sweep.IsThinFeature);
                    ReadField(row, "twist_control_type", sweep.TwistControlType);
                    ReadField(row, "twist_angle", sweep.TwistAngle);
                    ReadField(row, "reverse_twist_direction", sweep.ReverseTwistDirection);
                    ReadField(row, "direction", sweep.Direction);
                    ReadField(row, "path_alignment_type", sweep.PathAlignmentType);
                    ReadField(row, "start_tangency_type", sweep.StartTangencyType);
                    ReadField(row, "end_tangency_type", sweep.EndTangencyType);
                    ReadField(row, "align_with_end_faces", sweep.AlignWithEndFaces);
                    ReadField(row, "feature_scope", sweep.FeatureScope);
                    ReadField(row, "auto_select", sweep.AutoSelect);
                    ReadField(row, "merge", sweep.Merge);
                    ReadField(row, "guide_curve_count", sweep.GuideCurveCount);
                    // The operation is read from the feature, not from the sweep data.
                    ReadField(row, "operation", () => S(FeatureOperation(feature)));
                    // Scope coverage is written after all single fields, using the sweep's access
                    // and release calls and its feature-scope bodies.
                    ReadScopeCoverage(row, doc, feature, sweep.AccessSelections, sweepData.ReleaseSelectionAccess, sweep.FeatureScopeBodies);
                    break;
                case ICircularPatternFeatureData circ:
                    row.Add("definition_kind", S("circular_pattern"));
                    circular.circ = circ;
                    ReadField(row, "total_instances", circular.TotalInstances);
                    ReadField(row, "equal_spacing", circular.EqualSpacing);
                    ReadField(row, "spacing_si", circular.Spacing);
                    ReadField(row, "reverse_direction", circular.ReverseDirection);
                    ReadField(row, "pattern_features", circular.PatternFeatures);
                    ReadField(row, "skipped_items", circular.SkippedItems);
                    ReadField(row, "axis", circular.Axis);
                    ReadField(row, "transforms", circular.Transforms);
                    break;
                case ILinearPatternFeatureData lin:
                    row.Add("definition_kind", S("linear_pattern"));
                    linear.lin = lin;
                    // Direction-2 values are read whether or not direction2_specified is set; the
                    // flag is recorded next to them.
                    ReadField(row, "d1_total_instances", linear.D1TotalInstances);
                    ReadField(row, "d1_spacing_si", linear.D1Spacing);
                    ReadField(row, "d1_reverse_direction", linear.D1ReverseDirection);
                    ReadField(row, "d1_axis_type", linear.D1AxisType);
                    ReadField(row, "d2_total_instances", linear.D2TotalInstances);
                    ReadField(row, "d2_spacing_si", linear.D2Spacing);
                    ReadField(row, "d2_reverse_direction", linear.D2ReverseDirection);
                    ReadField(row, "direction2_specified", linear.Direction2Specified);
                    ReadField(row, "pattern_features", linear.PatternFeatures);
                    ReadField(row, "skipped_items", linear.SkippedItems);
                    ReadField(row, "d1_axis", linear.D1Axis);
                    ReadField(row, "transforms", linear.Transforms);
                    break;
                case IMirrorPatternFeatureData mirror:
                    row.Add("definition_kind", S("mirror_pattern"));
                    mirrorPattern.mirrorPattern = mirror;
                    ReadField(row, "pattern_features", mirrorPattern.PatternFeatures);
                    ReadField(row, "geometry_pattern", mirrorPattern.GeometryPattern);
                    ReadField(row, "mirror_plane", mirrorPattern.MirrorPlane);
                    break;
                case IMirrorSolidFeatureData mirrorBody:
                    row.Add("definition_kind", S("mirror_body"));
                    mirrorSolid.mirrorSolid = mirrorBody;
                    ReadField(row, "merge", mirrorSolid.Merge);
                    ReadField(row, "knit_surface", mirrorSolid.KnitSurface);
                    ReadField(row, "mirror_face", mirrorSolid.MirrorFace);
                    break;
                case IExtrudeFeatureData2 extrude:
                    // ExtrudeDefinition fills row itself and receives the outer scope so it can
                    // build its own link chain.
                    ExtrudeDefinition(doc, feature, extrude, outer, row);
                    break;
                case ILoftFeatureData loft:
                    row.Add("definition_kind", S("loft"));
                    // Profiles and pick points use separate scopes, each wrapped in its own access
                    // and release.
                    var profiles = new LoftProfilesScope { loft = loft, doc = doc };
                    var pickPoints = new LoftPickPointsScope { loft = loft, doc = doc };
                    ReadField(row, "profiles", () => WithSelectionAccess(profiles.AccessSelections, loft.ReleaseSelectionAccess, profiles.Profiles));
                    ReadField(row, "pick_points_mm", () => WithSelectionAccess(pickPoints.AccessSelections, loft.ReleaseSelectionAccess, pickPoints.PickPoints));
                    ReadField(row, "operation", () => S(FeatureOperation(feature)));
                    break;
                // The matched data is discarded here; RefPlaneScope gets the feature and obtains
                // its own definition.
                case IRefPlaneFeatureData _:
                    row.Add("definition_kind", S("reference_plane"));
                    var plane = new RefPlaneScope { feature = feature, doc = doc, inspector = this };
                    // Transform and plane parameters are read before the definition check, so they
                    // appear even when no definition is available.
                    ReadField(row, "transform", plane.Transform);
                    ReadField(row, "plane_params", plane.PlaneParams);
                    // DefinitionAvailable sets the definition every later reader uses.
                    ReadField(row, "definition_available", plane.DefinitionAvailable);
                    // With no definition, every remaining plane field is left off the row.
                    if (plane.data == null) break;
                    ReadField(row, "type2", plane.Type2);
                    ReadField(row, "type", plane.Type);
                    ReadField(row, "angle", plane.Angle);
                    ReadField(row, "distance", plane.Distance);
                    ReadField(row, "reverse_direction", plane.ReverseDirection);
                    // plane.data is read only when this reader runs, which is after the null check
                    // above.
                    ReadField(row, "references", () => WithSelectionAccess(plane.AccessSelections, plane.data.ReleaseSelectionAccess, plane.References));
                    ReadField(row, "dimensions", plane.Dimensions);
                    break;
                case IDeleteBodyFeatureData deleteBody:
                    row.Add("definition_kind", S("delete_body"));
                    var bodies = new DeleteBodyScope { data = deleteBody, doc = doc, inspector = this, owner = feature };
                    ReadField(row, "keep_bodies", bodies.KeepBodies);
                    // Selected bodies and body partition each open and release the selections
                    // separately.
                    ReadField(row, "selected_bodies", () => WithSelectionAccess(bodies.AccessSelections, deleteBody.ReleaseSelectionAccess, bodies.SelectedBodies));
                    ReadField(row, "body_partition", () => WithSelectionAccess(bodies.AccessSelections, deleteBody.ReleaseSelectionAccess, bodies.BodyPartition));
                    break;
                case IStructuralMemberFeatureData member:
                    row.Add("definition_kind", S("structural_member"));
                    // Groups and connection points are read as named fields under one access and
                    // release of the member's selections.
                    ReadSelectionFields(row, "structural member " + feature.Name, () => member.AccessSelections((ModelDoc2)doc, null), member.ReleaseSelectionAccess,
                        ("groups", () => MemberGroups(doc, member.Groups)),
                        ("connection_points", () => ConnectionPoints(member)));
                    // The member's bodies are the solid bodies whose feature list includes it.
                    ReadField(row, "bodies", () => BodyRefRows(doc, AllSolidBodies(doc).Where(body =>
                        SwCom.Objs(((IBody2)body).GetFeatures()).Any(item => item is IFeature source && _sw.IsSame(source, feature) == 1)).ToArray()));
                    break;
                case IWeldmentTrimExtendFeatureData trim:
                    row.Add("definition_kind", S("member_trim"));
                    // The corner type is read before any selections are accessed.
                    ReadField(row, "corner_type", () => N(trim.CornerType));
                    // The boundary's persistent references are taken while it is accessed, so the
                    // weld gap is measured to the same entities in the finished part.
                    List<object> boundary = null;
                    // The trimming boundary is read before weld_gap_mm because WeldGap uses the
                    // references gathered here; if this reader does not finish, boundary is still
                    // null when WeldGap runs.
                    ReadSelectionFields(row, "member trim " + feature.Name, () => trim.AccessSelections(doc, null), trim.ReleaseSelectionAccess,
                        ("trimming_boundary", () =>
                        {
                            var items = new JsonValue.Array();
                            var references = new List<object>();
                            foreach (object item in SwCom.Objs(trim.TrimmingBoundary))
                            {
                                items.Add(TrimBoundaryItem(doc, item, BoundaryPlane(item)));
                                // One reference is added per boundary item, in the same order as
                                // the rows.
                                references.Add(doc.Extension.GetPersistReference3(item));
                            }
                            // boundary is assigned only after every item is read, so a failure
                            // partway through leaves it null.
                            boundary = references;
                            return items;
                        }));
                    ReadField(row, "created_faces", () => CreatedFaceRows(feature));
                    ReadField(row, "weld_gap_mm", () => WeldGap(doc, feature, boundary));
                    break;
                case IChamferFeatureData2 chamfer:
                    row.Add("definition_kind", S("chamfer"));
                    // The chamfer type is read before any selections are accessed.
                    ReadField(row, "chamfer_type", () => N(chamfer.Type));
                    // An edge's flip is the one its selected entities share: the edge itself, or
                    // the selected faces and loops it bounds.
                    Action<IEdge, object[], JsonValue.Object> chamferEdge = (edge, entities, item) =>
                    {
                        // The flip is computed once per edge and written before either reader
                        // runs, so distance and sides use the same value.
                        bool flipped = ChamferFlip(chamfer, entities);
                        item.Add("flipped", new JsonValue.Bool(flipped));
                        ReadField(item, "distance_face_point_mm", () => ChamferDistanceFacePoint(chamfer, edge, flipped));
                        ReadField(item, "sides", () => ChamferSides(chamfer, edge, flipped));
                    };
                    // For plain edges the entity list is the edge alone; for face edges,
                    // SelectedFaceEdges supplies the entities passed to chamferEdge.
                    ReadField(row, "edges", () => SelectedEdges(doc, () => chamfer.AccessSelections(doc, null), chamfer.ReleaseSelectionAccess,
                        () => chamfer.Edges, (edge, item) => chamferEdge(edge, new object[] { edge }, item)));
                    ReadField(row, "face_edges", () => SelectedFaceEdges(doc, () => chamfer.AccessSelections(doc, null), chamfer.ReleaseSelectionAccess,
                        () => SwCom.Objs(chamfer.Faces), () => chamfer.Loops, chamferEdge));
                    break;
                default:
                    // Kinds without a reader are named, not guessed at, and marked not_supported,
                    // which Core's checkpoint selection takes as undescribed.
                    row.Add("definition_kind", S("unmapped"));
                    row.Add("status", S("not_supported"));
                    row.Add("feature_type", S(feature.GetTypeName2()));
                    // True when GetDefinition returned an object that matched no case, false when
                    // it returned null.
                    row.Add("definition_available", new JsonValue.Bool(data != null));
                    break;
            }
            return row;
        }

        /// <summary>
        /// The native property each bound dimension drives, as its role, with the dimension's
        /// native name: one row per property binding.
        /// </summary>
        private static JsonValue.Array EthContext(JsonValue.Object definition)
        {
            var context = new JsonValue.Array();
            // The definition must hold a native_dimension_bindings array. Only bindings whose
            // target_kind is property are kept: a binding with property depth and dimension_name
            // D1 yields the row role depth, dimension_name D1.
            foreach (JsonValue.Object binding in ((JsonValue.Array)definition.Get("native_dimension_bindings")).Items.Cast<JsonValue.Object>())
                if (binding.Get("target_kind").AsString() == "property")
                    context.Add(new JsonValue.Object { { "role", binding.Get("property") }, { "dimension_name", binding.Get("dimension_name") } });
            return context;
        }

        /// <summary>Extrude settings, both sides' end conditions and references, and drafts.</summary>
        private void ExtrudeDefinition(IModelDoc2 doc, IFeature feature, IExtrudeFeatureData2 data, FeatureDefinitionOuterScope outer, JsonValue.Object row)
        {
            row.Add("definition_kind", S("extrude"));
            ReadField(row, "operation", () => S(FeatureOperation(feature)));
            // The profile sketch is read from the feature rather than from the extrude data.
            ReadField(row, "profile_sketch", () => AbsorbedSketch(feature));
            // The extrude scope reaches the given outer scope through four nested links; the
            // innermost one holds outer.
            var extrude = new ExtrudeScope { extrude = data, outer = new ExtrudeToFeatureLink1 { outer = new ExtrudeToFeatureLink2 { outer = new ExtrudeToFeatureLink3 { outer = new ExtrudeToFeatureLink4 { outer = outer } } } } };
            ReadField(row, "is_thin_feature", extrude.IsThinFeature);
            ReadField(row, "from_type", extrude.FromType);
            ReadField(row, "feature_scope", extrude.FeatureScope);
            ReadField(row, "auto_select", extrude.AutoSelect);
            ReadField(row, "merge", extrude.Merge);
            ReadField(row, "flip_side_to_cut", extrude.FlipSideToCut);
            ReadField(row, "contours", extrude.Contours);
            ReadField(row, "depth_forward_mm", extrude.DepthForward);
            ReadField(row, "depth_reverse_mm", extrude.DepthReverse);
            ReadField(row, "end_condition_forward", extrude.EndConditionForward);
            ReadField(row, "end_condition_reverse", extrude.EndConditionReverse);
            ReadField(row, "reverse_direction", extrude.ReverseDirection);
            ReadField(row, "both_directions", extrude.BothDirections);
            ReadField(row, "end_reference_forward", extrude.EndReferenceForward);
            ReadField(row, "end_reference_reverse", extrude.EndReferenceReverse);
            ReadField(row, "direction_reference", extrude.DirectionReference);
            ReadField(row, "link_to_thickness", extrude.LinkToThickness);
            ReadField(row, "normal_cut", extrude.NormalCut);
            // Forward is read first, then reverse; each tuple carries the direction flag and the
            // suffix for the row key.
            foreach (var side in new[] { Tuple.Create(true, "forward"), Tuple.Create(false, "reverse") })
            {
                var draftRow = new JsonValue.Object();
                // The flag is written into draftRow first so that ReadBool can take it back from
                // that row.
                ReadField(draftRow, "draft_while_extruding", side.Item1 ? (Func<JsonValue>)extrude.DraftWhileExtrudingForward : extrude.DraftWhileExtrudingReverse);
                // An unreadable draft flag counts as undrafted, so no angle is asked for.
                var draft = new ExtrudeDraftScope { side = side, drafted = ReadBool(draftRow, "draft_while_extruding"), parent = extrude };
                ReadField(draftRow, "draft_angle", draft.DraftAngle);
                ReadField(draftRow, "draft_outward", draft.DraftOutward);
                // The side rows land under draft_forward and draft_reverse.
                row.Add("draft_" + side.Item2, draftRow);
            }
            // Scope coverage comes last, with the extrude scope's access call and the data's
            // release call.
            ReadScopeCoverage(row, doc, feature, extrude.AccessSelections, data.ReleaseSelectionAccess, extrude.FeatureScopeBodies);
        }
    }
}
