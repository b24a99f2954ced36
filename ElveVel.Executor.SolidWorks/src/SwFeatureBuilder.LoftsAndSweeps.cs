/*
 * Builds lofts, revolve axes, a remove-thread hole driver and straight sweeps as SolidWorks
 * features for a plan step. BuildLoft has two paths. With a meridian it builds a point-only
 * control sketch and the meridian sketch, then delegates to BuildRevolve. Otherwise it selects
 * each section in order and calls the blend APIs. ResolveAxis matches a numeric axis against the
 * tree's RefAxis features, or falls back to edge probes. MapRemoveThreadNativeDriver checks a
 * captured JSON record against a fixed contract before it derives a total-minus-offset driver.
 * BuildStraightSweep places the profile at the path start and extrudes along the path line by a
 * live length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>Every non-sketch feature kind a v2 plan contains.</summary>
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Returns the created feature. A meridian always produces a revolve; otherwise the
        /// sections produce a protrusion or cut blend, depending on Op.
        /// </summary>
        public Feature BuildLoft(PlanStep step, LoftDefinition def)
        {
            if (def.Meridian != null)
            {
                // Both generated sketches use node ids derived from the step's node id, so they
                // stay unique per loft step.
                var profileNodeId = step.NodeId + "~meridian";
                // The control sketch keeps only the meridian's point entities, with no relations
                // or dimensions. It gives the profile sketch fixed points to build against.
                var meridian = new SketchDefinition
                {
                    Frame = def.Meridian.Frame,
                    Host = def.Meridian.Host,
                    Entities = def.Meridian.Entities.Where(e => e.Type == "point").ToArray(),
                    Relations = new Core.SketchRelation[0],
                    Dimensions = new SketchDimension[0]
                };
                // The control sketch is built first because its result is passed as the third
                // argument when the profile sketch is built.
                var meridianControls = _sketches.Build(new PlanStep
                {
                    Index = step.Index,
                    NodeId = profileNodeId + "~controls",
                    Name = step.Name + "_controls"
                }, meridian, null);
                // Bindings from both generated sketches are recorded with the exporter, just as
                // for ordinary sketches.
                foreach (var binding in meridianControls.Bindings) _ctx.Exporter.RecordBinding(binding);
                var profileSketch = _sketches.Build(new PlanStep
                {
                    Index = step.Index, NodeId = profileNodeId, Name = step.Name + "_meridian"
                }, def.Meridian, meridianControls);
                // The profile sketch is registered under profileNodeId, the same id the ProfileRef
                // below names as its sketch.
                _sketchesByNode[profileNodeId] = profileSketch;
                foreach (var binding in profileSketch.Bindings) _ctx.Exporter.RecordBinding(binding);
                // The revolve profile uses every non-point, non-construction entity of the
                // meridian. Points and construction geometry stay out of the closed shape.
                var profile = new ProfileRef
                {
                    SketchNodeId = profileNodeId,
                    EntityIds = def.Meridian.Entities
                        .Where(e => e.Type != "point" && !e.Construction)
                        .Select(e => e.Id).ToArray()
                };
                // A full revolve about the line through the meridian frame origin along the
                // frame's Y axis. The loft's Op carries straight through.
                var revolve = BuildRevolve(step, new RevolveDefinition
                {
                    Profile = profile,
                    Op = def.Op,
                    Kind = "full",
                    Axis = new AxisRef
                    {
                        Origin = def.Meridian.Frame.Origin,
                        Direction = def.Meridian.Frame.Y
                    }
                }, null, true);
                RecordNote("coaxial circular loft built as a native revolve of the server's live quadratic meridian");
                return revolve;
            }
            // The selection is cleared so that only the loft sections selected below are passed to
            // the blend call.
            _ctx.Doc.ClearSelection2(true);
            // The first selection replaces the selection and every later one appends, through the
            // !first argument.
            bool first = true;
            foreach (var section in def.Sections)
            {
                var sk = SketchFor(section.SketchNodeId);
                // A single circle is chosen only when the section names exactly one entity id and
                // that entity is a circle. Any other section selects the whole sketch feature.
                SketchEntity circle = section.EntityIds.Length == 1
                    ? sk.Definition.Entities.FirstOrDefault(e => e.Id == section.EntityIds[0] && e.Type == "circle")
                    : null;
                bool sel;
                if (circle != null)
                {
                    // The pick point lies on the circle at center plus radius along sketch X. For
                    // example, center (10, 5) and radius 3 give sketch point (13, 5, 0), which is
                    // then mapped to model coordinates.
                    var center = sk.Definition.Entities.First(e => e.Id == circle.CenterId);
                    Vec3 p = sk.Definition.Frame.ToModel(new Vec3(
                        center.X.Value + circle.Radius.Value, center.Y.Value, 0));
                    // Selection coordinates are scaled by MmToM, because SolidWorks selection data
                    // takes metres while the plan uses millimetres.
                    var selectData = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                    // Mark 1 is the same mark given to the whole-sketch selection in the else
                    // branch, so both kinds of section carry one mark.
                    selectData.Mark = 1;
                    selectData.X = p.X * MmToM;
                    selectData.Y = p.Y * MmToM;
                    selectData.Z = p.Z * MmToM;
                    sel = sk.Segments[circle.Id].Select4(!first, selectData);
                }
                else
                {
                    sel = sk.SketchFeature.Select2(!first, 1);
                }
                // Any section that fails to select aborts the step and names the failing sketch
                // node.
                if (!sel) throw new SwStepFailure("loft section selection failed: " + section.SketchNodeId);
                first = false;
            }
            object result;
            // Only the exact string "add" builds a protrusion blend; any other Op value builds a
            // cut blend.
            if (def.Op == "add")
            {
                result = SwCom.Call(() => _ctx.Fm.InsertProtrusionBlend2(
                    false, false, false, 1, 0, 0, 0, 0, false, false, false, 0, 0, 0, true, true, true, 0),
                    "InsertProtrusionBlend2", _ctx.Log, 6);
            }
            else
            {
                result = SwCom.Call(() => _ctx.Fm.InsertCutBlend(
                    false, false, false, 1, 0, 0, false, 0, 0, 0, true, true),
                    "InsertCutBlend", _ctx.Log, 6);
            }
            // A null result is reported together with the document's error messages. Without this
            // check the cast below would yield a null feature.
            if (result == null) throw new SwStepFailure("loft creation returned null: " + ReadErrorMessages());
            var feat = (Feature)result;
            // The health check runs before the rename and rebuild, so a broken loft fails the step
            // here.
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            _ctx.Doc.EditRebuild3();
            return feat;
        }

        /// <summary>Resolve a revolve axis to a feature in the tree: a native
        /// construction axis matched from its axis parameters, else the single
        /// edge found by the axis edge probes.</summary>
        public object ResolveAxis(AxisRef axis, out string name)
        {
            // The numeric path is taken only when both origin and direction are present; otherwise
            // edge probes decide.
            if (axis.Origin != null && axis.Direction != null)
            {
                var axes = new List<Feature>();
                var origins = new List<Vec3>();
                var directions = new List<Vec3>();
                // Walks every top-level feature and collects each RefAxis with its origin and
                // direction. The three lists share indices.
                for (Feature f = (Feature)_ctx.Doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                {
                    if (f.GetTypeName2() != "RefAxis") continue;
                    // GetRefAxisParams yields two points in metres. They are converted to
                    // millimetres, and the direction is the second point minus the first. For
                    // example, (0,0,0, 0,0,0.05) gives origin (0,0,0) and direction (0,0,50).
                    double[] p = SwCom.Dbls(((IRefAxis)f.GetSpecificFeature2()).GetRefAxisParams());
                    axes.Add(f);
                    origins.Add(new Vec3(
                        p[0] * 1000, p[1] * 1000, p[2] * 1000));
                    directions.Add(new Vec3(
                        (p[3] - p[0]) * 1000,
                        (p[4] - p[1]) * 1000,
                        (p[5] - p[2]) * 1000));
                }
                // A negative index means no collected axis matched, which makes the step fail
                // below.
                int matched = RevolveAxisGeometry.ChooseDatumAxis(
                    origins, directions, axis.Origin.Value, axis.Direction.Value);
                if (matched >= 0)
                {
                    name = axes[matched].Name;
                    var axisDirection = directions[matched];
                    // An anti-parallel match is still returned; the mismatch is only logged.
                    if (axisDirection.Dot(axis.Direction.Value) < 0)
                        _ctx.Log("axis " + name
                            + " is anti-parallel to the plan axis (no same-sense datum axis on the line)");
                    return axes[matched];
                }
                name = null;
                throw new SwStepFailure("no RefAxis matches the numeric axis (origin "
                    + axis.Origin.Value.X + "," + axis.Origin.Value.Y + ","
                    + axis.Origin.Value.Z + ")");
            }
            // The edge fallback accepts exactly one matched edge. Zero or several matches fail,
            // and the returned name is "edge".
            var edges = _ctx.Exporter.MatchEdges(axis.EdgeProbes);
            if (edges.Length != 1) throw new SwStepFailure("axis edge probes matched " + edges.Length + " edges");
            name = "edge";
            return edges[0];
        }

        /// <summary>
        /// Accepts a captured remove-thread binding only if every field matches a fixed contract,
        /// and throws MapContractException at the first mismatch. It then builds a driver whose
        /// value is total depth minus thread offset.
        /// </summary>
        private static RemoveThreadNativeDriver MapRemoveThreadNativeDriver(
            JsonValue.Object binding, JsonValue.Object capture,
            SwWizardHoleDefinition definition, int nativeType)
        {
            // Reads a key that must hold an array of exactly two JSON objects; anything else
            // breaks the contract.
            JsonValue.Object[] Pair(JsonValue.Object row, string key)
            {
                if (!row.TryGet(key, out var value) || !(value is JsonValue.Array pair)
                    || pair.Items.Count != 2
                    || pair.Items.Any(item => !(item is JsonValue.Object)))
                {
                    throw MapContractException();
                }
                return pair.Items.Cast<JsonValue.Object>().ToArray();
            }
            // Only native type 56 with the tap blind remove-thread hole type and a blind end
            // condition is mapped.
            if (nativeType != 56
                || definition.ExpectedHoleType != "swTapBlindRemoveThread"
                || definition.EndCondition != (int)swEndConditions_e.swEndCondBlind)
            {
                throw MapContractException();
            }
            // The binding must describe ThreadDepth as a property derived from TapDrillDepth
            // through a three-entry transform, with scale_from_si -1.0.
            var transform = ObjectEntry(binding, "dimension_transform");
            if (transform.Items.Count != 3
                || StringEntry(transform, "kind") != "tap_remove_thread_recess_from_total_depth"
                || StringEntry(transform, "total_depth_property") != "TapDrillDepth"
                || StringEntry(binding, "property") != "ThreadDepth"
                || StringEntry(binding, "target_kind") != "property"
                || NumberEntry(binding, "parameter_type") != 0
                || NumberEntry(binding, "scale_from_si") != -1.0)
            {
                throw MapContractException();
            }
            string total = StringEntry(transform, "total_depth_dimension_name");
            string retained = StringEntry(binding, "dimension_name");
            string owner = StringEntry(binding, "owner_profile_reference");
            // The retained and total dimensions must be distinct, since each is checked separately
            // below.
            if (total == retained) throw MapContractException();
            // Exactly one capture binding may target TapDrillDepth. It must share the owner
            // profile, name the total dimension, use scale 1.0 and have no transform of its own.
            var geometry = ((JsonValue.Array)capture.Get("native_dimension_bindings")).Items
                .Cast<JsonValue.Object>()
                .Where(row => row.TryGet("property", out var value) && value.AsString() == "TapDrillDepth")
                .ToArray();
            if (geometry.Length != 1
                || StringEntry(geometry[0], "owner_profile_reference") != owner
                || StringEntry(geometry[0], "dimension_name") != total
                || NumberEntry(geometry[0], "parameter_type") != 0
                || NumberEntry(geometry[0], "scale_from_si") != 1.0
                || geometry[0].TryGet("dimension_transform", out _))
            {
                throw MapContractException();
            }
            // Each dimension name must occur once in native_dimensions, on the same profile and
            // source feature, with an empty dependency path.
            foreach (var name in new[] { total, retained })
            {
                var rows = ((JsonValue.Array)capture.Get("native_dimensions")).Items
                    .Cast<JsonValue.Object>()
                    .Where(row => StringEntry(row, "dimension_name") == name)
                    .ToArray();
                if (rows.Length != 1
                    || StringEntry(rows[0], "owner_profile_reference") != owner
                    || StringEntry(rows[0], "owner_feature_persistent_reference")
                        != StringEntry(capture, "source_feature_persistent_reference")
                    || ((JsonValue.Array)rows[0].Get("owner_dependency_path")).Items.Count != 0
                    || NumberEntry(rows[0], "parameter_type") != 0)
                {
                    throw MapContractException();
                }
                var origin = rows[0];
                // The total dimension is compared with the TapDrillDepth binding, and the retained
                // one with the ThreadDepth binding.
                var expected = name == total ? geometry[0] : binding;
                // The equation-ambiguity flag must be present and false, and both equation keys
                // must exist even when their values are null.
                if (!origin.TryGet("equation_identity_ambiguous", out var ambiguous)
                    || !(ambiguous is JsonValue.Bool loss) || loss.Value
                    || !origin.TryGet("source_equation", out var equationValue)
                    || !origin.TryGet("source_equation_disabled", out var disabledValue))
                {
                    throw MapContractException();
                }
                // An equation counts as enabled only if it is a non-empty string and its disabled
                // flag is an explicit false.
                bool enabledEquation = equationValue is JsonValue.String equationText
                    && !string.IsNullOrEmpty(equationText.Value)
                    && disabledValue is JsonValue.Bool disabled && !disabled.Value;
                // A non-null equation must be enabled and must equal the expected binding's
                // source_equation text exactly.
                if (!(equationValue is JsonValue.Null)
                    && (!enabledEquation
                        || StringEntry(expected, "source_equation")
                        != ((JsonValue.String)equationValue).Value))
                {
                    throw MapContractException();
                }
                // A null equation requires a null disabled flag as well.
                if (equationValue is JsonValue.Null && !(disabledValue is JsonValue.Null))
                    throw MapContractException();
                // Driven state 2 is always accepted; state 1 is accepted only together with an
                // enabled equation.
                double state = NumberEntry(origin, "driven_state");
                if (state != 2
                    && !(state == 1 && enabledEquation))
                {
                    throw MapContractException();
                }
            }
            var proof = ObjectEntry(binding, "evidence");
            var source = ObjectEntry(proof, "source_native_properties");
            var restored = ObjectEntry(proof, "restored_native_properties");
            // Each captured property snapshot must be the remove-thread state of its own values.
            void RequireNativePropertyMatch(JsonValue.Object properties, JsonValue.Object values, double retainedSi, double totalSi, double fieldValue)
                => new RemoveThreadClosure { total = total, retained = retained, source = source, proof = proof }.Validate(properties, values, retainedSi, totalSi, fieldValue);
            // Source values in SI, the total depth, and the value entered in the field.
            double field = NumberEntry(proof, "source_value_si");
            double totalDepth = NumberEntry(proof, "source_total_depth_si");
            double sourceField = NumberEntry(proof, "source_field_value");
            RequireNativePropertyMatch(source, ObjectEntry(proof, "source_dimension_values"),
                field, totalDepth, sourceField);
            RequireNativePropertyMatch(restored, ObjectEntry(proof, "restored_dimension_values"),
                NumberEntry(proof, "restored_value_si"), NumberEntry(proof, "restored_total_depth_si"),
                NumberEntry(proof, "restored_field_value"));
            // Restoring must reproduce the source values exactly, so no drift is tolerated.
            if (!ExactDouble(field, NumberEntry(proof, "restored_value_si"))
                || !ExactDouble(totalDepth, NumberEntry(proof, "restored_total_depth_si"))
                || !ExactDouble(sourceField, NumberEntry(proof, "restored_field_value")))
            {
                throw MapContractException();
            }
            // The retained samples and the total-depth samples each hold two rows, index-aligned
            // with the TapDrillDepth driver samples.
            var samples = Pair(proof, "samples");
            var floors = Pair(proof, "total_depth_samples");
            var totalEvidence = ObjectEntry(geometry[0], "evidence");
            var driverSamples = Pair(totalEvidence, "samples");
            // For the total-depth binding, the field value must equal the SI value, both before
            // and after restore.
            if (!ExactDouble(NumberEntry(totalEvidence, "source_value_si"), totalDepth)
                || !ExactDouble(NumberEntry(totalEvidence, "source_field_value"), totalDepth)
                || !ExactDouble(NumberEntry(totalEvidence, "restored_value_si"), totalDepth)
                || !ExactDouble(NumberEntry(totalEvidence, "restored_field_value"), totalDepth))
            {
                throw MapContractException();
            }
            var vRetained = new double[2];
            var floor = new double[2];
            // For each sample i, the retained value is vRetained[i] and the varied total depth is
            // floor[i].
            for (int i = 0; i < 2; i++)
            {
                var row = samples[i];
                var truncation = floors[i];
                vRetained[i] = NumberEntry(row, "value_si");
                floor[i] = NumberEntry(truncation, "value_si");
                double entered = NumberEntry(row, "field_value");
                double truncatedFloor = NumberEntry(truncation, "field_value");
                RequireNativePropertyMatch(ObjectEntry(row, "native_properties"),
                    ObjectEntry(row, "dimension_values"), vRetained[i],
                    NumberEntry(row, "total_depth_si"), entered);
                RequireNativePropertyMatch(ObjectEntry(truncation, "native_properties"),
                    ObjectEntry(truncation, "dimension_values"),
                    NumberEntry(truncation, "retained_dimension_value_si"),
                    NumberEntry(truncation, "total_depth_si"), truncatedFloor);
                // Moving the retained value moves the field the opposite way. With field 0.004 and
                // sourceField 0.006, a sample of 0.005 must show entered 0.005. A total-depth
                // sample keeps the retained dimension at field and shifts the field by the same
                // amount as the depth.
                if (!ExactDouble(NumberEntry(row, "total_depth_si"), totalDepth)
                    || !ExactDouble(entered - sourceField, -(vRetained[i] - field))
                    || !ExactDouble(NumberEntry(truncation, "retained_dimension_value_si"), field)
                    || !ExactDouble(NumberEntry(truncation, "total_depth_si"), floor[i])
                    || !ExactDouble(truncatedFloor - sourceField, floor[i] - totalDepth)
                    || !ExactDouble(NumberEntry(driverSamples[i], "value_si"), floor[i])
                    || !ExactDouble(NumberEntry(driverSamples[i], "field_value"), floor[i]))
                {
                    throw MapContractException();
                }
            }
            // Sample 0 must lie above and sample 1 below the source, at equal distances. Retained
            // samples of 0.005 and 0.003 around 0.004 pass.
            if (vRetained[0] <= field || vRetained[1] >= field || floor[0] <= totalDepth
                || floor[1] >= totalDepth
                || !ExactDouble(vRetained[0] - field, field - vRetained[1])
                || !ExactDouble(floor[0] - totalDepth, totalDepth - floor[1]))
            {
                throw MapContractException();
            }
            // The hole definition must supply exactly one numeric driver for each of TapDrillDepth
            // and ThreadDepth.
            var numericTargets = NativeWizardNumericDrivers(definition);
            var totalBindings = numericTargets.Where(item => item.Item1 == "TapDrillDepth").ToArray();
            var offsetBindings = numericTargets.Where(item => item.Item1 == "ThreadDepth").ToArray();
            string Expression(Driver driver) => driver.IsLive
                ? driver.Equation.Text : EquationText.Millimetres(driver.Value);
            if (totalBindings.Length != 1 || offsetBindings.Length != 1) throw new SwStepFailure("sw_hole_remove_thread_explicit_operands_required");
            Driver totalDriver = totalBindings[0].Item2, offsetDriver = offsetBindings[0].Item2;
            // The offset must be positive and smaller than the total. A total of 12 mm and an
            // offset of 4 mm give 8 mm, scaled to SI by MmToM.
            if (offsetDriver.Value <= 0 || totalDriver.Value <= offsetDriver.Value) throw MapContractException();
            var nativeDriver = new RemoveThreadNativeDriver { ValueSi = (totalDriver.Value - offsetDriver.Value) * MmToM, Dependencies = new string[0] };
            // An equation is emitted only if either driver is live; a non-live side enters as a
            // millimetre literal.
            if (totalDriver.IsLive || offsetDriver.IsLive)
            {
                nativeDriver.Equation = "(" + Expression(totalDriver) + ") - (" + Expression(offsetDriver) + ")";
                // Dependencies are the variables of the live drivers, de-duplicated and sorted
                // ordinally so the list is stable.
                nativeDriver.Dependencies = new[] { totalDriver, offsetDriver }
                    .Where(driver => driver.IsLive).SelectMany(driver => driver.Equation.Variables ?? new string[0])
                    .Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            }
            return nativeDriver;
        }

        // ===================== sweep ========================

        /// <summary>A straight linear path is built as a native directional
        /// extrusion along the path segment: the section profile is placed live
        /// at the path's start point and the extrusion length is driven by the
        /// path's XY displacement.</summary>
        private Feature BuildStraightSweep(
            PlanStep step, SweepDefinition def, BuiltSketch profile, BuiltSketch path)
        {
            // The path entity named by def.Path.EntityId is taken as a line with start and end
            // point ids.
            var line = path.Definition.Entities.First(e => e.Id == def.Path.EntityId);
            var sections = new List<ProfileRef>();
            int sectionIndex = 0;
            // Only the start point gets a section, so this yields a single profile named
            // sweep_section_0.
            foreach (var pointId in new[] { line.StartId })
            {
                var point = path.Definition.Entities.First(e => e.Id == pointId);
                Driver[] placement = new Driver[3];
                // Each model coordinate is origin + x·FrameX + y·FrameY, built as drivers so it
                // stays live. With origin (0,0,0), X (1,0,0), Y (0,0,1) and point (5, 2), the
                // result is (5, 0, 2).
                for (int i = 0; i < 3; i++) placement[i] = DriverArithmetic.Add(
                    DriverArithmetic.Literal(path.Definition.Frame.Origin[i]),
                    DriverArithmetic.Add(
                        DriverArithmetic.Scale(point.X, path.Definition.Frame.X[i]),
                        DriverArithmetic.Scale(point.Y, path.Definition.Frame.Y[i])));
                sections.Add(BuildPlacedProfile(
                    step, profile, def.Profile.EntityIds, placement,
                    "sweep_section_" + sectionIndex++));
            }
            var start = path.Definition.Entities.First(e => e.Id == line.StartId);
            var end = path.Definition.Entities.First(e => e.Id == line.EndId);
            // The length is √(dx² + dy²) over the sketch coordinates; dx 3 and dy 4 give 5.
            Driver dx = DriverArithmetic.Subtract(end.X, start.X), dy = DriverArithmetic.Subtract(end.Y, start.Y);
            Driver length = DriverArithmetic.Sqrt(DriverArithmetic.Add(
                DriverArithmetic.Multiply(dx, dx), DriverArithmetic.Multiply(dy, dy)));

            _ctx.Doc.ClearSelection2(true);
            // The placed section sketch is selected first and replaces the selection, with mark 0.
            SketchFor(sections[0].SketchNodeId).SketchFeature.Select2(false, 0);
            // the direction reference is a straight path segment
            var rail = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            // Mark 16 tags the appended path segment as the extrusion's direction reference.
            rail.Mark = 16;
            if (!path.Segments[line.Id].Select4(true, rail))
                throw new SwStepFailure("straight sweep direction selection failed");
            // The Op check comes after the selections, so a cut fails here with the selection
            // still in place.
            if (def.Op != "add") throw new SwStepFailure("directional straight sweep cut is not implemented");
            // The depth uses the length driver's current value in metres. Its live link is
            // attached afterwards through BindDriver.
            var feature = _ctx.Fm.FeatureExtrusion3(
                true, false, false, 0, 0, length.Value * MmToM, 0,
                false, false, false, false, 0, 0, false, false, false, false,
                true, true, true, 0, 0, false);
            if (feature == null) throw new SwStepFailure("directional straight sweep extrusion failed: " + ReadErrorMessages());
            CheckFeatureHealthy(feature);
            _sketches.SafeRename(feature, step.Name);
            // Binds the length driver to the new feature under sweep_length, scaled by MmToM like
            // the depth above.
            BindDriver(feature, step, length, "sweep_length", MmToM, null, null);
            _ctx.Doc.EditRebuild3();
            RecordNote("straight sweep built as a native directional extrusion with a live relocated profile and path");
            return feature;
        }
    }
}
