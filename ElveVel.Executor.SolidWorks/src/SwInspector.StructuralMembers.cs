/*
 * Turns SolidWorks structural-member, body, face and trim-boundary objects into JSON rows of
 * names, measurements and references, converting model lengths to millimetres. Each field is
 * filled through ReadField with a lambda, and several lambdas hand values on through captured
 * locals, so the fields must be read in the order written. Examples are the member feature passing
 * to its segments, the mass properties to the centroid, and the surface kind to its parameters.
 * COM arrays are checked as a whole before any row is built: one element of the wrong type raises
 * NotSupportedException for the entire list, never a partial result.
 */
namespace ElveVel.Executor.SolidWorks;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Core;
using global::SolidWorks.Interop.sldworks;
using global::SolidWorks.Interop.swconst;
using Array = ElveVel.Executor.Core.JsonValue.Array;
using Object = ElveVel.Executor.Core.JsonValue.Object;

public sealed partial class SwInspector
{
    Array MemberGroups(IModelDoc2 doc, object groups)
    {
        // Every element must be a member group before any row is built; with 2 of 5 elements
        // failing, the message reads "2 of 5 member groups are unavailable".
        var items = SwCom.Objs(groups);
        int failed = items.Count(item => item is not IStructuralMemberGroup);
        if (failed > 0) throw new NotSupportedException(failed + " of " + items.Length + " member groups are unavailable");
        var rows = new Array();
        foreach (IStructuralMemberGroup group in items.Cast<IStructuralMemberGroup>())
        {
            var row = new Object();
            ReadField(row, "segments", () => SegmentRefs(group.Segments));
            ReadField(row, "angle_radians", () => N(group.Angle));
            ReadField(row, "mirror_profile", () => new ElveVel.Executor.Core.JsonValue.Bool(group.MirrorProfile));
            ReadField(row, "mirror_profile_axis", () => N(group.MirrorProfileAxis));
            ReadField(row, "align_axis", () => N(group.AlignAxis));
            // An absent alignment vector gives JSON null rather than an error, so only a failing
            // geometry read marks this field unreadable.
            ReadField(row, "alignment_vector", () => group.AlignmentVector is object value ? EntityGeometry(doc, value) : new ElveVel.Executor.Core.JsonValue.Null() as ElveVel.Executor.Core.JsonValue);
            ReadField(row, "apply_corner_treatment", () => new ElveVel.Executor.Core.JsonValue.Bool(group.ApplyCornerTreatment));
            ReadField(row, "corner_treatment_type", () => N(group.CornerTreatmentType));
            // Gaps are scaled by MToMm, so a stored gap of 0.002 becomes 2 mm.
            ReadField(row, "gap_within_group_mm", () => N(group.GapWithinGroup * MToMm));
            ReadField(row, "gap_for_other_groups_mm", () => N(group.GapForOtherGroups * MToMm));
            ReadField(row, "merge_arc_segment_bodies", () => new ElveVel.Executor.Core.JsonValue.Bool(group.MergeArcSegmentBodies));
            ReadField(row, "miter_merge_condition", () => new ElveVel.Executor.Core.JsonValue.Bool(group.MiterMergeCondition));
            ReadField(row, "locate_profile_point", () => LocatePointRow(group.LocateProfilePoint));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// A missing profile point gives null; otherwise the point row is extended with the name of the
    /// sketch it lives in, and that lookup throws if the point has no sketch.
    /// </summary>
    JsonValue LocatePointRow(ISketchPoint? point)
    {
        if (point is null) return new ElveVel.Executor.Core.JsonValue.Null();
        ISketch sketch = OwningSketch(point);
        Object row = PointInfo(sketch, point);
        row.Add("sketch", S(SketchName(sketch)));
        return row;
    }

    /// <summary>
    /// Writes the segment id directly, so a failing SegmentId aborts the whole list, while the
    /// sketch name and 3D flag are separate guarded fields.
    /// </summary>
    Array SegmentRefs(object segments)
    {
        object[] items = SwCom.Objs(segments);
        int unavailable = items.Count(item => item is not ISketchSegment);
        if (unavailable > 0) throw new NotSupportedException(unavailable + " of " + items.Length + " segments are unavailable");
        var rows = new Array();
        foreach (ISketchSegment segment in items.Cast<ISketchSegment>())
        {
            var row = new Object();
            row.Add("id", S(SegmentId(segment)));
            ReadField(row, "sketch", () => S(SketchName(OwningSketch(segment))));
            ReadField(row, "is_3d", () => new ElveVel.Executor.Core.JsonValue.Bool(OwningSketch(segment).Is3D()));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Each row carries the shared body fields from ReadBodyRef plus the features that produced the
    /// body; the array is cast to IBody2 element by element, so a foreign element throws.
    /// </summary>
    Array BodyRefRows(IModelDoc2 doc, object[] bodies)
    {
        var rows = new Array();
        foreach (IBody2 body in bodies.Cast<IBody2>())
        {
            var row = new Object();
            ReadBodyRef(row, body);
            ReadField(row, "source_features", () => BodySourceFeatures(doc, body));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// The member lambda records in memberRead whether it finished, letting the segments field tell
    /// an unreadable member (error) apart from a body without a member (null).
    /// </summary>
    void ReadBodyRef(Object row, IBody2 body)
    {
        ReadField(row, "name", () => S(body.Name));
        IFeature? memberFeature = null;
        bool memberRead = false;
        ReadField(row, "member", () =>
        {
            memberFeature = MemberFeatureOf(body);
            memberRead = true;
            return memberFeature is not null ? S(memberFeature.Name) : new ElveVel.Executor.Core.JsonValue.Null() as ElveVel.Executor.Core.JsonValue;
        });
        ReadField(row, "segments", () =>
        {
            if (!memberRead) throw new NotSupportedException("member feature unavailable");
            if (memberFeature is null) return new ElveVel.Executor.Core.JsonValue.Null() as ElveVel.Executor.Core.JsonValue;
            if (memberFeature.GetDefinition() is not IStructuralMemberFeatureData data) throw new NotSupportedException("member feature definition unavailable");
            // The definition is asked for the sketch segments that produced this particular body,
            // so a member covering several segments reports only its own; an empty result becomes
            // null.
            object[] segments = SwCom.Objs(data.GetSketchSegments((Body2)body));
            return segments.Length > 0 ? SegmentRefs(segments) : new ElveVel.Executor.Core.JsonValue.Null() as ElveVel.Executor.Core.JsonValue;
        });
        double[]? mass = null;
        // values[3] is the volume and values[0..2] the centroid; multiplying by 1e9 converts cubic
        // metres to cubic millimetres, so 2.5e-6 becomes 2500.
        ReadField(row, "volume_mm3", () =>
        {
            double[] values = SwCom.Dbls(body.GetMassProperties(1));
            if (values.Length < 4) throw new NotSupportedException("mass properties incomplete");
            // mass is set only after the length check passes, so the centroid field throws
            // whenever the volume read failed.
            mass = values;
            return new ElveVel.Executor.Core.JsonValue.Number(Json.R6(values[3] * 1e9), false, false);
        });
        ReadField(row, "centroid_mm", () => mass is null ? throw new NotSupportedException("mass properties unavailable")
            : Vec3Json(new Vec3(mass[0] * MToMm, mass[1] * MToMm, mass[2] * MToMm)));
        ReadField(row, "bbox_mm", () => ExactBodyBox(body));
    }

    /// <summary>
    /// Returns the first feature on the body whose type name is "WeldMemberFeat", or null when none
    /// is found.
    /// </summary>
    static IFeature? MemberFeatureOf(IBody2 body)
    {
        foreach (object item in SwCom.Objs(body.GetFeatures()))
            if (item is IFeature feature && feature.GetTypeName2() == "WeldMemberFeat") return feature;
        return null;
    }

    // Exact body bounds: the extremum point along each axis in model coordinates,
    // as (minx, miny, minz, maxx, maxy, maxz) in mm. Every failure raises; nothing is omitted.
    static Array ExactBodyBox(IBody2 body)
    {
        // Starting values are the extreme doubles so any real coordinate replaces them; every one
        // of the six slots is overwritten or the method throws.
        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        for (int axis = 0; axis < 3; axis++)
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                double[] direction = new double[3];
                direction[axis] = sign;
                if (!body.GetExtremePoint(direction[0], direction[1], direction[2], out double x, out double y, out double z))
                    throw new NotSupportedException("GetExtremePoint failed for body " + body.Name);
                // Only the probed axis coordinate of the extreme point is kept; the other two are
                // discarded.
                double coordinate = (new[] { x, y, z })[axis] * MToMm;
                if (sign > 0) max[axis] = coordinate; else min[axis] = coordinate;
            }
        var array = new Array();
        // Output order is min x, y, z then max x, y, z, each rounded by Json.R6.
        foreach (double coordinate in min.Concat(max))
            array.Add(N(Json.R6(coordinate)));
        return array;
    }

    // One trimming boundary resolved to its identity, never a flat reference string.
    Object TrimBoundaryItem(IModelDoc2 doc, object item, IRefPlane? plane)
    {
        // Bodies and faces are tested before the plane, so a plane argument is only consulted when
        // the item is neither; in that case the item is expected to be a feature.
        if (item is IBody2 body)
        {
            var row = new Object();
            row.Add("kind", S("body"));
            ReadBodyRef(row, body);
            return row;
        }
        if (item is IFace2 face)
        {
            var row = new Object();
            row.Add("kind", S("face"));
            ReadField(row, "plane_params_m", () =>
            {
                ISurface surface = (ISurface)face.GetSurface();
                // Non-planar faces give null for the plane parameters rather than an error.
                return surface.IsPlane() ? Numbers(surface.PlaneParams, 1.0) as ElveVel.Executor.Core.JsonValue
                    : new ElveVel.Executor.Core.JsonValue.Null() as ElveVel.Executor.Core.JsonValue;
            });
            ReadField(row, "normal_model", () => Numbers(face.Normal, 1.0));
            ReadField(row, "body", () =>
            {
                // The owning body is described with the same fields as a directly referenced body,
                // nested under "body".
                if (face.GetBody() is not IBody2 owner) throw new NotSupportedException("boundary face has no body");
                var ownerRow = new Object();
                ReadBodyRef(ownerRow, owner);
                return ownerRow;
            });
            return row;
        }
        if (plane is not null)
        {
            var row = new Object();
            row.Add("kind", S("ref_plane"));
            row.Add("name", S(((IFeature)item).Name));
            ReadField(row, "feature_reference", () => InspectionFeatureReference(doc, (IFeature)item));
            ReadField(row, "plane_transform", () => Numbers(RefPlaneTransform(plane), 1.0));
            ReadField(row, "plane_params_m", () => RefPlaneParams(plane));
            return row;
        }
        // Anything not matching the three cases yields a row with only its kind, so callers still
        // get one entry per boundary.
        var unresolved = new Object();
        unresolved.Add("kind", S("unresolved"));
        return unresolved;
    }

    /// <summary>
    /// Non-features give null; a COMException while reading the specific feature is logged and also
    /// gives null, so the caller sees no plane instead of a failure.
    /// </summary>
    IRefPlane? BoundaryPlane(object item)
    {
        if (item is not IFeature feature) return null;
        try { return feature.GetSpecificFeature2() as IRefPlane; }
        catch (System.Runtime.InteropServices.COMException ex) { _log("trim boundary feature " + feature.Name + " has no readable specific feature: " + ex.Message); return null; }
    }

    // Each created face: its surface kind, the plane or cylinder parameters,
    // its area and the name of its owning body.
    Array CreatedFaceRows(IFeature owner)
    {
        object[] items = SwCom.Objs(owner.GetFaces());
        int unavailable = items.Count(item => item is not IFace2);
        if (unavailable > 0) throw new NotSupportedException(unavailable + " of " + items.Length + " created faces are unavailable");
        var rows = new Array();
        foreach (IFace2 face in items.Cast<IFace2>())
        {
            var row = new Object();
            // plane and cylinder are filled inside the kind lambda; if that read fails both stay
            // null and no parameter field is written.
            bool? plane = null;
            bool? cylinder = null;
            ReadField(row, "kind", () =>
            {
                ISurface surface = (ISurface)face.GetSurface();
                plane = surface.IsPlane();
                cylinder = surface.IsCylinder();
                // A surface reporting both kinds is labelled "plane", since that test comes first.
                return S(plane == true ? "plane" : cylinder == true ? "cylinder" : "other");
            });
            if (plane == true) ReadField(row, "plane_params_m", () => Numbers(((ISurface)face.GetSurface()).PlaneParams, 1.0));
            else if (cylinder == true) ReadField(row, "cylinder_params_m", () => Numbers(((ISurface)face.GetSurface()).CylinderParams, 1.0));
            // Area times 1e6 converts square metres to square millimetres, so 0.0004 becomes 400.
            ReadField(row, "area_mm2", () => new ElveVel.Executor.Core.JsonValue.Number(Json.R6(face.GetArea() * 1e6), false, false));
            ReadField(row, "body_name", () => S(((IBody2)face.GetBody()).Name));
            rows.Add(row);
        }
        return rows;
    }

    // Nearest distance between the created faces and the resolved boundary entities,
    // from IModelDoc2.ClosestDistance.
    JsonValue WeldGap(IModelDoc2 doc, IFeature owner, List<object?>? boundaryReferences)
    {
        object[] faces = SwCom.Objs(owner.GetFaces());
        // No created faces or an empty boundary list give null, whereas a missing list or a
        // non-face element throws.
        if (faces.Length == 0) return new ElveVel.Executor.Core.JsonValue.Null();
        if (faces.Any(item => item is not IFace2)) throw new NotSupportedException("created faces unavailable");
        if (boundaryReferences is null) throw new NotSupportedException("trimming boundary unavailable");
        if (boundaryReferences.Count == 0) return new ElveVel.Executor.Core.JsonValue.Null();
        double? best = null;
        foreach (object? reference in boundaryReferences)
        {
            SwWatchdog.BeatCurrent("weld gap of " + owner.Name);
            if (reference is null) throw new NotSupportedException("a boundary entity has no persistent reference");
            // Each boundary reference is resolved in the current document; any nonzero state or
            // null entity aborts the whole measurement.
            object? entity = doc.Extension.GetObjectByPersistReference3(reference, out int state);
            if (entity is null || state != 0) throw new NotSupportedException("a boundary entity is not in the finished part (persistent reference state " + state + ")");
            foreach (IFace2 face in faces.Cast<IFace2>())
            {
                // Every created face is measured against every boundary entity and the smallest is
                // kept: distances 0.0021 and 0.0005 scale to 2.1 and 0.5 mm, so 0.5 is returned.
                double value = doc.ClosestDistance(face, entity, out _, out _);
                if (double.IsNaN(value) || value < 0) throw new NotSupportedException("ClosestDistance found no solution between a created face and the boundary");
                double millimetres = Json.R6(value * MToMm);
                if (best is null || millimetres < best) best = millimetres;
            }
        }
        // best is non-null here because faces and references are both non-empty and every pair
        // either sets it or throws.
        return N((double)best!);
    }

    /// <summary>
    /// Besides returning the body rows, this writes hidden_solid_body_count onto root, so the
    /// caller's root object is changed as a side effect.
    /// </summary>
    Array SolidBodyRows(IModelDoc2 doc, Object root)
    {
        object[] bodies = AllSolidBodies(doc);
        var rows = new List<KeyValuePair<string, Object>>();
        int hidden = 0;
        int unread = 0;
        foreach (IBody2 body in bodies.Cast<IBody2>())
        {
            // The progress text counts from 1 using rows already built, e.g. "inspect solid body
            // 3/7" for the third body.
            SwWatchdog.BeatCurrent("inspect solid body " + (rows.Count + 1) + "/" + bodies.Length);
            var row = new Object();
            ReadBodyRef(row, body);
            bool? visible = null;
            ReadField(row, "visible", () =>
            {
                visible = body.Visible;
                return new ElveVel.Executor.Core.JsonValue.Bool(visible == true);
            });
            // Bodies whose visibility could not be read are counted as unread, not hidden; any
            // unread body makes the hidden count field fail instead of undercounting.
            if (visible is null) unread++; else if (visible == false) hidden++;
            // Rows without a readable string name sort under the empty key and therefore come
            // first.
            string key = row.TryGet("name", out JsonValue? name) && name is ElveVel.Executor.Core.JsonValue.String text ? text.Value : "";
            rows.Add(new KeyValuePair<string, Object>(key, row));
        }
        ReadField(root, "hidden_solid_body_count", () => unread > 0
            ? throw new NotSupportedException(unread + " of " + bodies.Length + " body visibilities are unavailable")
            : new ElveVel.Executor.Core.JsonValue.Number(hidden, true, false) as ElveVel.Executor.Core.JsonValue);
        var array = new Array();
        // Ordinal ordering by name keeps the output independent of culture; OrderBy is stable, so
        // equal names keep the order GetBodies2 gave.
        foreach (var pair in rows.OrderBy(r => r.Key, StringComparer.Ordinal))
            array.Add(pair.Value);
        return array;
    }

    static object[] AllSolidBodies(IModelDoc2 doc)
    {
        if (doc is not IPartDoc part) throw new NotSupportedException("solid bodies require a part document");
        // The false argument is passed to GetBodies2 alongside the solid-body type, and the result
        // is checked so every element is an IBody2.
        object[] all = SwCom.Objs(part.GetBodies2((int)swBodyType_e.swSolidBody, false));
        int unavailable = all.Count(item => item is not IBody2);
        if (unavailable > 0) throw new NotSupportedException(unavailable + " of " + all.Length + " solid bodies are unavailable");
        return all;
    }

    /// <summary>
    /// Missing sub-features give null; the type name is added only when withType is set.
    /// </summary>
    static JsonValue SubFeatureRow(IFeature? subFeature, bool withType)
    {
        if (subFeature is null) return new ElveVel.Executor.Core.JsonValue.Null();
        var row = new Object();
        row.Add("name", S(subFeature.Name));
        if (withType) row.Add("type", S(subFeature.GetTypeName2()));
        return row;
    }

    static IFeature? FirstSubFeature(IFeature feature, string type)
    {
        // Walks the sub-feature chain from the first link and returns the first whose type name
        // matches exactly, or null when the chain ends.
        for (var current = (IFeature?)feature.GetFirstSubFeature(); current is not null; current = (IFeature?)current.GetNextSubFeature())
            if (current.GetTypeName2() == type) return current;
        return null;
    }

    static ISketch OwningSketch(ISketchSegment segment)
        => (ISketch?)segment.GetSketch() ?? throw new NotSupportedException("segment has no owning sketch");

    static ISketch OwningSketch(ISketchPoint point)
        => (ISketch?)point.GetSketch() ?? throw new NotSupportedException("sketch point has no owning sketch");

    /// <summary>
    /// Reads the name by casting the sketch to IFeature.
    /// </summary>
    static string SketchName(ISketch sketch) => ((IFeature)sketch).Name;

    static JsonValue.Number W3N(double value)
    {
        // NaN and infinities are rejected so that only finite numbers reach the JSON.
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new NotSupportedException("native 3D value is nonfinite");
        return new JsonValue.Number(value, false, true);
    }

    static JsonValue.Array W3Numbers(IEnumerable<double> values)
    {
        var array = new Array(); foreach (double value in values) array.Add(W3N(value)); return array;
    }

    static JsonValue.Array W3Gaps(IEnumerable<string> values)
    {
        // Duplicates are dropped, keeping each string once at its first position.
        var array = new Array(); foreach (string value in values.Distinct()) array.Add(S(value)); return array;
    }

    byte[] Wizard3DReference(IModelDoc2 doc, object entity)
    {
        // The reference must exist and be non-empty before the round trip is attempted.
        if (doc.Extension.GetPersistReference3(entity) is not byte[] first || first.Length == 0)
            throw new NotSupportedException("native 3D persistent reference is absent");
        object? resolved = doc.Extension.GetObjectByPersistReference3(first, out int state);
        byte[]? second = resolved is null ? null : doc.Extension.GetPersistReference3(resolved) as byte[];
        // The reference is accepted only if it resolves with state 0 and re-encodes to
        // byte-identical bytes that IsSamePersistentID also reports as the same (1); otherwise it
        // throws.
        if (state != 0 || second is null || !first.SequenceEqual(second) ||
            doc.Extension.IsSamePersistentID(first, second) != 1)
            throw new NotSupportedException("native 3D persistent reference does not resolve to the same entity");
        return first;
    }
}
