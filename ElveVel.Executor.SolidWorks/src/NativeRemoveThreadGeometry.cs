/*
 * Checks a recorded hole definition and, only if every check passes, returns its thread recess
 * depth and profile sketch reference; any failed check throws NotSupportedException. Properties
 * pulls nine fixed numeric settings out of the recorded native property set, and FixedAgree
 * compares two such sets. Measure checks the recorded before and solved profile states and the
 * single hole position. It maps each solid line endpoint of the solved sketch to a (radius, depth)
 * pair about the hole axis. It then requires those endpoints to form exactly the closed six-sided
 * outline derived from the tap drill and thread settings.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.Linq; using ElveVel.Executor.Core; using SW=global::SolidWorks.Interop.sldworks;
namespace ElveVel.Executor.SolidWorks{
internal static class NativeRemoveThreadGeometry{
const double MetersToMillimeters=1000d, ToleranceSi=1e-7;
/// <summary>
/// The expected native property set. ValidateProperties also compares the key count to this array's
/// length, so adding or removing a name changes which recordings are accepted.
/// </summary>
static readonly string[] RequiredProperties={"Type","Diameter","CounterBoreDiameter","CounterDrillDiameter","CounterSinkDiameter","MinorDiameter","MajorDiameter","HoleDiameter","ThruHoleDiameter","TapDrillDiameter","ThruTapDrillDiameter","NearCounterSinkDiameter","MidCounterSinkDiameter","FarCounterSinkDiameter","ThreadDiameter","Depth","CounterBoreDepth","CounterDrillDepth","HoleDepth","ThruHoleDepth","TapDrillDepth","ThruTapDrillDepth","ThreadDepth","CounterDrillAngle","CounterSinkAngle","DrillAngle","NearCounterSinkAngle","MidCounterSinkAngle","FarCounterSinkAngle","ThreadAngle","HeadClearance","EndCondition","Standard","FastenerType","FastenerSize","HeadClearanceType","CosmeticThreadType","HoleFit","OffsetDistance","ThreadEndCondition","TapType","ReverseDirection","ThreadClass","FeatureScope","AutoSelect","Standard2","FastenerType2","AssemblyFeatureScope","AutoSelectComponents","PropagateFeatureToParts","NearSideCounterSink","FarSideCounterSink","Length","UnderHeadCounterSink","UnderHeadCounterSinkDiameter","UnderHeadCounterSinkAngle"};
internal static readonly string[] FixedProperties={"Type","EndCondition","CosmeticThreadType","ThreadEndCondition","TapDrillDiameter","TapDrillDepth","ThreadDiameter","ThreadDepth","DrillAngle"};
internal static void ValidateProperties(JsonValue.Object properties){
  // The count check rejects extra keys, and the All check rejects missing or JSON-null values;
  // both must hold.
  Require(properties.Items.Count==RequiredProperties.Length && RequiredProperties.All(key=>properties.TryGet(key,out JsonValue value) && value is not JsonValue.Null));
}
/// <summary>
/// Validates the whole recorded set first, then copies only the FixedProperties as numbers; a fixed
/// key that is not a finite number throws in Number.
/// </summary>
internal static JsonValue.Object Properties(JsonValue.Object definition){
  var recordedProperties=(JsonValue.Object)definition.Get("native_properties");
  ValidateProperties(recordedProperties);
  var projected=new JsonValue.Object();
  foreach(var key in FixedProperties)projected.Add(key,new JsonValue.Number(Number(recordedProperties,key),false,true));
  return projected;
}
/// <summary>
/// Uses an absolute tolerance of 1e-9 per key, in whatever units the values were recorded in, and
/// throws rather than returning false when either side lacks a finite number.
/// </summary>
internal static bool FixedAgree(JsonValue.Object source,JsonValue.Object other)=>FixedProperties.All(key=>Math.Abs(Number(source,key)-Number(other,key))<=1e-9);
static double Number(JsonValue.Object row,string key){
  if(row.Get(key) is not JsonValue.Number number || !Finite(number.Value))throw new NotSupportedException("native profile numeric evidence unavailable: "+key);
  return number.Value;
}
static bool Finite(double value)=>!double.IsNaN(value) && !double.IsInfinity(value);
static void Require(bool valid){if(!valid)throw new NotSupportedException("native remove-thread meridian geometry is unqualified");}
/// <summary>
/// RecessSi is the thread depth in meters, and ProfileReference is the persistent reference of the
/// profile sketch feature.
/// </summary>
internal sealed class Measurement{public double RecessSi; public string ProfileReference;}
static double[] Vector(JsonValue value,int count){
  var array=value as JsonValue.Array; Require(array!=null && array.Items.Count==count);
  // Non-numeric items become NaN, so the Finite check that follows rejects them along with real
  // NaN and infinity.
  var result=array.Items.Select(v=>v is JsonValue.Number number?number.Value:double.NaN).ToArray();
  Require(result.All(Finite));
  return result;
}
/// <summary>
/// An absent extraction_errors key passes, and so does an empty array; any other value fails.
/// </summary>
static void NoErrors(JsonValue.Object row){Require(!row.TryGet("extraction_errors",out var value) || value is JsonValue.Array errors && errors.Items.Count==0);}
internal static Measurement Measure(JsonValue.Object definition){
  string Ref(JsonValue.Object row,string field)=>((JsonValue.Object)row.Get(field)).Get("persistent_reference").AsString();
  var properties=Properties(definition);
  // These exact codes are the only type and end-condition combination the outline check below is
  // built for.
  Require(Number(properties,"Type")==56 && Number(properties,"EndCondition")==0 && Number(properties,"CosmeticThreadType")==0 && Number(properties,"ThreadEndCondition")==0);
  var nativeProperties=(JsonValue.Object)definition.Get("native_properties");
  // Each of these drilling options must be recorded as an explicit false; a missing or non-boolean
  // value also fails.
  foreach(var drilledFlag in new[]{"ReverseDirection","NearSideCounterSink","FarSideCounterSink","UnderHeadCounterSink"})Require(nativeProperties.Get(drilledFlag) is JsonValue.Bool flag && !flag.Value);
  var profile=(JsonValue.Object)definition.Get("owned_shape_profile");NoErrors(profile);
  var before=(JsonValue.Object)profile.Get("before"); var solved=(JsonValue.Object)profile.Get("solved");NoErrors(before);NoErrors(solved);
  Require(before.Get("state").AsString()=="before_feature" && solved.Get("state").AsString()=="after_selection_release" && ((JsonValue.Bool)before.Get("sketch_reference_roundtrip")).Value && ((JsonValue.Bool)solved.Get("sketch_reference_roundtrip")).Value && solved.Get("ownership_basis").AsString()=="native_point_sketch_identity");
  // The profile sketch and its context feature must keep the same persistent references before and
  // after the feature was solved.
  string profileReference=Ref(before,"sketch_feature"); Require(!string.IsNullOrEmpty(profileReference) && profileReference==Ref(solved,"sketch_feature") && Ref(before,"context_feature")==Ref(solved,"context_feature"));
  // Exactly one owned subfeature may carry the profile reference; zero or duplicates fail.
  Require(((JsonValue.Array)before.Get("owned_subfeatures")).Items.Cast<JsonValue.Object>().Count(row=>row.Get("persistent_reference").AsString()==profileReference)==1);
  var positionsValue=(JsonValue.Array)definition.Get("positions");Require(positionsValue.Items.Count==1);
  var position=(JsonValue.Object)positionsValue.Items[0];Require(position.Get("position_state").AsString()=="after_selection_release" && !((JsonValue.Bool)position.Get("is_3d")).Value);
  var model=Vector(position.Get("model_mm"),3); var baseTransform=Vector(position.Get("sketch_transform_si"),16); var matrix=Vector(solved.Get("model_to_sketch_transform_si"),16);
  // Element 12 of each 16-value transform must be 1, and the nested loop checks that the rows of
  // the 3x3 block are orthonormal within 1e-9.
  Require(Math.Abs(matrix[12]-1)<1e-10 && Math.Abs(baseTransform[12]-1)<1e-10);
  foreach(var transform in new[]{matrix,baseTransform}) for(int i=0;i<3;i++)for(int j=0;j<3;j++)Require(Math.Abs(Enumerable.Range(0,3).Sum(k=>transform[i*3+k]*transform[j*3+k])-(i==j?1:0))<1e-9);
  // The hole axis is the third column of the position's rotation block, and the axis origin is the
  // position point in millimeters.
  var origin=new Vec3(model[0],model[1],model[2]); var normal=new Vec3(baseTransform[2],baseTransform[5],baseTransform[8]);
  Require(Math.Abs(normal.Length-1)<1e-9);
  Vec3? radial=null; 
  double[] PointFor(JsonValue.Object endpoint){
    Require(((JsonValue.Bool)endpoint.Get("persistent_reference_roundtrip")).Value && ((JsonValue.Bool)endpoint.Get("sketch_identity")).Value);
    if(endpoint.TryGet("identity_basis",out var basis)){
      Require(basis.AsString()=="native_persistent_id_and_point_sketch_identity" && Number(endpoint,"persistent_id_equality")==1 && (Number(endpoint,"native_object_equality")==0 || Number(endpoint,"native_object_equality")==1) && endpoint.Get("resolved_point_id").AsString()==endpoint.Get("id").AsString() && ((JsonValue.Bool)endpoint.Get("resolved_sketch_identity")).Value);
    }else{Require(!endpoint.TryGet("native_object_equality",out _) && !endpoint.TryGet("persistent_id_equality",out _) && !endpoint.TryGet("resolved_point_id",out _) && !endpoint.TryGet("resolved_sketch_identity",out _));}
    var sketch=Vector(endpoint.Get("sketch_mm"),3);
    // Translation elements 9 to 11 are in meters, so they are scaled to millimeters before being
    // subtracted from the millimeter sketch point.
    var local=new[]{sketch[0]-matrix[9]*MetersToMillimeters,sketch[1]-matrix[10]*MetersToMillimeters,sketch[2]-matrix[11]*MetersToMillimeters};
    // Applies the rotation rows, then subtracts the hole origin, giving the point's offset from
    // the hole position in millimeters.
    var h=new Vec3(Enumerable.Range(0,3).Sum(i=>matrix[i]*local[i]),Enumerable.Range(0,3).Sum(i=>matrix[3+i]*local[i]),Enumerable.Range(0,3).Sum(i=>matrix[6+i]*local[i]))-origin;
    // Depth is measured against the normal, so points going into the material have positive axial
    // values; the residual is the part perpendicular to the axis, and its length is the radius.
    var axial=-h.Dot(normal); var residual=h+axial*normal; double length=residual.Length;
    // Points on the axis have no direction and are skipped; every other point must share one
    // radial direction, so the whole profile lies in a single half-plane through the axis.
    if(length>ToleranceSi){var unit=(1/length)*residual;if(radial.HasValue)Require(unit.DistanceTo(radial.Value)<1e-9);else radial=unit;}
    return new[]{length,axial};
  }
  var points=new Dictionary<string,Tuple<double,double,string>>(StringComparer.Ordinal);var counts=new Dictionary<string,int>(StringComparer.Ordinal);var segments=new List<Tuple<string,string>>();
  foreach(JsonValue.Object segment in ((JsonValue.Array)solved.Get("segments")).Items){NoErrors(segment);if(((JsonValue.Bool)segment.Get("construction")).Value)continue;var geometry=(JsonValue.Object)segment.Get("geometry");Require(geometry.Get("kind").AsString()=="line");var endpointIds=new List<string>();
    // Two segments sharing an endpoint id must agree on its persistent reference and on its
    // projected coordinates within 1e-7; counts records how many segment ends use each id.
    foreach(var field in new[]{"start","end"}){var endpoint=(JsonValue.Object)geometry.Get(field);string id=endpoint.Get("id").AsString();string persistent=endpoint.Get("persistent_reference").AsString();Require(!string.IsNullOrEmpty(persistent));var projected=PointFor(endpoint);if(points.TryGetValue(id,out var existing))Require(existing.Item3==persistent && Math.Abs(existing.Item1-projected[0])<1e-7 && Math.Abs(existing.Item2-projected[1])<1e-7);else points.Add(id,Tuple.Create(projected[0],projected[1],persistent));counts[id]= counts.TryGetValue(id,out var c)?c+1:1;endpointIds.Add(id);}
    Require(endpointIds[0]!=endpointIds[1]);segments.Add(Tuple.Create(endpointIds[0],endpointIds[1]));
  }
  // Six segments with six distinct points, each point used exactly twice, means every point has
  // degree two.
  Require(segments.Count==6 && points.Count==6 && points.Values.Select(point=>point.Item3).Distinct(StringComparer.Ordinal).Count()==6 && counts.Values.All(count=>count==2));
  // Six passes are enough to spread through a six-point chain. Reaching all points proves the
  // segments form one closed loop and not two separate triangles.
  var seen=new HashSet<string>{points.Keys.First()}; for(int pass=0;pass<6;pass++)foreach(var edge in segments)if(seen.Contains(edge.Item1) || seen.Contains(edge.Item2)){seen.Add(edge.Item1);seen.Add(edge.Item2);} Require(seen.Count==6);
  // Diameters in meters times 500 give radii in millimeters; for example, a 0.0085
  // TapDrillDiameter gives d = 4.25 and a 0.01 ThreadDiameter gives maximum = 5.
  double d=Number(properties,"TapDrillDiameter")*500, maximum=Number(properties,"ThreadDiameter")*500, drillDepth=Number(properties,"TapDrillDepth")*MetersToMillimeters, threadDepth=Number(properties,"ThreadDepth")*MetersToMillimeters, angle=Number(properties,"DrillAngle");Require(d>0 && maximum>d && drillDepth>0 && threadDepth>0 && threadDepth<drillDepth && angle>0 && angle<Math.PI);
  // The outline runs from the axis at the top, out to the thread radius and down the thread depth,
  // then in to the drill radius and down to the drill depth, and ends at the cone tip on the axis.
  // For example, with d = 4.25, drillDepth = 20 and angle = π/2, tan(π/4) = 1, so the tip sits at
  // depth 24.25.
  var expected=new[]{Tuple.Create(0.0,0.0),Tuple.Create(maximum,0.0),Tuple.Create(maximum,threadDepth),Tuple.Create(d,threadDepth),Tuple.Create(d,drillDepth),Tuple.Create(0.0,drillDepth+d/Math.Tan(angle/2d))};
  bool P(Tuple<double,double> p)=>points.Values.Count(q=>Math.Abs(p.Item1-q.Item1)<1e-7 && Math.Abs(p.Item2-q.Item2)<1e-7)==1;
  Require(expected.All(P));
  // Each consecutive pair of expected vertices, including the pair that closes the loop from the
  // tip back to the first vertex, must match exactly one segment in either direction.
  for(int i=0;i<6;i++){var a=expected[i];var b=expected[(i+1)%6];Require(segments.Count(e=>{var p=points[e.Item1];var q=points[e.Item2];return (Same(a,p)&&Same(b,q))||(Same(a,q)&&Same(b,p));})==1);}
  // Converts the millimeter thread depth back to meters, which gives the recorded ThreadDepth
  // value.
  return new Measurement{RecessSi=threadDepth/MetersToMillimeters,ProfileReference=profileReference};
}
internal static bool Same(Tuple<double,double> p,Tuple<double,double,string> q)=>Math.Abs(p.Item1-q.Item1)<1e-7 && Math.Abs(p.Item2-q.Item2)<1e-7;
}
}
