/*
 * Checks that the SolidWorks objects behind an Advanced Hole feature (its owned subfeatures, its
 * locating sketch and that sketch's points) have persistent references that resolve back to the
 * same object, and turns what it finds into JSON evidence. AdvancedLocatorReference is the shared
 * round-trip check. AdvancedHoleOwnedLocator runs it on the owner and on every subfeature, picks
 * the single point-only child sketch, and returns per-point tuples through its out list.
 * AdvancedHoleNativeElements reads hole element arrays field by field, adding type-specific
 * fields, and ReadArcWireIf3D adds arc wire evidence for 3D sketches. Failed checks throw
 * NotSupportedException with a message of key=value pairs joined by "; ".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwInspector
{
    /// <summary>
    /// Takes the point's persistent reference, resolves it back, and re-takes the reference of the
    /// resolved point. It succeeds only if all of these hold: the state is Ok, the two references
    /// match byte for byte, IsSamePersistentID returns 1, IsSame returns 1 or 0, PointId is
    /// unchanged, and both the original and the resolved point sit in expectedSketch. In the
    /// checks, -1 marks a comparison that was skipped because nothing resolved to a sketch point.
    /// </summary>
    JsonValue.Object AdvancedShapeEndpointIdentity(IModelDoc2 doc, ISketchPoint point, ISketch expectedSketch)
    {
        byte[] reference = doc.Extension.GetPersistReference3(point) as byte[];
        // An empty reference or a null expectedSketch is rejected before any lookup, so the later
        // code always has a non-empty reference to resolve.
        if (reference == null || reference.Length == 0 || expectedSketch == null) throw new NotSupportedException("native solved endpoint persistent identity is absent");
        int state;
        object replay = doc.Extension.GetObjectByPersistReference3(reference, out state);
        ISketchPoint replayedPoint = replay as ISketchPoint;
        byte[] replayReference = replayedPoint == null ? null : doc.Extension.GetPersistReference3(replayedPoint) as byte[];
        int persistentSame = replayReference == null ? -1 : doc.Extension.IsSamePersistentID(reference, replayReference);
        int nativeSame = replayedPoint == null ? -1 : _sw.IsSame(point, replayedPoint);
        string pointId = PointId(point);
        string replayedId = replayedPoint == null ? null : PointId(replayedPoint);
        int sameParent = _sw.IsSame(point.GetSketch(), expectedSketch);
        int replayParent = replayedPoint == null ? -1 : _sw.IsSame(replayedPoint.GetSketch(), expectedSketch);
        // IsSame may return 0 and still pass, so proof of identity rests on the persistent-ID
        // test, the matching bytes and PointId. The raw IsSame value is still reported as
        // native_object_equality.
        if (state != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || replayReference == null ||
            !Enumerable.SequenceEqual(reference, replayReference) || persistentSame != 1 ||
            (nativeSame != 1 && nativeSame != 0) || pointId != replayedId || sameParent != 1 || replayParent != 1)
            throw new NotSupportedException("native solved endpoint semantic identity unproved; resolution_state=" + state +
                "; reference_replay_same=" + (replayReference != null && Enumerable.SequenceEqual(reference, replayReference)).ToString().ToLowerInvariant() +
                "; entity_kind=sketch_point; persistent_id_same=" + persistentSame + "; native_is_same=" + nativeSame + "; point_id=" + pointId +
                "; resolved_point_id=" + (replayedId ?? "absent") + "; original_parent_sketch_is_same=" + sameParent +
                "; resolved_parent_sketch_is_same=" + replayParent);
        // The fixed true flags reflect that this point is reached only after every check above has
        // passed.
        return new JsonValue.Object {
            { "id", S(pointId) },
            { "persistent_reference", InspectionEvidence.PersistentReference(reference) },
            { "persistent_reference_roundtrip", new JsonValue.Bool(true) },
            { "sketch_identity", new JsonValue.Bool(true) },
            { "identity_basis", S("native_persistent_id_and_point_sketch_identity") },
            { "native_object_equality", N(nativeSame) },
            { "persistent_id_equality", N(persistentSame) },
            { "resolved_point_id", S(replayedId) },
            { "resolved_sketch_identity", new JsonValue.Bool(true) }
        };
    }
    /// <summary>
    /// Returns the entity's persistent reference only after it resolves with state Ok,
    /// re-references to identical bytes, and IsSame returns exactly 1. Callers use the returned
    /// bytes as the identity key. A null entity is treated as a missing reference.
    /// expectedPointSketch only feeds the failure message, where it shows whether a resolved point
    /// sits in that sketch.
    /// </summary>
    byte[] AdvancedLocatorReference(IModelDoc2 doc, object entity, ISketch expectedPointSketch = null)
    {
        byte[] reference = entity == null ? null : doc.Extension.GetPersistReference3(entity) as byte[];
        if (reference == null || reference.Length == 0) throw new NotSupportedException("native Advanced Hole locator persistent identity is absent");
        object replay = doc.Extension.GetObjectByPersistReference3(reference, out int state);
        byte[] replayed = replay == null ? null : doc.Extension.GetPersistReference3(replay) as byte[];
        bool replayMatches = replayed != null && Enumerable.SequenceEqual(reference, replayed);
        int? nativeSame = null;
        string sameFrameHRESULT = null;
        if (replay != null) {
            // A COMException from IsSame is kept as an 8-digit hex HRESULT. nativeSame then stays
            // null, and null != 1, so the check below fails.
            try { nativeSame = _sw.IsSame(entity, replay); } catch (COMException exception) { sameFrameHRESULT = exception.HResult.ToString("X8"); }
        }
        // The failure path gathers extra diagnostics. Each probe has its own try/catch, so a
        // second COM error becomes "unavailable_hresult_XXXXXXXX" text and the message describing
        // the original mismatch is still thrown.
        if (state != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || !replayMatches || nativeSame != 1) {
            string kind = entity is ISketchPoint ? "sketch_point" : entity is ISketchSegment ? "sketch_segment" : entity is IFeature ? "feature" : "other";
            string pointId = "not_applicable";
            if (entity is ISketchPoint sourcePoint) {
                try { pointId = PointId(sourcePoint); } catch (Exception exception) { pointId = "unavailable_hresult_" + exception.HResult.ToString("X8"); }
            }
            string persistentIdMatch = "not_available";
            string replayPointTypeId = "not_applicable", pointIdMatch = "not_applicable", parentMatch = "not_available";
            if (replayed != null) {
                try { persistentIdMatch = doc.Extension.IsSamePersistentID(reference, replayed).ToString(CultureInfo.InvariantCulture); }
                catch (Exception exception) { persistentIdMatch = "unavailable_hresult_" + exception.HResult.ToString("X8"); }
            }
            if (replay is ISketchPoint replayPoint) {
                // pointIdMatch is set only if PointId succeeds. It compares against the source
                // text, which may itself be "not_applicable" or an unavailable marker, so two
                // unreadable ids never compare as a plain match.
                try { replayPointTypeId = PointId(replayPoint); pointIdMatch = (replayPointTypeId == pointId).ToString().ToLowerInvariant(); }
                catch (Exception exception) { replayPointTypeId = "unavailable_hresult_" + exception.HResult.ToString("X8"); }
                if (expectedPointSketch != null) {
                    try { parentMatch = _sw.IsSame(replayPoint.GetSketch(), expectedPointSketch).ToString(CultureInfo.InvariantCulture); }
                    catch (Exception exception) { parentMatch = "unavailable_hresult_" + exception.HResult.ToString("X8"); }
                }
            }
            // reference.Length needs no null guard here because the check at the top of the method
            // already rejected a null or empty reference.
            throw new NotSupportedException("native owned-hole persistent identity does not round-trip to the same object; resolution_state=" + state +
                "; reference_replay_same=" + replayMatches.ToString().ToLowerInvariant() + "; native_is_same=" + (nativeSame.HasValue ? nativeSame.Value.ToString(CultureInfo.InvariantCulture) : "not_resolved") +
                "; native_is_same_hresult=" + (sameFrameHRESULT ?? "none") +
                "; entity_kind=" + kind + "; point_id=" + pointId + "; reference_length=" + reference.Length + "; replay_length=" + (replayed == null ? 0 : replayed.Length) +
                "; persistent_id_same=" + persistentIdMatch + "; resolved_entity_kind=" + (replay is ISketchPoint ? "sketch_point" : replay is IFeature ? "feature" : "other") +
                "; resolved_point_id=" + replayPointTypeId + "; point_ids_same=" + pointIdMatch + "; resolved_parent_sketch_is_same=" + parentMatch);
        }
        return reference;
    }
    /// <summary>
    /// Requires the owner and every subfeature to pass the round-trip check, and requires exactly
    /// one subfeature to be a point-only sketch. Each of that sketch's type-1 points becomes a
    /// tuple of its JSON row, its persistent reference, the sketch feature's reference and its
    /// PointId. retained is created first so the out parameter is assigned before any check can
    /// throw.
    /// </summary>
    JsonValue.Object AdvancedHoleOwnedLocator(IModelDoc2 doc, IFeature owner,
        out List<Tuple<JsonValue.Object, byte[], byte[], string>> retained) {
        retained = new List<Tuple<JsonValue.Object, byte[], byte[], string>>();
        // Run only as a gate: the owner's reference is discarded, but a failed round trip throws
        // here before the children are walked.
        AdvancedLocatorReference(doc, owner);
        IFeature sketchFeature = null;
        ISketch sketch = null;
        ISketchPoint[] points = null;
        byte[] sketchFeatureReference = null;
        var childIdentities = new HashSet<string>(StringComparer.Ordinal);
        for (var child = owner.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature) {
            byte[] childReference = AdvancedLocatorReference(doc, child);
            // Child identities are compared as ordinal Base64 strings of the reference bytes. A
            // repeated child throws. Once 10000 children are stored, the next one throws too, so
            // the 10001st child is never accepted.
            if (childIdentities.Count >= 10000 || !childIdentities.Add(Convert.ToBase64String(childReference))) throw new NotSupportedException("native Advanced Hole owned subfeature identities repeat or exceed the capture bound");
            // A child that is not a sketch, or has any segment, is skipped rather than rejected.
            if (!(child.GetSpecificFeature2() is ISketch candidateSketch) || SwCom.Objs(candidateSketch.GetSketchSegments()).Length != 0) continue;
            object[] candidateValues = SwCom.Objs(candidateSketch.GetSketchPoints());
            if (candidateValues.Length > 10000 || candidateValues.Any(point => !(point is ISketchPoint)))
                throw new NotSupportedException("native Advanced Hole locator point census is unreadable or exceeds the capture bound");
            var candidatePoints = candidateValues.Cast<ISketchPoint>().ToArray();
            // A point whose Type is not 1, 8 or 10 rejects the whole owner. After that, only
            // type-1 points count, so a sketch holding only types 8 and 10 is skipped as a
            // candidate.
            if (candidatePoints.Any(point => point.Type != 1 &&
                point.Type != 8 &&
                point.Type != 10)) throw new NotSupportedException("native Advanced Hole point-only child contains an unqualified native point type");
            candidatePoints = candidatePoints.Where(point => point.Type == 1).ToArray();
            if (candidatePoints.Length == 0) continue;
            // Block instances, text segments and pictures are checked only once a sketch has at
            // least one type-1 point. Any of them throws instead of skipping the sketch.
            if (candidateSketch.GetSketchBlockInstanceCount() != 0 || SwCom.Objs(candidateSketch.GetSketchTextSegments()).Length != 0 ||
                candidateSketch.GetSketchPictureCount() != 0) throw new NotSupportedException("native Advanced Hole locator is not an actual point-only sketch");
            // A second qualifying sketch throws instead of keeping the first, so the locator is
            // never ambiguous.
            if (sketch != null) throw new NotSupportedException("native Advanced Hole has multiple owned point-only locating sketch candidates");
            sketchFeature = child; sketch = candidateSketch; points = candidatePoints; sketchFeatureReference = childReference;
        }
        if (sketch == null) throw new NotSupportedException("native Advanced Hole has no unique owned point-only locating sketch under selection access");
        // One host description is computed once and shared by every point row.
        var sketchHost = SketchNativeHost(doc, sketch, owner);
        var retainedReferences = new HashSet<string>(StringComparer.Ordinal);
        var retainedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var point in points) {
            // The parent is checked again per point, so every retained point is proven to belong
            // to the chosen sketch object.
            if (_sw.IsSame(point.GetSketch(), sketch) != 1) throw new NotSupportedException("native Advanced Hole locating point belongs to a different sketch object");
            var before = AdvancedOwnedLocatorPointIdentity(doc, point, sketch);
            byte[] reference = doc.Extension.GetPersistReference3(point) as byte[];
            string id = PointId(point);
            // Duplicate reference bytes or duplicate PointIds both throw. The two sets are checked
            // separately, so two points with distinct references still fail if their ids collide.
            if (!retainedReferences.Add(Convert.ToBase64String(reference)) || !retainedIds.Add(id))
                throw new NotSupportedException("native Advanced Hole locating point identities are duplicated");
            retained.Add(Tuple.Create(new JsonValue.Object {
                { "sketch_feature_name", S(sketchFeature.Name) },
                { "sketch_feature_persistent_reference", InspectionEvidence.PersistentReference(sketchFeatureReference) },
                { "persistent_reference", InspectionEvidence.PersistentReference(reference) },
                { "persistent_reference_roundtrip", new JsonValue.Bool(true) }, { "sketch_reference_roundtrip", new JsonValue.Bool(true) },
                { "sketch_host", sketchHost },
                { "point_identity_before", before }
            }, reference, sketchFeatureReference, id));
        }
        // segment_count is fixed at 0 because only segment-free sketches are chosen.
        // non_origin_point_count equals the number of type-1 points kept, for example 3 rows gives
        // 3.
        return new JsonValue.Object { { "state", S("before_feature") }, { "context_feature", NativeSketchFeatureIdentity(doc, owner) },
            { "sketch_feature", NativeSketchFeatureIdentity(doc, sketchFeature) }, { "ownership_basis", S("native_owned_subfeature_and_point_sketch_identity") },
            { "segment_count", N(0) }, { "non_origin_point_count", N(retained.Count) }, { "sketch_reference_roundtrip", new JsonValue.Bool(true) } };
    }
    /// <summary>
    /// Converts each element into a JSON row of shared fields, plus the fields for its element
    /// type. An array item that is not IAdvancedHoleElementData throws for the whole array. The row
    /// index is taken from the result count, which matches the loop index because each element is
    /// either added or aborts the method.
    /// </summary>
    internal JsonValue.Array AdvancedHoleNativeElements(IModelDoc2 doc, object values) {
        var result = new JsonValue.Array();
        object[] objects = SwCom.Objs(values);
        for (int index = 0; index < objects.Length; index++) {
            var element = objects[index];
            var row = new JsonValue.Object { { "index", N(result.Items.Count) } };
            var data = element as IAdvancedHoleElementData;
            if (data == null) throw new NotSupportedException("native Advanced Hole array contains an unreadable element interface");
            int kind = -1;
            // kind is filled only when this getter runs and returns. If it does not, kind stays -1
            // and the switch below takes the default branch.
            ReadField(row, "ElementType", () => { kind = data.ElementType; return N(kind); });
            ReadField(row, "Orientation", () => NativeHoleNumber(data.Orientation));
            ReadField(row, "Standard", () => NativeHoleNumber(data.Standard));
            ReadField(row, "FastenerType", () => NativeHoleNumber(data.FastenerType));
            ReadField(row, "Size", () => AdvancedHoleNativeText(data.Size));
            ReadField(row, "Diameter", () => NativeHoleNumber(data.Diameter));
            ReadField(row, "DiameterOverride", () => new JsonValue.Bool(data.DiameterOverride));
            ReadField(row, "EndCondition", () => NativeHoleNumber(data.EndCondition));
            ReadField(row, "BlindDepth", () => NativeHoleNumber(data.BlindDepth));
            ReadField(row, "OffsetDistance", () => NativeHoleNumber(data.OffsetDistance));
            ReadField(row, "OffsetReverseDirection", () => new JsonValue.Bool(data.OffsetReverseDirection));
            ReadField(row, "CalloutString", () => AdvancedHoleNativeText(data.CalloutString));
            ReadField(row, "SelectionEntity", () => AdvancedHoleSelection(doc, data.SelectionEntity));
            // Each branch casts the element to the interface for its type inside the getters, so a
            // failed cast happens within that field's read.
            switch (kind) {
            case (int)swAdvancedHoleElementType_e.swAdvancedHoleElementType_Counterbore:
                ReadField(row, "EndConditionOverride", () => new JsonValue.Bool(((ICounterboreElementData)element).EndConditionOverride));
                ReadField(row, "UseStandardDepth", () => new JsonValue.Bool(((ICounterboreElementData)element).UseStandardDepth));
                break;
            case (int)swAdvancedHoleElementType_e.swAdvancedHoleElementType_CounterSink:
                ReadField(row, "EndConditionOverride", () => new JsonValue.Bool(((ICountersinkElementData)element).EndConditionOverride));
                ReadField(row, "Angle", () => NativeHoleNumber(((ICountersinkElementData)element).Angle));
                ReadField(row, "AngleOverride", () => new JsonValue.Bool(((ICountersinkElementData)element).AngleOverride));
                ReadField(row, "UseStandardDepth", () => new JsonValue.Bool(((ICountersinkElementData)element).UseStandardDepth));
                break;
            case (int)swAdvancedHoleElementType_e.swAdvancedHoleElementType_Straight:
                ReadField(row, "FitType", () => NativeHoleNumber(((IStraightElementData)element).FitType));
                ReadField(row, "ClassificationType", () => NativeHoleNumber(((IStraightElementData)element).ClassificationType));
                ReadField(row, "HoleFit", () => AdvancedHoleNativeText(((IStraightElementData)element).HoleFit));
                ReadField(row, "ShaftFit", () => AdvancedHoleNativeText(((IStraightElementData)element).ShaftFit));
                ReadField(row, "Filter", () => NativeHoleNumber(((IStraightElementData)element).Filter));
                ReadField(row, "EndShape", () => NativeHoleNumber(((IStraightElementData)element).EndShape));
                ReadField(row, "DrillPointAngleOverride", () => new JsonValue.Bool(((IStraightElementData)element).DrillPointAngleOverride));
                ReadField(row, "DrillPointAngle", () => NativeHoleNumber(((IStraightElementData)element).DrillPointAngle));
                break;
            case (int)swAdvancedHoleElementType_e.swAdvancedHoleElementType_StraightTap:
                ReadField(row, "CustomSizing", () => NativeHoleNumber(((IStraightTapElementData)element).CustomSizing));
                ReadField(row, "ThreadClass", () => NativeHoleNumber(((IStraightTapElementData)element).ThreadClass));
                ReadField(row, "ThreadClassOverride", () => new JsonValue.Bool(((IStraightTapElementData)element).ThreadClassOverride));
                ReadField(row, "EndShape", () => NativeHoleNumber(((IStraightTapElementData)element).EndShape));
                ReadField(row, "DrillPointAngleOverride", () => new JsonValue.Bool(((IStraightTapElementData)element).DrillPointAngleOverride));
                ReadField(row, "DrillPointAngle", () => NativeHoleNumber(((IStraightTapElementData)element).DrillPointAngle));
                ReadField(row, "Equation", () => NativeHoleNumber(((IStraightTapElementData)element).Equation));
                break;
            case (int)swAdvancedHoleElementType_e.swAdvancedHoleElementType_TaperTap:
                ReadField(row, "CustomSizing", () => NativeHoleNumber(((ITaperedTapElementData)element).CustomSizing));
                ReadField(row, "EndConditionOverride", () => new JsonValue.Bool(((ITaperedTapElementData)element).EndConditionOverride));
                ReadField(row, "ThreadClass", () => NativeHoleNumber(((ITaperedTapElementData)element).ThreadClass));
                ReadField(row, "ThreadClassOverride", () => new JsonValue.Bool(((ITaperedTapElementData)element).ThreadClassOverride));
                ReadField(row, "UseStandardDepth", () => new JsonValue.Bool(((ITaperedTapElementData)element).UseStandardDepth));
                break;
            default:
                // Unknown or unread types get a specific_properties field whose getter always
                // throws NotSupportedException.
                ReadField(row, "specific_properties", () => { throw new NotSupportedException("native Advanced Hole element type is unavailable or unrecognized"); });
                break;
            }
            result.Add(row);
        }
        return result;
    }
    /// <summary>
    /// Adds wire_arc only for 3D sketches and adds nothing for 2D ones. If Is3D fails with a COM,
    /// cast or not-supported exception, that exception is rethrown inside a wire_arc getter instead
    /// of escaping here. Other exception types propagate to the caller.
    /// </summary>
    void ReadArcWireIf3D(ISketch sketch, ISketchSegment segment, JsonValue.Object row) {
        bool is3D = false; Exception unavailable = null;
        try { is3D = sketch.Is3D(); } catch (Exception exception) when (exception is COMException || exception is InvalidCastException || exception is NotSupportedException) { unavailable = exception; }
        if (unavailable != null) ReadField(row, "wire_arc", () => { throw unavailable; });
        else if (is3D) ReadField(row, "wire_arc", () => ArcWireEvidence(sketch, segment));
    }
}
