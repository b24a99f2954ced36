/*
 * Checks that a tapped Hole Wizard feature's cosmetic-thread children all share one blind thread
 * depth, and proves it by comparing snapshots. Read turns a hole feature into a JSON state with an
 * identity part (parent and per-child persistent references, dimension names, edges, diameters)
 * and a list of SI depths. At compares a state's identity with a source state's identity and
 * checks every depth against one value. Proof and SelectController use At to check a source, a
 * positive and a negative sample, and a restored state. Verify re-reads stamped features after a
 * build and checks them against the requested live depth.
 */
using ElveVel.Executor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Object = ElveVel.Executor.Core.JsonValue.Object;
using Array = ElveVel.Executor.Core.JsonValue.Array;
using String = ElveVel.Executor.Core.JsonValue.String;
using Number = ElveVel.Executor.Core.JsonValue.Number;
namespace ElveVel.Executor.SolidWorks {
internal static class NativeWizardSharedThreadDepth {
 /// <summary>
 /// Read returns null for any wizard hole whose Type differs from this value.
 /// </summary>
 const int TappedHoleType = 46;
 static SwStepFailure Invalid() { return new SwStepFailure("sw_hole_shared_thread_depth_unproved"); }
 /// <summary>
 /// Both values must be finite, so Near(x, x) works as a finiteness test for a single value.
 /// </summary>
 static bool Near(double a, double b) { return !double.IsNaN(a) && !double.IsInfinity(a) && !double.IsNaN(b) && !double.IsInfinity(b) && Math.Abs(a-b) <= 0.000000001; }
 /// <summary>
 /// Persistent references are compared as Base64 text; a null or empty reference fails the step
 /// instead of producing an empty key.
 /// </summary>
 static string Reference(IModelDoc2 doc, object entity) { var bytes = doc.Extension.GetPersistReference3(entity) as byte[]; if (bytes == null || bytes.Length == 0) throw Invalid(); return Convert.ToBase64String(bytes); }
 /// <summary>
 /// Returns null for a non-wizard feature, a non-tapped hole or fewer than two sketch points, and
 /// otherwise throws unless the hole has one valid cosmetic thread per sketch point.
 /// </summary>
 internal static Object Read(IModelDoc2 doc, IFeature parent) {
  var data = parent.GetDefinition() as IWizardHoleFeatureData2; if (data == null) return null;
  int count; bool access=false;
  // Selection access is released only if it was granted, and the definition COM object is released
  // on every path, including early returns.
  try { if (data.Type != TappedHoleType) return null; if (!(access=data.AccessSelections(doc,null))) throw Invalid(); count=SwCom.Objs(data.GetSketchPoints()).Length; } finally { if(access)data.ReleaseSelectionAccess(); Marshal.ReleaseComObject(data); }
  if (count < 2) return null;
  var indexed = new SortedDictionary<string, IFeature>(StringComparer.Ordinal); var refs=new HashSet<string>(StringComparer.Ordinal);
  // Every sub-feature reference must be unique, with a cap of 10000; only CosmeticThread children
  // are kept, keyed by reference.
  for (IFeature child=parent.GetFirstSubFeature() as IFeature; child != null; child=child.GetNextSubFeature() as IFeature) { var key=Reference(doc,child); if(!refs.Add(key)||refs.Count>10000) throw Invalid(); if(child.GetTypeName2()=="CosmeticThread") indexed.Add(key,child); }
  if (indexed.Count != count) throw Invalid();
  var array=new Array(); var depths=new Array(); var edges=new HashSet<string>(StringComparer.Ordinal);
  // The ordinal SortedDictionary fixes child order by reference, so two reads of the same hole
  // serialize to identical identity JSON.
  foreach (var pair in indexed) {
   var child=pair.Value; bool error; if(child.IsSuppressed()||child.GetErrorCode2(out error)!=0||error) throw Invalid();
   var dimensions=new List<string>(); var slots=new HashSet<string>(StringComparer.Ordinal);
   // Dimension full names must be unique per child; only linear dimensions of unknown parameter
   // type owned by this same child count, and exactly one must be found.
   for (IDisplayDimension display=child.GetFirstDisplayDimension() as IDisplayDimension; display!=null; display=child.GetNextDisplayDimension(display) as IDisplayDimension) { var d=display.GetDimension2(0); if(d==null||!slots.Add(d.FullName)) throw Invalid(); if(display.Type2==(int)swDimensionType_e.swLinearDimension && d.GetType()==(int)swDimensionParamType_e.swDimensionParamTypeUnknown) { var owner=d.GetFeatureOwner(); if(owner==null||Reference(doc,owner)!=pair.Key) throw Invalid(); dimensions.Add(d.FullName); } }
  if(dimensions.Count!=1) throw Invalid();
  var thread=child.GetDefinition() as ICosmeticThreadFeatureData; if(thread==null) throw Invalid(); bool thread_access=false;
  // Depth and diameter must be finite and positive, the end condition blind and ApplyThread zero;
  // each child's edge reference must differ from every earlier child's.
  try { double depth=thread.BlindDepth,diameter=thread.Diameter; if(!Near(depth,depth)||depth<=0||!Near(diameter,diameter)||diameter<=0||thread.EndCondition!=(int)swEndConditions_e.swEndCondBlind||thread.ApplyThread!=0||!(thread_access=thread.AccessSelections(doc,null))) throw Invalid(); var edge=thread.Edge; if(edge==null) throw Invalid(); var edge_ref=Reference(doc,edge); if(!edges.Add(edge_ref)) throw Invalid(); array.Add(new Object{{"child_reference",new String(pair.Key)},{"dimension_name",new String(dimensions[0])},{"edge_reference",new String(edge_ref)},{"diameter_si",new Number(diameter,false,true)}}); depths.Add(new Number(depth,false,true)); } finally { if(thread_access)thread.ReleaseSelectionAccess(); Marshal.ReleaseComObject(thread); }
  } var identity=new Object{{"parent_reference",new String(Reference(doc,parent))},{"children",array}}; return new Object{{"identity",identity},{"depths_si",depths}}; }
 /// <summary>
 /// Returns dimension names in the child order fixed by Read, or an empty array for a null state.
 /// </summary>
 internal static string[] Names(Object state) { if(state==null)return new string[0]; return ((Array)((Object)state.Get("identity")).Get("children")).Items.Cast<Object>().Select(row=>row.Get("dimension_name").AsString()).ToArray(); }
 /// <summary>
 /// True only when identities serialize identically, the depth count matches the child count, and
 /// every depth is within 1e-9 of value.
 /// </summary>
 static bool At(Object source, Object actual, double value) {
  if(source==null||actual==null||Json.Write(source.Get("identity"))!=Json.Write(actual.Get("identity"))) return false;
  var values=actual.Get("depths_si") as Array; return values!=null&&values.Items.Count==Names(source).Length&&values.Items.All(raw=>raw is Number number&&Near(number.Value,value));
 }
 /// <summary>
 /// For example, original 0.01 and delta 0.002 need depths 0.012 in the first sample, 0.008 in the
 /// second and 0.01 in the source and restored states; otherwise the result is null.
 /// </summary>
 internal static Object Proof(Object source, IList<Object> samples, Object restored, double original, double delta) {
  if(samples.Count!=2||delta<=0||!At(source,source,original)||!At(source,samples[0],original+delta)||!At(source,samples[1],original-delta)||!At(source,restored,original)) return null;
  return new Object{{"source",source},{"positive",samples[0]},{"negative",samples[1]},{"restored",restored}};
 }
 internal static string SelectController(Object[] bindings) {
  if(bindings==null||bindings.Length<2)throw Invalid(); Object source=null;
  // Each binding's stored proof is re-checked against its own recorded values; with original 0.01,
  // plus 0.012 and minus 0.008 both offsets are 0.002, so the symmetry test passes. All bindings
  // must carry the same serialized source.
  foreach(var binding in bindings){ JsonValue tr; if(binding.Get("property").AsString()!="ThreadDepth"||(binding.TryGet("dimension_transform",out tr)&&!tr.IsNull()))throw Invalid(); var evidence=binding.Get("evidence") as Object; JsonValue raw; Object state; if(evidence==null||!evidence.TryGet("shared_thread_depth",out raw)||(state=raw as Object)==null)throw Invalid(); var s=state.Get("source") as Object; double original=((Number)evidence.Get("source_value_si")).Value; var scan=evidence.Get("samples") as Array; if(scan==null||scan.Items.Count!=2)throw Invalid(); double plus=((Number)((Object)scan.Items[0]).Get("value_si")).Value,minus=((Number)((Object)scan.Items[1]).Get("value_si")).Value; if(!At(s,s,original)||!At(s,state.Get("positive") as Object,plus)||!At(s,state.Get("negative") as Object,minus)||!At(s,state.Get("restored") as Object,original)||plus<=original||minus>=original||!Near(plus-original,original-minus))throw Invalid(); if(source!=null&&Json.Write(source)!=Json.Write(s))throw Invalid(); source=s; }
  // The bound dimension names must be exactly the source's names as a set, with no duplicates; the
  // controller is the first child in reference order.
  var names=Names(source); var requested=bindings.Select(row=>row.Get("dimension_name").AsString()).ToArray(); if(names.Length!=bindings.Length||names.Distinct().Count()!=names.Length||requested.Distinct().Count()!=requested.Length||!names.OrderBy(n=>n,StringComparer.Ordinal).SequenceEqual(requested.OrderBy(n=>n,StringComparer.Ordinal)))throw Invalid(); return names[0];
 }
 /// <summary>
 /// Throws when a live ThreadDepth step lacks exactly one stamped HoleWzd feature or any child's
 /// depth misses the requested value; holes that Read returns null for are skipped.
 /// </summary>
 internal static void Verify(ISldWorks sw, IModelDoc2 doc, BuildPlan plan) {
  var steps=plan.Steps.Where(step=>step.Definition is SwWizardHoleDefinition holeStep && holeStep.Controls.Concat(holeStep.Properties).Any(control=>control.Name=="ThreadDepth" && control.Value.IsLive)).ToArray(); if(steps.Length==0)return;
  // A stamped reference counts only if it resolves with an Ok state and its feature's fresh
  // reference has the same persistent ID. The requested ThreadDepth is divided by 1000 before
  // comparison with the SI depths, so 12 becomes 0.012.
  var stamp=ProvenanceStamp.ParseText(SwExporter.ReadStampOf(doc)); foreach(var step in steps){ var features=stamp.Bindings.Where(binding=>binding.Role==step.Op&&binding.NodeIds.Contains(step.NodeId)&&binding.PersistRef!=null).Select(binding=>{int rc;var feature=doc.Extension.GetObjectByPersistReference3(binding.PersistRef,out rc) as IFeature;return rc==(int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok&&feature!=null&&doc.Extension.IsSamePersistentID(binding.PersistRef,doc.Extension.GetPersistReference3(feature))==1?feature:null;}).Where(f=>f!=null&&f.GetTypeName2()=="HoleWzd").ToArray(); if(features.Length!=1)throw new SwExportFailure("verify_failed","live thread depth lacks a unique stamped Wizard"); var state=Read(doc,features[0]); if(state!=null){ var controlDef=(SwWizardHoleDefinition)step.Definition; double expected=controlDef.Controls.Concat(controlDef.Properties).Single(control=>control.Name=="ThreadDepth").Value.Value/1000.0; if(!At(state,state,expected))throw new SwExportFailure("verify_failed","one or more Wizard cosmetic children differ from the requested live thread depth");}}
 } }
}
