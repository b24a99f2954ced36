/*
 * Turns SolidWorks thread, hole wizard and body-delete feature data into JSON evidence objects. It
 * also adds a finished-body partition to a member-trim corner feature when that feature and its
 * descendants meet a set of checks. Each property or selection is read through ReadField with a
 * deferred lambda, so a getter runs only inside that call. Selection reads on a thread feature sit
 * between AccessSelections and ReleaseSelectionAccess, and each one depends on whether access was
 * granted. Feature references for features and planes come from InspectionFeatureReference, which
 * the trim partition step also uses to re-check the owner's identity before building the
 * partition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Drawing = System.Drawing;

namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwInspector
{
    /// <summary>
    /// Copies thread feature data into a JSON object, with one key per API property under that
    /// property's own name. Booleans are wrapped directly, numeric properties go through
    /// NativeHoleNumber, and the Type and Size values go through NativeThreadValue. The getters are
    /// passed as lambdas, so each one is evaluated inside ReadField and not before the call.
    /// </summary>
    private JsonValue.Object ThreadNativeProperties(IThreadFeatureData thread)
    {
        JsonValue.Object properties = new();
        ReadField(properties, "Offset", () => new JsonValue.Bool(thread.Offset));
        ReadField(properties, "ReverseOffset", () => new JsonValue.Bool(thread.ReverseOffset));
        ReadField(properties, "OffsetDistance", () => NativeHoleNumber(thread.OffsetDistance));
        ReadField(properties, "ThreadStartAngle", () => NativeHoleNumber(thread.ThreadStartAngle));
        ReadField(properties, "EndCondition", () => NativeHoleNumber(thread.EndCondition));
        ReadField(properties, "ReverseDirection", () => new JsonValue.Bool(thread.ReverseDirection));
        ReadField(properties, "BlindDepth", () => NativeHoleNumber(thread.BlindDepth));
        ReadField(properties, "EndConditionOffset", () => new JsonValue.Bool(thread.EndConditionOffset));
        ReadField(properties, "EndConditionOffsetReverse", () => new JsonValue.Bool(thread.EndConditionOffsetReverse));
        ReadField(properties, "EndConditionOffsetDistance", () => NativeHoleNumber(thread.EndConditionOffsetDistance));
        ReadField(properties, "Revolutions", () => NativeHoleNumber(thread.Revolutions));
        ReadField(properties, "MaintainThreadLength", () => new JsonValue.Bool(thread.MaintainThreadLength));
        ReadField(properties, "Type", () => NativeThreadValue(thread.Type));
        ReadField(properties, "Size", () => NativeThreadValue(thread.Size));
        ReadField(properties, "DiameterOverride", () => new JsonValue.Bool(thread.DiameterOverride));
        ReadField(properties, "Diameter", () => NativeHoleNumber(thread.Diameter));
        ReadField(properties, "PitchOverride", () => new JsonValue.Bool(thread.PitchOverride));
        ReadField(properties, "Pitch", () => NativeHoleNumber(thread.Pitch));
        ReadField(properties, "ThreadMethod", () => NativeHoleNumber(thread.ThreadMethod));
        ReadField(properties, "MirrorProfile", () => new JsonValue.Bool(thread.MirrorProfile));
        ReadField(properties, "MirrorType", () => NativeHoleNumber(thread.MirrorType));
        ReadField(properties, "RotationAngle", () => NativeHoleNumber(thread.RotationAngle));
        ReadField(properties, "RightHanded", () => new JsonValue.Bool(thread.RightHanded));
        ReadField(properties, "NumberOfStarts", () => NativeHoleNumber(thread.NumberOfStarts));
        ReadField(properties, "MultipleStart", () => new JsonValue.Bool(thread.MultipleStart));
        ReadField(properties, "TrimStartFace", () => new JsonValue.Bool(thread.TrimStartFace));
        ReadField(properties, "TrimEndFace", () => new JsonValue.Bool(thread.TrimEndFace));
        return properties;
    }

    /// <summary>
    /// Reads the thread's entity selections as JSON while selection access is held. Access is
    /// requested once, up front, and released in finally, so an exception from any read still
    /// releases it. Release runs only when access was granted.
    /// </summary>
    private JsonValue.Object ThreadNativeSelections(IModelDoc2 doc, IThreadFeatureData thread)
    {
        JsonValue.Object selections = new();
        // The result is kept instead of being checked here, so each selection field reports a
        // refused access on its own.
        bool accessed = thread.AccessSelections((ModelDoc)doc, null);
        try
        {
            ReadField(selections, "Edge", () => ReadAccessedNativeSelection(
                accessed, () => NativeHoleSelection(doc, thread.Edge)));
            ReadField(selections, "StartEntity", () => ReadAccessedNativeSelection(
                accessed, () => NativeHoleSelection(doc, thread.StartEntity)));
            ReadField(selections, "ProfileLocation", () => ReadAccessedNativeSelection(
                accessed, () => NativeHoleSelection(doc, thread.ProfileLocation)));
            // An end condition reference exists only for the up-to-selection end condition. For
            // any other end condition the key is still written, with JSON null, so "not
            // applicable" stays distinct from a failed read.
            ReadField(selections, "end_condition_reference", () =>
            {
                if (thread.EndCondition != (int)swThreadEndConditions_e.swThreadEndCondition_UpToSelection)
                    return new JsonValue.Null();
                return ReadAccessedNativeSelection(
                    accessed, () => NativeHoleSelection(doc, thread.GetEndConditionReference()));
            });
        }
        finally
        {
            if (accessed)
                thread.ReleaseSelectionAccess();
        }
        return selections;
    }

    /// <summary>
    /// When AccessSelections returned false, this throws NotSupportedException instead of running
    /// read, so no selection getter is called without access. When accessed is true it returns
    /// read's result unchanged.
    /// </summary>
    private static JsonValue ReadAccessedNativeSelection(bool accessed, Func<JsonValue> read)
    {
        if (!accessed)
            throw new NotSupportedException("AccessSelections returned false");
        return read();
    }

    /// <summary>
    /// Copies hole wizard feature data into a JSON object keyed by API property name. Dimensions,
    /// angles and enum-like values go through NativeHoleValue, and the Standard, FastenerType,
    /// FastenerSize and ThreadClass values go through NativeHoleStandardText. Booleans are wrapped
    /// directly. Standard2 and FastenerType2 are read as values, unlike Standard and FastenerType.
    /// </summary>
    private JsonValue.Object WizardHoleNativeProperties(IWizardHoleFeatureData2 hole)
    {
        JsonValue.Object properties = new();
        ReadField(properties, "Type", () => NativeHoleValue(hole.Type));
        ReadField(properties, "Diameter", () => NativeHoleValue(hole.Diameter));
        ReadField(properties, "CounterBoreDiameter", () => NativeHoleValue(hole.CounterBoreDiameter));
        ReadField(properties, "CounterDrillDiameter", () => NativeHoleValue(hole.CounterDrillDiameter));
        ReadField(properties, "CounterSinkDiameter", () => NativeHoleValue(hole.CounterSinkDiameter));
        ReadField(properties, "MinorDiameter", () => NativeHoleValue(hole.MinorDiameter));
        ReadField(properties, "MajorDiameter", () => NativeHoleValue(hole.MajorDiameter));
        ReadField(properties, "HoleDiameter", () => NativeHoleValue(hole.HoleDiameter));
        ReadField(properties, "ThruHoleDiameter", () => NativeHoleValue(hole.ThruHoleDiameter));
        ReadField(properties, "TapDrillDiameter", () => NativeHoleValue(hole.TapDrillDiameter));
        ReadField(properties, "ThruTapDrillDiameter", () => NativeHoleValue(hole.ThruTapDrillDiameter));
        ReadField(properties, "NearCounterSinkDiameter", () => NativeHoleValue(hole.NearCounterSinkDiameter));
        ReadField(properties, "MidCounterSinkDiameter", () => NativeHoleValue(hole.MidCounterSinkDiameter));
        ReadField(properties, "FarCounterSinkDiameter", () => NativeHoleValue(hole.FarCounterSinkDiameter));
        ReadField(properties, "ThreadDiameter", () => NativeHoleValue(hole.ThreadDiameter));
        ReadField(properties, "Depth", () => NativeHoleValue(hole.Depth));
        ReadField(properties, "CounterBoreDepth", () => NativeHoleValue(hole.CounterBoreDepth));
        ReadField(properties, "CounterDrillDepth", () => NativeHoleValue(hole.CounterDrillDepth));
        ReadField(properties, "HoleDepth", () => NativeHoleValue(hole.HoleDepth));
        ReadField(properties, "ThruHoleDepth", () => NativeHoleValue(hole.ThruHoleDepth));
        ReadField(properties, "TapDrillDepth", () => NativeHoleValue(hole.TapDrillDepth));
        ReadField(properties, "ThruTapDrillDepth", () => NativeHoleValue(hole.ThruTapDrillDepth));
        ReadField(properties, "ThreadDepth", () => NativeHoleValue(hole.ThreadDepth));
        ReadField(properties, "CounterDrillAngle", () => NativeHoleValue(hole.CounterDrillAngle));
        ReadField(properties, "CounterSinkAngle", () => NativeHoleValue(hole.CounterSinkAngle));
        ReadField(properties, "DrillAngle", () => NativeHoleValue(hole.DrillAngle));
        ReadField(properties, "NearCounterSinkAngle", () => NativeHoleValue(hole.NearCounterSinkAngle));
        ReadField(properties, "MidCounterSinkAngle", () => NativeHoleValue(hole.MidCounterSinkAngle));
        ReadField(properties, "FarCounterSinkAngle", () => NativeHoleValue(hole.FarCounterSinkAngle));
        ReadField(properties, "ThreadAngle", () => NativeHoleValue(hole.ThreadAngle));
        ReadField(properties, "HeadClearance", () => NativeHoleValue(hole.HeadClearance));
        ReadField(properties, "EndCondition", () => NativeHoleValue(hole.EndCondition));
        ReadField(properties, "Standard", () => NativeHoleStandardText(hole.Standard));
        ReadField(properties, "FastenerType", () => NativeHoleStandardText(hole.FastenerType));
        ReadField(properties, "FastenerSize", () => NativeHoleStandardText(hole.FastenerSize));
        ReadField(properties, "HeadClearanceType", () => NativeHoleValue(hole.HeadClearanceType));
        ReadField(properties, "CosmeticThreadType", () => NativeHoleValue(hole.CosmeticThreadType));
        ReadField(properties, "HoleFit", () => NativeHoleValue(hole.HoleFit));
        ReadField(properties, "OffsetDistance", () => NativeHoleValue(hole.OffsetDistance));
        ReadField(properties, "ThreadEndCondition", () => NativeHoleValue(hole.ThreadEndCondition));
        ReadField(properties, "TapType", () => NativeHoleValue(hole.TapType));
        ReadField(properties, "ReverseDirection", () => new JsonValue.Bool(hole.ReverseDirection));
        ReadField(properties, "ThreadClass", () => NativeHoleStandardText(hole.ThreadClass));
        ReadField(properties, "FeatureScope", () => new JsonValue.Bool(hole.FeatureScope));
        ReadField(properties, "AutoSelect", () => new JsonValue.Bool(hole.AutoSelect));
        ReadField(properties, "Standard2", () => NativeHoleValue(hole.Standard2));
        ReadField(properties, "FastenerType2", () => NativeHoleValue(hole.FastenerType2));
        ReadField(properties, "AssemblyFeatureScope", () => new JsonValue.Bool(hole.AssemblyFeatureScope));
        ReadField(properties, "AutoSelectComponents", () => new JsonValue.Bool(hole.AutoSelectComponents));
        ReadField(properties, "PropagateFeatureToParts", () =>
            new JsonValue.Bool(hole.PropagateFeatureToParts));
        ReadField(properties, "NearSideCounterSink", () => new JsonValue.Bool(hole.NearSideCounterSink));
        ReadField(properties, "FarSideCounterSink", () => new JsonValue.Bool(hole.FarSideCounterSink));
        ReadField(properties, "Length", () => NativeHoleValue(hole.Length));
        ReadField(properties, "UnderHeadCounterSink", () => new JsonValue.Bool(hole.UnderHeadCounterSink));
        ReadField(properties, "UnderHeadCounterSinkDiameter", () =>
            NativeHoleValue(hole.UnderHeadCounterSinkDiameter));
        ReadField(properties, "UnderHeadCounterSinkAngle", () => NativeHoleValue(hole.UnderHeadCounterSinkAngle));
        return properties;
    }

    /// <summary>
    /// Builds the name, type and persistent reference of a feature as a JSON object. A null feature
    /// throws NotSupportedException at once, before any field is read.
    /// </summary>
    private JsonValue.Object InspectionFeatureReference(IModelDoc2 doc, IFeature feature)
    {
        if (feature is null)
            throw new NotSupportedException("feature reference unavailable");
        JsonValue.Object reference = new();
        ReadField(reference, "name", () => S(feature.Name));
        ReadField(reference, "type", () => S(feature.GetTypeName2()));
        ReadField(reference, "persistent_reference", () =>
            InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(feature)));
        return reference;
    }

    /// <summary>
    /// Null becomes JSON null and a feature is described by InspectionFeatureReference. Any other
    /// object gets its persistent reference plus its geometry from EntityGeometry.
    /// </summary>
    private JsonValue PlaneReference(IModelDoc2 doc, object? reference)
    {
        if (reference is null)
            return new JsonValue.Null();
        if (reference is IFeature plane)
            return InspectionFeatureReference(doc, plane);
        JsonValue.Object result = new();
        ReadField(result, "persistent_reference", () =>
            InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(reference)));
        ReadField(result, "geometry", () => EntityGeometry(doc, reference));
        return result;
    }

    /// <summary>
    /// Returns the bodies selected by a Body-Delete feature and checks the reported count against
    /// the returned array. Any mismatch throws instead of returning a partial list. A count of 2
    /// with 3 objects fails, as do a negative count and any element that is not an IBody2. A count
    /// of 0 with an empty array passes and yields an empty array.
    /// </summary>
    private static IBody2[] DeleteBodySelection(IDeleteBodyFeatureData data)
    {
        int count = data.GetBodiesCount();
        object[] objects = SwCom.Objs(data.Bodies);
        if (count < 0 || objects.Length != count || objects.Any(value => value is not IBody2))
            throw new NotSupportedException("Body-Delete selected body count or type is incomplete");
        return objects.Cast<IBody2>().ToArray();
    }

    /// <summary>
    /// Two body handles count as the same body only when IsSame returns swObjectSame; any other
    /// result gives false.
    /// </summary>
    private bool SameInspectionBody(IBody2 a, IBody2 b) => _sw.IsSame(a, b) == (int)swObjectEquality.swObjectSame;

    /// <summary>
    /// Builds the evidence for one body that a Body-Delete feature removes, tagged with its state
    /// before that feature. The owner reference is added directly and not through ReadField, so an
    /// exception there, such as from a null owner, leaves this method.
    /// </summary>
    private JsonValue.Object DeleteBodyEvidence(
        IModelDoc2 doc, IFeature owner, IBody2 body)
    {
        JsonValue.Object evidence = new();
        evidence.Add("state", S("before_feature"));
        evidence.Add("context_feature", InspectionFeatureReference(doc, owner));
        ReadBodyRef(evidence, body);
        ReadField(evidence, "visible", () => new JsonValue.Bool(body.Visible));
        ReadField(evidence, "source_features", () => BodySourceFeatures(doc, body));
        ReadField(evidence, "member_segment_candidates", () =>
            BodyMemberSegmentCandidates(doc, owner, body));
        return evidence;
    }

    /// <summary>
    /// Adds a finished_body_partition entry to the definition of the last unsuppressed top-level
    /// feature, but only when every check passes; a failed check returns without writing anything.
    /// The owner must be a member-trim WeldCornerFeat with error code 0, a non-empty persistent
    /// reference and corner_type 4. Its unsuppressed descendants in features may only be error-free
    /// profile features.
    /// </summary>
    private void AppendFinishedTrimPartition(
        IModelDoc2 doc, List<KeyValuePair<Feature, JsonValue.Object>> topLevel,
        JsonValue.Array features)
    {
        KeyValuePair<Feature, JsonValue.Object>? publishedTerminal = null;
        // Picks the last unsuppressed entry in topLevel order. For A (unsuppressed), B
        // (suppressed) and C (unsuppressed), the terminal is C. An entry with null evidence, or
        // with a missing or non-boolean suppressed flag, ends the method.
        foreach (KeyValuePair<Feature, JsonValue.Object> candidate in topLevel)
        {
            if (candidate.Value is null || !candidate.Value.TryGet("suppressed", out JsonValue suppressedJson) ||
                suppressedJson is not JsonValue.Bool suppressed)
            {
                return;
            }
            if (!suppressed.Value)
                publishedTerminal = candidate;
        }
        if (!publishedTerminal.HasValue)
            return;
        Feature owner = publishedTerminal.Value.Key;
        JsonValue.Object ownerEvidence = publishedTerminal.Value.Value;
        // Every clause must hold for the owner to qualify. The variables persistent and definition
        // bound here are used again below, one for the identity check and the other as the object
        // that receives the new entry.
        if (ownerEvidence.Get("type").AsString() != "WeldCornerFeat" ||
            !ownerEvidence.TryGet("error_code", out JsonValue errorJson) ||
            errorJson is not JsonValue.Number error ||
            error.Value != 0 ||
            !ownerEvidence.TryGet("persistent_reference", out JsonValue referenceJson) ||
            referenceJson is not JsonValue.String persistent ||
            string.IsNullOrEmpty(persistent.Value) ||
            !ownerEvidence.TryGet("definition", out JsonValue definitionJson) ||
            definitionJson is not JsonValue.Object definition ||
            !definition.TryGet("definition_kind", out JsonValue kindJson) ||
            kindJson is not JsonValue.String kind ||
            kind.Value != "member_trim" ||
            !definition.TryGet("corner_type", out JsonValue kindValueJson) ||
            kindValueJson is not JsonValue.Number kindValueNumber ||
            kindValueNumber.Value != 4)
        {
            return;
        }
        // Collects the owner and all its descendants by name. A feature joins the set when its
        // parent_name is already in it, so a child is recognized only if its parent appears
        // earlier in features. A parent_name that is not a JSON string is ignored.
        var terminal = new HashSet<string>(StringComparer.Ordinal)
            { ownerEvidence.Get("name").AsString() };
        foreach (JsonValue.Object feature in features.Items.Cast<JsonValue.Object>())
        {
            if (feature.Get("parent_name") is JsonValue.String parent &&
                terminal.Contains(parent.Value))
            {
                // A descendant is added before its own checks, so a suppressed one is skipped
                // while its children still count as descendants. Each unsuppressed descendant must
                // be a ProfileFeature or 3DProfileFeature with error_code 0. A missing suppressed
                // flag, another type, or a missing or non-zero error code ends the method.
                terminal.Add(feature.Get("name").AsString());
                if (!feature.TryGet("suppressed", out JsonValue suppressedJson) ||
                    suppressedJson is not JsonValue.Bool suppressed)
                {
                    return;
                }
                if (suppressed.Value)
                    continue;
                string featureType = feature.Get("type").AsString();
                if (featureType != "ProfileFeature" && featureType != "3DProfileFeature")
                    return;
                if (feature.TryGet("error_code", out JsonValue descendantErrorJson) &&
                    descendantErrorJson is JsonValue.Number descendantError &&
                    descendantError.Value == 0)
                {
                    continue;
                }
                return;
            }
        }
        // The partition is written into the definition object taken from the owner's evidence.
        // Before it is built, the owner is described again. Its persistent reference must still
        // match the one recorded earlier, its type must still be WeldCornerFeat, and exactly one
        // entry in features may carry that reference. Otherwise NotSupportedException is thrown
        // inside ReadField; for example, two entries sharing the reference give a count of 2 and
        // fail.
        ReadField(definition, "finished_body_partition", () =>
        {
            JsonValue.Object current = InspectionFeatureReference(doc, owner);
            if (!current.TryGet("persistent_reference", out JsonValue currentReferenceJson) ||
                currentReferenceJson is not JsonValue.String currentReference ||
                currentReference.Value != persistent.Value ||
                !current.TryGet("type", out JsonValue currentTypeJson) ||
                currentTypeJson is not JsonValue.String currentType ||
                currentType.Value != "WeldCornerFeat" ||
                features.Items.Cast<JsonValue.Object>().Count(feature =>
                    feature.TryGet("persistent_reference", out JsonValue referenceJson) &&
                    referenceJson is JsonValue.String value && value.Value == persistent.Value) != 1)
            {
                throw new NotSupportedException(
                    "terminal trim feature identity is unavailable or ambiguous");
            }
            // Reached only after the identity checks, so FinishedTrimPartition receives the
            // freshly read reference of the confirmed owner.
            return FinishedTrimPartition(doc, owner, current);
        });
    }
}
