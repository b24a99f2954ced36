/*
 * Nested scope classes hold state for small reader methods. Each reader pulls one property or
 * selection list from a SolidWorks feature definition and turns it into a JsonValue. Lengths come
 * from SolidWorks in metres and are scaled by MToMm. Readers that depend on selections need
 * AccessSelections to succeed first and ReleaseSelectionAccess afterwards: some readers do this
 * themselves inside try/finally, and others expose AccessSelections so the caller can do it. Many
 * scopes reach the document and the inspector through parent or outer chains. Some cache their
 * reader delegates in fields so the same Func is reused on later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using Swc = SolidWorks.Interop.swconst;
using Sw = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        private sealed partial class EdgeFlangeEdgeScope
        {
            /// <summary>
            /// Forwards the root's document and feature, together with this scope's edge, to the
            /// inspector's sheet-body reader.
            /// </summary>
            internal JsonValue SheetBodyContext() { return root.inspector.EdgeFlangeSheetBodyContext(root.doc,root.feature,edge); }
        }
        /// <summary>
        /// Wraps one extrude definition. The chain outer.outer.outer.outer.outer.root is the only
        /// route to the document, row and inspector used by the readers below.
        /// </summary>
        private sealed class ExtrudeScope
        {
            public Sw::IExtrudeFeatureData2 extrude;
            public SwInspector.ExtrudeToFeatureLink1 outer;
            public ExtrudeScope() { }
            internal JsonValue IsThinFeature() { return new JsonValue.Bool(extrude.IsThinFeature()); }
            /// <summary>
            /// The bool argument chooses the direction: true is forward and false is reverse.
            /// GetDraftWhileExtruding, GetDepth, GetEndCondition and the end-reference readers all
            /// follow this convention.
            /// </summary>
            internal JsonValue DraftWhileExtrudingForward() { return new JsonValue.Bool(extrude.GetDraftWhileExtruding(true)); }
            internal JsonValue DraftWhileExtrudingReverse() { return new JsonValue.Bool(extrude.GetDraftWhileExtruding(false)); }
            internal JsonValue FromType() { return N(extrude.FromType); }
            internal JsonValue FeatureScope() { return new JsonValue.Bool(extrude.FeatureScope); }
            internal JsonValue AutoSelect() { return new JsonValue.Bool(extrude.AutoSelect); }
            /// <summary>
            /// Only opens selection access and reports whether it was granted. It never releases
            /// access, so the caller must pair a true result with ReleaseSelectionAccess.
            /// </summary>
            internal bool AccessSelections() { return extrude.AccessSelections(outer.outer.outer.outer.outer.root.doc,null); }
            internal object FeatureScopeBodies() { return extrude.FeatureScopeBodies; }
            internal JsonValue Merge() { return new JsonValue.Bool(extrude.Merge); }
            internal JsonValue FlipSideToCut() { return new JsonValue.Bool(extrude.FlipSideToCut); }
            internal JsonValue Contours()
            {
                // Contours opens access itself and throws if it is refused. The finally releases
                // access even when ContourRows throws, so the definition never stays in selection
                // mode.
                if(!extrude.AccessSelections(outer.outer.outer.outer.outer.root.doc,null))throw new NotSupportedException("AccessSelections returned false");
                try{ return ContourRows(extrude.Contours); }finally{extrude.ReleaseSelectionAccess();}
            }
            /// <summary>
            /// GetDepth gives metres, and multiplying by MToMm turns them into the millimetre value
            /// that is reported.
            /// </summary>
            internal JsonValue DepthForward() { return N(extrude.GetDepth(true)*MToMm); }
            internal JsonValue DepthReverse() { return N(extrude.GetDepth(false)*MToMm); }
            internal JsonValue EndConditionForward() { return N(extrude.GetEndCondition(true)); }
            internal JsonValue EndConditionReverse() { return N(extrude.GetEndCondition(false)); }
            internal JsonValue ReverseDirection() { return new JsonValue.Bool(extrude.ReverseDirection); }
            internal JsonValue BothDirections() { return new JsonValue.Bool(extrude.BothDirections); }
            internal JsonValue EndReferenceForward() { return outer.outer.outer.outer.outer.root.inspector.EndReference(outer.outer.outer.outer.outer.root.doc,extrude,true); }
            internal JsonValue EndReferenceReverse() { return outer.outer.outer.outer.outer.root.inspector.EndReference(outer.outer.outer.outer.outer.root.doc,extrude,false); }
            internal JsonValue DirectionReference()
            {
                // Access is opened here and released in the finally below. A refusal throws before
                // anything is read.
                if(!extrude.AccessSelections(outer.outer.outer.outer.outer.root.doc,null))throw new NotSupportedException("AccessSelections returned false");
                JsonValue.Object evidence=null;
                Exception secondaryError=null;
                JsonValue geometry;
                try
                {
                    // Returns how many direction references exist, plus a first and a second
                    // reference, each with its type code.
                    int referenceCount=extrude.GetDirectionReference(out object reference,out int firstType,out object secondReference,out int secondType);
                    // A failure on the primary reference is not caught: it propagates after access
                    // is released, and the evidence field is never written.
                    geometry=outer.outer.outer.outer.outer.root.inspector.DirectionReferenceGeometry(outer.outer.outer.outer.outer.root.doc,reference);
                    try
                    {
                        // A null second reference is reported as JSON null rather than passed to
                        // EntityGeometry. COM, cast and NotSupported errors from this block are
                        // caught below and kept in secondaryError, so the primary geometry can
                        // still be returned. Any other exception type still propagates.
                        JsonValue second=secondReference==null?(JsonValue)new JsonValue.Null():outer.outer.outer.outer.outer.root.inspector.EntityGeometry(outer.outer.outer.outer.outer.root.doc,secondReference);
                        evidence=new JsonValue.Object();
                        evidence.Add("reference_count",new JsonValue.Number(referenceCount,true,false));
                        evidence.Add("type1",new JsonValue.Number(firstType,true,false));
                        evidence.Add("type2",new JsonValue.Number(secondType,true,false));
                        evidence.Add("reference2",second);
                    }catch(Exception error)when(error is System.Runtime.InteropServices.COMException||error is InvalidCastException||error is NotSupportedException){secondaryError=error;}
                }
                finally{extrude.ReleaseSelectionAccess();}
                // This runs after access has been released. The captured error is rethrown inside
                // the reader, so ReadField handles it as a problem with the
                // "direction_reference_evidence" field only and not as a failure of the whole
                // read.
                outer.outer.outer.outer.outer.root.inspector.ReadField(outer.outer.outer.outer.outer.root.row,"direction_reference_evidence",()=>{if(secondaryError!=null)throw secondaryError;return evidence;});
                return geometry;
            }
            internal JsonValue LinkToThickness() { return new JsonValue.Bool(extrude.LinkToThickness); }
            internal JsonValue NormalCut() { return new JsonValue.Bool(extrude.NormalCut); }
        }
        /// <summary>
        /// Draft readers for one side, where side.Item1 is the direction flag. When drafted is
        /// false they report 0.0 and false without calling SolidWorks.
        /// </summary>
        private sealed class ExtrudeDraftScope
        {
            public Tuple<bool,string> side;
            public bool drafted;
            public SwInspector.ExtrudeScope parent;
            public ExtrudeDraftScope() { }
            internal JsonValue DraftAngle() { return N(drafted?parent.extrude.GetDraftAngle(side.Item1):0.0); }
            internal JsonValue DraftOutward() { return new JsonValue.Bool(drafted&&parent.extrude.GetDraftOutward(side.Item1)); }
        }
        /// <summary>
        /// Describes the reference entity of the end condition in one direction. code is the
        /// end-condition code the caller has already read. ReferenceGeometry does not open
        /// selection access itself; the caller uses AccessSelections for that.
        /// </summary>
        private sealed class EndReferenceScope
        {
            public Sw::IExtrudeFeatureData2 extrude;
            public Sw::IModelDoc2 doc;
            public bool forward;
            public int code;
            public SwInspector inspector;
            public Func<JsonValue> endOffset;
            public Func<JsonValue> endOffsetReverse;
            public Func<JsonValue> endTranslateSurface;
            public EndReferenceScope() { }
            internal bool AccessSelections() { return extrude.AccessSelections(doc,null); }
            internal JsonValue ReferenceGeometry()
            {
                // Returns the reference object and its type code. A null reference throws, with
                // both the code and the type in the message.
                object endReference=extrude.GetEndConditionReference(forward,out int type);
                if(endReference==null)throw new NotSupportedException("end condition "+code+" reference unavailable (reference type "+type+")");
                JsonValue.Object geometry;
                // Vertices and sketch points get specific shapes: a vertex gives a point in
                // millimetres, and a sketch point gives PointInfo resolved against its own sketch.
                // Every other entity goes to the generic EntityGeometry.
                if(endReference is Sw::IVertex vertex){geometry=new JsonValue.Object();geometry.Add("kind",S("vertex"));geometry.Add("point_mm",Numbers(vertex.GetPoint(),MToMm));}
                else if(endReference is Sw::ISketchPoint point){geometry=new JsonValue.Object();geometry.Add("kind",S("sketch_point"));geometry.Add("point",inspector.PointInfo(point.GetSketch(),point));}
                else geometry=inspector.EntityGeometry(doc,endReference);
                // When the reference is a feature that EntityGeometry classified as kind
                // "feature", its faces are examined instead.
                if(endReference is Sw::IFeature surfaceFeature&&geometry.TryGet("kind",out JsonValue kind)&&kind.AsString()=="feature")
                {
                    // The face filter delegate is created once, stored in the static
                    // FacePredicate.CachedIsFace, and reused on every later call.
                    var faces=SwCom.Objs(surfaceFeature.GetFaces()).Where(FacePredicate.CachedIsFace??(FacePredicate.CachedIsFace=new Func<object,bool>(FacePredicate.Instance.IsFace))).ToArray();
                    // Exactly one face replaces the geometry with that face's own geometry, tagged
                    // with the surface feature's name. Zero faces or several faces keep the
                    // feature geometry and add the faces as a list.
                    if(faces.Length==1){geometry=inspector.EntityGeometry(doc,faces[0]);geometry.Add("surface_feature",S(surfaceFeature.Name));}
                    else geometry.Add("faces",inspector.SelectedEntityGeometry(doc,faces));
                }
                geometry.Add("reference_type",N(type));
                // Offset details are added only for end-condition code 5. Each of the three
                // readers is cached in a field the first time, so repeated calls reuse the same
                // delegate.
                if(code==5)
                {
                    inspector.ReadField(geometry,"end_offset_mm",endOffset??(endOffset=new Func<JsonValue>(EndOffset)));
                    inspector.ReadField(geometry,"end_offset_reverse",endOffsetReverse??(endOffsetReverse=new Func<JsonValue>(EndOffsetReverse)));
                    inspector.ReadField(geometry,"end_translate_surface",endTranslateSurface??(endTranslateSurface=new Func<JsonValue>(EndTranslateSurface)));
                }
                return geometry;
            }
            /// <summary>
            /// The offset is read through GetDepth for the same direction flag and scaled to
            /// millimetres.
            /// </summary>
            internal JsonValue EndOffset() { return N(extrude.GetDepth(forward)*MToMm); }
            internal JsonValue EndOffsetReverse() { return new JsonValue.Bool(extrude.GetReverseOffset(forward)); }
            internal JsonValue EndTranslateSurface() { return new JsonValue.Bool(extrude.GetTranslateSurface(forward)); }
        }
        /// <summary>
        /// Lists the loft's profiles. Selection access is opened through AccessSelections and is
        /// not released by this scope.
        /// </summary>
        private sealed class LoftProfilesScope
        {
            public Sw::ILoftFeatureData loft;
            public Sw::IModelDoc2 doc;
            public LoftProfilesScope() { }
            internal bool AccessSelections() { return loft.AccessSelections(doc,null); }
            internal JsonValue Profiles()
            {
                JsonValue.Array profiles=new JsonValue.Array();
                object[] returnedProfiles=SwCom.Objs(loft.Profiles);
                // A mismatch between the returned array and GetProfileCount throws, so a partial
                // list is never reported. Zero profiles gives an empty array.
                if(returnedProfiles.Length!=loft.GetProfileCount())throw new NotSupportedException("loft profile count disagrees with selected profiles");
                foreach(object option in returnedProfiles)
                {
                    // A single profile that is not a feature aborts the whole list. Each valid
                    // profile is reported by name and type name only.
                    if(!(option is Sw::IFeature profileFeature))throw new NotSupportedException("loft profile is not a feature");
                    JsonValue.Object evidence=new JsonValue.Object();
                    evidence.Add("name",S(profileFeature.Name));
                    evidence.Add("type",S(profileFeature.GetTypeName2()));
                    profiles.Add(evidence);
                }
                return profiles;
            }
        }
        /// <summary>
        /// Returns an array of curves, each an array of points. Every point's ArrayData is scaled
        /// to millimetres.
        /// </summary>
        private sealed class LoftPickPointsScope
        {
            public Sw::ILoftFeatureData loft;
            public Sw::IModelDoc2 doc;
            public LoftPickPointsScope() { }
            internal bool AccessSelections() { return loft.AccessSelections(doc,null); }
            internal JsonValue PickPoints()
            {
                JsonValue.Array value=new JsonValue.Array();
                foreach(object option in SwCom.Objs(loft.PickPoints))
                {
                    JsonValue.Array curve=new JsonValue.Array();
                    foreach(object point in SwCom.Objs(option))
                    {
                        // Any entry that is not an IMathPoint throws, which discards the whole
                        // result.
                        if(!(point is Sw::IMathPoint math))throw new NotSupportedException("loft pick point is not a MathPoint");
                        curve.Add(Numbers(math.ArrayData,MToMm));
                    }
                    value.Add(curve);
                }
                return value;
            }
        }
        private struct VerifiedEndpointsScope
        {
            public HashSet<JsonValue.Object> verified;
        }
        /// <summary>
        /// Holds the current body array. Used to find every position at which a given body appears.
        /// </summary>
        private sealed class BodyListScope
        {
            public object[] current;
            public SwInspector inspector;
            public Sw::IModelDoc2 doc;
            public BodyListScope() { }
            /// <summary>
            /// Returns, in ascending order, each index whose entry SolidWorks reports as the same
            /// object as body. For example, if entries 0 and 2 match, the result is [0,2]; if
            /// nothing matches, the array is empty.
            /// </summary>
            internal int[] MatchingIndices(object body) { return Enumerable.ToArray(Enumerable.Where(Enumerable.Range(0,current.Length),index=>inspector._sw.IsSame(body,current[index])==(int)Swc.swObjectEquality_e.swObjectSame)); }
        }
        private sealed class BodyIndexScope
        {
            public int index;
            public SwInspector.BodyListScope parent;
            public BodyIndexScope() { }
            /// <summary>
            /// matches must be non-empty, because indexing [0] throws otherwise. With matches
            /// [0,2], index 0 gives true and index 2 gives false, so a repeated body counts only at
            /// its first position.
            /// </summary>
            internal bool IsFirstMatch(int[] matches) { return matches[0]==index; }
        }
        private sealed class BodyScope
        {
            public Sw::IBody2 body;
            public SwInspector.BodyIndexScope parent;
            public BodyScope() { }
            internal JsonValue Visible() { return new JsonValue.Bool(body.Visible); }
            /// <summary>
            /// The document and inspector are reached through parent.parent, the BodyListScope.
            /// </summary>
            internal JsonValue SourceFeatures() { return parent.parent.inspector.BodySourceFeatures(parent.parent.doc,body); }
        }
        private struct FinitePropertyScope
        {
            public JsonValue.Object properties;
        }
        private struct FiniteSourceScope
        {
            public Dictionary<string,double> source;
        }
        private struct FinitePropertyValueScope
        {
            public JsonValue.Object properties;
        }
        private struct FiniteSourceValueScope
        {
            public Dictionary<string,double> source;
        }
        /// <summary>
        /// Reads one Advanced Hole definition. The owned locator and owned shape read before the
        /// feature store identity data in fields, which SolvedPositions and SolvedShape use later.
        /// </summary>
        private sealed class AdvancedHoleScope
        {
            public Sw::IAdvancedHoleFeatureData hole;
            public SwInspector inspector;
            public Sw::IModelDoc2 doc;
            public Sw::IFeature owner;
            public JsonValue.Object raw;
            /// <summary>
            /// Each entry holds a JSON object that SolvedPositions completes in place, plus two
            /// byte arrays and a string that are passed to SolvedAdvancedOwnedPosition.
            /// </summary>
            public List<Tuple<JsonValue.Object,byte[],byte[],string>> retainedPositions;
            public JsonValue.Object shapeEvidence;
            /// <summary>
            /// Both references are written by OwnedShape through out parameters and read only by
            /// SolvedShape.
            /// </summary>
            public byte[] shapeOwnerReference;
            public byte[] shapeReference;
            /// <summary>
            /// These cached delegates are shared with AdvancedHoleSelectionScope, so both reading
            /// paths reuse the same Func instances.
            /// </summary>
            public Func<JsonValue> nearSideElementsCount;
            public Func<JsonValue> farSideElementsCount;
            public Func<JsonValue> nearElements;
            public Func<JsonValue> farElements;
            public Func<JsonValue> ownedLocator;
            public Func<JsonValue> ownedShape;
            public AdvancedHoleScope() { }
            internal JsonValue CustomizeCallout() { return new JsonValue.Bool(hole.CustomizeCallout); }
            internal JsonValue UseBaselineDimensions() { return new JsonValue.Bool(hole.UseBaselineDimensions); }
            internal JsonValue FeatureReference() { return inspector.InspectionFeatureReference(doc, owner); }
            internal JsonValue BeforeFeatureSelections()
            {
                JsonValue.Object selections = new JsonValue.Object();
                selections.Add("state", S("before_feature"));
                // accessed is set only inside the reader below. If AccessSelections throws there,
                // it stays false and every gated read after it receives false.
                bool accessed = false;
                inspector.ReadField(selections, "access_selections", () =>
                {
                    accessed = hole.AccessSelections(doc, null);
                    return new JsonValue.Bool(accessed);
                });
                try
                {
                    // Every read is gated by ReadAccessedNativeSelection with the accessed flag.
                    // The two counts go into raw, and the element lists go into selections.
                    inspector.ReadField(raw, "NearSideElementsCount", () => ReadAccessedNativeSelection(accessed, nearSideElementsCount ?? (nearSideElementsCount = () => N(hole.NearSideElementsCount))));
                    inspector.ReadField(raw, "FarSideElementsCount", () => ReadAccessedNativeSelection(accessed, farSideElementsCount ?? (farSideElementsCount = () => N(hole.FarSideElementsCount))));
                    inspector.ReadField(selections, "near", () => ReadAccessedNativeSelection(accessed, nearElements ?? (nearElements = NearElements)));
                    inspector.ReadField(selections, "far", () => ReadAccessedNativeSelection(accessed, farElements ?? (farElements = FarElements)));
                    // Order matters here. OwnedLocator fills retainedPositions and OwnedShape fills the
                    // shape references, which SolvedPositions and SolvedShape read afterwards.
                    inspector.ReadField(selections, "owned_locator", () => ReadAccessedNativeSelection(accessed, ownedLocator ?? (ownedLocator = OwnedLocator)));
                    // The shape result is stored in shapeEvidence under "before", not in
                    // selections.
                    inspector.ReadField(shapeEvidence, "before", () => ReadAccessedNativeSelection(accessed, ownedShape ?? (ownedShape = OwnedShape)));
                }
                finally
                {
                    // Access is released only when it was actually granted. Because this sits in a
                    // finally, a throwing reader still releases it.
                    if (accessed)
                        hole.ReleaseSelectionAccess();
                }
                return selections;
            }
            internal JsonValue NearElements() { return inspector.AdvancedHoleNativeElements(doc, hole.GetNearSideElements()); }
            internal JsonValue FarElements() { return inspector.AdvancedHoleNativeElements(doc, hole.GetFarSideElements()); }
            internal JsonValue OwnedLocator()
            {
                List<Tuple<JsonValue.Object,byte[],byte[],string>> positions;
                JsonValue.Object locator=inspector.AdvancedHoleOwnedLocator(doc,owner,out positions);
                // Keeps the positions so SolvedPositions can complete them later.
                retainedPositions=positions;
                return locator;
            }
            internal JsonValue OwnedShape() { return inspector.AdvancedHoleOwnedShape(doc,owner,out shapeOwnerReference,out shapeReference); }
            /// <summary>
            /// Uses the references stored by OwnedShape. If OwnedShape has not run, both are still
            /// null when passed on.
            /// </summary>
            internal JsonValue SolvedShape() { return inspector.AdvancedHoleSolvedShape(doc,shapeOwnerReference,shapeReference); }
            internal JsonValue SolvedPositions()
            {
                // Requires OwnedLocator to have run first; otherwise it throws instead of
                // returning an empty list.
                if(retainedPositions==null)throw new NotSupportedException("native Advanced Hole owned locator lacks before-feature identity evidence");
                JsonValue.Array positions=new JsonValue.Array();
                foreach(Tuple<JsonValue.Object,byte[],byte[],string> retained in retainedPositions)
                {
                    // Copies each solved key and value into the retained object itself. The
                    // objects are returned in the order OwnedLocator produced them.
                    foreach(KeyValuePair<string,JsonValue> solved in inspector.SolvedAdvancedOwnedPosition(doc,retained.Item2,retained.Item3,retained.Item4).Items)
                        retained.Item1.Add(solved.Key,solved.Value);
                    positions.Add(retained.Item1);
                }
                return positions;
            }
        }
        /// <summary>
        /// The same gated reads as BeforeFeatureSelections, split into separate methods with
        /// accessed kept in a field. AccessSelections must be called first, otherwise every read
        /// receives false. This scope never releases access.
        /// </summary>
        private sealed class AdvancedHoleSelectionScope
        {
            public bool accessed;
            public SwInspector.AdvancedHoleScope parent;
            public AdvancedHoleSelectionScope() { }
            internal JsonValue AccessSelections() { accessed=parent.hole.AccessSelections(parent.doc,null);return new JsonValue.Bool(accessed); }
            internal JsonValue NearSideElementsCount() { return ReadAccessedNativeSelection(accessed,parent.nearSideElementsCount??(parent.nearSideElementsCount=()=>N(parent.hole.NearSideElementsCount))); }
            internal JsonValue FarSideElementsCount() { return ReadAccessedNativeSelection(accessed,parent.farSideElementsCount??(parent.farSideElementsCount=()=>N(parent.hole.FarSideElementsCount))); }
            internal JsonValue NearElements() { return ReadAccessedNativeSelection(accessed,parent.nearElements??(parent.nearElements=parent.NearElements)); }
            internal JsonValue FarElements() { return ReadAccessedNativeSelection(accessed,parent.farElements??(parent.farElements=parent.FarElements)); }
            internal JsonValue OwnedLocator() { return ReadAccessedNativeSelection(accessed,parent.ownedLocator??(parent.ownedLocator=parent.OwnedLocator)); }
            internal JsonValue OwnedShape() { return ReadAccessedNativeSelection(accessed,parent.ownedShape??(parent.ownedShape=parent.OwnedShape)); }
        }
        private struct FiniteValueScope
        {
            public Dictionary<string,double> values;
        }
        private sealed class RefPlaneScope
        {
            public Sw::IFeature feature;
            public Sw::IRefPlaneFeatureData data;
            public int? type2;
            public Sw::IModelDoc2 doc;
            public SwInspector inspector;
            public RefPlaneScope() { }
            internal JsonValue Transform()
            {
                // The plane geometry comes from the feature's specific object, not from the
                // definition. A scale of 1.0 passes the transform values through unchanged.
                Sw::IRefPlane refPlane = feature.GetSpecificFeature2() as Sw::IRefPlane;
                if (refPlane == null)
                    throw new NotSupportedException("reference plane geometry unavailable");
                return Numbers(SwInspector.RefPlaneTransform(refPlane), 1.0);
            }
            internal JsonValue PlaneParams()
            {
                Sw::IRefPlane refPlane = feature.GetSpecificFeature2() as Sw::IRefPlane;
                if (refPlane == null)
                    throw new NotSupportedException("reference plane geometry unavailable");
                return SwInspector.RefPlaneParams(refPlane);
            }
            /// <summary>
            /// Sets data, which every reader below dereferences. It must be called first and must
            /// report true, or those readers hit a null data.
            /// </summary>
            internal JsonValue DefinitionAvailable() { data = feature.GetDefinition() as Sw::IRefPlaneFeatureData; return new JsonValue.Bool(data != null); }
            /// <summary>
            /// Also stores Type2 in the type2 field, so the value stays available after this read.
            /// </summary>
            internal JsonValue Type2() { type2 = data.Type2; return N(type2.Value); }
            internal JsonValue Type() { return N(data.Type); }
            internal JsonValue Angle() { return N(data.Angle); }
            internal JsonValue Distance() { return N(data.Distance); }
            internal JsonValue ReverseDirection() { return new JsonValue.Bool(data.ReverseDirection); }
            internal bool AccessSelections() { return data.AccessSelections(doc, null); }
            /// <summary>
            /// Reads slots 0, 1 and 2. Each slot object gets its reference_index plus four fields,
            /// each read through its own ReadField, so a failure on one field is handled for that
            /// field alone. The angle or distance is reported unscaled, in SI units.
            /// </summary>
            internal JsonValue References() { JsonValue.Array references=new JsonValue.Array();int[] codes=new[]{0,1,2};for(int loopIndex=0;loopIndex<codes.Length;loopIndex++){int index=codes[loopIndex];JsonValue.Object reference=new JsonValue.Object();reference.Add("reference_index",N(index));inspector.ReadField(reference,"reference",()=>inspector.PlaneReference(doc,data.get_Reference(index)));inspector.ReadField(reference,"constraint",()=>N(data.get_Constraint(index)));inspector.ReadField(reference,"angle_or_distance_si",()=>N(data.get_AngleOrDistance(index)));inspector.ReadField(reference,"reversed_reference_direction",()=>new JsonValue.Bool(data.get_ReversedReferenceDirection(index)));references.Add(reference);}return references; }
            internal JsonValue Dimensions() { return inspector.FeatureDimensions((Sw::Feature)feature); }
        }
        private sealed class RefPlaneReferenceScope
        {
            public int index;
            public SwInspector.RefPlaneScope parent;
            public RefPlaneReferenceScope() { }
            /// <summary>
            /// Per-index reader for one reference slot. It relies on parent.data having been set.
            /// </summary>
            internal JsonValue Reference() { return parent.inspector.PlaneReference(parent.doc, parent.data.get_Reference(index)); }
            /// <summary>
            /// These readers repeat the per-slot reads of References for the single slot given by
            /// index.
            /// </summary>
            internal JsonValue Constraint() { return N(parent.data.get_Constraint(index)); }
            internal JsonValue AngleOrDistance() { return N(parent.data.get_AngleOrDistance(index)); }
            internal JsonValue ReversedReferenceDirection() { return new JsonValue.Bool(parent.data.get_ReversedReferenceDirection(index)); }
        }
    }
}
