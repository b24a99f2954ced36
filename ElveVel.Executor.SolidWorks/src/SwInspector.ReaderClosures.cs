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
        private sealed partial class gi
        {
            internal JsonValue bwe() { return bwd.bjm.EdgeFlangeSheetBodyContext(bwd.doc,bwd.f,edge); }
        }
        private sealed class gj
        {
            public Sw::IExtrudeFeatureData2 extrude;
            public SwInspector.gh bwf;
            public gj() { }
            internal JsonValue bwg() { return new JsonValue.Bool(extrude.IsThinFeature()); }
            internal JsonValue bwh() { return new JsonValue.Bool(extrude.GetDraftWhileExtruding(true)); }
            internal JsonValue bwi() { return new JsonValue.Bool(extrude.GetDraftWhileExtruding(false)); }
            internal JsonValue bwj() { return N(extrude.FromType); }
            internal JsonValue bwk() { return new JsonValue.Bool(extrude.FeatureScope); }
            internal JsonValue bwl() { return new JsonValue.Bool(extrude.AutoSelect); }
            internal bool bwm() { return extrude.AccessSelections(bwf.bvh.bvb.bur.bqg.bky.doc,null); }
            internal object bwn() { return extrude.FeatureScopeBodies; }
            internal JsonValue bwo() { return new JsonValue.Bool(extrude.Merge); }
            internal JsonValue bwp() { return new JsonValue.Bool(extrude.FlipSideToCut); }
            internal JsonValue bwq()
            {
                // Contours are only readable inside an access window. A false return throws so the
                // field records a failure rather than an empty list, and release always follows.
                if(!extrude.AccessSelections(bwf.bvh.bvb.bur.bqg.bky.doc,null))throw new NotSupportedException("AccessSelections returned false");
                try{ return ContourRows(extrude.Contours); }finally{extrude.ReleaseSelectionAccess();}
            }
            internal JsonValue bwr() { return N(extrude.GetDepth(true)*MToMm); }
            internal JsonValue bws() { return N(extrude.GetDepth(false)*MToMm); }
            internal JsonValue bwt() { return N(extrude.GetEndCondition(true)); }
            internal JsonValue bwu() { return N(extrude.GetEndCondition(false)); }
            internal JsonValue bwv() { return new JsonValue.Bool(extrude.ReverseDirection); }
            internal JsonValue bww() { return new JsonValue.Bool(extrude.BothDirections); }
            internal JsonValue bwx() { return bwf.bvh.bvb.bur.bqg.bky.bjm.EndReference(bwf.bvh.bvb.bur.bqg.bky.doc,extrude,true); }
            internal JsonValue bwy() { return bwf.bvh.bvb.bur.bqg.bky.bjm.EndReference(bwf.bvh.bvb.bur.bqg.bky.doc,extrude,false); }
            /// <summary>
            /// Direction references can only be read while selections are accessed, so access is
            /// required up front and released in finally on every path. Geometry of the first
            /// reference is returned to the caller. The second reference, counts and types go into
            /// a separate field, so their failure does not lose the first reference.
            /// </summary>
            internal JsonValue bwz()
            {
                if(!extrude.AccessSelections(bwf.bvh.bvb.bur.bqg.bky.doc,null))throw new NotSupportedException("AccessSelections returned false");
                JsonValue.Object evidence=null;
                Exception secondaryError=null;
                JsonValue geometry;
                try
                {
                    int referenceCount=extrude.GetDirectionReference(out object reference,out int firstType,out object secondReference,out int secondType);
                    geometry=bwf.bvh.bvb.bur.bqg.bky.bjm.DirectionReferenceGeometry(bwf.bvh.bvb.bur.bqg.bky.doc,reference);
                    try
                    {
                        JsonValue second=secondReference==null?(JsonValue)new JsonValue.Null():bwf.bvh.bvb.bur.bqg.bky.bjm.EntityGeometry(bwf.bvh.bvb.bur.bqg.bky.doc,secondReference);
                        evidence=new JsonValue.Object();
                        evidence.Add("reference_count",new JsonValue.Number(referenceCount,true,false));
                        evidence.Add("type1",new JsonValue.Number(firstType,true,false));
                        evidence.Add("type2",new JsonValue.Number(secondType,true,false));
                        evidence.Add("reference2",second);
                    }catch(Exception error)when(error is System.Runtime.InteropServices.COMException||error is InvalidCastException||error is NotSupportedException){secondaryError=error;}
                }
                finally{extrude.ReleaseSelectionAccess();}
                // This runs after release and only replays what was captured inside the access
                // window. A captured error is rethrown here so ReadField records it against
                // direction_reference_evidence instead of failing the whole read.
                bwf.bvh.bvb.bur.bqg.bky.bjm.ReadField(bwf.bvh.bvb.bur.bqg.bky.row,"direction_reference_evidence",()=>{if(secondaryError!=null)throw secondaryError;return evidence;});
                return geometry;
            }
            internal JsonValue bxa() { return new JsonValue.Bool(extrude.LinkToThickness); }
            internal JsonValue bxb() { return new JsonValue.Bool(extrude.NormalCut); }
        }
        private sealed class gk
        {
            public Tuple<bool,string> side;
            public bool drafted;
            public SwInspector.gj bxc;
            public gk() { }
            /// <summary>
            /// Undrafted sides report 0.0 without asking the API for an angle.
            /// </summary>
            internal JsonValue bxd() { return N(drafted?bxc.extrude.GetDraftAngle(side.Item1):0.0); }
            /// <summary>
            /// Short-circuit: GetDraftOutward is never called for an undrafted side.
            /// </summary>
            internal JsonValue bxe() { return new JsonValue.Bool(drafted&&bxc.extrude.GetDraftOutward(side.Item1)); }
        }
        private sealed class gl
        {
            public Sw::IExtrudeFeatureData2 extrude;
            public Sw::IModelDoc2 doc;
            public bool forward;
            public int code;
            public SwInspector bxf;
            public Func<JsonValue> bxg;
            public Func<JsonValue> bxh;
            public Func<JsonValue> bxi;
            public gl() { }
            internal bool bxj() { return extrude.AccessSelections(doc,null); }
            /// <summary>
            /// Resolves one side's end-condition reference into geometry. A null reference is an
            /// error for this end condition, not an empty result.
            /// </summary>
            internal JsonValue bxk()
            {
                object endReference=extrude.GetEndConditionReference(forward,out int type);
                if(endReference==null)throw new NotSupportedException("end condition "+code+" reference unavailable (reference type "+type+")");
                JsonValue.Object geometry;
                // Vertices and sketch points are described directly. Any other entity goes through
                // generic entity geometry.
                if(endReference is Sw::IVertex vertex){geometry=new JsonValue.Object();geometry.Add("kind",S("vertex"));geometry.Add("point_mm",Numbers(vertex.GetPoint(),MToMm));}
                else if(endReference is Sw::ISketchPoint point){geometry=new JsonValue.Object();geometry.Add("kind",S("sketch_point"));geometry.Add("point",bxf.PointInfo(point.GetSketch(),point));}
                else geometry=bxf.EntityGeometry(doc,endReference);
                // A feature used as the end reference is narrowed to its faces. With exactly one
                // face the face geometry replaces the feature's and keeps the feature name.
                // Otherwise every face is listed.
                if(endReference is Sw::IFeature surfaceFeature&&geometry.TryGet("kind",out JsonValue kind)&&kind.AsString()=="feature")
                {
                    // The predicate is built once and cached, so repeated calls reuse the same
                    // delegate.
                    var faces=SwCom.Objs(surfaceFeature.GetFaces()).Where(ap.aop??(ap.aop=new Func<object,bool>(ap.aoa.ash))).ToArray();
                    if(faces.Length==1){geometry=bxf.EntityGeometry(doc,faces[0]);geometry.Add("surface_feature",S(surfaceFeature.Name));}
                    else geometry.Add("faces",bxf.SelectedEntityGeometry(doc,faces));
                }
                // Added last, so it is present whichever branch built the geometry.
                geometry.Add("reference_type",N(type));
                // Only code 5 reads the offset, reverse and translate-surface settings, each as
                // its own field so one failure leaves the others.
                if(code==5)
                {
                    bxf.ReadField(geometry,"end_offset_mm",bxg??(bxg=new Func<JsonValue>(bxl)));
                    bxf.ReadField(geometry,"end_offset_reverse",bxh??(bxh=new Func<JsonValue>(bxm)));
                    bxf.ReadField(geometry,"end_translate_surface",bxi??(bxi=new Func<JsonValue>(bxn)));
                }
                return geometry;
            }
            internal JsonValue bxl() { return N(extrude.GetDepth(forward)*MToMm); }
            internal JsonValue bxm() { return new JsonValue.Bool(extrude.GetReverseOffset(forward)); }
            internal JsonValue bxn() { return new JsonValue.Bool(extrude.GetTranslateSurface(forward)); }
        }
        private sealed class gm
        {
            public Sw::ILoftFeatureData loft;
            public Sw::IModelDoc2 doc;
            public gm() { }
            internal bool bxo() { return loft.AccessSelections(doc,null); }
            internal JsonValue bxp()
            {
                JsonValue.Array profiles=new JsonValue.Array();
                object[] returnedProfiles=SwCom.Objs(loft.Profiles);
                // A mismatch between returned profiles and the reported count throws instead of
                // recording a partial list.
                if(returnedProfiles.Length!=loft.GetProfileCount())throw new NotSupportedException("loft profile count disagrees with selected profiles");
                foreach(object option in returnedProfiles)
                {
                    // Every profile must be a feature. One non-feature entry fails the whole
                    // field.
                    if(!(option is Sw::IFeature profileFeature))throw new NotSupportedException("loft profile is not a feature");
                    JsonValue.Object evidence=new JsonValue.Object();
                    evidence.Add("name",S(profileFeature.Name));
                    evidence.Add("type",S(profileFeature.GetTypeName2()));
                    profiles.Add(evidence);
                }
                return profiles;
            }
        }
        private sealed class gn
        {
            public Sw::ILoftFeatureData loft;
            public Sw::IModelDoc2 doc;
            public gn() { }
            internal bool bxq() { return loft.AccessSelections(doc,null); }
            /// <summary>
            /// Pick points are a nested array, one inner array of MathPoints per curve. Each point
            /// is scaled by MToMm. If MToMm is 1000, 0.025 becomes 25.
            /// </summary>
            internal JsonValue bxr()
            {
                JsonValue.Array value=new JsonValue.Array();
                foreach(object option in SwCom.Objs(loft.PickPoints))
                {
                    JsonValue.Array curve=new JsonValue.Array();
                    foreach(object point in SwCom.Objs(option))
                    {
                        if(!(point is Sw::IMathPoint math))throw new NotSupportedException("loft pick point is not a MathPoint");
                        curve.Add(Numbers(math.ArrayData,MToMm));
                    }
                    value.Add(curve);
                }
                return value;
            }
        }
        private struct dc
        {
            public HashSet<JsonValue.Object> verified;
        }
        private sealed class gt
        {
            public object[] current;
            public SwInspector bye;
            public Sw::IModelDoc2 doc;
            public gt() { }
            /// <summary>
            /// Returns every index in current whose entry IsSame reports as the same body. The
            /// result is empty when none match and has several entries when the body appears more
            /// than once.
            /// </summary>
            internal int[] byf(object body) { return Enumerable.ToArray(Enumerable.Where(Enumerable.Range(0,current.Length),index=>bye._sw.IsSame(body,current[index])==(int)Swc.swObjectEquality_e.swObjectSame)); }
        }
        private sealed class gv
        {
            public int index;
            public SwInspector.gt byi;
            public gv() { }
            /// <summary>
            /// True only when this index is the first match. Callers must pass a non-empty array,
            /// since an empty one throws.
            /// </summary>
            internal bool byj(int[] matches) { return matches[0]==index; }
        }
        private sealed class gw
        {
            public Sw::IBody2 body;
            public SwInspector.gv byk;
            public gw() { }
            internal JsonValue byl() { return new JsonValue.Bool(body.Visible); }
            internal JsonValue bym() { return byk.byi.bye.BodySourceFeatures(byk.byi.doc,body); }
        }
        private struct di
        {
            public JsonValue.Object properties;
        }
        private struct dj
        {
            public Dictionary<string,double> source;
        }
        private struct dk
        {
            public JsonValue.Object properties;
        }
        private struct dl
        {
            public Dictionary<string,double> source;
        }
        private sealed class hh
        {
            public Sw::IAdvancedHoleFeatureData hole;
            public SwInspector bzl;
            public Sw::IModelDoc2 doc;
            public Sw::IFeature owner;
            public JsonValue.Object raw;
            public List<Tuple<JsonValue.Object,byte[],byte[],string>> retainedPositions;
            public JsonValue.Object shapeEvidence;
            public byte[] shapeOwnerReference;
            public byte[] shapeReference;
            public Func<JsonValue> bzm;
            public Func<JsonValue> bzn;
            public Func<JsonValue> bzo;
            public Func<JsonValue> bzp;
            public Func<JsonValue> bzq;
            public Func<JsonValue> bzr;
            public hh() { }
            internal JsonValue bzs() { return new JsonValue.Bool(hole.CustomizeCallout); }
            internal JsonValue bzt() { return new JsonValue.Bool(hole.UseBaselineDimensions); }
            internal JsonValue bzu() { return bzl.InspectionFeatureReference(doc, owner); }
            /// <summary>
            /// Reads the pre-feature selection state. If AccessSelections throws or returns false,
            /// accessed stays false and every later read goes through ReadAccessedNativeSelection
            /// with that flag.
            /// </summary>
            internal JsonValue bzv()
            {
                JsonValue.Object object2 = new JsonValue.Object();
                object2.Add("state", S("before_feature"));
                bool accessed = false;
                bzl.ReadField(object2, "access_selections", () =>
                {
                    accessed = hole.AccessSelections(doc, null);
                    return new JsonValue.Bool(accessed);
                });
                try
                {
                    bzl.ReadField(raw, "NearSideElementsCount", () => ReadAccessedNativeSelection(accessed, bzm ?? (bzm = () => N(hole.NearSideElementsCount))));
                    bzl.ReadField(raw, "FarSideElementsCount", () => ReadAccessedNativeSelection(accessed, bzn ?? (bzn = () => N(hole.FarSideElementsCount))));
                    bzl.ReadField(object2, "near", () => ReadAccessedNativeSelection(accessed, bzo ?? (bzo = bzy)));
                    bzl.ReadField(object2, "far", () => ReadAccessedNativeSelection(accessed, bzp ?? (bzp = bzz)));
                    // Order matters here. caa fills retainedPositions and cab fills the shape
                    // references, which cad and cac read afterwards.
                    bzl.ReadField(object2, "owned_locator", () => ReadAccessedNativeSelection(accessed, bzq ?? (bzq = caa)));
                    bzl.ReadField(shapeEvidence, "before", () => ReadAccessedNativeSelection(accessed, bzr ?? (bzr = cab)));
                }
                finally
                {
                    // Release only what was actually acquired.
                    if (accessed)
                        hole.ReleaseSelectionAccess();
                }
                return object2;
            }
            internal JsonValue bzy() { return bzl.AdvancedHoleNativeElements(doc, hole.GetNearSideElements()); }
            internal JsonValue bzz() { return bzl.AdvancedHoleNativeElements(doc, hole.GetFarSideElements()); }
            internal JsonValue caa()
            {
                List<Tuple<JsonValue.Object,byte[],byte[],string>> positions;
                JsonValue.Object locator=bzl.AdvancedHoleOwnedLocator(doc,owner,out positions);
                retainedPositions=positions;
                return locator;
            }
            internal JsonValue cab() { return bzl.AdvancedHoleOwnedShape(doc,owner,out shapeOwnerReference,out shapeReference); }
            internal JsonValue cac() { return bzl.AdvancedHoleSolvedShape(doc,shapeOwnerReference,shapeReference); }
            internal JsonValue cad()
            {
                // Null means the owned-locator read failed or never ran, so no solved positions
                // can be matched to it.
                if(retainedPositions==null)throw new NotSupportedException("native Advanced Hole owned locator lacks before-feature identity evidence");
                JsonValue.Array positions=new JsonValue.Array();
                foreach(Tuple<JsonValue.Object,byte[],byte[],string> retained in retainedPositions)
                {
                    // Solved keys are merged into each retained object in place, so the returned
                    // array shares those objects.
                    foreach(KeyValuePair<string,JsonValue> solved in bzl.SolvedAdvancedOwnedPosition(doc,retained.Item2,retained.Item3,retained.Item4).Items)
                        retained.Item1.Add(solved.Key,solved.Value);
                    positions.Add(retained.Item1);
                }
                return positions;
            }
        }
        private sealed class hi
        {
            public bool accessed;
            public SwInspector.hh cae;
            public hi() { }
            /// <summary>
            /// Must run before the other readers in this class, which all depend on the accessed
            /// flag it sets.
            /// </summary>
            internal JsonValue caf() { accessed=cae.hole.AccessSelections(cae.doc,null);return new JsonValue.Bool(accessed); }
            internal JsonValue cag() { return ReadAccessedNativeSelection(accessed,cae.bzm??(cae.bzm=()=>N(cae.hole.NearSideElementsCount))); }
            internal JsonValue cah() { return ReadAccessedNativeSelection(accessed,cae.bzn??(cae.bzn=()=>N(cae.hole.FarSideElementsCount))); }
            internal JsonValue cai() { return ReadAccessedNativeSelection(accessed,cae.bzo??(cae.bzo=cae.bzy)); }
            internal JsonValue caj() { return ReadAccessedNativeSelection(accessed,cae.bzp??(cae.bzp=cae.bzz)); }
            internal JsonValue cak() { return ReadAccessedNativeSelection(accessed,cae.bzq??(cae.bzq=cae.caa)); }
            internal JsonValue cal() { return ReadAccessedNativeSelection(accessed,cae.bzr??(cae.bzr=cae.cab)); }
        }
        private struct dx
        {
            public Dictionary<string,double> values;
        }
        private sealed class hs
        {
            public Sw::IFeature feature;
            public Sw::IRefPlaneFeatureData data;
            public int? type2;
            public Sw::IModelDoc2 doc;
            public SwInspector cfk;
            public hs() { }
            internal JsonValue cfl()
            {
                Sw::IRefPlane refPlane = feature.GetSpecificFeature2() as Sw::IRefPlane;
                if (refPlane == null)
                    throw new NotSupportedException("reference plane geometry unavailable");
                // Scale 1.0 leaves the transform values exactly as returned.
                return Numbers(SwInspector.RefPlaneTransform(refPlane), 1.0);
            }
            internal JsonValue cfm()
            {
                Sw::IRefPlane refPlane = feature.GetSpecificFeature2() as Sw::IRefPlane;
                if (refPlane == null)
                    throw new NotSupportedException("reference plane geometry unavailable");
                return SwInspector.RefPlaneParams(refPlane);
            }
            /// <summary>
            /// Sets data for every later reader in this class. This must run first, and a false
            /// result means those readers cannot succeed.
            /// </summary>
            internal JsonValue cfn() { data = feature.GetDefinition() as Sw::IRefPlaneFeatureData; return new JsonValue.Bool(data != null); }
            /// <summary>
            /// Kept in type2 as well as returned, so later steps can use it.
            /// </summary>
            internal JsonValue cfo() { type2 = data.Type2; return N(type2.Value); }
            internal JsonValue cfp() { return N(data.Type); }
            internal JsonValue cfq() { return N(data.Angle); }
            internal JsonValue cfr() { return N(data.Distance); }
            internal JsonValue cfs() { return new JsonValue.Bool(data.ReverseDirection); }
            internal bool cft() { return data.AccessSelections(doc, null); }
            /// <summary>
            /// Reference slots 0 to 2 are always listed. Each value is its own field so one
            /// unreadable slot does not drop the rest. angle_or_distance_si is stored unconverted.
            /// </summary>
            internal JsonValue cfu() { JsonValue.Array references=new JsonValue.Array();int[] codes=new[]{0,1,2};for(int loopIndex=0;loopIndex<codes.Length;loopIndex++){int index=codes[loopIndex];JsonValue.Object reference=new JsonValue.Object();reference.Add("reference_index",N(index));cfk.ReadField(reference,"reference",()=>cfk.PlaneReference(doc,data.get_Reference(index)));cfk.ReadField(reference,"constraint",()=>N(data.get_Constraint(index)));cfk.ReadField(reference,"angle_or_distance_si",()=>N(data.get_AngleOrDistance(index)));cfk.ReadField(reference,"reversed_reference_direction",()=>new JsonValue.Bool(data.get_ReversedReferenceDirection(index)));references.Add(reference);}return references; }
            internal JsonValue cfv() { return cfk.FeatureDimensions((Sw::Feature)feature); }
        }
        private sealed class ht
        {
            public int index;
            public SwInspector.hs cfw;
            public ht() { }
            /// <summary>
            /// Per-index reader for one reference slot. It relies on cfw.data having been set.
            /// </summary>
            internal JsonValue cfx() { return cfw.cfk.PlaneReference(cfw.doc, cfw.data.get_Reference(index)); }
            internal JsonValue cfy() { return N(cfw.data.get_Constraint(index)); }
            internal JsonValue cfz() { return N(cfw.data.get_AngleOrDistance(index)); }
            internal JsonValue cga() { return new JsonValue.Bool(cfw.data.get_ReversedReferenceDirection(index)); }
        }
    }
}
