/*
 * Creates component patterns in a SolidWorks assembly and ties the resulting components back to
 * the plan's instance names. TryCreateComponentPattern first has CreatePatternAxisSketch draw a
 * hidden 3D sketch of direction lines. It then tries up to three ways of building a circular or
 * linear local pattern feature, deleting rejected features and, if every way fails, the axis
 * sketch. DiscoverAndRegisterPatternInstances finds the components that appeared since a name
 * snapshot and pairs them one-to-one with planned instances by model, position and rotation.
 * BakePatternInstances instead inserts each instance as its own fixed component; both write into
 * the shared componentsByOccurrence and transforms dictionaries.
 */
using System.Collections.Generic;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks {
    public sealed partial class SwAssemblyExporter {
        /// <summary>
        /// Returns the first pattern feature that is created without a fatal error, or null with
        /// failure holding the reason from the last route tried. If the axis sketch cannot be
        /// built, it returns at once without trying any route.
        /// </summary>
        private IFeature TryCreateComponentPattern(
            IModelDoc2 doc,
            PlanStep step,
            ComponentPatternDefinition def,
            List<IComponent2> seeds,
            Dictionary<string, double[]> transforms,
            out string failure) {
            failure = null;
            SketchSegment axis;
            SketchSegment secondDirection;
            Feature axisFeature;
            try {
                // Every route needs these sketch segments, either as selections or as properties
                // of the definition, so the axis must exist before the loop.
                axisFeature = CreatePatternAxisSketch(doc, step, def, transforms, out axis,
                    out secondDirection);
            } catch (System.Exception ex) {
                failure = "axis sketch rejected: " + ex.Message;
                return null;
            }
            // "axial" is handled exactly like "circular"; any other kind, including an unknown
            // one, goes down the linear branch.
            var circular = def.Kind == "circular" || def.Kind == "axial";
            // Converted once and boxed as object because SeedComponentArray takes a COM array, and
            // the "objects" route may set it on either data type.
            object seedArray = seeds.ToArray();
            // Routes are tried in this order. "selection_access" selects seeds and axes and then
            // calls AccessSelections. "selection" selects them but calls only CreateFeature.
            // "objects" selects nothing and puts seeds and axes on the definition object itself.
            foreach (var route in new[] { "selection_access", "selection", "objects" }) {
                IFeature created = null;
                try {
                    // Clears anything left selected by the axis sketch or by a previous failed
                    // route, so the marks read later come only from this attempt.
                    doc.ClearSelection2(true);
                    if (route != "objects")
                        SelectPatternEntities(doc, seeds, axis, secondDirection);
                    if (circular) {
                        object defObject = SwCom.Call(
                            () => (object)doc.FeatureManager.CreateDefinition(
                                (int)swFeatureNameID_e.swFmLocalCirPattern),
                            "CreateDefinition(swFmLocalCirPattern)", _log);
                        // A null definition only ends this route; a later route can still succeed
                        // and replace this failure text.
                        if (defObject == null) {
                            failure = "CreateDefinition(swFmLocalCirPattern) returned null";
                            continue;
                        }
                        var data = (ILocalCircularPatternFeatureData)defObject;
                        // With equal spacing off, Spacing is the angle between neighbouring
                        // instances, converted here from degrees to radians: a StepAngleDeg of 30
                        // becomes about 0.5236. A missing angle gives 0.
                        data.EqualSpacing = false;
                        data.Spacing = (def.StepAngleDeg ?? 0) * System.Math.PI / 180.0;
                        // Count is passed on unchanged; BakePatternInstances treats the same count
                        // as including the seed, adding Count minus one components.
                        data.TotalInstances = def.Count;
                        data.ReverseDirection = false;
                        if (route == "objects") {
                            data.SeedComponentArray = seedArray;
                            data.Axis = axis;
                        } else if (route == "selection_access") {
                            // AccessSelections makes the definition read the current selection:
                            // marks 1, 2 and 4 set by SelectPatternEntities. Its result is only
                            // logged and does not stop the route.
                            var ok = SwCom.Call(() => data.AccessSelections(doc, null),
                                "AccessSelections(cir component pattern)", _log);
                            _log("component pattern AccessSelections -> " + ok);
                        }
                        created = SwCom.Call(() => doc.FeatureManager.CreateFeature(data),
                            "CreateFeature(cir component pattern)", _log);
                    } else {
                        object defObject = SwCom.Call(
                            () => (object)doc.FeatureManager.CreateDefinition(
                                (int)swFeatureNameID_e.swFmLocalLPattern),
                            "CreateDefinition(swFmLocalLPattern)", _log);
                        if (defObject == null) {
                            failure = "CreateDefinition(swFmLocalLPattern) returned null";
                            continue;
                        }
                        // Spacings are stored in millimetres in the plan and multiplied by MmToM
                        // because the API works in metres.
                        var data = (ILocalLinearPatternFeatureData)defObject;
                        data.D1Spacing = (def.SpacingMm ?? 0) * MmToM;
                        data.D1TotalInstances = def.Count;
                        data.D1ReverseDirection = false;
                        // The second direction is filled in only when both Count2 and Direction2
                        // are present; otherwise the pattern runs in a single direction.
                        if (def.Count2.HasValue && def.Direction2.HasValue) {
                            data.D2Spacing = (def.Spacing2Mm ?? 0) * MmToM;
                            data.D2TotalInstances = def.Count2.Value;
                            data.D2ReverseDirection = false;
                        }
                        if (route == "objects") {
                            data.SeedComponentArray = seedArray;
                            data.D1Axis = axis;
                            // secondDirection exists only when the plan gave Direction2, since
                            // CreatePatternAxisSketch draws the second line only in that case.
                            if (secondDirection != null)
                                data.D2Axis = secondDirection;
                        } else if (route == "selection_access") {
                            var ok = SwCom.Call(() => data.AccessSelections(doc, null),
                                "AccessSelections(lin component pattern)", _log);
                            _log("component pattern AccessSelections -> " + ok);
                        }
                        created = SwCom.Call(() => doc.FeatureManager.CreateFeature(data),
                            "CreateFeature(lin component pattern)", _log);
                    }
                } catch (System.Exception ex) {
                    // An exception anywhere in a route, including a failed seed or axis selection,
                    // counts as that route failing; the loop moves on to the next route.
                    failure = route + " route rejected: " + ex.Message;
                    doc.ClearSelection2(true);
                    continue;
                }
                if (created == null) {
                    // The SolidWorks error message list is added to the text because a null
                    // feature carries no reason of its own.
                    failure = "CreateFeature returned no feature via " + route + ": " +
                        ReadErrorMessages();
                    doc.ClearSelection2(true);
                    continue;
                }
                var fatal = false;
                var code = 0;
                try {
                    // A non-zero code may only be a warning; the fatal flag returned here,
                    // together with the code, lets FeatureHealth.IsFatal decide.
                    code = created.GetErrorCode2(out fatal);
                } catch (System.Exception ex) {
                    failure = "pattern feature error code unreadable via " + route + ": " + ex.Message;
                    // The half-built feature is deleted before the next route so two pattern
                    // features cannot both end up in the tree.
                    TryDeleteFeature(doc, created, step.Name);
                    doc.ClearSelection2(true);
                    continue;
                }
                if (FeatureHealth.IsFatal(code, fatal)) {
                    failure = "pattern feature created with fatal error " + code + " via " +
                        route;
                    TryDeleteFeature(doc, created, step.Name);
                    doc.ClearSelection2(true);
                    continue;
                }
                // The feature takes the step name; a refused rename is only logged and the feature
                // is still returned.
                SafeRenameFeature(created, step.Name);
                _log("component pattern feature " + created.Name + " created via " + route);
                return created;
            }
            // Reached only when all three routes failed: the axis sketch is deleted so the failed
            // step leaves no geometry behind, and failure keeps the last route's message.
            doc.ClearSelection2(true);
            if (axisFeature != null)
                TryDeleteFeature(doc, axisFeature, step.Name + "_axis");
            return null;
        }

        /// <summary>
        /// Opens a 3D sketch, draws 0.1 m construction lines from an anchor along the unit
        /// direction(s), closes it, and returns the last feature added. For linear patterns the
        /// anchor is the first seed's solved position; for other kinds it is the plan's axis point.
        /// On any exception it resets the sketch state, deletes a sketch it created, and rethrows.
        /// </summary>
        private Feature CreatePatternAxisSketch(
            IModelDoc2 doc,
            PlanStep step,
            ComponentPatternDefinition def,
            Dictionary<string, double[]> transforms,
            out SketchSegment dir1,
            out SketchSegment dir2) {
            dir1 = null;
            dir2 = null;
            double[] anchor;
            double[] direction;
            if (def.Kind == "linear") {
                double[] seed;
                // Linear patterns anchor at the first seed, so that seed must already have a
                // solved transform from an earlier step.
                if (!transforms.TryGetValue(def.Seeds[0], out seed))
                    throw new SwExportFailure("step_failed", "component pattern " + step.Name +
                        " has no solved transform for seed '" + def.Seeds[0] + "'");
                // Solved transforms are 16-element arrays whose elements 3, 7 and 11 hold the
                // translation in millimetres; they are converted to metres for the sketch.
                anchor = new[] { seed[3] * MmToM, seed[7] * MmToM, seed[11] * MmToM };
                direction = Unit3(def.Direction.Value);
            } else {
                var point = def.AxisPointMm.Value;
                anchor = new[] { point.X * MmToM, point.Y * MmToM, point.Z * MmToM };
                direction = Unit3(def.AxisDir.Value);
            }
            doc.ClearSelection2(true);
            var sketchManager = doc.SketchManager;
            // The previous last feature's name is kept so the cleanup below deletes a 3D sketch
            // only if this call created it.
            var before = doc.Extension.GetLastFeatureAdded();
            var beforeName = before != null ? before.Name : null;
            try {
                SwCom.Call(() => sketchManager.Insert3DSketch(false),
                    "Insert3DSketch(pattern axis)", _log);
                // With AddToDB on, lines go straight into the sketch without snapping or
                // inference, so they keep the exact coordinates; it is switched off again before
                // closing.
                sketchManager.AddToDB = true;
                // Endpoint is anchor plus 0.1 times the unit vector: anchor (0.01, 0, 0) with
                // direction (0, 0, 1) gives a line ending at (0.01, 0, 0.1).
                dir1 = SwCom.Call(
                    () => sketchManager.CreateLine(
                        anchor[0], anchor[1], anchor[2],
                        anchor[0] + 0.1 * direction[0],
                        anchor[1] + 0.1 * direction[1],
                        anchor[2] + 0.1 * direction[2]),
                    "CreateLine(pattern direction)", _log);
                if (def.Kind == "linear" && def.Direction2.HasValue) {
                    var second = Unit3(def.Direction2.Value);
                    dir2 = SwCom.Call(
                        () => sketchManager.CreateLine(
                            anchor[0], anchor[1], anchor[2],
                            anchor[0] + 0.1 * second[0],
                            anchor[1] + 0.1 * second[1],
                            anchor[2] + 0.1 * second[2]),
                        "CreateLine(pattern direction 2)", _log);
                }
                sketchManager.AddToDB = false;
                // A missing first line always fails; a missing second line fails only when the
                // plan asked for a second direction.
                if (dir1 == null || (def.Kind == "linear" && def.Direction2.HasValue && dir2 == null))
                    throw new SwExportFailure("step_failed", "component pattern " + step.Name +
                        " axis line creation failed");
                // Construction lines stay usable as pattern directions; MarkConstruction ignores a
                // refusal, leaving the line as normal geometry.
                MarkConstruction(dir1);
                if (dir2 != null) MarkConstruction(dir2);
                SwCom.Call(() => sketchManager.Insert3DSketch(true), "close 3D sketch(pattern axis)", _log);
                var feature = doc.Extension.GetLastFeatureAdded();
                // Only a 3D sketch is renamed "<step>_axis" and hidden in the feature tree;
                // whatever feature was added last is returned either way.
                if (feature != null && feature.GetTypeName2() == "3DProfileFeature") {
                    SafeRenameFeature(feature, SafeName(step.Name) + "_axis");
                    SwCom.Call(() => feature.SetUIState(
                        (int)swUIStates_e.swIsHiddenInFeatureMgr, true), "SetUIState(hide pattern axis)", _log);
                }
                return feature;
            } catch {
                // Each cleanup step has its own try so one failing step cannot hide the original
                // exception, which is rethrown at the end.
                try { sketchManager.AddToDB = false; } catch (System.Exception ex) { _log("reset pattern axis AddToDB failed: " + ex.Message); }
                try {
                    if (sketchManager.ActiveSketch != null) {
                        doc.ClearSelection2(true);
                        SwCom.Call(() => sketchManager.Insert3DSketch(true),
                            "close failed pattern axis sketch", _log);
                    }
                } catch (System.Exception ex) { _log("close failed pattern axis sketch failed: " + ex.Message); }
                try {
                    var after = doc.Extension.GetLastFeatureAdded();
                    // The name comparison ignores case; a sketch whose name equals the feature
                    // that was last before this call is left alone.
                    if (after != null && after.GetTypeName2() == "3DProfileFeature" &&
                        !string.Equals(after.Name, beforeName, System.StringComparison.OrdinalIgnoreCase))
                        TryDeleteFeature(doc, after, step.Name + "_axis");
                } catch (System.Exception ex) { _log("find failed pattern axis sketch failed: " + ex.Message); }
                throw;
            }
        }

        /// <summary>
        /// Any exception from setting ConstructionGeometry is swallowed without logging.
        /// </summary>
        private static void MarkConstruction(SketchSegment segment) {
            try {
                segment.ConstructionGeometry = true;
            } catch (System.Exception) {
            }
        }

        /// <summary>
        /// Selects every seed with mark 1, the first direction line with mark 2 and, if present,
        /// the second with mark 4. The first seed replaces the selection and later ones append. Any
        /// failed selection throws, which the caller treats as a failed route.
        /// </summary>
        private void SelectPatternEntities(
            IModelDoc2 doc,
            List<IComponent2> seeds,
            SketchSegment dir1,
            SketchSegment dir2) {
            var selection = (SelectionMgr)doc.SelectionManager;
            var first = true;
            foreach (var seed in seeds) {
                var data = selection.CreateSelectData();
                data.Mark = 1;
                if (!SwCom.Call(() => seed.Select4(!first, data, false),
                    "Select4(pattern seed " + seed.Name2 + ")", _log))
                    throw new System.InvalidOperationException("pattern seed selection failed: " + seed.Name2);
                first = false;
            }
            SelectMarkedSegment(selection, dir1, 2, "direction 1");
            if (dir2 != null)
                SelectMarkedSegment(selection, dir2, 4, "direction 2");
        }

        /// <summary>
        /// Always appends to the current selection so the seeds chosen before stay selected.
        /// </summary>
        private void SelectMarkedSegment(
            SelectionMgr selection,
            SketchSegment segment,
            int mark,
            string what) {
            var data = selection.CreateSelectData();
            data.Mark = mark;
            if (!SwCom.Call(() => segment.Select4(true, data), "Select4(pattern " + what + " axis)", _log))
                throw new System.InvalidOperationException("pattern " + what + " selection failed");
        }

        /// <summary>
        /// Requires beforeNames to hold the Name2 of every component that existed before the
        /// pattern was made; anything else is treated as pattern output. Returns the number of
        /// instances assigned, which on success equals def.Instances.Length.
        /// </summary>
        private int DiscoverAndRegisterPatternInstances(
            BuildPlan plan,
            IModelDoc2 doc,
            IAssemblyDoc asm,
            PlanStep step,
            ComponentPatternDefinition def,
            HashSet<string> beforeNames,
            Dictionary<string, IComponent2> componentsByOccurrence,
            Dictionary<string, double[]> transforms) {
            // Mates are rebuilt first so the transforms read below show where the pattern really
            // placed the new components.
            RebuildMates(doc);
            var created = new List<IComponent2>();
            // GetComponents(false) returns components at every level, not only top-level ones, so
            // nested new components are also counted.
            var all = SwCom.Call(() => (object)asm.GetComponents(false),
                "GetComponents(after pattern)", _log) as object[];
            if (all != null)
                foreach (var value in all) {
                    var component = value as IComponent2;
                    if (component != null && !beforeNames.Contains(component.Name2))
                        created.Add(component);
                }
            // Too few new components fails here; too many is caught later by the
            // unmatched-component check.
            if (created.Count < def.Instances.Length)
                throw new SwExportFailure("step_failed", "component pattern " + step.Name + " produced " +
                    created.Count + " new components but the plan expects " + def.Instances.Length + " instances");
            // Plan tolerances are raised to at least 0.01 mm and 0.05 degrees, so a plan value of
            // 0.001 mm still matches within 0.01 mm.
            var linearTolerance = System.Math.Max(plan.Tolerances.LinearAbsoluteMm, 0.01);
            var angularTolerance = System.Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
            var matches = new List<KeyValuePair<PatternInstanceRow, IComponent2>>();
            // Keyed by object identity so each COM wrapper gets its own entry whatever equality
            // the wrapper type defines.
            var measuredByComponent = new Dictionary<IComponent2, double[]>(ReferenceEqualityComparer.Instance);
            var pathsByComponent = new Dictionary<IComponent2, string>(ReferenceEqualityComparer.Instance);
            var configurationsByComponent = new Dictionary<IComponent2, string>(ReferenceEqualityComparer.Instance);
            foreach (var component in created) {
                var measured = ComponentTransform16(component);
                if (measured == null)
                    throw new SwExportFailure("step_failed", "pattern instance " + component.Name2 +
                        " has no readable transform");
                measuredByComponent[component] = measured;
                pathsByComponent[component] = SwCom.Call(() => component.GetPathName(),
                    "GetPathName(pattern instance)", _log);
                configurationsByComponent[component] = SwCom.Call(
                    () => component.ReferencedConfiguration,
                    "ReferencedConfiguration(pattern instance)", _log);
            }
            foreach (var instance in def.Instances) {
                // Instance names must contain "__"; the part before the last one names the seed
                // occurrence, so "bolt__2" gives "bolt" and "a__b__3" gives "a__b".
                var separator = instance.Name.LastIndexOf("__", System.StringComparison.Ordinal);
                var sourceOccurrence = instance.Name.Substring(0, separator);
                IComponent2 seed;
                if (!componentsByOccurrence.TryGetValue(sourceOccurrence, out seed))
                    throw new SwExportFailure("step_failed", "component pattern " + step.Name + " has no live seed '" +
                        sourceOccurrence + "' for instance " + instance.Name);
                var seedPath = SwCom.Call(() => seed.GetPathName(), "GetPathName(pattern seed)", _log);
                var seedConfiguration = SwCom.Call(() => seed.ReferencedConfiguration,
                    "ReferencedConfiguration(pattern seed)", _log);
                // A candidate needs the same model file and configuration as its seed plus
                // position and rotation within tolerance; one instance can collect several
                // candidates and one component can appear for several instances.
                foreach (var component in created) {
                    if (!ComponentPatternMatching.SameModel(seedPath, seedConfiguration,
                        pathsByComponent[component], configurationsByComponent[component]))
                        continue;
                    var measured = measuredByComponent[component];
                    var expectedPosition = new[] {
                        instance.Transform[3], instance.Transform[7], instance.Transform[11]
                    };
                    var positionError = Distance(
                        new[] { measured[3], measured[7], measured[11] }, expectedPosition);
                    var angleError = RotationErrorDeg(measured, instance.Transform);
                    if (positionError <= linearTolerance && angleError <= angularTolerance)
                        matches.Add(new KeyValuePair<PatternInstanceRow, IComponent2>(instance, component));
                }
            }
            // Candidates are ordered by PairError, smallest first, with the instance name as
            // tie-breaker, so the later greedy pass is the same on every run.
            matches.Sort((a, b) => {
                var error = PairError(a, measuredByComponent).CompareTo(PairError(b, measuredByComponent));
                if (error != 0)
                    return error;
                return string.Compare(a.Key.Name, b.Key.Name, System.StringComparison.OrdinalIgnoreCase);
            });
            var assignedNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var assignedComponents = new HashSet<IComponent2>(ReferenceEqualityComparer.Instance);
            var assigned = new Dictionary<string, IComponent2>(System.StringComparer.OrdinalIgnoreCase);
            // Greedy one-to-one assignment: the best remaining pair claims both its instance and
            // its component, and later pairs using either are skipped.
            foreach (var match in matches) {
                if (assignedNames.Contains(match.Key.Name) ||
                    assignedComponents.Contains(match.Value))
                    continue;
                assignedNames.Add(match.Key.Name);
                assignedComponents.Add(match.Value);
                assigned[match.Key.Name] = match.Value;
            }
            // Both checks together require a perfect match: every planned instance has a component
            // and every new component has an instance.
            foreach (var instance in def.Instances) {
                if (!assigned.ContainsKey(instance.Name))
                    throw new SwExportFailure("step_failed", "component pattern " + step.Name +
                        " produced no component matching instance " + instance.Name + "'s seed model and solved transform");
            }
            foreach (var component in created) {
                if (!assignedComponents.Contains(component))
                    throw new SwExportFailure("step_failed", "component pattern " + step.Name +
                        " left an unmatched new component " + component.Name2);
            }
            foreach (var instance in def.Instances) {
                var component = assigned[instance.Name];
                componentsByOccurrence[instance.Name] = component;
                // The planned transform is stored rather than the measured one, so later steps
                // work from the plan's values.
                transforms[instance.Name] = instance.Transform;
                // IsPatternInstance is only logged; an unflagged component is still registered.
                var flagged = SwCom.Call(() => component.IsPatternInstance(),
                    "IsPatternInstance(" + component.Name2 + ")", _log);
                _log("pattern instance " + instance.Name + " -> " + component.Name2 +
                    (flagged ? "" : " (not flagged IsPatternInstance)"));
            }
            return assigned.Count;
        }
        /// <summary>
        /// Scores a pair as squared position error in millimetres plus rotation error in degrees:
        /// 0.02 mm and 0.01 degrees give 0.0004 + 0.01 = 0.0104.
        /// </summary>
        private static double PairError(
            KeyValuePair<PatternInstanceRow, IComponent2> pair,
            Dictionary<IComponent2, double[]> measured) {
            var value = measured[pair.Value];
            var expected = pair.Key.Transform;
            var positionError = Distance(new[] { value[3], value[7], value[11] },
                new[] { expected[3], expected[7], expected[11] });
            return positionError * positionError + RotationErrorDeg(value, expected);
        }

        /// <summary>
        /// Adds the pattern as separate components instead of a pattern feature. For each seed it
        /// adds instances named "&lt;seed&gt;__k" for k from 1 up to total minus one, index 0 being
        /// the seed itself. Each comes from the seed's exported file, is placed at its planned
        /// transform, fixed, suppressed if the plan says so, and registered.
        /// </summary>
        private void BakePatternInstances(
            BuildPlan plan,
            IAssemblyDoc asm,
            PlanStep step,
            ComponentPatternDefinition def,
            Dictionary<string, IComponent2> componentsByOccurrence,
            Dictionary<string, double[]> transforms) {
            // Count 4 with Count2 3 gives 12 positions, so 11 components are added per seed;
            // without Count2 the factor is 1.
            var totalInstances = def.Count * (def.Count2 ?? 1);
            var rowsByName = new Dictionary<string, PatternInstanceRow>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in def.Instances)
                rowsByName[row.Name] = row;
            foreach (var seed in def.Seeds) {
                var definition = DefinitionOfOccurrence(plan, seed);
                if (definition == null)
                    throw new SwExportFailure("step_failed", "component pattern seed '" + seed +
                        "' resolves to no component definition");
                string file;
                // The seed's definition must already have been exported to a file, since each
                // instance is inserted from that file.
                if (!_definitionFiles.TryGetValue(definition, out file))
                    throw new SwExportFailure("precondition", "component " + definition +
                        " was not exported before the pattern bake");
                for (var k = 1; k < totalInstances; k++) {
                    var name = seed + "__" + k;
                    PatternInstanceRow row;
                    if (!rowsByName.TryGetValue(name, out row))
                        throw new SwExportFailure("bundle_invalid", "component pattern " + step.Name +
                            " instance " + name + " is absent from its definition");
                    // The component is inserted at the origin; its real placement comes from
                    // setting Transform2 just after.
                    IComponent2 comp = SwCom.Call(() => asm.AddComponent5(file, 0, "", false, "", 0, 0, 0),
                        "AddComponent5(" + name + ")", _log);
                    if (comp == null)
                        throw new SwExportFailure("step_failed", "AddComponent5 returned null for pattern instance " + name);
                    var math = ToMathTransform(row.Transform);
                    SwCom.Call(() => { comp.Transform2 = (MathTransform)math; }, "Transform2(" + name + ")", _log);
                    // Fixing keeps the component at the planned transform because it has no mates
                    // to hold it there.
                    if (!IsFixed(comp))
                        FixUnfix(asm, comp, true, name);
                    if (SuppressedOccurrence(plan, name)) {
                        var code = SwCom.Call(
                            () => comp.SetSuppression2((int)swComponentSuppressionState_e.swComponentSuppressed),
                            "SetSuppression2(" + name + ")", _log);
                        // Any result other than swSuppressionChangeOk aborts the whole bake with
                        // the returned code.
                        if (code != (int)swSuppressionError_e.swSuppressionChangeOk)
                            throw new SwExportFailure("step_failed", "suppression of " + name + " failed (" + code + ")");
                    }
                    componentsByOccurrence[name] = comp;
                    transforms[name] = row.Transform;
                    _log("baked pattern instance " + name + " as " + comp.Name2);
                }
            }
        }
        private static string DefinitionOfOccurrence(BuildPlan plan, string occurrence) {
            return MateFrames.DefinitionOfOccurrence(plan, occurrence);
        }
        /// <summary>
        /// Normalises a plan vector, for example (3, 0, 4) to (0.6, 0, 0.8); a length of 1e-12 or
        /// less is rejected as a zero direction.
        /// </summary>
        private static double[] Unit3(Vec3 value) {
            var length = System.Math.Sqrt(value.X * value.X + value.Y * value.Y + value.Z * value.Z);
            if (length <= 1e-12)
                throw new SwExportFailure("bundle_invalid", "component pattern direction is zero");
            return new[] { value.X / length, value.Y / length, value.Z / length };
        }
        private void SafeRenameFeature(IFeature feature, string name) {
            try { feature.Name = name; } catch (System.Exception ex) { _log("rename to '" + name + "' failed: " + ex.Message); }
        }
        private void TryDeleteFeature(IModelDoc2 doc, IFeature feature, string what) {
            try { DeleteFeature(doc, feature); } catch (System.Exception ex) { _log("deletion of " + what + " failed: " + ex.Message); }
        }
        /// <summary>
        /// Joins the current SolidWorks error messages with " | ", returns "(no messages)" for an
        /// empty list and "(unavailable)" if reading them throws.
        /// </summary>
        private string ReadErrorMessages() {
            try {
                object lines, bitmasks, indices;
                _session.Sw.GetErrorMessages(out lines, out bitmasks, out indices);
                var list = SwCom.Objs(lines);
                if (list.Length == 0) return "(no messages)";
                return string.Join(" | ", System.Array.ConvertAll(list, t => t.ToString()));
            } catch {
                return "(unavailable)";
            }
        }
        /// <summary>
        /// The configured template is used if it exists; otherwise the user's default assembly
        /// template preference is tried, and if neither file exists the call fails. The new
        /// document is activated, its feature error dialog is turned off and its units are set to
        /// MMGS.
        /// </summary>
        private IModelDoc2 NewAssemblyDocument() {
            var template = AssemblyTemplate;
            if (!System.IO.File.Exists(template)) {
                var alternative = _session.Sw.GetUserPreferenceStringValue(
                    (int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly);
                if (string.IsNullOrEmpty(alternative) || !System.IO.File.Exists(alternative))
                    throw new SwExportFailure("document_create",
                        "no assembly template (tried " + template + " and the default-template preference)");
                template = alternative;
            }
            object raw = SwCom.Call(() => (object)_session.Sw.NewDocument(template, 0, 0, 0),
                "NewDocument(assembly)", _log);
            if (raw == null) throw new SwExportFailure("document_create", "assembly NewDocument returned null");
            var doc = (IModelDoc2)raw;
            int actErr = 0;
            SwCom.Call(() => (object)_session.Sw.ActivateDoc3(doc.GetTitle(), false, 1, ref actErr),
                "ActivateDoc3(assembly)", _log);
            // With the dialog off, feature errors do not open a modal window during unattended
            // runs; a refusal is only logged.
            try { doc.ShowFeatureErrorDialog = false; }
            catch (System.Exception ex) { _log("ShowFeatureErrorDialog=false rejected: " + ex.Message); }
            // MMGS means millimetre, gram, second for the document's displayed units; API values
            // stay in metres, which is why plan values are converted.
            SwCom.Call(
                () => doc.Extension.SetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitSystem,
                    (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, (int)swUnitSystem_e.swUnitSystem_MMGS),
                "units MMGS(assembly)", _log);
            return doc;
        }
    }
}
