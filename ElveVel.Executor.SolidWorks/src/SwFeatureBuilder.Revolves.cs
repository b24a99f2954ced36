using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Translates plan steps into native SolidWorks feature calls. Live drivers are
    /// re-bound through an equation on the dimension the feature created, matched by
    /// value; unmatched bindings are recorded as numeric-only, never guessed.
    /// </summary>
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Verifies by readback that the created cut kept an explicit body scope on
        /// exactly the bodies the plan resolves.
        /// </summary>
        /// <param name="feat">The just-created cut feature.</param>
        /// <param name="def">Wire-faithful extrude definition whose body targets were control-only in the TreeBinding.</param>
        /// <param name="step">Plan step being executed.</param>
        /// <param name="tolerances">Active plan tolerances.</param>
        /// <param name="retainedBodies">Pre-build body scope identities captured after occurrence replay:
        /// the rollback-safe body identity set this cut should have had.</param>
        private void ConfirmCutScope(Feature feat, ExtrudeDefinition def, PlanStep step,
            PlanTolerances tolerances, List<IBody2> retainedBodies)
        {
            // Read the created cut's own scope record: a cut accepted by the
            // pre-build check may still have been created with a different scope.
            var data = ((IFeature)feat).GetDefinition() as IExtrudeFeatureData2;
            // A cut whose definition cannot be read is a failure, not a pass: without it the body
            // scope cannot be proven.
            if (data == null)
                throw new SwStepFailure("extrude " + step.Name + ": created cut carries no readable extrude definition to verify its body scope");
            // FeatureScopeBodies can only be read after AccessSelections succeeds. Every path past
            // this point reaches ReleaseSelectionAccess in the finally block.
            if (!data.AccessSelections(_ctx.Doc, null))
                throw new SwStepFailure("extrude " + step.Name + ": body scope readback (AccessSelections) returned false");
            int boundCount;
            try
            {
                // Explicit scope means FeatureScope on and AutoSelect off. Either one alone would
                // let the cut touch bodies the plan did not name.
                if (!data.FeatureScope || data.AutoSelect)
                    throw new SwStepFailure("extrude " + step.Name
                        + ": created cut did not retain explicit body scope");
                // The scope is read before and after the plan's bodies are resolved again. If
                // resolving disturbs the readback, the two snapshots disagree and the check fails.
                var selected = Selected();
                var fresh = ResolveExtrudeScopeBodies(def, step, tolerances);
                var selectedAfter = Selected();
                // The mode is checked again after resolution, for the same reason as the second
                // snapshot.
                if (data.FeatureScope == false || data.AutoSelect)
                    throw new SwStepFailure("extrude " + step.Name
                        + ": body scope mode changed during readback");
                // Both snapshots must match the fresh resolution on their own; matching one is not
                // enough.
                RequireSameScopeBodies(fresh, selected, step.Name);
                RequireSameScopeBodies(fresh, selectedAfter, step.Name);
                boundCount = fresh.Count;
                // Diagnostic only: the retained proxies may be stale after the
                // rollback, so the comparison runs inside its own guard.
                try
                {
                    // A retained body counts as current when it is the same proxy or the same
                    // native object as a fresh body. The result is only logged and never decides
                    // the outcome.
                    int inCurrentScope = retainedBodies.Count(body =>
                        fresh.Any(known => ReferenceEquals(body, known)
                            || SameWeldObject(body, known)));
                    _ctx.Log("extrude " + step.Name + ": pre-build scope identities still current in rollback="
                        + inCurrentScope + "/" + retainedBodies.Count + "; resolved fresh=" + fresh.Count);
                }
                catch (Exception ex)
                {
                    _ctx.Log("extrude " + step.Name + ": pre-build scope identity comparison unavailable: "
                        + ex.Message);
                }
            }
            finally { data.ReleaseSelectionAccess(); }
            // Logged only after selection access is released and both checks have passed.
            _ctx.Log("extrude " + step.Name + ": body scope readback confirmed " + boundCount
                + " selected bodies");

            // OfType drops any non-body entry without failing. A shortfall then shows up as a
            // count mismatch in RequireSameScopeBodies.
            List<IBody2> Selected() =>
                SwCom.Objs(data.FeatureScopeBodies).OfType<IBody2>().ToList();
        }

        /// <summary>
        /// Scope check: the count and every expected body must hold exactly once
        /// among the readback, identities matched across independent native objects.
        /// </summary>
        /// <param name="expected">Bodies whose solid the scoped cut must touch.</param>
        /// <param name="selected">Bodies the created cut actually scoped to.</param>
        /// <param name="stepName">Plan step being confirmed, for the failure message.</param>
        private void RequireSameScopeBodies(List<IBody2> expected, List<IBody2> selected, string stepName)
        {
            // An empty expected set always fails, even against an empty readback, so an unscoped
            // cut can never pass as scoped.
            if (expected.Count == 0 || selected.Count != expected.Count)
                throw new SwStepFailure("extrude " + stepName + ": body scope readback selected "
                    + selected.Count + " bodies, expected " + expected.Count);
            // Pairwise duplicate check on both lists. Indexing selected by i is valid only because
            // the counts were proven equal above.
            for (int i = 0; i < expected.Count; i++)
                for (int j = 0; j < i; j++)
                {
                    if (SameWeldObject(expected[i], expected[j]) || SameWeldObject(selected[i], selected[j]))
                        throw new SwStepFailure("extrude " + stepName
                            + ": body scope readback contains duplicate native body identities");
                }
            // Equal counts, no duplicates and exactly one match per expected body together make
            // the match one-to-one.
            foreach (var body in expected)
            {
                int same = selected.Count(candidate => SameWeldObject(candidate, body));
                if (same != 1)
                    throw new SwStepFailure("extrude " + stepName
                        + ": body scope readback selected a different body than the plan resolved in this rollback");
            }
        }

        /// <summary>Binds the feature's end drivers to the live dimensions it created.</summary>
        /// <param name="feat">Just-built feature.</param>
        /// <param name="step">Plan step being executed.</param>
        /// <param name="end">Resolved end descriptor carrying the drivers.</param>
        private void BindFeatureDepth(Feature feat, PlanStep step, ExtrudeEnd end)
        {
            // One list is shared by both directions, so two equal depths bind to two distinct
            // dimensions.
            var taken = new List<string>();
            // Depth is used when present, otherwise Forward. Millimetres are scaled to metres to
            // match the dimension's system value.
            BindDriver(feat, step, end.Depth ?? end.Forward, "depth", MmToM, taken);
            // A backward driver is bound only for two-sided ends. For any other kind it is
            // ignored.
            if (end.Kind == "two_sided")
                BindDriver(feat, step, end.Backward, "depth_backward", MmToM, taken);
        }

        /// <summary>
        /// Binds one driver to the feature dimension it created: live drivers are
        /// matched by their resolved value and re-asserted through an equation;
        /// literal drivers are recorded without touching the geometry.
        /// </summary>
        /// <param name="feat">Just-built feature.</param>
        /// <param name="step">Plan step being executed.</param>
        /// <param name="driver">Driver to bind, or null when the operation carries none.</param>
        /// <param name="role">Binding role name recorded in the run report.</param>
        /// <param name="scale">Conversion from the driver's SI value to the dimension's system-value units.</param>
        /// <param name="alreadyBound">Full names already bound on this feature, so the
        /// second of two equal-depth drivers claims the sibling dimension instead of
        /// writing a second equation onto the first.</param>
        /// <param name="owners">Primary plus clone owner names; null uses the feature's own name alone.</param>
        /// <returns>The dimension the driver was bound to, or null.</returns>
        private Dimension BindDriver(Feature feat, PlanStep step, Driver driver, string role, double scale,
            List<string> alreadyBound, HashSet<string> owners = null)
        {
            // No driver means nothing is recorded at all, unlike a literal driver.
            if (driver == null) return null;
            // A literal driver is reported as literal and never gets an equation.
            if (!driver.IsLive)
            {
                RecordBinding(step, role, "literal", null, null);
                return null;
            }
            // Matching is done in system units. For example, a 25 mm depth scaled by MmToM is
            // looked up as 0.025, and a 90 degree angle scaled by π/180 is looked up as about
            // 1.5708.
            var dim = FindFeatureDimension(feat, driver.Value * scale, alreadyBound, owners);
            // With no matching dimension the equation text is still reported, but with no target,
            // so the loss is visible.
            if (dim == null)
            {
                _ctx.Log("no feature dimension matched " + role + " " + driver.Value
                    + " for " + step.Name + "; binding lost");
                RecordBinding(step, role, "numeric_only", null, driver.Equation.Text);
                return null;
            }
            // The dimension is claimed before the equation is tried. Even if the equation fails, a
            // later driver on this feature cannot take it.
            alreadyBound?.Add(dim.FullName);
            string target = dim.FullName;
            bool ok = AddEquationForDimension(dim, driver.Equation.Text, role);
            // The target is recorded for both outcomes, so a failed equation still names the
            // dimension it was meant for.
            RecordBinding(step, role, ok ? "bound" : "numeric_only", target, driver.Equation.Text);
            return dim;
        }

        /// <summary>Records one driver's produced binding status in the run report.</summary>
        /// <param name="step">Plan step being executed.</param>
        /// <param name="role">Binding role name.</param>
        /// <param name="status">Produced status: bound, numeric only, or literal constant.</param>
        /// <param name="target">Dimension full name when bound.</param>
        /// <param name="equation">Driver equation text when available.</param>
        private void RecordBinding(PlanStep step, string role, string status,
            string target, string equation) =>
            _ctx.Exporter.RecordBinding(new BindingRecord
            {
                NodeId = step.NodeId, Role = role, Status = status,
                Target = target, EquationText = equation,
            });

        /// <summary>
        /// Finds the dimension a feature created by its current value, within a small
        /// tolerance, among the dimensions owned by the feature.
        /// </summary>
        /// <param name="feat">Just-built feature.</param>
        /// <param name="expectedMeters">Driver value in metres.</param>
        /// <param name="exclude">Full names already bound on this feature, excluded so
        /// two equal-depth drivers bind distinctly.</param>
        /// <param name="owners">Primary plus clone owner names; null uses the feature's own name alone.</param>
        /// <returns>Matching dimension, or null.</returns>
        private Dimension FindFeatureDimension(Feature feat, double expectedMeters,
            List<string> exclude = null, HashSet<string> owners = null)
        {
            // Without explicit owners, only the feature's own name counts. A clone's names must be
            // passed in by the caller.
            if (owners == null)
            {
                owners = new HashSet<string>();
                if (feat.Name != null) owners.Add(feat.Name);
            }
            object dv = feat.GetFirstDisplayDimension();
            while (dv != null)
            {
                var dd = (DisplayDimension)dv;
                var d = (Dimension)dd.GetDimension2(0);
                // Names already bound are skipped before the owner and value tests.
                if (exclude == null || !exclude.Contains(d.FullName))
                {
                    // The dimension's owner must be one of this feature's own names,
                    // so a sibling feature's dimension never matches.
                    bool mine = Core.DimensionName.BelongsToAny(d.FullName, owners);
                    if (mine)
                    {
                        // The value is read across all configurations, and only the first returned
                        // value is compared.
                        object[] vals = SwCom.Objs(d.GetSystemValue3(
                            (int)swInConfigurationOpts_e.swAllConfiguration, null));
                        // The tolerance is the larger of 1e-7 and one part per million. For
                        // example, 0.025 m gives max(1e-7, 2.5e-8) = 1e-7, and 1.5708 rad gives
                        // about 1.57e-6. The first dimension in display order that fits is
                        // returned.
                        if (vals.Length > 0
                            && Math.Abs(Convert.ToDouble(vals[0]) - expectedMeters)
                            <= Math.Max(1e-7, 1e-6 * Math.Abs(expectedMeters)))
                            return d;
                    }
                }
                dv = feat.GetNextDisplayDimension(dd);
            }
            return null;
        }

        /// <summary>Pins a dimension to the plan equation and verifies exact active readback.</summary>
        /// <param name="dim">Dimension that must become equation driven.</param>
        /// <param name="equationText">Plan equation assigned to the dimension.</param>
        /// <param name="role">Binding role name recorded in the run report.</param>
        /// <returns>True when the exact active equation and nominal value are returned.</returns>
        public bool AddEquationForDimension(Dimension dim, string equationText, string role)
        {
            // Without confirmed degree units an angle equation could evaluate to a different
            // value. The binding is refused and the caller records numeric_only.
            if (!_ctx.AngularEquationsInDegrees)
            {
                RecordNote("equation binding kept numeric-only: document angular equation units could not be verified as degrees");
                return false;
            }
            string full = dim.FullName;
            string target = EquationText.DimensionTarget(full);
            // The plan expression is wrapped in parentheses so it stays a single operand on the
            // right-hand side. This exact text is also what the readback must return.
            string text = "\"" + target + "\" = (" + equationText + ")";
            // The value the feature was built with is captured before the equation exists. The
            // evaluated equation must reproduce it.
            double descriptorValue = dim.SystemValue;
            // Index -1 appends the equation. A negative result means the equation manager refused
            // it.
            int idx = SwCom.Call(() => _ctx.Eq.Add2(-1, text, false), "Eq.Add2(" + target + ")", _ctx.Log);
            if (idx < 0)
            {
                // The refusal note is keyed on the role and the full equation length.
                string note = Core.EquationLimits.RefusalNote(role, text.Length);
                _ctx.Log(note + " (" + full + ")");
                RecordNote(note);
                return false;
            }
            // Equations are evaluated and the model is rebuilt before any readback, so the state
            // read below is the applied one.
            SwCom.Call(() => _ctx.Eq.EvaluateAll(), "EvaluateAll", _ctx.Log);
            bool rebuilt = _ctx.Doc.EditRebuild3();
            bool[] disabled;
            try
            {
                // If per-equation enabled state cannot be read, the binding cannot be qualified
                // and is reported as not proven.
                disabled = SwEquationStates.ReadDisabled(_ctx.Eq);
            }
            catch (NotSupportedException ex)
            {
                RecordNote("equation binding state unqualified for " + role + ": " + ex.Message);
                return false;
            }
            double actualValue = dim.SystemValue;
            // The equation is read only when its index falls inside the state array. Otherwise it
            // is treated as unavailable and the proof fails.
            string actualEquation = idx < disabled.Length ? _ctx.Eq.get_Equation(idx) : null;
            bool active = idx < disabled.Length && !disabled[idx];
            const double relativeTolerance = 1e-8;
            const double absoluteTolerance = 1e-10;
            // Every condition must hold: a successful rebuild, an enabled equation, the exact text
            // back, and a finite value within max(1e-10, 1e-8 relative) of the built value. For
            // example, 0.025 allows 2.5e-10.
            bool proven = rebuilt && active
                && actualEquation == text
                && !double.IsNaN(actualValue)
                && !double.IsInfinity(actualValue)
                && Math.Abs(actualValue - descriptorValue)
                    <= Math.Max(absoluteTolerance, Math.Abs(descriptorValue) * relativeTolerance);
            if (!proven)
            {
                _ctx.Log("equation binding readback: role=" + role
                    + "; index=" + idx
                    + "; rebuilt=" + rebuilt
                    + "; enabled=" + active
                    + "; expected_si=" + descriptorValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + "; actual_si=" + actualValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + "; expected_equation=" + text
                    + "; actual_equation=" + (actualEquation ?? "<unavailable>"));
                RecordNote("equation binding did not retain its exact active equation and nominal dimension for " + role);
            }
            return proven;
        }

        /// <summary>
        /// Builds a revolve through FeatureRevolve2, retrying with fallback profile and
        /// axis selections when the first attempt fails.
        /// </summary>
        /// <param name="def">Revolve definition to build.</param>
        /// <param name="step">Plan step being executed.</param>
        /// <param name="tolerances">Active plan tolerances for body-scope resolution.</param>
        /// <param name="merge">False keeps the result local instead of merging it.</param>
        /// <returns>The created feature.</returns>
        public Feature BuildRevolve(PlanStep step, RevolveDefinition def, PlanTolerances tolerances = null,
            bool merge = true)
        {
            // The caller's flag can only turn merging off. It never overrides a plan that keeps
            // the result separate.
            bool mergeResult = merge && def.MergeResult;
            // Cut-revolve scope: same resolution as the extrude path.
            var cutScope = ResolveExtrudeScopeBodies(
                new ExtrudeDefinition { FeatureBodies = def.FeatureBodies, MemberBodies = def.MemberBodies },
                step, tolerances);
            // An empty scope means the revolve is built unscoped, with autodetection on.
            if (cutScope.Count > 0)
                _ctx.Log("revolve " + step.Name + ": scoping the cut to " + cutScope.Count + " selected bodies");
            SelectProfile(def.Profile, includeDatumPoints: false);
            string axisError;
            // The profile's own collinear sketch line is preferred as the axis. The resolved axis
            // is used only when no such line exists.
            object axisEntity = CollinearSketchAxis(SketchFor(def.Profile.SketchNodeId), def.Axis) ??
                ResolveAxis(def.Axis, out axisError);
            bool isCut = def.Op == "cut";
            // Mid-plane uses its own end condition. Every other kind passes 0.
            int dir1 = def.Kind == "mid_plane" ? (int)swEndConditions_e.swEndCondMidPlane : 0;
            // Revolve driver unit is degrees; reference angles are literal degrees.
            double angle = 2 * Math.PI, angle2 = 2 * Math.PI;
            bool singleDir = true;
            // Angles are converted from degrees to radians. For example, a blind 90 becomes π/2. A
            // missing Forward defaults to 360, or to 180 for two-sided. An unknown kind keeps a
            // full 2π.
            switch (def.Kind)
            {
                case "full": angle = 2 * Math.PI; break;
                case "blind": angle = (def.Forward?.Value ?? 360) * Math.PI / 180; break;
                case "mid_plane": angle = (def.Forward?.Value ?? 360) * Math.PI / 180; break;
                case "two_sided":
                    singleDir = false;
                    angle = (def.Forward?.Value ?? 180) * Math.PI / 180;
                    // A two-sided revolve with no backward driver mirrors the forward angle, so
                    // the default 180 + 180 gives a full turn.
                    angle2 = def.Backward != null ? def.Backward.Value * Math.PI / 180 : angle;
                    break;
            }
            string tryError;
            Feature feat = TryCreateRevolve(def, axisEntity, isCut, singleDir, dir1, angle, angle2,
                segmentsOnly: false, out tryError, merge: mergeResult, scopedBodies: cutScope);
            // A feature built with a fatal error is deleted, so the next attempt starts from a
            // clean model.
            if (feat != null && tryError != null) { DeleteFeature(feat); feat = null; }
            // The retries below never pass a scope. A scoped cut therefore gets exactly one
            // attempt.
            if (feat == null && cutScope.Count > 0)
                // A scoped cut that only succeeds unscoped is refused, not repaired.
                throw new SwStepFailure("revolve " + step.Name + ": scoped cut creation failed: " + (tryError ?? "no feature"));
            // The second pass selects individual profile segments instead of the whole sketch,
            // with the same axis.
            if (feat == null)
            {
                // Second pass: profile segments only.
                _ctx.Log("revolve retry for " + step.Name
                    + ": segments-only profile selection (first attempt: " + tryError + ")");
                feat = TryCreateRevolve(def, axisEntity, isCut, singleDir, dir1, angle, angle2,
                    segmentsOnly: true, out tryError, merge: mergeResult);
                if (feat != null && tryError != null) { DeleteFeature(feat); feat = null; }
            }
            if (feat == null)
            {
                // Third: the profile's collinear sketch line as the axis.
                object sketchAxis = CollinearSketchAxis(SketchFor(def.Profile.SketchNodeId), def.Axis);
                if (sketchAxis != null)
                {
                    _ctx.Log("revolve retry for " + step.Name
                        + ": the profile's collinear sketch line as the axis (previous attempt: " + tryError + ")");
                    feat = TryCreateRevolve(def, sketchAxis, isCut, singleDir, dir1, angle, angle2,
                        segmentsOnly: true, out tryError, merge: mergeResult);
                    if (feat != null && tryError != null) { DeleteFeature(feat); feat = null; }
                }
            }
            if (feat == null)
            {
                // Fourth: open-profile fallback. The profile segments lying on the axis
                // are dropped and each candidate axis is tried in turn.
                object openProfileAxis = CollinearSketchAxis(SketchFor(def.Profile.SketchNodeId), def.Axis);
                var openAxes = new List<object>();
                if (axisEntity != null) openAxes.Add(axisEntity);
                // Reference inequality keeps the same axis object from being tried twice.
                if (openProfileAxis != null && openProfileAxis != axisEntity) openAxes.Add(openProfileAxis);
                foreach (object axis in openAxes)
                {
                    _ctx.Log("revolve retry for " + step.Name
                        + ": open profile (axis-collinear segment dropped) (previous attempt: " + tryError + ")");
                    feat = TryCreateRevolve(def, axis, isCut, singleDir, dir1, angle, angle2,
                        segmentsOnly: true, out tryError, dropAxisCollinear: true, merge: mergeResult);
                    if (feat != null && tryError != null) { DeleteFeature(feat); feat = null; }
                    // The first attempt that succeeds without a fatal error ends the search.
                    if (feat != null) break;
                }
            }
            // The message reported is the error from the last attempt made.
            if (feat == null) throw new SwStepFailure(tryError ?? "revolve creation failed");
            // The rename comes before binding because owners default to feat.Name, and the
            // dimension full names must carry the step name.
            _sketches.SafeRename(feat, step.Name);
            var bound = new List<string>();
            // Revolve drivers are in degrees. π/180 turns, for example, 90 into about 1.5708 for
            // matching.
            BindDriver(feat, step, def.Forward, "revolve_angle", Math.PI / 180, bound);
            if (def.Kind == "two_sided")
                BindDriver(feat, step, def.Backward, "revolve_angle_backward", Math.PI / 180, bound);
            // A rebuild after binding, so the body-option readback sees the final state.
            _ctx.Doc.EditRebuild3();
            ConfirmRevolveBodyOptions(feat, def, mergeResult, step, tolerances, cutScope);
            return feat;
        }

        private void ConfirmRevolveBodyOptions(Feature feat, RevolveDefinition def, bool useMerge,
            PlanStep step, PlanTolerances tolerances, List<IBody2> retainedBodies)
        {
            // Skipped when the build used a merged, unscoped result. There is nothing to verify
            // in that case.
            if (useMerge && retainedBodies.Count == 0) return;
            var data = ((IFeature)feat).GetDefinition() as IRevolveFeatureData2;
            if (data == null)
                throw new SwStepFailure("revolve " + step.Name + ": created revolve carries no readable revolve definition to verify its body options");
            // For an add, only Merge result is checked. Body scope is checked only for a cut.
            if (def.Op == "add")
            {
                // An add must come back with Merge result off; other visible bodies may
                // legitimately touch it, so the body scope is checked only for a cut.
                if (data.Merge)
                    throw new SwStepFailure("revolve " + step.Name
                        + ": created revolve kept Merge result on; the plan turns it off");
                _ctx.Log("revolve " + step.Name + ": Merge result off confirmed by readback");
                return;
            }

            // An unscoped cut has no body scope to confirm.
            if (retainedBodies.Count == 0) return;
            // The revolve's body targets are wrapped as an extrude definition, so scope resolution
            // matches the cut path.
            var expected = new ExtrudeDefinition { FeatureBodies = def.FeatureBodies, MemberBodies = def.MemberBodies };
            if (!data.AccessSelections(_ctx.Doc, null))
                throw new SwStepFailure("revolve " + step.Name + ": body scope readback (AccessSelections) returned false");
            int boundCount;
            try
            {
                if (!data.FeatureScope || data.AutoSelect)
                    throw new SwStepFailure("revolve " + step.Name + ": created cut did not retain explicit body scope");
                var selected = Selected();
                var fresh = ResolveExtrudeScopeBodies(expected, step, tolerances);
                var selectedAfter = Selected();
                if (data.FeatureScope == false || data.AutoSelect)
                    throw new SwStepFailure("revolve " + step.Name + ": body scope mode changed during readback");
                RequireSameScopeBodies(fresh, selected, step.Name);
                RequireSameScopeBodies(fresh, selectedAfter, step.Name);
                boundCount = fresh.Count;
            }
            finally { data.ReleaseSelectionAccess(); }
            _ctx.Log("revolve " + step.Name + ": body scope readback confirmed " + boundCount + " selected bodies");

            // Unlike the extrude check, a non-body entry fails here outright instead of being
            // dropped.
            List<IBody2> Selected()
            {
                object[] items = SwCom.Objs(data.FeatureScopeBodies);
                if (items.Any(body => !(body is IBody2)))
                    throw new SwStepFailure("revolve " + step.Name + ": body scope readback returned a non-body selection");
                return items.Cast<IBody2>().ToList();
            }
        }

        /// <summary>Attempts one revolve creation from the resolved profile and axis.</summary>
        /// <param name="def">Revolve definition to build.</param>
        /// <param name="axisEntity">Resolved axis entity.</param>
        /// <param name="isCut">True for removal, false for creation.</param>
        /// <param name="singleDir">True for one-direction extents.</param>
        /// <param name="dir1">Direction option flags.</param>
        /// <param name="angle">Forward angle in radians.</param>
        /// <param name="angle2">Backward angle in radians.</param>
        /// <param name="segmentsOnly">True selects profile segments instead of the sketch.</param>
        /// <param name="error">Receives the failure text when creation fails.</param>
        /// <param name="dropAxisCollinear">Drops profile segments lying on the axis.</param>
        /// <param name="merge">False keeps the result local instead of merging it.</param>
        /// <param name="scopedBodies">Resolved target bodies; when set, autodetection
        /// is off and these bodies are selected as the cut's scope.</param>
        /// <returns>The created feature, or null with the error filled.</returns>
        private Feature TryCreateRevolve(RevolveDefinition def, object axisEntity, bool isCut,
            bool singleDir, int dir1, double angle, double angle2, bool segmentsOnly, out string error,
            bool dropAxisCollinear = false, bool merge = true, List<IBody2> scopedBodies = null)
        {
            // An empty body list counts as unscoped, the same as null.
            bool scoped = scopedBodies != null && scopedBodies.Count > 0;
            // The selection is cleared so that only this attempt's marks reach FeatureRevolve2.
            _ctx.Doc.ClearSelection2(true);
            var sketch = SketchFor(def.Profile.SketchNodeId);
            if (segmentsOnly)
            {
                var segSel = _ctx.Doc.SelectionManager.CreateSelectData();
                // Profile segments carry mark 1, and the axis below carries mark 4.
                segSel.Mark = 1;
                bool first = true, anySegment = false;
                // Entity ids that are not among the sketch's segments are skipped without error.
                foreach (string id in def.Profile.EntityIds.Where(sketch.Segments.ContainsKey))
                {
                    if (dropAxisCollinear && SegmentLiesOnAxis(sketch, sketch.Segments[id], def.Axis)) continue;
                    // The first segment replaces the selection and the rest append to it.
                    if (!sketch.Segments[id].Select4(!first, segSel))
                    {
                        error = "revolve profile segment " + id + " selection failed";
                        return null;
                    }
                    first = false; anySegment = true;
                }
                // Dropping every segment would leave no profile, so the attempt fails before the
                // API call.
                if (!anySegment)
                {
                    error = "revolve profile has no segments left after dropping the axis-collinear ones";
                    return null;
                }
            }
            else if (!sketch.SketchFeature.Select2(false, 0))
            {
                error = "revolve profile sketch selection failed";
                return null;
            }
            SelectMarked(axisEntity, 4);
            if (scoped) SelectScopeBodies(scopedBodies, def.Profile.SketchNodeId, 1);
            // The final argument turns autodetection off whenever explicit scope bodies were
            // selected.
            object rawFeat = SwCom.Call(() => _ctx.Fm.FeatureRevolve2(singleDir, true, false, isCut,
                def.Reverse, false, dir1, 0, angle, angle2, false, false, 0, 0, 0, 0.01, 0.01,
                merge, true, !scoped),
                "FeatureRevolve2", _ctx.Log);
            if (rawFeat == null) { error = "FeatureRevolve2 returned null: " + ReadErrorMessages(); return null; }
            var feat = (Feature)rawFeat;
            bool status = false;
            int code = 0;
            // If the error code cannot be read, it stays 0 with status false, and IsFatal decides
            // from those values.
            try { code = feat.GetErrorCode2(out status); } catch { }
            // A feature with a fatal error is still returned alongside the error text, so the
            // caller can delete it.
            error = FeatureHealth.IsFatal(code, status)
                ? "feature " + feat.GetTypeName2() + " error code " + code
                : null;
            return feat;
        }

        /// <summary>Finds the profile's segment collinear with the resolved axis, or null.</summary>
        /// <param name="sketch">Built sketch supplying the plane frame.</param>
        /// <param name="axis">Resolved axis the segment must lie on.</param>
        /// <returns>Collinear segment, or null.</returns>
        private object CollinearSketchAxis(BuiltSketch sketch, AxisRef axis)
        {
            // Without a full axis, no segment can be tested for collinearity.
            if (axis?.Origin is null || axis.Direction is null) return null;
            foreach (var seg in sketch.Segments.Values)
            {
                if (!(seg is SketchLine line)) continue;
                // COM property reads can fail on special (display) segments; such a segment
                // is not collinear, so it is skipped rather than treated as an error.
                SketchPoint start;
                SketchPoint end;
                try { start = (SketchPoint)line.GetStartPoint2(); end = (SketchPoint)line.GetEndPoint2(); }
                catch { continue; }
                if (start == null || end == null) continue;
                var a = new Vec3(start.X, start.Y, start.Z);
                var b = new Vec3(end.X, end.Y, end.Z);
                // Lines shorter than 1e-9 give no direction and are skipped.
                if ((b - a).Length < 1e-9) continue;
                // The first collinear line in segment order is returned.
                if (RevolveAxisGeometry.SketchLineOnAxis(
                    sketch.ActualFrame, a, b, axis)) return seg;
            }
            return null;
        }

        /// <summary>True when both the segment's endpoints lie on the resolved axis.</summary>
        /// <param name="sketch">Built sketch supplying the plane frame.</param>
        /// <param name="segment">Sketch segment to test.</param>
        /// <param name="axis">Resolved axis the segment must lie on.</param>
        /// <returns>True when both endpoints lie on the axis.</returns>
        private bool SegmentLiesOnAxis(BuiltSketch sketch, SketchSegment segment, AxisRef axis)
        {
            // Only lines can lie on the axis, and no full axis means no match.
            if (!(segment is SketchLine line) || axis?.Origin is null || axis.Direction is null)
                return false;
            // Special display segments can deny point access: treated as not on the axis.
            SketchPoint start;
            SketchPoint end;
            try { start = (SketchPoint)line.GetStartPoint2(); end = (SketchPoint)line.GetEndPoint2(); }
            catch { return false; }
            if (start == null || end == null) return false;
            return RevolveAxisGeometry.SketchLineOnAxis(
                sketch.ActualFrame,
                new Vec3(start.X, start.Y, start.Z),
                new Vec3(end.X, end.Y, end.Z),
                axis);
        }

        /// <summary>Builds one sweep feature, choosing the straight path or the full call by adequacy rule.</summary>
        /// <param name="step">Plan step being executed.</param>
        /// <param name="def">Sweep definition to build.</param>
        /// <returns>The created feature.</returns>
        public Feature BuildSweep(PlanStep step, SweepDefinition def)
        {
            // Adequacy rule: an add-sweep along a single line on a datum-hosted path
            // sketch, with a datum-hosted profile whose normal is axis aligned, is
            // built as a straight sweep.
            var pathS = SketchFor(def.Path.SketchNodeId);
            // The straight-sweep path is taken only when every condition holds: an add, a single
            // line path entity, both sketches hosted on graph datums, and an axis-aligned profile
            // normal.
            if (def.Op == "add" && def.Path.EntityId != null
                && pathS.Definition.Entities.Any(e => e.Id == def.Path.EntityId && e.Type == "line")
                && SketchFor(def.Profile.SketchNodeId).Definition.Host.Kind == "graph_datum"
                && pathS.Definition.Host.Kind == "graph_datum"
                && Core.PlaneFrames.AxisAligned(SketchFor(def.Profile.SketchNodeId).Definition.Frame.Z))
            {
                return BuildStraightSweep(step, def,
                    SketchFor(def.Profile.SketchNodeId), pathS);
            }
            _ctx.Doc.ClearSelection2(true);
            // The sweep data reads the profile from mark 1 and the path from mark 4.
            if (!SketchFor(def.Profile.SketchNodeId).SketchFeature.Select2(false, 1))
                throw new SwStepFailure("sweep profile sketch selection failed (mark 1)");
            var pathSketch = SketchFor(def.Path.SketchNodeId);
            // A named path entity is selected on its own. Otherwise the whole path sketch is
            // selected, appended to the profile.
            if (def.Path.EntityId != null)
            {
                var pathSel = _ctx.Doc.SelectionManager.CreateSelectData();
                pathSel.Mark = 4;
                if (!pathSketch.Segments[def.Path.EntityId].Select4(true, pathSel))
                    throw new SwStepFailure("sweep path entity selection failed (mark 4)");
            }
            else if (!pathSketch.SketchFeature.Select2(true, 4))
                throw new SwStepFailure("sweep path sketch selection failed (mark 4)");

            // The feature type follows the operation: add gives a sweep, anything else gives a
            // sweep cut.
            object rawDef = SwCom.Call(() => _ctx.Fm.CreateDefinition(
                def.Op == "add" ? (int)swFeatureNameID_e.swFmSweep : (int)swFeatureNameID_e.swFmSweepCut),
                "CreateDefinition(sweep)", _ctx.Log);
            if (rawDef == null) throw new SwStepFailure("CreateDefinition(sweep) returned null");
            var sweepData = (SweepFeatureData)rawDef;
            // The feature is created straight from the definition's defaults. Only the marked
            // selections shape it.
            var feat = SwCom.Call(() => _ctx.Fm.CreateFeature(sweepData),
                "CreateFeature(sweep)", _ctx.Log);
            if (feat == null) throw new SwStepFailure("sweep CreateFeature returned null: " + ReadErrorMessages());
            CheckFeatureHealthy(feat);
            _sketches.SafeRename(feat, step.Name);
            // A rebuild after the rename, so later steps see the model with the sweep applied.
            _ctx.Doc.EditRebuild3();
            return feat;
        }
    }
}
