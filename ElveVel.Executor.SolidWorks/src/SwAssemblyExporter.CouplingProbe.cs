/*
 * Checks a gear or rack coupling mate by moving it and comparing the result with the coupling law.
 * ProbeCouplingMotion picks a driver, and ProbeWithDriver reads both component transforms before
 * and after DriveByMotionStudy runs a constant-speed motor in a cached Animation study. The
 * measured driver and driven motion go to CouplingMotionLaw, and the verdict is turned into a
 * keep, reverse-toggle, ratio-swap or mismatch outcome. The motion study stays cached in
 * _probeStudy fields across probes until DeleteProbeStudy removes it. The same partial class also
 * resolves nested mate components and planned frames through the definition plans, and creates
 * component patterns natively or bakes them to fixed placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyExporter
    {
        /// <summary>
        /// Runs the probe with the planned driver first and falls back to the opposite direction
        /// only when the first run cannot see any driver motion; any Keep, ToggleReverse, SwapRatio
        /// or Mismatch from the first run is final.
        /// </summary>
        private CouplingProbeOutcome ProbeCouplingMotion(BuildPlan plan, IAssemblyDoc asm,
            AssemblyMateFeature feature, Dictionary<string, IComponent2> components, out string detail)
        {
            // For a gear, A is the driven side and B the driver. For a rack, A is driven by B at
            // first.
            var drivenEnt = feature.Type == "gear" ? feature.A : feature.B;
            var driverEnt = feature.Type == "gear" ? feature.B : feature.A;
            var outcome = ProbeWithDriver(plan, asm, feature, components, driverEnt, drivenEnt, out detail);
            if (outcome != CouplingProbeOutcome.Unobservable)
                return outcome;
            IComponent2 drivenComp;
            // The reverse run makes the driven entity the motor's driver, so it only makes sense
            // for a movable inserted component; a datum, an unmapped occurrence or a fixed
            // component keeps the first Unobservable result and its detail.
            if (drivenEnt.Datum != null || !components.TryGetValue(drivenEnt.Occurrence, out drivenComp) || IsFixed(drivenComp))
                return outcome;
            string reverse;
            var reverseOutcome = ProbeWithDriver(plan, asm, feature, components, drivenEnt, driverEnt, out reverse);
            if (reverseOutcome != CouplingProbeOutcome.Unobservable)
            {
                detail = reverse;
                return reverseOutcome;
            }
            // When both directions are unobservable, both reasons are joined so the caller sees
            // why each attempt failed.
            detail = detail + "; " + reverse;
            return CouplingProbeOutcome.Unobservable;
        }

        /// <summary>
        /// Returns Mismatch for any missing component, frame, transform or motor failure, and
        /// Unobservable when the driver is fixed or barely moves. Otherwise the measured law
        /// decides the outcome. The detail text always states the reason or the measured law.
        /// </summary>
        private CouplingProbeOutcome ProbeWithDriver(BuildPlan plan, IAssemblyDoc asm,
            AssemblyMateFeature feature, Dictionary<string, IComponent2> components,
            MateEntityRef driverEnt, MateEntityRef drivenEnt, out string detail)
        {
            detail = null;
            bool gear = feature.Type == "gear";
            IComponent2 driverComp, drivenComp;
            if (!components.TryGetValue(driverEnt.Occurrence, out driverComp) ||
                !components.TryGetValue(drivenEnt.Occurrence, out drivenComp))
            {
                detail = "the coupling's occurrences are not inserted components";
                return CouplingProbeOutcome.Mismatch;
            }
            // A fixed driver cannot be moved by the motor. The caller treats this as unobservable
            // rather than wrong, so the reverse direction can still be tried.
            if (IsFixed(driverComp))
            {
                detail = "the driver is fixed";
                return CouplingProbeOutcome.Unobservable;
            }
            double[] driverWorld, drivenWorld;
            if (!WorldFrameOf(plan, components, driverEnt, out driverWorld) ||
                !WorldFrameOf(plan, components, drivenEnt, out drivenWorld))
            {
                detail = "a coupling entity's world frame is unavailable";
                return CouplingProbeOutcome.Mismatch;
            }
            // The driver's axis comes from its world frame and sets both the twist axis for a
            // rotating driver and the travel direction for a sliding one.
            var driverAxis = AxisColumn(driverWorld, driverEnt);
            // Gear drivers always rotate. In a rack coupling, B is the rotating side and A the
            // sliding side, so a driver that is A gets a linear motor.
            bool driverIsLeader = gear || driverEnt == feature.B;
            var beforeDriver = ComponentTransform16(driverComp);
            var beforeDriven = ComponentTransform16(drivenComp);
            if (beforeDriver == null || beforeDriven == null)
            {
                detail = "a coupling component's transform is unreadable";
                return CouplingProbeOutcome.Mismatch;
            }
            // A linear driver's motor speed is the rack travel for CouplingProbeTurnDeg of
            // rotation. For example, with no TravelMm and a 20 mm diameter, one turn is about
            // 62.83 mm, and that is scaled by CouplingProbeTurnDeg/360.
            double travelMm = driverIsLeader
                ? 0
                : RackTravelOf(feature) * CouplingProbeTurnDeg / 360.0;
            double[] afterDriver, afterDriven;
            string motorFailure = DriveByMotionStudy(asm, feature, components, driverEnt, driverComp, drivenComp,
                driverIsLeader, travelMm, out afterDriver, out afterDriven);
            if (motorFailure != null)
            {
                detail = motorFailure;
                return CouplingProbeOutcome.Mismatch;
            }
            // The driver's real motion is measured rather than assumed from the motor speed, so
            // the expected driven motion follows what the study actually did.
            double driverDelta = driverIsLeader
                ? CouplingMotionLaw.TwistAboutAxisDeg(beforeDriver, afterDriver, driverAxis)
                : CouplingMotionLaw.TravelAlong(beforeDriver, afterDriver, driverAxis);
            // Less than 0.5 deg or 0.5 mm of driver motion is too small to judge a ratio. The log
            // also records how much each component rotated, to help tell a stuck motor from a
            // stuck mate.
            if (Math.Abs(driverDelta) < 0.5)
            {
                detail = "the motor moved the driver " + driverDelta.ToString("0.####") + (driverIsLeader ? " deg" : " mm");
                _log("motion probe (driver " + driverEnt.Occurrence + "): " + detail +
                    "; driven moved " + RotationErrorDeg(afterDriven, beforeDriven).ToString("0.###") +
                    " deg, driver rotation " + RotationErrorDeg(afterDriver, beforeDriver).ToString("0.###") + " deg");
                return CouplingProbeOutcome.Unobservable;
            }
            double actual;
            double expected;
            double? expectedAlternate = null;
            CouplingLawOutcome case_;
            // Both gear and rack cases read the driven motion about or along the driven entity's
            // own world axis.
            var drivenAxis = AxisColumn(drivenWorld, drivenEnt);
            if (gear)
            {
                // The ratio direction depends on which side turned, so GearDrivenTwist is told
                // whether A was the driver.
                bool aDrives = driverEnt == feature.A;
                actual = CouplingMotionLaw.TwistAboutAxisDeg(beforeDriven, afterDriven, drivenAxis);
                expected = CouplingMotionLaw.GearDrivenTwist(feature.RatioN.Value, feature.RatioD.Value,
                    feature.PlannedReverse.GetValueOrDefault(), aDrives, driverDelta, false);
                // The second expectation only differs in its last flag. Classify may match the
                // actual twist against either one, which lets a SwapRatio verdict come back.
                expectedAlternate = CouplingMotionLaw.GearDrivenTwist(feature.RatioN.Value, feature.RatioD.Value,
                    feature.PlannedReverse.GetValueOrDefault(), aDrives, driverDelta, true);
                detail = "gear law " + driverDelta.ToString("0.###") + " deg -> " + actual.ToString("0.###") +
                    " deg, expected " + expected.ToString("0.###") + " deg";
                // The 0.05 here and in the rack-to-rotation case is the angle tolerance, and 0.01
                // is used for the rack's millimetre travel.
                case_ = CouplingMotionLaw.Classify(actual, expected, expectedAlternate, 0.05);
            }
            else if (drivenEnt == feature.A)
            {
                // The driven A slides, so its motion is travel in millimetres along its axis,
                // produced from B's rotation in degrees.
                actual = CouplingMotionLaw.TravelAlong(beforeDriven, afterDriven, drivenAxis);
                expected = CouplingMotionLaw.RackDrivenMotion(RackTravelOf(feature),
                    feature.PlannedReverse.GetValueOrDefault(), true, driverDelta);
                detail = "rack law " + driverDelta.ToString("0.###") + " deg -> " + actual.ToString("0.####") +
                    " mm, expected " + expected.ToString("0.####") + " mm";
                case_ = CouplingMotionLaw.Classify(actual, expected, null, 0.01);
            }
            else
            {
                // Here the rack A was driven linearly, so the driven B's twist in degrees is
                // compared with the law's expectation from the driver's millimetres.
                actual = CouplingMotionLaw.TwistAboutAxisDeg(beforeDriven, afterDriven, drivenAxis);
                expected = CouplingMotionLaw.RackDrivenMotion(RackTravelOf(feature),
                    feature.PlannedReverse.GetValueOrDefault(), false, driverDelta);
                detail = "rack law " + driverDelta.ToString("0.####") + " mm -> " + actual.ToString("0.###") +
                    " deg, expected " + expected.ToString("0.###") + " deg";
                case_ = CouplingMotionLaw.Classify(actual, expected, null, 0.05);
            }
            // Elements 3, 7 and 11 of the 16-value transform are taken as its translation, so the
            // log shows how far the driven origin moved besides its rotation.
            double drivenTranslation = Distance(new[] { beforeDriven[3], beforeDriven[7], beforeDriven[11] },
                new[] { afterDriven[3], afterDriven[7], afterDriven[11] });
            _log("motion probe (driver " + driverEnt.Occurrence + ", driven " + drivenEnt.Occurrence + "): " +
                detail + " -> " + case_.ToString() + "; driven moved " + drivenTranslation.ToString("0.####") +
                " mm, " + RotationErrorDeg(afterDriven, beforeDriven).ToString("0.###") + " deg");
            switch (case_)
            {
                case CouplingLawOutcome.Keep:
                    return CouplingProbeOutcome.Keep;
                case CouplingLawOutcome.TogglePlannedReverse:
                    return CouplingProbeOutcome.ToggleReverse;
                case CouplingLawOutcome.SwapRatio:
                    return CouplingProbeOutcome.SwapRatio;
                // Every law verdict other than the three named ones is reported as a mismatch.
                default:
                    return CouplingProbeOutcome.Mismatch;
            }
        }

        /// <summary>
        /// Rack travel per revolution is TravelMm when given; otherwise it is the pitch
        /// circumference, π times DiameterMm, so both being null makes .Value throw.
        /// </summary>
        private static double RackTravelOf(AssemblyMateFeature feature)
        {
            return feature.TravelMm ?? (Math.PI * feature.DiameterMm.Value);
        }

        /// <summary>
        /// Returns null on success with the driver and driven transforms taken at one second of the
        /// study, or a reason string on any failure. The finally block resets the study time,
        /// deletes the motor and reactivates the model tab on every exit.
        /// </summary>
        private string DriveByMotionStudy(IAssemblyDoc asm, AssemblyMateFeature feature,
            Dictionary<string, IComponent2> components, MateEntityRef driverEnt, IComponent2 driverComp,
            IComponent2 drivenComp, bool rotation, double travelMm, out double[] driverAfter, out double[] drivenAfter)
        {
            driverAfter = drivenAfter = null;
            var doc = (IModelDoc2)asm;
            object[] entities;
            string failure;
            // Mate entities are resolved again from the live document, because the probe motor
            // needs a real face, edge or other selectable object rather than a plan reference.
            if (!ResolveMateEntities(asm, doc.GetTitle(), components, feature, out entities, out failure))
                return "the coupling's entities no longer resolve (" + failure + ")";
            // Resolved entities come back in A, B order.
            object driverEntity = driverEnt == feature.A ? entities[0] : entities[1];
            object manager = SwCom.Call(() => doc.Extension.GetMotionStudyManager(), "GetMotionStudyManager", _log);
            if (manager == null)
                return "the assembly has no motion study manager";
            string error;
            object studyObject;
            object ignored;
            // The study is created once and reused by later probes. Only its motor is removed
            // after each probe, and DeleteProbeStudy removes the study itself.
            if (_probeStudy == null)
            {
                object created;
                if (!SwLateBound.TryInvoke(manager, "CreateMotionStudy", new object[0], out created, out error) || created == null)
                    return "a motion study could not be created (" + error + ")";
                object createdName;
                SwLateBound.TryGet(created, "Name", out createdName, out error);
                // If the study type cannot be set, the new study is deleted by the name read just
                // before, so no half-set-up study is left behind.
                if (!SwLateBound.TrySet(created, "StudyType", 1, out error)) // Animation
                {
                    SwLateBound.TryInvoke(manager, "DeleteMotionStudy", new[] { createdName }, out ignored, out error);
                    return "the motion study refused the Animation type (" + error + ")";
                }
                // The manager is kept with the study and its name because DeleteProbeStudy needs
                // all three later.
                _probeStudy = created;
                _probeStudyName = createdName as string;
                _probeStudyManager = manager;
            }
            studyObject = _probeStudy;
            object definitionObject;
            object feature2 = null;
            try
            {
                SwLateBound.TryInvoke(studyObject, "Activate", new object[0], out ignored, out error);
                // The definition kind differs between a rotary and a linear motor; the result must
                // be castable to ISimulationMotorFeatureData.
                if (!SwLateBound.TryInvoke(studyObject, "CreateDefinition", new object[] { rotation ? 78 : 77 },
                        out definitionObject, out error))
                    return "the motor definition could not be created (" + error + ")";
                var motorData = definitionObject as ISimulationMotorFeatureData;
                if (motorData == null)
                    return "the motor definition is not a SimulationMotorFeatureData";
                // Only a face or edge is used as the motor's location, but the same entity always
                // serves as the direction reference.
                if (driverEntity is IFace2 || driverEntity is IEdge)
                    motorData.Location = driverEntity;
                motorData.DirectionReference = driverEntity;
                // Speeds are in SI units: 10 deg/s given in rad/s for rotation, or travelMm per
                // second given in m/s. So at the one-second mark used below, the driver has moved
                // 10 deg or travelMm.
                motorData.ConstantSpeedMotor(rotation ? 10 * Math.PI / 180.0 : travelMm / 1000.0);
                SwLateBound.TryInvoke(studyObject, "CreateFeature", new object[] { motorData }, out feature2, out error);
                if (feature2 == null)
                    return "the motor could not be added to the motion study (" + error + ")";
                // A two-second study leaves room for the one-second read point inside the
                // calculated range.
                SwLateBound.TryInvoke(studyObject, "SetDuration", new object[] { 2.0 }, out ignored, out error);
                // The frame rate is written before each calculation and read
                // back afterwards; a rate that did not take is written once more.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    object readBack = null;
                    // The frame-rate setting is best effort; a missing properties object still
                    // lets Calculate run, but then the read-back check cannot pass.
                    if (SwLateBound.TryInvoke(studyObject, "GetProperties", new object[] { 1 }, out object properties, out error) &&
                        properties != null)
                    {
                        SwLateBound.TryInvoke(properties, "SetFrameRate", new object[] { CouplingProbeFrameRate }, out ignored, out error);
                    }
                    // Calculate must return a boxed true. A false, non-bool or failed call ends
                    // the probe at once.
                    if (!SwLateBound.TryInvoke(studyObject, "Calculate", new object[0], out object calculated, out error) ||
                        !(calculated is bool b && b))
                        return "the motion study did not calculate (" + (error ?? "Calculate returned false") + ")";
                    // Leaves the loop as soon as the read-back rate matches. After two attempts
                    // the code goes on even if it never matched.
                    if (properties != null &&
                        SwLateBound.TryInvoke(properties, "GetFrameRate", new object[0], out readBack, out error) &&
                        readBack is int frameRate && frameRate == CouplingProbeFrameRate)
                        break;
                }
                // Wait until two consecutive readings of the study's time agree.
                double study = -1, lastStudy = -2;
                // Starting values of -1 and -2 keep the first pass from counting as agreement. The
                // loop ends on two equal readings or after CouplingProbeSettleSeconds.
                // CouplingProbeFrameRate is also used here as the sleep length in milliseconds.
                var settle = System.Diagnostics.Stopwatch.StartNew();
                while (settle.Elapsed.TotalSeconds < CouplingProbeSettleSeconds)
                {
                    object studyTime;
                    if (SwLateBound.TryInvoke(studyObject, "GetTime", new object[0], out studyTime, out error) &&
                        studyTime is double sd)
                        study = sd;
                    // Two failed GetTime calls in a row also count as agreement, because study
                    // keeps its last value.
                    if (Math.Abs(study - lastStudy) <= 1e-9)
                        break;
                    lastStudy = study;
                    System.Threading.Thread.Sleep(CouplingProbeFrameRate);
                    SwWatchdog.BeatCurrent();
                }
                // Setting the time may not take at once: repeat it until the
                // study's own reading shows one second.
                for (int attempt = 0; attempt < 10 && Math.Abs(study - 1.0) > 1e-6; attempt++)
                {
                    // Up to ten SetTime calls are made; each must return true, and the study's own
                    // GetTime is what decides whether one second was reached.
                    if (!SwLateBound.TryInvoke(studyObject, "SetTime", new object[] { 1.0 }, out object timeSet, out error) ||
                        !(timeSet is bool moved && moved))
                        return "the motion study could not be set to one second (" +
                            (error ?? "SetTime returned false") + ")";
                    System.Threading.Thread.Sleep(CouplingProbeFrameRate);
                    object studyTime;
                    if (SwLateBound.TryInvoke(studyObject, "GetTime", new object[0], out studyTime, out error) &&
                        studyTime is double sd)
                        study = sd;
                    SwWatchdog.BeatCurrent();
                }
                // Transforms are only read when the study reports one second within 1e-6, so the
                // measured motion belongs to a known motor time.
                if (Math.Abs(study - 1.0) > 1e-6)
                    return "the motion study stays at " + study.ToString("0.###") + " s instead of one second";
                // The component transforms are read while the study is at one second, which is the
                // posed state the caller compares with the transforms taken before.
                driverAfter = ComponentTransform16(driverComp);
                drivenAfter = ComponentTransform16(drivenComp);
                if (driverAfter == null || drivenAfter == null)
                    return "a coupling component's transform is unreadable in the motion study";
                return null;
            }
            finally
            {
                // Time is set back to zero first, so the study returns to its start before the
                // motor is removed.
                SwLateBound.TryInvoke(studyObject, "SetTime", new object[] { 0.0 }, out ignored, out error);
                // On every exit the probe motor is deleted and the model tab
                // is activated again.
                var motorFeature = feature2 as IFeature;
                // The motor exists only if CreateFeature succeeded. Deletion goes through
                // selection, and the selection is cleared before and after so other selections
                // neither take part nor remain.
                if (motorFeature != null)
                {
                    doc.ClearSelection2(true);
                    bool motorSelected = false;
                    // A COM failure while deleting is logged instead of thrown, so it cannot hide
                    // the result or exception of the try block.
                    try { motorSelected = motorFeature.Select2(false, 0) && doc.Extension.DeleteSelection2(0); }
                    catch (COMException e) { _log("the probe motor's deletion failed: " + e.Message); }
                    doc.ClearSelection2(true);
                    if (!motorSelected)
                        _log("the probe motor could not be deleted from its study");
                }
                bool tabActivated = false;
                // Switching back to the model tab is also logged only, for the same reason.
                try { tabActivated = ((IModelViewManager)doc.ModelViewManager).ActivateModelTab(); }
                catch (COMException e) { _log("ActivateModelTab failed: " + e.Message); }
                if (!tabActivated)
                    _log("the model tab could not be activated after the motion probe");
            }
        }

        /// <summary>
        /// Deletes the cached probe study by its recorded name and clears all three cached fields,
        /// even when deletion fails. The next probe then creates a fresh study.
        /// </summary>
        private void DeleteProbeStudy()
        {
            if (_probeStudy == null)
                return;
            // A study whose name could not be read cannot be deleted, and is only logged.
            if (_probeStudyName == null ||
                !SwLateBound.TryInvoke(_probeStudyManager, "DeleteMotionStudy", new object[] { _probeStudyName }, out object deleted, out _) ||
                !(deleted is bool done && done))
                _log("the motion probe's study " + _probeStudyName + " could not be deleted");
            _probeStudy = _probeStudyManager = null;
            _probeStudyName = null;
        }

        /// <summary>
        /// Returns a field-by-field copy of the mate feature. The two switches flip PlannedReverse
        /// (a null stays null) or exchange RatioN with RatioD, the same two changes a probe can
        /// report.
        /// </summary>
        private static AssemblyMateFeature CloneMateFeature(AssemblyMateFeature f, bool togglePlannedReverse = false, bool swapRatio = false)
        {
            var c = new AssemblyMateFeature
            {
                Type = f.Type, A = f.A, B = f.B, Align = f.Align, LockRotation = f.LockRotation,
                Reverse = f.Reverse, DistanceMm = f.DistanceMm, AngleDeg = f.AngleDeg,
                RatioN = swapRatio ? f.RatioD : f.RatioN, RatioD = swapRatio ? f.RatioN : f.RatioD,
                DiameterMm = f.DiameterMm, C = f.C, D = f.D, WidthConstraint = f.WidthConstraint,
                Flip = f.Flip, Reference = f.Reference, DistanceMinMm = f.DistanceMinMm,
                DistanceMaxMm = f.DistanceMaxMm, AngleMinDeg = f.AngleMinDeg, AngleMaxDeg = f.AngleMaxDeg,
                WidthDistanceMm = f.WidthDistanceMm, WidthPercent = f.WidthPercent, TravelMm = f.TravelMm,
                PlannedReverse = togglePlannedReverse
                    ? (f.PlannedReverse.HasValue ? (bool?)!f.PlannedReverse.Value : null)
                    : f.PlannedReverse,
            };
            return c;
        }

        /// <summary>
        /// Keeps the text after the last '/': "Sub-1/Gear-2" becomes "Gear-2", and null becomes an
        /// empty string.
        /// </summary>
        private static string LocalComponentName(string name)
        {
            return (name ?? "").Split('/').Last();
        }

        /// <summary>
        /// Finds the live component for a mate entity. Top-level entities map straight through
        /// components. A nested path is walked down one child level per entry using the definition
        /// plans, and the result is cached in _nestedMateComponents. Returns false with a failure
        /// text when any step cannot be matched.
        /// </summary>
        private bool MateComponent(Dictionary<string, IComponent2> components,
            MateEntityRef entity, out IComponent2 component, out string failure)
        {
            failure = null;
            if (!components.TryGetValue(entity.Occurrence, out component))
            {
                failure = "mate references an unknown occurrence";
                return false;
            }
            if (entity.NestedOccurrences == null)
                return true;
            // A resolved nested component is reused, so repeated mates on the same entity skip the
            // child search.
            if (_nestedMateComponents.TryGetValue(entity, out IComponent2 cached))
            {
                component = cached;
                return true;
            }
            // The walk starts in the active plan and moves to each nested definition's plan as it
            // descends.
            var currentPlan = _activePlan;
            var currentOccurrence = entity.Occurrence;
            try
            {
                foreach (var nested in entity.NestedOccurrences)
                {
                    // Each step needs three records: the current occurrence's definition, that
                    // definition's plan, and the name under which the nested occurrence was
                    // inserted in it.
                    string definition = currentPlan == null
                        ? null
                        : MateFrames.DefinitionOfOccurrence(currentPlan, currentOccurrence);
                    if (definition == null || !_definitionPlans.TryGetValue(definition, out BuildPlan definitionPlan) ||
                        !_definitionOccurrenceNames.TryGetValue(definition, out Dictionary<string, string> names) ||
                        !names.TryGetValue(nested, out string recordedName))
                    {
                        failure = "nested mate occurrence is not recorded in its definition: " + nested;
                        return false;
                    }
                    // Children are matched by their last name segment, ignoring case. No match or
                    // more than one match fails, rather than picking a component by guess.
                    var matches = SwCom.Objs(component.GetChildren()).OfType<IComponent2>()
                        .Where(child => string.Equals(LocalComponentName(child.Name2),
                            LocalComponentName(recordedName), StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (matches.Length != 1)
                    {
                        failure = "nested mate occurrence is missing or ambiguous: " + nested;
                        return false;
                    }
                    component = matches[0];
                    currentPlan = definitionPlan;
                    currentOccurrence = nested;
                }
                // The walk has to end at an occurrence whose definition is a part in the last
                // plan, so an assembly-level occurrence is rejected.
                string leaf = MateFrames.DefinitionOfOccurrence(currentPlan, currentOccurrence);
                if (!currentPlan.Components.Any(definition =>
                    definition.Name == leaf && definition.Kind == "part"))
                {
                    failure = "nested mate occurrence does not end at a part";
                    return false;
                }
                // Only fully checked results are cached. Any failure above returns before reaching
                // this line.
                _nestedMateComponents[entity] = component;
                return true;
            }
            catch (COMException e)
            {
                // COM errors from reading children become a failure text with the HRESULT in eight
                // hex digits.
                failure = "nested mate occurrence could not be read (0x" + e.HResult.ToString("X8") + ")";
                return false;
            }
        }

        /// <summary>
        /// Builds a mate entity's planned 4x4 frame without touching the live model. A top-level
        /// entity uses the part frame directly. A nested one multiplies the final checkpoint
        /// placements down the path, and returns null if any level is unknown, missing or
        /// suppressed.
        /// </summary>
        private double[] PlannedMateFrame(BuildPlan plan, MateEntityRef entity, bool leafOnly)
        {
            if (entity.NestedOccurrences == null)
                return MateFrames.PartFrame(plan, entity);
            var definitionPlan = plan;
            string occurrence = entity.Occurrence;
            // Row-major identity matrix, the starting placement before any nested level is
            // applied.
            var parent = new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            foreach (var nested in entity.NestedOccurrences)
            {
                string definition = MateFrames.DefinitionOfOccurrence(definitionPlan, occurrence);
                if (definition == null || !_definitionPlans.TryGetValue(definition, out BuildPlan nextPlan))
                    return null;
                // Each level's placement comes from the nested definition's final placement
                // checkpoint, matched by occurrence name ignoring case.
                var row = nextPlan.FinalPlacementCheckpoint?.Occurrences.FirstOrDefault(
                    item => string.Equals(item.Name, nested, StringComparison.OrdinalIgnoreCase));
                if (row == null || row.Suppressed)
                    return null;
                // Outer placements are multiplied on the left, so after the loop parent maps the
                // innermost definition into the top plan's space.
                parent = MateFrames.Multiply4x4(parent, row.Transform);
                definitionPlan = nextPlan;
                occurrence = nested;
            }
            var leaf = new MateEntityRef { Occurrence = occurrence, Interface = entity.Interface,
                Subref = entity.Subref, Datum = entity.Datum };
            var leafFrame = MateFrames.PartFrame(definitionPlan, leaf);
            // With leafOnly the frame stays in the innermost definition's coordinates; otherwise
            // it is carried out into the top plan's space.
            return leafFrame == null || leafOnly ? leafFrame : MateFrames.Multiply4x4(parent, leafFrame);
        }

        /// <summary>
        /// Handles each component_pattern step in plan order. Missing seeds throw; otherwise the
        /// step first tries a native pattern feature and falls back to baking its instances as
        /// fixed placements. Each step appends one report to _assembly.ComponentPatterns.
        /// </summary>
        private void ProcessComponentPatterns(BuildPlan plan, IModelDoc2 doc, IAssemblyDoc asm,
            Dictionary<string, IComponent2> componentsByOccurrence, Dictionary<string, double[]> transforms)
        {
            // A first pass only checks whether any pattern step exists, so progress is announced
            // only when there is work.
            bool any = false;
            foreach (var step in plan.Steps)
                if (step.Op == "component_pattern") { any = true; break; }
            if (!any) return;
            Notify(ExportProgress.Of("pattern", "creating component patterns"));
            foreach (var step in plan.Steps)
            {
                if (step.Op != "component_pattern") continue;
                var pattern = (ComponentPatternDefinition)step.Definition;
                // The report is added before any work is done, so a step that throws still leaves
                // its report in the list.
                var report = new AssemblyComponentPatternReport
                {
                    Document = _activeDefinition, Name = step.Name, NodeId = step.NodeId,
                    Kind = pattern.Kind, InstanceCount = pattern.Instances.Length,
                };
                _assembly.ComponentPatterns.Add(report);
                var seedComponents = new List<IComponent2>();
                foreach (var occurrenceName in pattern.Seeds)
                {
                    IComponent2 seedComponent;
                    // Every seed needs an inserted component; a missing one stops the export with
                    // step_failed.
                    if (!componentsByOccurrence.TryGetValue(occurrenceName, out seedComponent))
                        throw new SwExportFailure("step_failed", "component pattern " + step.Name +
                            " references seed occurrence '" + occurrenceName + "' that has no inserted component");
                    seedComponents.Add(seedComponent);
                }
                string nativeReason = null;
                // axial grids bake
                if (pattern.Kind == "axial" && (pattern.Count2 ?? 1) > 1)
                    nativeReason = "axial_grid_no_single_native_feature";
                IFeature feature = null;
                if (nativeReason == null)
                {
                    // The pattern's own occurrences are the delta between the
                    // assembly before and after.
                    var patternsBefore = SnapshotComponentNames(asm);
                    // TryCreateComponentPattern returns null and sets nativeReason when native
                    // creation fails, which sends the step to baking below.
                    feature = TryCreateComponentPattern(doc, step, pattern,
                        seedComponents, transforms, out nativeReason);
                    if (feature != null)
                    {
                        int components = DiscoverAndRegisterPatternInstances(plan, doc, asm, step, pattern,
                            patternsBefore, componentsByOccurrence, transforms);
                        // All planned instance names are recorded as pattern instances, while
                        // InstancesVerified holds only the count matched to live components.
                        foreach (var row in pattern.Instances)
                            _patternInstanceOccurrences.Add(row.Name);
                        report.Native = true;
                        report.InstancesVerified = components;
                        report.FeatureName = feature.Name;
                        _log("component pattern " + step.Name + " created natively; " +
                            components + "/" + pattern.Instances.Length + " instances matched live components");
                        continue;
                    }
                }
                _log("component pattern " + step.Name + " baking to fixed placements: " + nativeReason);
                // Baked steps report every planned instance as verified, with the native reason
                // after the component_pattern_failed: prefix.
                BakePatternInstances(plan, asm, step, pattern, componentsByOccurrence, transforms);
                report.Native = false;
                report.Reason = "component_pattern_failed:" + nativeReason;
                report.InstancesVerified = pattern.Instances.Length;
            }
        }

        /// <summary>
        /// Collects the top-level component names, ignoring case, so newly created pattern
        /// instances can be found as the difference afterwards.
        /// </summary>
        private HashSet<string> SnapshotComponentNames(IAssemblyDoc asm)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object raw = SwCom.Call(() => asm.GetComponents(false), "GetComponents(before pattern)", _log);
            // A null or non-array result gives an empty set.
            if (!(raw is object[] objects)) return names;
            foreach (var o in objects)
                if (o is IComponent2 c) names.Add(c.Name2);
            return names;
        }
    }
}
