/*
 * Turns SolidWorks feature definitions into JsonValue evidence for the inspector: spline
 * parameters, feature dimensions, sketch contours, pattern transforms, absorbed sketches, helix
 * reference curves, bend allowances and body scope. Most readers walk a COM collection through
 * SwCom.Objs, or a first/next sub-feature chain, and add one JSON row per element. Many of them
 * throw NotSupportedException when data is missing or ambiguous, while optional fields are filled
 * through ReadField. Selection-based readers need an access callback that returns true before
 * reading and call release in a finally block afterward. Output keys carry units: _mm values are
 * scaled by MToMm, and _si or unsuffixed values keep the native numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Automation;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SW = SolidWorks.Interop.sldworks;
using SWC = SolidWorks.Interop.swconst;
namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        private JsonValue.Object SplineInfo(ICurve curve)
        {
            // The four false arguments are passed through as is. A null result stops the read,
            // because every later field comes from this parameter object.
            var data = curve.GetBCurveParams5(false, false, false, false);
            if (data == null) throw new NotSupportedException("SolidWorks returned no spline parameter data");
            object controls, knots;
            // The || short-circuits, so knots are never requested when the control points cannot
            // be read. Either failure rejects the whole spline.
            if (!data.GetControlPoints(out controls) || !data.GetKnotPoints(out knots)) throw new NotSupportedException("SolidWorks could not read spline control points or knots");
            // Control points and knots are passed with a scale of 1, so they stay in the raw
            // units, which the row labels as metres in sketch space.
            return new JsonValue.Object
            {
                {"coordinate_units",S("m")},{"coordinate_space",S("sketch")},
                {"dimension",N(data.Dimension)},{"order",N(data.Order)},{"periodic",N(data.Periodic)},
                {"control_point_count",N(data.ControlPointsCount)},{"control_points",Numbers(controls,1)},{"knots",Numbers(knots,1)}
            };
        }
        private JsonValue.Array FeatureDimensions(Feature f)
        {
            // Display dimensions form a linked chain. The loop starts from the feature's first
            // display dimension and asks the feature for the next one until it returns null.
            var rows = new JsonValue.Array(); var display = (IDisplayDimension)((IFeature)f).GetFirstDisplayDimension();
            while (display != null)
            {
                var row = new JsonValue.Object(); var dim = display.GetDimension2(0);
                row.Add("name", S(dim.FullName)); row.Add("solidworks_dimension_type", N(dim.GetType()));
                row.Add("parameter_type", N(dim.GetType()));
                ReadField(row, "display_dimension_type", () => N(display.Type2));
                row.Add("value_si", N(dim.SystemValue)); row.Add("driven_state", N(dim.DrivenState));
                // Reference points and attached entities go through ReadField, unlike the name and
                // SI value, which are added directly.
                ReadField(row, "reference_points_si", () => MathPoints(dim.ReferencePoints));
                ReadField(row, "reference_entities", () => EntityReferences(((IAnnotation)display.GetAnnotation()).GetAttachedEntities3(), null, null, null));
                rows.Add(row); display = (IDisplayDimension)((IFeature)f).GetNextDisplayDimension(display);
            }
            return rows;
        }
        private static JsonValue.Array MathPoints(object value)
        {
            var rows = new JsonValue.Array();
            // Cast<IMathPoint> throws if any element is not a math point, so a mixed collection
            // fails the whole array. No point is skipped.
            foreach (IMathPoint point in SwCom.Objs(value).Cast<IMathPoint>()) rows.Add(Numbers(point.ArrayData, 1));
            return rows;
        }
        private static JsonValue.Array ContourRows(object contours)
        {
            var rows = new JsonValue.Array();
            foreach (object raw in SwCom.Objs(contours))
            {
                var contour = raw as ISketchContour;
                if (contour == null)
                {
                    // Non-contour elements still get a row, tagged "region" or "unrecognized", so
                    // the output has one row per input element.
                    rows.Add(new JsonValue.Object { { "kind", S(raw is ISketchRegion ? "region":"unrecognized") } }); continue;
                }
                var represented = new JsonValue.Object { { "closed", new JsonValue.Bool(contour.IsClosed()) } };
                var segments = new JsonValue.Array();
                foreach (object raw_segment in SwCom.Objs(contour.GetSketchSegments()))
                {
                    // Elements that are not sketch segments are skipped without a placeholder, so
                    // the segment list can be shorter than the native one.
                    var segment = raw_segment as ISketchSegment; if (segment != null) segments.Add(S(SegmentId(segment)));
                }
                represented.Add("segments", segments); rows.Add(represented);
            }
            return rows;
        }
        private static JsonValue.Array InstanceTransforms(object featureData, params int[] instances)
        {
            var rows = new JsonValue.Array();
            foreach (int instance in instances)
            {
                try
                {
                    // GetTransform is called by late binding through InvokeMember, so any
                    // featureData object exposing that method works without a typed cast.
                    object raw = featureData.GetType().InvokeMember("GetTransform", BindingFlags.InvokeMethod, null, featureData, new object[] { instance });
                    // A null transform or any exception drops that instance silently. The result
                    // can have fewer rows than requested instances, so each row records its own
                    // instance number.
                    if (raw == null) continue;
                    var transform = (SW.IMathTransform)raw;
                    rows.Add(new JsonValue.Object{{"instance",N(instance)},{"matrix",Numbers(transform.ArrayData,1)}});
                }
                catch {}
            }
            return rows;
        }
        private static JsonValue.Array PatternFeatureNames(object features)
        {
            var rows = new JsonValue.Array();
            foreach (object raw in SwCom.Objs(features))
            {
                var row = new JsonValue.Object();
                var feature = raw as SW.IFeature;
                if (feature != null) { row.Add("name", S(feature.Name)); row.Add("type", S(feature.GetTypeName2())); }
                else row.Add("kind", S(raw == null ? "absent" : "unsupported"));
                rows.Add(row);
            }
            return rows;
        }
        private static SW.ISketch AbsorbedSketchObject(SW.IFeature feature)
        {
            // Only sub-features of type "ProfileFeature" count here; "3DProfileFeature" children
            // are ignored.
            SW.IFeature child = (SW.IFeature)feature.GetFirstSubFeature();
            SW.ISketch sketch = null;
            while (child != null)
            {
                if (child.GetTypeName2() == "ProfileFeature")
                {
                    // A second profile child makes the answer ambiguous, so the method returns
                    // null instead of picking one. Null is also the result when there is no
                    // profile child at all.
                    if (sketch != null) return null;
                    sketch = child.GetSpecificFeature2() as SW.ISketch;
                }
                child = (SW.IFeature)child.GetNextSubFeature();
            }
            return sketch;
        }
        private static JsonValue.Object AbsorbedSketch(SW.IFeature feature)
        {
            SW.IFeature sketch = null;
            SW.IFeature child = (SW.IFeature)feature.GetFirstSubFeature();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            while (child != null)
            {
                // Sub-feature names act as identities. A repeated name throws, so a looping
                // first/next chain cannot spin forever.
                if (!visited.Add(child.Name)) throw new NotSupportedException("cyclic absorbed feature chain");
                string childType = child.GetTypeName2();
                // Unlike AbsorbedSketchObject, this accepts both 2D and 3D profile sketches, and a
                // second match throws instead of returning null.
                if (childType == "ProfileFeature" || childType == "3DProfileFeature")
                {
                    if (sketch != null) throw new NotSupportedException("multiple absorbed sketches require explicit contour selection");
                    sketch = child;
                }
                child = (SW.IFeature)child.GetNextSubFeature();
            }
            // Parent features are searched only when no absorbed sub-feature sketch was found.
            if (sketch == null)
            {
                foreach (object raw in SwCom.Objs(feature.GetParents()))
                {
                    var candidate = raw as SW.IFeature;
                    if (candidate == null) continue;
                    string candidateType = candidate.GetTypeName2();
                    if (candidateType != "ProfileFeature" && candidateType != "3DProfileFeature") continue;
                    // The same parent can appear more than once. A repeat with the same name is
                    // allowed, but a second, differently named profile parent throws.
                    if (sketch != null && sketch.Name != candidate.Name) throw new NotSupportedException("multiple selected profile sketches");
                    sketch = candidate;
                }
            }
            if (sketch == null) throw new NotSupportedException("no absorbed or selected profile sketch");
            return new JsonValue.Object{{"name",S(sketch.Name)},{"type",S(sketch.GetTypeName2())}};
        }
        private static string FeatureOperation(SW.IFeature feature)
        {
            string type = feature.GetTypeName2();
            // For an "ICE" type name the older GetTypeName result is used instead, so the switch
            // sees the underlying type string.
            if (type == "ICE") type = feature.GetTypeName();
            // For example, "Boss" maps to "add" and "RevCut" maps to "cut". Any type not listed
            // throws.
            switch (type)
            {
                case "Extrusion": case "Boss": case "Revolution": case "Sweep": case "Blend": return "add";
                case "Cut": case "RevCut": case "SweepCut": case "BlendCut": return "cut";
                default: throw new NotSupportedException("operation unavailable for typed feature " + type);
            }
        }
        private JsonValue ReferenceCurveEvidence(SW.IFeature feature)
        {
            var reference = feature.GetSpecificFeature2() as IReferenceCurve;
            if (reference == null) throw new NotSupportedException("helix feature has no reference curve");
            int count = reference.GetSegmentCount();
            // The segment count must be from 1 to 16, which caps the number of sample rows at 16 ×
            // 65.
            if (count < 1 || count > 16) throw new NotSupportedException("reference curve segment count is outside the evidence bound");
            object[] rawSegments = SwCom.Objs(reference.GetSegments());
            // The reported count and the returned array must agree, so a partly returned segment
            // list is rejected.
            if (rawSegments.Length != count) throw new NotSupportedException("reference curve segment count disagrees with its segments");
            var segments = new JsonValue.Array();
            foreach (object raw in rawSegments)
            {
                var edge = raw as IEdge;
                if (edge == null) throw new NotSupportedException("reference curve segment is not an edge");
                var curve = (ICurve)edge.GetCurve();
                var range = edge.GetCurveParams3();
                if (curve == null || range == null) throw new NotSupportedException("reference curve parameters unavailable");
                var row = new JsonValue.Object();
                row.Add("start_model_mm", Numbers(range.StartPoint, MToMm));
                row.Add("end_model_mm", Numbers(range.EndPoint, MToMm));
                row.Add("u_min", N(range.UMinValue));
                row.Add("u_max", N(range.UMaxValue));
                row.Add("sense", new JsonValue.Bool(range.Sense));
                var samples = new JsonValue.Array();
                // The loop runs i from 0 to 64 inclusive, so it takes 65 evenly spaced samples and
                // includes both ends. For example, with u from 0 to 2, i = 32 gives u = 1.0.
                for (int i = 0; i <= 64; ++i)
                {
                    double u = range.UMinValue + (range.UMaxValue - range.UMinValue) * i / 64.0;
                    // Evaluate2 with 1 returns the point followed by its first derivative. Fewer
                    // than six doubles means one of them is missing.
                    double[] values = SwCom.Dbls(curve.Evaluate2(u, 1));
                    if (values.Length < 6) throw new NotSupportedException("reference curve point or derivative unavailable");
                    // The first three values are the point, scaled by MToMm. The next three are
                    // the derivative, kept unscaled and labelled as SI.
                    samples.Add(new JsonValue.Object{{"parameter",N(u)},{"point_model_mm",Numbers(values.Take(3).ToArray(),MToMm)},{"first_derivative_model_si",Numbers(values.Skip(3).Take(3).ToArray(),1)}});
                }
                row.Add("samples", samples);
                segments.Add(row);
            }
            return segments;
        }
        private static JsonValue WithSelectionAccess(Func<bool> access, Action release, Func<JsonValue> read)
        {
            // release runs only after access has succeeded. It runs in finally even when read
            // throws, so a failed access is never followed by a release.
            if (!access()) throw new NotSupportedException("AccessSelections returned false");
            try { return read(); } finally { release(); }
        }
        private JsonValue.Array SelectedEntityGeometry(SW.IModelDoc2 doc, object selected)
        {
            var rows = new JsonValue.Array();
            foreach (object raw in SwCom.Objs(selected)) rows.Add(EntityGeometry(doc, raw));
            return rows;
        }
        private JsonValue.Object BendAllowanceGeometry(ICustomBendAllowance allowance)
        {
            // The allowance type is always recorded. Only the five listed types add an extra
            // field; any other type gets just "type".
            if (allowance == null) throw new NotSupportedException("bend allowance unavailable");
            var row = new JsonValue.Object();
            int type = allowance.Type; row.Add("type", N(type));
            switch ((swBendAllowanceTypes_e)type)
            {
                case swBendAllowanceTypes_e.swBendAllowanceKFactor:
                    ReadField(row, "k_factor", () => N(allowance.KFactor)); break;
                case swBendAllowanceTypes_e.swBendAllowanceDirect:
                    // The direct allowance and the deduction are multiplied by MToMm to match
                    // their _mm keys. The k-factor and table file names are not scaled.
                    ReadField(row, "bend_allowance_mm", () => N(allowance.BendAllowance * MToMm)); break;
                case swBendAllowanceTypes_e.swBendAllowanceDeduction:
                    ReadField(row, "bend_deduction_mm", () => N(allowance.BendDeduction * MToMm)); break;
                case swBendAllowanceTypes_e.swBendAllowanceBendTable:
                    ReadField(row, "bend_table_file", () => S(allowance.BendTableFile)); break;
                case swBendAllowanceTypes_e.swBendAllowanceBendCalculation:
                    ReadField(row, "bend_calculation_table_file", () => S(allowance.BendCalculationTableFile)); break;
            }
            return row;
        }

        private JsonValue.Array BendCreatedFaces(IModelDoc2 doc, IFeature owner)
        {
            var rows = new JsonValue.Array();
            // Each face row is tagged with the feature that produced it, so faces from the owner
            // and from each bend can be told apart after sorting.
            void AddFaces(IFeature feature)
            {
                foreach (object raw in SwCom.Objs(feature.GetFaces()))
                {
                    var row = EntityGeometry(doc, raw);
                    row.Add("source_feature", S(feature.Name));
                    row.Add("source_feature_type", S(feature.GetTypeName2()));
                    rows.Add(row);
                }
            }
            AddFaces(owner);
            var visited = new HashSet<string>(StringComparer.Ordinal);
            // Sub-features are walked by name, with the same cycle guard as AbsorbedSketch. Only
            // "OneBend" children add faces.
            for (var child = (IFeature)owner.GetFirstSubFeature(); child != null; child = (IFeature)child.GetNextSubFeature())
            {
                if (!visited.Add(child.Name)) throw new NotSupportedException("cyclic owned bend chain");
                if (child.GetTypeName2() == "OneBend") AddFaces(child);
            }
            var ordered = new JsonValue.Array();
            // Rows are sorted by their serialized JSON with an ordinal comparison, so the output
            // order does not depend on the order SolidWorks enumerates faces.
            foreach (var item in rows.Items.OrderBy(item => Json.Write(item), StringComparer.Ordinal)) ordered.Add(item);
            return ordered;
        }

        private void ReadScopeCoverage(JsonValue.Object row, IModelDoc2 doc, IFeature owner, Func<bool> access, Action release, Func<object> getBodies)
        {
            // The whole scope check runs inside ReadField. Access is checked inside the lambda,
            // and release runs in its finally, even if the census throws.
            ReadField(row, "scope_covers_all_bodies", () =>
            {
                if (!access()) throw new NotSupportedException("AccessSelections returned false");
                try
                {
                    var part = doc as IPartDoc;
                    if (part == null) throw new NotSupportedException("body scope requires a part document");
                    object[] selected = SwCom.Objs(getBodies());
                    // Only solid bodies are counted as the current set. The selection returned by
                    // getBodies is compared against them.
                    object[] all = SwCom.Objs(part.GetBodies2((int)swBodyType_e.swSolidBody, false));
                    if (selected.Any(body => !(body is IBody2)) || all.Any(body => !(body is IBody2))) throw new NotSupportedException("body scope returned a non-body selection");
                    // The census runs before any row field is added, so a duplicate or unmapped
                    // body throws before the scoped counts are written.
                    var census = ScopeBodyCensus(doc, owner, all, selected);
                    row.Add("scoped_body_count", N(selected.Length));
                    row.Add("current_body_count", N(all.Length));
                    var scoped = new JsonValue.Array();
                    foreach (IBody2 body in selected.Cast<IBody2>()) { var item = new JsonValue.Object(); ReadBodyRef(item, body); item.Add("features", BodySourceFeatures(doc, body)); scoped.Add(item); }
                    row.Add("scoped_bodies", scoped);
                    row.Add("scope_body_census", census);
                    // Coverage is true only when the counts match and every current body has an
                    // IsSame match in the selection. For example, 3 current bodies and 2 selected
                    // gives false.
                    return new JsonValue.Bool(selected.Length == all.Length &&
                        all.All(body => selected.Any(candidate => _sw.IsSame(body, candidate) == 1)));
                }
                finally { release(); }
            });
        }
        private JsonValue.Object ScopeBodyCensus(IModelDoc2 doc, IFeature owner, object[] current, object[] selected)
        {
            var array = new JsonValue.Array();
            // Every pair of current bodies is compared with IsSame. Any pair reported as the same
            // body rejects the census, because the index mapping below would be ambiguous.
            for (int i = 0; i < current.Length; ++i) for (int j = 0; j < i; ++j) if (_sw.IsSame(current[i], current[j]) == 1) throw new NotSupportedException("current body census contains duplicate native identities");
            // For each selected body, this lists the indices of current bodies that IsSame
            // matches, giving one index array per selection entry.
            int[][] matches = selected.Select(body => Enumerable.Range(0, current.Length).Where(i => _sw.IsSame(current[i], body) == 1).ToArray()).ToArray();
            // Each selected body must match exactly one current body, and no two may share one.
            // For example, two selections that both match index 0 give Distinct().Count() of 1
            // instead of 2, and the check throws.
            if (matches.Any(indices => indices.Length != 1) || matches.Select(indices => indices[0]).Distinct().Count() != selected.Length) throw new NotSupportedException("selected bodies do not map injectively to the complete current body census");
            for (int index = 0; index < current.Length; ++index)
            {
                var body = (IBody2)current[index];
                // This finds the selection position whose match is this current body. It is -1
                // when the body is unselected, which is written as JSON null.
                int selectedIndex = Array.FindIndex(matches, indices => indices[0] == index);
                var row = new JsonValue.Object { { "selected", new JsonValue.Bool(selectedIndex >= 0) }, { "selected_index", selectedIndex < 0 ? (JsonValue)new JsonValue.Null() : N(selectedIndex) } };
                ReadField(row, "visible", () => new JsonValue.Bool(body.Visible));
                ReadField(row, "features", () => BodySourceFeatures(doc, body));
                array.Add(row);
            }
            // The census is labelled "before_feature" and tied to the owner feature through
            // InspectionFeatureReference. solid_count equals the length of the bodies array.
            return new JsonValue.Object { { "state", S("before_feature") }, { "context_feature", InspectionFeatureReference(doc, owner) }, { "solid_count", N(current.Length) }, { "bodies", array } };
        }
    }
}
