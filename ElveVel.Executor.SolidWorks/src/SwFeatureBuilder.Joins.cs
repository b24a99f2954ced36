/*
 * Holds helpers for the partial SwFeatureBuilder that sit around SolidWorks feature creation:
 * selecting marked entities before a creator runs, reporting what SolidWorks says when a creator
 * returns nothing, and writing requested advanced hole settings onto element data. Captured JSON
 * rows are read through strict readers that turn a null row, missing key, wrong type, empty text
 * or non-finite number into a named SwStepFailure instead of a default. Selection depends on the
 * document's shared selection manager, so the profile selection clears it first and the other
 * helpers only append under a mark. Lengths arrive in millimetres and are scaled by MmToM, and
 * angles arrive in degrees and are converted to radians.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// What SolidWorks reports after a creator returned nothing: its error messages joined
        /// with " | ", as the sketch builder reads them. Never throws.
        /// </summary>
        private string ReadErrorMessages()
        {
            try
            {
                object lines, bitmasks, indices;
                // GetErrorMessages fills three parallel out arrays; only the message lines are
                // used, and the bitmasks and indices are discarded.
                _ctx.Sw.GetErrorMessages(out lines, out bitmasks, out indices);
                object[] messages = SwCom.Objs(lines);
                // An empty list gives a placeholder rather than an empty string, so the result
                // still reads clearly when appended to a failure text.
                if (messages.Length == 0) return "(no messages)";
                // Two messages "A" and "B" come back as "A | B".
                return string.Join(" | ", Array.ConvertAll(messages, message => message.ToString()));
            }
            catch { return "(unavailable)"; }
        }

        // ---- captured remove-thread map contract (MapRemoveThreadNativeDriver)

        private static SwStepFailure MapContractException()
        {
            // Each contract reader below throws this one code, so a malformed map row fails the
            // same way whichever key was wrong.
            return new SwStepFailure("sw_hole_remove_thread_inverse_map_contract_unqualified");
        }

        /// <summary>
        /// Returns the nested object under the key; a null row, an absent key or a non-object value
        /// throws the contract failure.
        /// </summary>
        private static JsonValue.Object ObjectEntry(JsonValue.Object row, string key)
        {
            JsonValue value;
            if (row == null || !row.TryGet(key, out value) || !(value is JsonValue.Object found)) throw MapContractException();
            return found;
        }

        private static string StringEntry(JsonValue.Object row, string key)
        {
            JsonValue value;
            // An empty string counts as missing, as does any non-string value.
            if (row == null || !row.TryGet(key, out value) || !(value is JsonValue.String text) || string.IsNullOrEmpty(text.Value))
                throw MapContractException();
            return text.Value;
        }

        private static double NumberEntry(JsonValue.Object row, string key)
        {
            JsonValue value;
            // NaN and infinities are rejected, so later arithmetic and ExactDouble only ever see
            // finite values.
            if (row == null || !row.TryGet(key, out value) || !(value is JsonValue.Number number)
                || double.IsNaN(number.Value) || double.IsInfinity(number.Value))
                throw MapContractException();
            return number.Value;
        }

        /// <summary>Equal up to the last few bits of the larger magnitude: captured SI values and
        /// their differences must agree exactly, not within a measuring tolerance.</summary>
        private static bool ExactDouble(double left, double right)
        {
            // The tolerance is absolute below magnitude 1 and relative above it. For 1000 and
            // 1000.0000000005 the limit is 1e-12 × 1000 = 1e-9, and the difference of 5e-10
            // passes. For values under 1 the limit stays 1e-12. Non-finite inputs never compare
            // equal, not even infinity with itself.
            return !double.IsNaN(left) && !double.IsInfinity(left) && !double.IsNaN(right) && !double.IsInfinity(right)
                && Math.Abs(left - right) <= 1e-12 * Math.Max(1.0, Math.Max(Math.Abs(left), Math.Abs(right)));
        }

        private static SwStepFailure RemoveThreadUnproved()
        {
            // A separate code from the map contract failure: it is thrown when native properties
            // cannot be shown to match, not when a row is malformed.
            return new SwStepFailure("sw_hole_remove_thread_native_properties_unproved");
        }

        // ---- closeness tests shared by the closures

        private static bool ApproxEqual(double left, double right) => NumbersClose(left, right);
        /// <summary>
        /// Each alias forwards unchanged to its underlying test, so changing a tolerance there
        /// changes every closure that uses the alias.
        /// </summary>
        private static bool SameValue(double left, double right) => Close(left, right);
        private static bool SameLength(double left, double right) => CloseLength(left, right);

        /// <summary>A finite number from captured driver evidence; anything else means the evidence
        /// is incomplete.</summary>
        private static double ReadNumber(JsonValue.Object row, string key)
        {
            JsonValue value;
            if (row == null || !row.TryGet(key, out value) || !(value is JsonValue.Number number)
                || double.IsNaN(number.Value) || double.IsInfinity(number.Value))
                throw new SwStepFailure("sw_hole_driver_transform_evidence_incomplete: " + key);
            return number.Value;
        }

        // ---- selection

        /// <summary>Selects the profile sketch alone (mark 0); with datum points, the profile's
        /// point entities are appended to it.</summary>
        private void SelectProfile(ProfileRef profile, bool includeDatumPoints)
        {
            var sketch = SketchFor(profile.SketchNodeId);
            // Clearing first makes the profile sketch the first selected item; earlier selections
            // would otherwise be mixed into the creator's input.
            _ctx.Doc.ClearSelection2(true);
            if (!sketch.SketchFeature.Select2(false, 0))
                throw new SwStepFailure("profile sketch selection failed: " + profile.SketchNodeId);
            if (!includeDatumPoints) return;
            // A null EntityIds is treated as empty. Ids that are not points of this sketch are
            // skipped silently, so only point entities are appended.
            foreach (string id in profile.EntityIds ?? new string[0])
            {
                SketchPoint point;
                if (!sketch.Points.TryGetValue(id, out point)) continue;
                var data = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                // Mark 0 keeps the points in the same mark group as the sketch, and the append
                // flag on Select4 keeps the sketch selected.
                data.Mark = 0;
                if (!point.Select4(true, data))
                    throw new SwStepFailure("profile datum point selection failed: " + id);
            }
        }

        /// <summary>Appends one entity (model entity, sketch segment or feature) to the selection
        /// under a mark.</summary>
        private void SelectMarked(object entity, int mark)
        {
            // A null entity fails at once, and the message names the mark it was meant for.
            if (entity == null) throw new SwStepFailure("nothing to select for mark " + mark);
            var data = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            data.Mark = mark;
            bool selected;
            // Segments and model entities take the mark through SelectData. Features take it
            // directly through Select2. Any other type counts as a failed selection and throws
            // below.
            if (entity is SketchSegment segment) selected = segment.Select4(true, data);
            else if (entity is IEntity modelEntity) selected = modelEntity.Select4(true, data);
            else if (entity is Feature feature) selected = feature.Select2(true, mark);
            else selected = false;
            if (!selected) throw new SwStepFailure("selection with mark " + mark + " failed");
        }

        /// <summary>Visits a feature and then every sub-feature below it, parents first.</summary>
        private static void ForFeatures(Feature root, Action<Feature> visit)
        {
            // A null root does nothing, so a lookup result can be passed straight in.
            if (root == null) return;
            visit(root);
            // The walk is depth-first pre-order: all of a sub-feature's own descendants are
            // visited before its next sibling.
            for (var sub = ((IFeature)root).GetFirstSubFeature() as Feature; sub != null; sub = ((IFeature)sub).GetNextSubFeature() as Feature)
                ForFeatures(sub, visit);
        }

        // ---- advanced hole elements

        /// <summary>The fields every non-tap advanced hole element shares: catalog, orientation,
        /// diameter, end condition, depth and offset; the kind-specific settings come with
        /// them.</summary>
        private static void ApplyAdvancedBlindCommon(SwAdvancedHoleElement wanted, IAdvancedHoleElementData common)
        {
            // Orientation is always written, translated through the "orientations" code table.
            common.Orientation = NativeHoleContracts.AdvancedCode("orientations", wanted.Orientation);
            // Catalog fields are written only when a catalog is given; otherwise the element keeps
            // the standard, fastener type and size it already has.
            if (wanted.Catalog != null)
            {
                common.Standard = wanted.Catalog.Standard;
                common.FastenerType = wanted.Catalog.FastenerType;
                common.Size = wanted.Catalog.Size;
            }
            common.DiameterOverride = wanted.DiameterOverride;
            if (wanted.Diameter != null) common.Diameter = wanted.Diameter.Value * MmToM;
            // Override flags are set before the values they govern.
            if (wanted is SwAdvancedCounterboreElement counterbore && common is ICounterboreElementData counterboreData)
            {
                if (counterbore.EndConditionOverride.HasValue) counterboreData.EndConditionOverride = counterbore.EndConditionOverride.Value;
                if (counterbore.UseStandardDepth.HasValue) counterboreData.UseStandardDepth = counterbore.UseStandardDepth.Value;
            }
            else if (wanted is SwAdvancedCountersinkElement countersink && common is ICountersinkElementData countersinkData)
            {
                // An unset countersink end-condition override is written as false, while the
                // counterbore and tapered-tap branches leave theirs untouched when unset.
                countersinkData.EndConditionOverride = countersink.EndConditionOverride ?? false;
                if (countersink.UseStandardDepth.HasValue) countersinkData.UseStandardDepth = countersink.UseStandardDepth.Value;
                // AngleOverride is always written, but the angle is set only when the override is
                // on. For example, 90 degrees becomes π/2 ≈ 1.5708 radians.
                countersinkData.AngleOverride = countersink.AngleOverride;
                if (countersink.AngleOverride && countersink.Angle != null)
                    countersinkData.Angle = countersink.Angle.Value * Math.PI / 180;
            }
            else if (wanted is SwAdvancedTaperedTapElement taper && common is ITaperedTapElementData taperData)
            {
                if (taper.EndConditionOverride.HasValue) taperData.EndConditionOverride = taper.EndConditionOverride.Value;
                if (taper.UseStandardDepth.HasValue) taperData.UseStandardDepth = taper.UseStandardDepth.Value;
                taperData.ThreadClassOverride = taper.ThreadClassOverride;
                // Thread class and custom sizing are looked up in the straight-tap tables, even
                // for a tapered tap.
                if (taper.ThreadClass != null) taperData.ThreadClass = NativeHoleContracts.AdvancedCode("straight_tap_classes", taper.ThreadClass);
                if (taper.CustomSizing != null) taperData.CustomSizing = NativeHoleContracts.AdvancedCode("straight_tap_sizing", taper.CustomSizing);
            }
            // Each of these later fields is written only when a value is given, so unset fields
            // keep whatever the element already holds.
            if (wanted.EndCondition != null) common.EndCondition = NativeHoleContracts.AdvancedCode("ends", wanted.EndCondition);
            if (wanted.BlindDepth != null) common.BlindDepth = wanted.BlindDepth.Value * MmToM;
            if (wanted.OffsetDistance != null) common.OffsetDistance = wanted.OffsetDistance.Value * MmToM;
            // The reverse flag is written unconditionally, so a false in the request clears an
            // earlier true.
            common.OffsetReverseDirection = wanted.OffsetReverseDirection;
            if (wanted.CalloutString != null) common.CalloutString = wanted.CalloutString;
            if (wanted is SwAdvancedStraightElement straight && common is IStraightElementData straightData)
            {
                // The bottom settings are applied before fit, classification and filter codes.
                ApplyAdvancedStraightBottom(straight, straightData);
                if (straight.FitType != null) straightData.FitType = NativeHoleContracts.AdvancedCode("fits", straight.FitType);
                if (straight.ClassificationType != null) straightData.ClassificationType = NativeHoleContracts.AdvancedCode("classifications", straight.ClassificationType);
                if (straight.Filter != null) straightData.Filter = NativeHoleContracts.AdvancedCode("filters", straight.Filter);
                // HoleFit and ShaftFit are passed through as raw strings, with no code-table
                // lookup.
                if (straight.HoleFit != null) straightData.HoleFit = straight.HoleFit;
                if (straight.ShaftFit != null) straightData.ShaftFit = straight.ShaftFit;
            }
        }
    }
}
