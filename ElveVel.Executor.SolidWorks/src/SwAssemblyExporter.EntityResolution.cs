/*
 * Resolves mate entity references into assembly-level SolidWorks objects and adds value mates
 * through the AddMate5 call. ResolveMateEntities turns each reference into one of several things:
 * a component, a part edge, face, vertex or sketch entity mapped into the assembly with
 * GetCorresponding, a component's reference feature, or an assembly datum. TryAddLegacyValueMate
 * then selects two of those entities and creates the mate. Assembly datums are first matched
 * against existing reference planes, axes and points within 0.01 mm, and otherwise drawn as hidden
 * 3D-sketch lines or points. Three dictionaries keyed by the datum's interface name cache the
 * results, so a datum shared by several mates is built once. Inputs are in millimetres and the
 * SolidWorks API works in metres, hence the repeated factors of 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwAssemblyExporter
{
    /// <summary>
    /// Creates one mate from entities[0] and entities[1], so entities must hold at least two items.
    /// Because AddMate5 hands back a Mate2 rather than a feature, the new feature is found by
    /// comparing mate subfeature names before and after the call. On success created is the renamed
    /// feature. On any failure created is null, failure holds the reason, and every feature the
    /// call produced has been deleted.
    /// </summary>
    private bool TryAddLegacyValueMate(IAssemblyDoc asm, string title,
        Dictionary<string, IComponent2> components, AssemblyMateFeature feature, object[] entities,
        string featName, double[]? pickPoints, int alignment, double nativeAngleDegrees,
        bool angleSupplement, bool flipDistance, out IFeature? created, out string? failure)
    {
        created = null;
        failure = null;
        IModelDoc2 doc = (IModelDoc2)asm;
        // Snapshot of existing mate names, compared case-insensitively, so the set difference
        // after AddMate5 isolates what the call added.
        var before = new HashSet<string>(
            MateSubfeatures(doc).Select(mate => mate.Name),
            StringComparer.OrdinalIgnoreCase);
        doc.ClearSelection2(true);

        // Both entities are selected with mark 1 after the selection is cleared; if either cannot
        // be selected nothing has been created yet, so there is nothing to undo.
        if (!SelectEntity(asm, title, components, feature.A, entities[0], 1, pickPoints, 0) ||
            !SelectEntity(asm, title, components, feature.B, entities[1], 1, pickPoints, 3)) {
            failure = "AddMate5 entities could not be selected";
            return false;
        }

        // Starts as the unknown-error code rather than NoError, so a status that is never written
        // still counts as a failure below.
        int status = (int)swAddMateError_e.swAddMateError_ErrorUknown;
        // Millimetres to metres; a missing distance becomes 0. Without a min or max, both limits
        // equal the distance, e.g. 25 mm gives 0.025 for value, upper and lower.
        double distance = feature.DistanceMm.GetValueOrDefault() / 1000.0;
        double distanceUpper = feature.DistanceMaxMm.HasValue
            ? feature.DistanceMaxMm.Value / 1000.0 : distance;
        double distanceLower = feature.DistanceMinMm.HasValue
            ? feature.DistanceMinMm.Value / 1000.0 : distance;
        // Angles are passed in radians, e.g. 90 degrees becomes about 1.5708. Upper and lower
        // limits equal the angle unless an angle mate carries AngleMinDeg, in which case
        // NativeAngleLimits overwrites both limits.
        double angle = DegreesToRadians(nativeAngleDegrees);
        double angleUpper = angle;
        double angleLower = angle;
        if (feature.Type == "angle" && feature.AngleMinDeg.HasValue)
            NativeAngleLimits(feature, angleSupplement, out angleLower, out angleUpper);
        // The flip flag only takes effect for distance mates; other mate types always pass false.
        bool flip = flipDistance && feature.Type == "distance";
        // AddMate5 runs through SwCom.Call with up to six tries.
        var mate = SwCom.Call(() => (Mate2?)asm.AddMate5(MateTypeOf(feature.Type), alignment, flip,
                distance, distanceUpper, distanceLower, 1.0, 1.0, angle, angleUpper, angleLower,
                false, false, 0, out status),
            $"AddMate5({feature.Type})", _log, tries: 6);
        // New mates are those whose names were not present before the call.
        var created2 = MateSubfeatures(doc).Where(candidate => !before.Contains(candidate.Name)).ToList();
        // Exactly one new mate is required. Zero new mates, more than one, a null return or a
        // non-zero status are all treated as failure, and every new feature is removed so the
        // assembly tree is left as it was.
        if (mate is null || status != (int)swAddMateError_e.swAddMateError_NoError || created2.Count != 1) {
            foreach (var leftover in created2) DeleteFeature(doc, leftover);
            failure = $"AddMate5 failed (status {status}, new features {created2.Count}){JournalBlockNote()}";
            return false;
        }
        created = created2[0];
        // The name is read back and compared exactly. If the assignment did not take, the mate is
        // deleted rather than left in the tree under another name.
        created.Name = featName;
        if (!string.Equals(created.Name, featName, StringComparison.Ordinal)) {
            DeleteFeature(doc, created);
            created = null;
            failure = "AddMate5 mate rename failed";
            return false;
        }
        return true;
    }

    /// <summary>Walks top-level mate groups' subfeatures.</summary>
    private static List<IFeature> MateSubfeatures(IModelDoc2 doc)
    {
        // Only top-level features of type MateGroup are searched, one level deep, and results come
        // back in tree order. An assembly without mates gives an empty list.
        var results = new List<IFeature>();
        var candidate = doc.FirstFeature() as IFeature;
        while (candidate is not null) {
            if (candidate.GetTypeName2() == "MateGroup") {
                var sub = candidate.GetFirstSubFeature() as IFeature;
                while (sub is not null) {
                    results.Add(sub);
                    sub = sub.GetNextSubFeature() as IFeature;
                }
            }
            candidate = candidate.GetNextFeature() as IFeature;
        }
        return results;
    }

    /// <summary>
    /// A concentric mate between two bare axes becomes a coincident mate. The rule applies only
    /// when neither side has a face or edge and LockRotation is not true; any other feature is
    /// returned unchanged. The copy carries only Type, A, B and Align, so distance and angle fields
    /// fall back to their defaults.
    /// </summary>
    private static AssemblyMateFeature NativeCompatibleMateFeature(AssemblyMateFeature feature)
    {
        if (feature.Type != "concentric" ||
            feature.A.Entity != "axis" ||
            feature.B.Entity != "axis" ||
            feature.LockRotation == true ||
            feature.A.Face is not null ||
            feature.B.Face is not null ||
            feature.A.Edge is not null ||
            feature.B.Edge is not null)
            return feature;

        return new AssemblyMateFeature {
            Type = "coincident",
            A = feature.A,
            B = feature.B,
            Align = feature.Align,
        };
    }

    /// <summary>
    /// Resolves entity references in the order feature.Entities() yields them, so entities[0] and
    /// entities[1] line up with the references the caller selects. It stops at the first reference
    /// that fails, with failure set and entities left null.
    /// </summary>
    private bool ResolveMateEntities(IAssemblyDoc asm, string title,
        Dictionary<string, IComponent2> components, AssemblyMateFeature feature,
        out object[] entities, out string? failure)
    {
        entities = null!;
        failure = null;
        var resolved = new List<object>();
        foreach (var ent in feature.Entities()) {
            object? source;
            if (ent.Datum is not null) {
                // The assembly's own copy of the part's datum; cached per datum id so a datum
                // shared by several mates is created once and the mates reference one feature.
                if (ent.Entity == "axis" &&
                    _assemblyDatumLines.TryGetValue(ent.Interface, out var existingLine)) {
                    // A line drawn earlier for this datum is reused, so the mate attaches to that
                    // sketch segment rather than to a new feature.
                    resolved.Add(existingLine);
                    continue;
                }
                if (ent.Entity == "point" &&
                    _assemblyDatumPoints.TryGetValue(ent.Interface, out var existingPoint)) {
                    resolved.Add(existingPoint);
                    continue;
                }
                // Cache miss: find a matching assembly datum or create one. Creating an axis or
                // point also fills the line or point cache, which the next checks read.
                var datum = AssemblyDatumOf(asm, ent, out failure);
                if (datum is null) return false;
                // A drawn sketch line or point is preferred over its sketch feature. An existing
                // assembly axis, which is not in the line cache, is used as the feature itself. An
                // existing point is used through its GetSpecificFeature2 object, and a plane
                // always as the feature.
                if (ent.Entity == "axis" &&
                    _assemblyDatumLines.TryGetValue(ent.Interface, out var line))
                    resolved.Add(line);
                else if (ent.Entity == "point" &&
                    _assemblyDatumPoints.TryGetValue(ent.Interface, out var point))
                    resolved.Add(point);
                else resolved.Add(ent.Entity == "point"
                    ? datum.GetSpecificFeature2() : datum);
                continue;
            }
            // All non-datum references need their component; MateComponent supplies it or a
            // failure message.
            if (!MateComponent(components, ent, out var comp, out failure)) return false;
            if (ent.Entity == "component")
                resolved.Add(comp!);
            else if (ent.Edge is not null) {
                // Edge, face, vertex and sketch are checked in that order, so a reference carrying
                // more than one is resolved by the first. Each is found in the part model and
                // mapped to its assembly counterpart; if GetCorresponding returns null, the
                // part-level object is used as is.
                var edge = PartEdgeOf(comp!, ent, out failure);
                if (edge is null) return false;
                resolved.Add(SwCom.Call(() => comp!.GetCorresponding(edge),
                    $"GetCorresponding(edge {ent.Interface})", _log, tries: 6) ?? edge);
            }
            else if (ent.Face is not null) {
                var face = PartFaceOf(comp!, ent, out failure);
                if (face is null) return false;
                resolved.Add(SwCom.Call(() => comp!.GetCorresponding(face),
                    $"GetCorresponding(face {ent.Interface})", _log, tries: 6) ?? face);
            }
            else if (ent.Vertex is not null) {
                var vertex = PartVertexOf(comp!, ent, out failure);
                if (vertex is null) return false;
                resolved.Add(SwCom.Call(() => comp!.GetCorresponding(vertex),
                    $"GetCorresponding(vertex {ent.Interface})", _log, tries: 6) ?? vertex);
            } else if (ent.Sketch is not null) {
                object? sketchEntity = PartSketchEntityOf(comp!, ent, out failure);
                if (sketchEntity is null) return false;
                resolved.Add(SwCom.Call(() => comp!.GetCorresponding(sketchEntity),
                    $"GetCorresponding(sketch {ent.Interface})", _log, tries: 6) ?? sketchEntity);
            }
            else {
                // Without edge, face, vertex or sketch data, the reference names a reference
                // geometry feature inside the component, and ent.Feature is assumed non-null.
                var feat = SwCom.Call(() => comp!.FeatureByName(ent.Feature!),
                    $"FeatureByName({ent.Feature})", _log, tries: 6);
                if (feat is null) {
                    failure = $"reference geometry feature not found: {ent.Feature}@{ent.Occurrence}";
                    return false;
                }
                // Points mate through the IRefPoint from GetSpecificFeature2; other reference
                // features mate through the feature itself.
                source = ent.Entity == "point" ? feat.GetSpecificFeature2() : (object)feat;
                if (source is null) {
                    failure = "reference point feature has no IRefPoint";
                    return false;
                }
                resolved.Add(SwCom.Call(() => comp!.GetCorresponding(source),
                    $"GetCorresponding({ent.Feature})", _log, tries: 6) ?? source);
            }
        }
        entities = resolved.ToArray();
        return true;
    }

    /// <summary>
    /// Finds the solid-body face of the component's part whose surface kind matches and whose
    /// closest point to the probe point lies within 0.01 mm. It fails if the component's document
    /// is not a part.
    /// </summary>
    private IFace2? PartFaceOf(IComponent2 comp, MateEntityRef ent, out string? failure)
    {
        failure = null;
        var face = ent.Face!;
        var partDoc = comp.GetModelDoc2() as IPartDoc;
        if (partDoc is null) {
            failure = $"face entity {ent.Interface}@{ent.Occurrence}: the component is not a loaded part";
            return null;
        }
        IFace2? best = null;
        double bestDistance = double.MaxValue;
        int tied = 0;
        foreach (var bodyObj in SwCom.Objs(partDoc.GetBodies2((int)swBodyType_e.swSolidBody, true))) {
            var body = bodyObj as IBody2;
            if (body is null) continue;
            foreach (var faceObj in SwCom.Objs(body.GetFaces())) {
                var candidate = faceObj as IFace2;
                var surface = candidate?.GetSurface() as ISurface;
                if (surface is null) continue;
                // "plane" and "cylinder" select IsPlane and IsCylinder; any other Surface value is
                // tested with IsCone.
                bool kindOk = face.Surface == "plane" ? surface.IsPlane()
                    : face.Surface == "cylinder" ? surface.IsCylinder() : surface.IsCone();
                if (!kindOk) continue;
                // CylinderParams ends with the radius in metres at index 6. It is compared in
                // millimetres within 0.01 mm, e.g. 0.005 m is 5.0 mm and matches RadiusMm 5.0 but
                // not 5.02.
                if (face.Surface == "cylinder" && face.RadiusMm.HasValue) {
                    var p = SwCom.Dbls(surface.CylinderParams);
                    if (p is null || p.Length < 7 ||
                        Math.Abs(p[6] * 1000.0 - face.RadiusMm.Value) > 0.01) continue;
                }
                // The probe point is converted to metres for GetClosestPointOn, and the gap back
                // to millimetres. A probe on the face gives a distance near 0.
                var closest = candidate!.GetClosestPointOn(
                    face.PointMm[0] / 1000.0, face.PointMm[1] / 1000.0, face.PointMm[2] / 1000.0);
                var cp = SwCom.Dbls(closest) is { Length: >= 3 } c ? c : null;
                if (cp is null) continue;
                double distance = 1000.0 * Math.Sqrt(
                    Math.Pow(cp[0] - face.PointMm[0] / 1000.0, 2) +
                    Math.Pow(cp[1] - face.PointMm[1] / 1000.0, 2) +
                    Math.Pow(cp[2] - face.PointMm[2] / 1000.0, 2));
                // Faces within tolerance are counted to detect ambiguity. The strict comparison
                // keeps the first face seen when distances are equal.
                if (distance <= 0.01) tied++;
                if (distance < bestDistance) {
                    bestDistance = distance;
                    best = candidate;
                }
            }
        }
        // Failure reports the nearest distance found, or "none" when no face of the right kind
        // exists.
        if (best is null || bestDistance > 0.01) {
            failure = $"face entity {ent.Interface}@{ent.Occurrence}: no {face.Surface} face contains the probe point (nearest {(best is null ? "none" : bestDistance.ToString("0.######") + " mm")})";
            return null;
        }
        if (tied > 1) {
            _log($"face entity {ent.Interface}@{ent.Occurrence}: {tied} faces contain the probe point; using the nearest");
        }
        return best;
    }

    /// <summary>
    /// Returns the assembly feature standing in for a part datum, using the cache first. The
    /// datum's Frame is read as a row-major matrix in millimetres: indices 3, 7 and 11 give the
    /// origin, and 2, 6 and 10 give the Z axis.
    /// </summary>
    private IFeature? AssemblyDatumOf(IAssemblyDoc asm, MateEntityRef ent, out string? failure)
    {
        failure = null;
        if (_assemblyDatums.TryGetValue(ent.Interface, out var cached)) return cached;
        IModelDoc2 doc = (IModelDoc2)asm;
        var f = ent.Datum!.Frame;
        var origin = new[] { f[3], f[7], f[11] };
        var zaxis = new[] { f[2], f[6], f[10] };
        IFeature? exactMatch = null;
        IFeature? geometryMatch = null;
        IFeature? mismatchedPlane = null;
        double mismatchedDistance = 0;
        for (var candidate = doc.FirstFeature() as IFeature; candidate is not null;
            candidate = candidate.GetNextFeature() as IFeature) {
            var typeName = candidate.GetTypeName2();
            bool geometryOk = false;
            // In a plane's transform ArrayData, indices 6-8 are used as the normal and 9-11 as its
            // origin in metres. A plane is considered only if its normal is parallel or
            // antiparallel to Z within 1e-6.
            if (ent.Entity == "plane" && typeName == "RefPlane") {
                var plane = candidate.GetSpecificFeature2() as IRefPlane;
                var planeParams = plane is null ? null
                    : SwCom.Dbls(((IMathTransform)plane.Transform).ArrayData);
                if (planeParams is null || planeParams.Length < 12) continue;
                var normal = Unit(new[] { planeParams[6], planeParams[7], planeParams[8] });
                if (normal is null || Math.Abs(Math.Abs(Dot(normal, zaxis)) - 1.0) > 1e-6) continue;
                // Signed distance in millimetres from the plane to the datum origin along the
                // normal. For example, a datum at z=20 mm against a plane at z=0 with normal +Z
                // gives 20, which is outside tolerance.
                double signedOffset = Dot(new[] {
                    origin[0] - planeParams[9] * 1000.0,
                    origin[1] - planeParams[10] * 1000.0,
                    origin[2] - planeParams[11] * 1000.0 }, normal);
                geometryOk = Math.Abs(signedOffset) <= 0.01;
                // Only the first parallel but offset plane is remembered, together with its
                // offset, for CreateAssemblyPlane.
                if (!geometryOk && mismatchedPlane is null) {
                    // An assembly plane parallel to the datum, at an offset along its normal.
                    mismatchedPlane = candidate;
                    mismatchedDistance = signedOffset;
                }
            } else if (ent.Entity == "axis" && typeName == "RefAxis") {
                var axis = candidate.GetSpecificFeature2() as IRefAxis;
                // GetRefAxisParams is read as two points in metres, the first three values and the
                // next three, and the direction runs from the first to the second.
                var axisParams = axis is null ? null : SwCom.Dbls(axis.GetRefAxisParams());
                if (axisParams is null || axisParams.Length < 6) continue;
                var direction = Unit(new[] {
                    axisParams[3] - axisParams[0], axisParams[4] - axisParams[1],
                    axisParams[5] - axisParams[2] });
                if (direction is null || Math.Abs(Math.Abs(Dot(direction, zaxis)) - 1.0) > 1e-6) continue;
                var delta = new[] {
                    origin[0] - axisParams[0] * 1000.0,
                    origin[1] - axisParams[1] * 1000.0,
                    origin[2] - axisParams[2] * 1000.0 };
                // Lateral distance from the datum origin to the axis line. With delta (3,4,0) and
                // direction (1,0,0), along is 3 and lateral is sqrt(25-9) = 4. Math.Max keeps
                // rounding from producing the square root of a negative.
                double along = Dot(delta, direction);
                double lateral = Math.Sqrt(Math.Max(0, Dot(delta, delta) - along * along));
                geometryOk = lateral <= 0.01;
            } else if (ent.Entity == "point" && typeName == "RefPoint") {
                var point = candidate.GetSpecificFeature2() as IRefPoint;
                var math = (IMathPoint?)point?.GetRefPoint();
                var pointData = math is null ? null : SwCom.Dbls(math.ArrayData);
                if (pointData is null || pointData.Length < 3) continue;
                // Point match: straight-line distance within 0.01 mm, with the point's metres
                // scaled to millimetres.
                geometryOk = Math.Sqrt(Math.Pow(pointData[0] * 1000.0 - origin[0], 2)
                    + Math.Pow(pointData[1] * 1000.0 - origin[1], 2)
                    + Math.Pow(pointData[2] * 1000.0 - origin[2], 2)) <= 0.01;
            }
            if (!geometryOk) continue;
            // A geometric match whose name equals the interface name, ignoring case, wins.
            // Otherwise the first geometric match in tree order is kept.
            if (string.Equals(candidate.Name, ent.Interface, StringComparison.OrdinalIgnoreCase))
                exactMatch = candidate;
            else geometryMatch ??= candidate;
        }
        var datum = exactMatch ?? geometryMatch;
        // Fallbacks differ by kind. A plane is created only when a parallel offset plane was seen,
        // so a plane with none fails, while axes and points are always drawn.
        if (datum is null && ent.Entity == "plane" && mismatchedPlane is not null)
            datum = CreateAssemblyPlane(doc, ent, mismatchedPlane, mismatchedDistance, out failure);
        if (datum is null && ent.Entity == "axis")
            datum = CreateAssemblyDatumAxis(doc, ent, out failure);
        if (datum is null && ent.Entity == "point")
            datum = CreateAssemblyDatumPoint(doc, ent, out failure);
        if (datum is null) {
            // A creator's own failure message is kept; the generic one is used only when no
            // creator set a message.
            failure = failure ??
                $"assembly datum {ent.Interface}: no assembly {ent.Entity} matches its frame";
            return null;
        }
        _log($"assembly datum {ent.Interface} -> {datum.Name}");
        // Only successes are cached, so a failed datum is searched again on the next request.
        _assemblyDatums[ent.Interface] = datum;
        return datum;
    }

    /// <summary>
    /// Draws the axis as a construction line in a new 3D sketch. It takes the sketch as the last
    /// feature added, renames and hides it, checks it against the frame, and only then caches the
    /// line.
    /// </summary>
    private IFeature? CreateAssemblyDatumAxis(IModelDoc2 doc, MateEntityRef ent, out string? failure)
    {
        failure = null;
        var f = ent.Datum!.Frame;
        var origin = new[] { f[3] / 1000.0, f[7] / 1000.0, f[11] / 1000.0 };
        var z = Unit(new[] { f[2], f[6], f[10] });
        if (z is null) {
            failure = $"assembly datum {ent.Interface}: the datum frame has no direction";
            return null;
        }
        doc.ClearSelection2(true);
        var skm = doc.SketchManager;
        try {
            SwCom.Call(() => skm.Insert3DSketch(false), $"Insert3DSketch(assembly datum {ent.Interface})", _log, tries: 6);
            // AddToDB adds sketch entities directly, without snapping or inference moving the
            // endpoints. It is reset right after drawing.
            skm.AddToDB = true;
            // Two-point line: the start is the datum origin and the end a tenth of a metre along +Z.
            var line = SwCom.Call(() => skm.CreateLine(
                origin[0], origin[1], origin[2],
                origin[0] + 0.1 * z[0], origin[1] + 0.1 * z[1], origin[2] + 0.1 * z[2]),
                $"CreateLine(assembly datum {ent.Interface})", _log, tries: 6);
            skm.AddToDB = false;
            // The sketch is closed before returning, so the document is not left in sketch-edit
            // mode.
            if (line is null) {
                SwCom.Call(() => skm.Insert3DSketch(true), $"close 3D sketch(assembly datum {ent.Interface})", _log, tries: 6);
                failure = $"assembly datum {ent.Interface}: the axis line was not created";
                return null;
            }
            MarkConstruction(line);
            SwCom.Call(() => skm.Insert3DSketch(true), $"close 3D sketch(assembly datum {ent.Interface})", _log, tries: 6);
            var extension = (IModelDocExtension)doc.Extension;
            var sketchFeature = extension.GetLastFeatureAdded() as IFeature;
            // The last feature added must be a 3D sketch; anything else means the sketch did not
            // close into a feature.
            if (sketchFeature is null || sketchFeature.GetTypeName2() != "3DProfileFeature") {
                failure = $"assembly datum {ent.Interface}: the axis sketch was not created";
                return null;
            }
            SafeRenameFeature(sketchFeature, SafeName(ent.Interface));
            SwCom.Call(() => sketchFeature.SetUIState((int)swUIStates_e.swIsHidden, true),
                $"SetUIState(hide assembly datum {ent.Interface})", _log, tries: 6);
            // A line that does not match the frame is deleted together with its sketch, so no
            // stray datum stays in the tree.
            if (!VerifyDatumLine(sketchFeature, ent)) {
                failure = $"assembly datum {ent.Interface}: the drawn axis does not match its frame";
                TryDeleteFeature(doc, sketchFeature, $"assembly datum {ent.Interface} axis sketch");
                return null;
            }
            _assemblyDatumLines[ent.Interface] = line;
            _log($"assembly datum {ent.Interface} created as a 3D-sketch line");
            return sketchFeature;
        } catch (Exception ex) {
            // Cleanup after an exception: reset AddToDB and close any still-open sketch. Errors
            // during cleanup are swallowed so the message reports the original exception.
            try { skm.AddToDB = false; } catch { }
            try {
                if (skm.ActiveSketch is not null) {
                    doc.ClearSelection2(true);
                    SwCom.Call(() => skm.Insert3DSketch(true), "close failed assembly datum sketch", _log, tries: 6);
                }
            } catch { }
            failure = $"assembly datum {ent.Interface}: axis creation failed ({ex.Message})";
            return null;
        }
    }

    /// <summary>
    /// Same flow as the axis, with a single sketch point at the frame origin.
    /// </summary>
    private IFeature? CreateAssemblyDatumPoint(IModelDoc2 doc, MateEntityRef ent, out string? failure)
    {
        failure = null;
        var f = ent.Datum!.Frame;
        var origin = new[] { f[3] / 1000.0, f[7] / 1000.0, f[11] / 1000.0 };
        doc.ClearSelection2(true);
        var skm = doc.SketchManager;
        try {
            SwCom.Call(() => skm.Insert3DSketch(false), $"Insert3DSketch(assembly datum {ent.Interface})", _log, tries: 6);
            skm.AddToDB = true;
            var point = SwCom.Call(() => skm.CreatePoint(origin[0], origin[1], origin[2]),
                $"CreatePoint(assembly datum {ent.Interface})", _log, tries: 6);
            skm.AddToDB = false;
            if (point is null) {
                SwCom.Call(() => skm.Insert3DSketch(true), $"close 3D sketch(assembly datum {ent.Interface})", _log, tries: 6);
                failure = $"assembly datum {ent.Interface}: the point was not created";
                return null;
            }
            SwCom.Call(() => skm.Insert3DSketch(true), $"close 3D sketch(assembly datum {ent.Interface})", _log, tries: 6);
            var extension = (IModelDocExtension)doc.Extension;
            var sketchFeature = extension.GetLastFeatureAdded() as IFeature;
            if (sketchFeature is null || sketchFeature.GetTypeName2() != "3DProfileFeature") {
                failure = $"assembly datum {ent.Interface}: the point sketch was not created";
                return null;
            }
            SafeRenameFeature(sketchFeature, SafeName(ent.Interface));
            SwCom.Call(() => sketchFeature.SetUIState((int)swUIStates_e.swIsHidden, true),
                $"SetUIState(hide assembly datum {ent.Interface})", _log, tries: 6);
            // The point's X, Y and Z in metres must lie within 0.01 mm of the frame origin;
            // otherwise its sketch is deleted.
            if (1000.0 * Math.Sqrt(Math.Pow(point.X - origin[0], 2) +
                Math.Pow(point.Y - origin[1], 2) + Math.Pow(point.Z - origin[2], 2)) > 0.01) {
                failure = $"assembly datum {ent.Interface}: the drawn point does not match its frame";
                TryDeleteFeature(doc, sketchFeature, $"assembly datum {ent.Interface} point sketch");
                return null;
            }
            // Cached only after the check, so ResolveMateEntities can mate to the sketch point
            // instead of the sketch feature.
            _assemblyDatumPoints[ent.Interface] = point;
            _log($"assembly datum {ent.Interface} created as a 3D-sketch point");
            return sketchFeature;
        } catch (Exception ex) {
            try { skm.AddToDB = false; } catch { }
            try {
                if (skm.ActiveSketch is not null) {
                    doc.ClearSelection2(true);
                    SwCom.Call(() => skm.Insert3DSketch(true), "close failed assembly datum sketch", _log, tries: 6);
                }
            } catch { }
            failure = $"assembly datum {ent.Interface}: point creation failed ({ex.Message})";
            return null;
        }
    }

    /// <summary>
    /// Checks the first SketchLine in the sketch. Its start must lie within 0.01 mm of the frame
    /// origin, and its direction must be parallel or antiparallel to the frame's Z within 1e-6.
    /// </summary>
    private bool VerifyDatumLine(IFeature sketchFeature, MateEntityRef ent)
    {
        var sketch = sketchFeature.GetSpecificFeature2() as ISketch;
        SketchLine? line = null;
        if (sketch is not null) {
            foreach (var segment in SwCom.Objs(sketch.GetSketchSegments())) {
                line = segment as SketchLine;
                if (line is not null) break;
            }
        }
        if (line is null) return false;
        var startPoint = line.GetStartPoint2() as ISketchPoint;
        var endPoint = line.GetEndPoint2() as ISketchPoint;
        if (startPoint is null || endPoint is null) return false;
        // The sketch was created in assembly coordinates, so compare start/end in the model's
        // own space: invert ModelToSketchTransform and apply it to both endpoints.
        var transform = sketch!.ModelToSketchTransform as MathTransform;
        // With no transform, an identity layout is used: rotation in 0-8, translation in 9-11, and
        // scale 1 at index 12.
        var inverse = transform is null ? new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 }
            : SwCom.Dbls(((IMathTransform)((IMathTransform)transform).Inverse()).ArrayData);
        // Multiplies the point as a row vector by the 3x3 rotation, scales by index 12 and adds
        // the translation. It is only called after the length check below.
        double[] ToModel(ISketchPoint p) => new[] {
            p.X * inverse![0] + p.Y * inverse[3] + p.Z * inverse[6],
            p.X * inverse[1] + p.Y * inverse[4] + p.Z * inverse[7],
            p.X * inverse[2] + p.Y * inverse[5] + p.Z * inverse[8] } is var rot
            ? new[] { rot[0] * inverse[12] + inverse[9], rot[1] * inverse[12] + inverse[10],
                      rot[2] * inverse[12] + inverse[11] } : new[] { 0.0, 0.0, 0.0 };
        // A missing or short inverse array fails the check instead of indexing out of range.
        if (inverse is null || inverse.Length < 13) return false;
        var f = ent.Datum!.Frame;
        double[] start = ToModel(startPoint), end = ToModel(endPoint);
        var expectedOrigin = new[] { f[3] / 1000.0, f[7] / 1000.0, f[11] / 1000.0 };
        if (1000.0 * Math.Sqrt(Math.Pow(start[0] - expectedOrigin[0], 2)
            + Math.Pow(start[1] - expectedOrigin[1], 2)
            + Math.Pow(start[2] - expectedOrigin[2], 2)) > 0.01) return false;
        var direction = Unit(new[] { end[0] - start[0], end[1] - start[1], end[2] - start[2] });
        var expectedDirection = Unit(new[] { f[2], f[6], f[10] });
        return direction is not null && expectedDirection is not null &&
            Math.Abs(Math.Abs(Dot(direction, expectedDirection)) - 1.0) <= 1e-6;
    }
}
