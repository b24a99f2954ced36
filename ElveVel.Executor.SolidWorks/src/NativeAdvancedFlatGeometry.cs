/*
 * Checks a JSON snapshot of a native SolidWorks Advanced Hole and proves that it is one plain,
 * flat-bottomed, straight near-side element. Element checks the feature properties and that single
 * element. State repackages what Element accepted. Measure calls Element first, then checks that
 * the profile sketch, the locator sketch and the position all belong to the same feature, and
 * rebuilds the profile as a closed rectangle in radius/depth space. Failed checks throw
 * NotSupportedException through Require, Unqualified or Number, and wrongly shaped JSON can also
 * fail as a cast error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using JsonObject=ElveVel.Executor.Core.JsonValue.Object;
namespace ElveVel.Executor.SolidWorks {
/// <summary>
/// Every method either returns data that has passed its checks or throws, and nothing is cached
/// between calls.
/// </summary>
internal static class NativeAdvancedFlatGeometry {
    /// <summary>
    /// Returns the single near-side element row after checking the whole feature and element
    /// against one fixed qualifying shape.
    /// </summary>
    internal static JsonObject Element(JsonObject definition){Require(definition.Get("definition_kind").AsString()=="advanced_hole");var feature=(JsonObject)definition.Get("native_properties");NoErrors(feature);
        // Each pattern passes only when the value is a JSON Bool holding false, so a true, a
        // number or another type is rejected.
        if(!(feature.Get("CustomizeCallout") as JsonValue.Bool is JsonValue.Bool customize && !customize.Value) ||
            !(feature.Get("UseBaselineDimensions") as JsonValue.Bool is JsonValue.Bool baseline && !baseline.Value) ||
            Number(feature,"NearSideElementsCount")!=1 || Number(feature,"FarSideElementsCount")!=0)throw Unqualified();
        var elements=(JsonObject)definition.Get("native_elements");NoErrors(elements);
        // The element lists must have been read before the feature was rebuilt and with selections
        // accessible.
        if(elements.Get("state").AsString()!="before_feature" || !(elements.Get("access_selections") as JsonValue.Bool is JsonValue.Bool selections && selections.Value))throw Unqualified();
        var near=(JsonValue.Array)elements.Get("near");var far=(JsonValue.Array)elements.Get("far");
        // The counts in native_properties were checked above; this checks that the extracted
        // arrays agree with them.
        if(near.Items.Count!=1 || far.Items.Count!=0)throw Unqualified();
        var element=(JsonObject)near.Items[0];NoErrors(element);
        // Presence is required even for fields not tested here, because
        // NativeAdvancedFlatVerification reads Standard, Size, FitType and the others from the
        // returned row.
        foreach(var field in new[]{"index","ElementType","Orientation","Standard","FastenerType","Size","Diameter","DiameterOverride","EndCondition","BlindDepth","OffsetDistance","OffsetReverseDirection","CalloutString","SelectionEntity","FitType","ClassificationType","HoleFit","ShaftFit","Filter","EndShape","DrillPointAngleOverride","DrillPointAngle"})
            if(!element.TryGet(field,out var _))throw Unqualified();
        // Fixed codes pin the element type, orientation, end condition and end shape. Diameter
        // must be overridden, the drill point angle must not be, there must be no offset and no
        // selection entity, and Diameter and BlindDepth must be positive.
        if(Number(element,"index")!=0 || Number(element,"ElementType")!=2 || Number(element,"Orientation")!=0 || Number(element,"EndCondition")!=0 || Number(element,"EndShape")!=1 || !(element.Get("DiameterOverride") as JsonValue.Bool is JsonValue.Bool diameter) || !diameter.Value || !(element.Get("DrillPointAngleOverride") as JsonValue.Bool is JsonValue.Bool angle) || angle.Value || !(element.Get("OffsetReverseDirection") as JsonValue.Bool is JsonValue.Bool reverse) || reverse.Value || Number(element,"OffsetDistance")!=0 || !(element.Get("SelectionEntity") is JsonValue.Null) || Number(element,"Diameter")<=0 || Number(element,"BlindDepth")<=0)throw Unqualified();
        return element;
    }
    /// <summary>
    /// Runs Element only for its checks, then copies the accepted properties and the near/far
    /// arrays into a new object.
    /// </summary>
    internal static JsonObject State(JsonObject definition){Element(definition);var e=(JsonObject)definition.Get("native_elements");var state=new JsonObject();state.Add("native_properties",definition.Get("native_properties"));state.Add("near",e.Get("near"));state.Add("far",e.Get("far"));return state;}
    /// <summary>
    /// Uses its own message naming the key, so a missing or non-finite number can be told apart
    /// from the general unqualified error.
    /// </summary>
    static double Number(JsonObject row,string key){if(!(row.Get(key) as JsonValue.Number is JsonValue.Number parsed && Finite(parsed.Value)))throw new NotSupportedException("native profile numeric evidence unavailable: "+key);return parsed.Value;}
    static bool Finite(double value){return !double.IsNaN(value) && !double.IsInfinity(value);}
    static void Require(bool valid){if(!valid)throw Unqualified();}
    static NotSupportedException Unqualified()=>new NotSupportedException("native Advanced flat element geometry is unqualified");
    /// <summary>
    /// Non-numbers are mapped to NaN so that the single Finite check rejects both wrong types and
    /// NaN/infinite values.
    /// </summary>
    static double[] Vector(JsonValue value,int count){if(!(value is JsonValue.Array array) || array.Items.Count!=count)throw Unqualified();var numbers=array.Items.Select(v=>v is JsonValue.Number n?n.Value:double.NaN).ToArray();Require(numbers.All(Finite));return numbers;}
    /// <summary>
    /// A missing extraction_errors key is accepted; a present one must be an empty array.
    /// </summary>
    static void NoErrors(JsonObject row){if(row.TryGet("extraction_errors",out var errors))Require(errors is JsonValue.Array values && values.Items.Count==0);}

    /// <summary>
    /// Compares only the first two components within 1e-7; the reference string in other is
    /// ignored.
    /// </summary>
    internal static bool Near(Tuple<double,double> point,Tuple<double,double,string> other){return Math.Abs(point.Item1-other.Item1)<1e-7 && Math.Abs(point.Item2-other.Item2)<1e-7;}
    /// <summary>
    /// DiameterSi and DepthSi are in metres; ProfileReference is the persistent reference of the
    /// profile sketch.
    /// </summary>
    internal sealed class Measurement{public string ProfileReference; public double DiameterSi, DepthSi;}
    /// <summary>
    /// Proves that the owned profile sketch is exactly the rectangle that Diameter and BlindDepth
    /// imply, measured around the hole's position.
    /// </summary>
    internal static Measurement Measure(JsonObject definition){
        string Ref(JsonObject row,string field)=>((JsonObject)row.Get(field)).Get("persistent_reference").AsString();
        var element=Element(definition);var shape=(JsonObject)definition.Get("owned_shape_profile");NoErrors(shape);var before=(JsonObject)shape.Get("before");var solved=(JsonObject)shape.Get("solved");NoErrors(before);NoErrors(solved);
        // The profile must be checked both before the feature and after selection release, with
        // the sketch reference round-tripping each time.
        Require(before.Get("state").AsString()=="before_feature" && solved.Get("state").AsString()=="after_selection_release" && ((JsonValue.Bool)before.Get("sketch_reference_roundtrip")).Value && ((JsonValue.Bool)solved.Get("sketch_reference_roundtrip")).Value && solved.Get("ownership_basis").AsString()=="native_point_sketch_identity");
        var owner=(JsonObject)definition.Get("native_feature");
        var locator=(JsonObject)((JsonObject)definition.Get("native_elements")).Get("owned_locator");NoErrors(locator);
        var ownerReference=owner.Get("persistent_reference").AsString();
        // The same non-empty feature reference must be the context of both profile snapshots and
        // of the locator.
        Require(!string.IsNullOrEmpty(ownerReference) && owner.Get("type").AsString()=="AdvHoleWzd" && ownerReference==Ref(before,"context_feature") && ownerReference==Ref(solved,"context_feature") && ownerReference==Ref(locator,"context_feature") && ((JsonObject)before.Get("context_feature")).Get("type").AsString()=="AdvHoleWzd" && ((JsonObject)solved.Get("context_feature")).Get("type").AsString()=="AdvHoleWzd");
        var profile=Ref(before,"sketch_feature");
        Require(!string.IsNullOrEmpty(profile) && profile==Ref(solved,"sketch_feature") && ((JsonObject)before.Get("sketch_feature")).Get("type").AsString()=="ProfileFeature" && ((JsonObject)solved.Get("sketch_feature")).Get("type").AsString()=="ProfileFeature");
        // The profile sketch must appear exactly once among the feature's owned subfeatures.
        Require(((JsonValue.Array)before.Get("owned_subfeatures")).Items.Cast<JsonObject>().Count(row=>row.Get("persistent_reference").AsString()==profile)==1);
        var locatorReference=Ref(locator,"sketch_feature");
        // The locator sketch must be a different owned subfeature, also listed exactly once.
        Require(locatorReference!=profile && ((JsonValue.Array)before.Get("owned_subfeatures")).Items.Cast<JsonObject>().Count(row=>row.Get("persistent_reference").AsString()==locatorReference)==1);
        var positions=(JsonValue.Array)definition.Get("positions");
        Require(positions.Items.Count==1);
        var position=(JsonObject)positions.Items[0];NoErrors(position);
        // The single position must be a 2D point on the locator sketch, and that sketch must hold
        // exactly one non-origin point and no segments.
        Require(position.Get("position_state").AsString()=="after_selection_release" && !((JsonValue.Bool)position.Get("is_3d")).Value && ((JsonValue.Bool)position.Get("persistent_reference_roundtrip")).Value && ((JsonValue.Bool)position.Get("sketch_reference_roundtrip")).Value && !string.IsNullOrEmpty(position.Get("persistent_reference").AsString()) && position.Get("sketch_feature_persistent_reference").AsString()==Ref(locator,"sketch_feature") && locator.Get("state").AsString()=="before_feature" && locator.Get("ownership_basis").AsString()=="native_owned_subfeature_and_point_sketch_identity" && Number(locator,"segment_count")==0 && Number(locator,"non_origin_point_count")==1 && ((JsonValue.Bool)locator.Get("sketch_reference_roundtrip")).Value);
        var model=Vector(position.Get("model_mm"),3);
        var modelTransform=Vector(solved.Get("model_to_sketch_transform_si"),16);
        // Element 12 of the 16-value transform is required to be 1, and elements 13–15 are
        // required to be zero below.
        Require(Math.Abs(modelTransform[12]-1)<1e-10);
        var locatorTransform=Vector(position.Get("sketch_transform_si"),16);
        Require(Math.Abs(locatorTransform[12]-1)<1e-10);
        foreach(var transform in new[]{modelTransform,locatorTransform}){
            // Rows of the 3×3 part (elements 0–8) must be orthonormal to within 1e-9.
            for(int i=0;i<3;i++)for(int j=0;j<3;j++)Require(Math.Abs(Enumerable.Range(0,3).Sum(k=>transform[i*3+k]*transform[j*3+k])-(i==j?1:0))<1e-9);
            // A determinant of 1 excludes mirroring, so the 3×3 part is a proper rotation.
            Require(Math.Abs(transform[0]*(transform[4]*transform[8]-transform[5]*transform[7])-transform[1]*(transform[3]*transform[8]-transform[5]*transform[6])+transform[2]*(transform[3]*transform[7]-transform[4]*transform[6])-1)<1e-9 && Enumerable.Range(13,3).All(i=>Math.Abs(transform[i])<1e-12));
        }
        Vec3 origin=new Vec3(model[0],model[1],model[2]);
        // The hole axis is taken as the third column of the locator rotation.
        Vec3 normal=new Vec3(locatorTransform[2],locatorTransform[5],locatorTransform[8]);Require(Math.Abs(normal.Length-1)<1e-9);
        Vec3? radialDirection=null;
        // Maps one solved sketch endpoint to (radius from the axis, depth along −normal), after
        // checking its identity flags.
        double[] Endpoint(JsonObject endpoint){
            Require(((JsonValue.Bool)endpoint.Get("persistent_reference_roundtrip")).Value && ((JsonValue.Bool)endpoint.Get("sketch_identity")).Value);
            if(endpoint.TryGet("identity_basis",out var basis)){
                Require(basis.AsString()=="native_persistent_id_and_point_sketch_identity" && Number(endpoint,"persistent_id_equality")==1 && (Number(endpoint,"native_object_equality")==0 || Number(endpoint,"native_object_equality")==1) && endpoint.Get("resolved_point_id").AsString()==endpoint.Get("id").AsString() && ((JsonValue.Bool)endpoint.Get("resolved_sketch_identity")).Value);
            } else Require(!endpoint.TryGet("native_object_equality",out _) && !endpoint.TryGet("persistent_id_equality",out _) && !endpoint.TryGet("resolved_point_id",out _) && !endpoint.TryGet("resolved_sketch_identity",out _));
            var sketch=Vector(endpoint.Get("sketch_mm"),3);
            // Elements 9–11 are a translation in metres, so they are scaled by 1000 to match
            // sketch_mm.
            var local=new double[]{sketch[0]-modelTransform[9]*1000,sketch[1]-modelTransform[10]*1000,sketch[2]-modelTransform[11]*1000};
            var delta=new Vec3(Enumerable.Range(0,3).Sum(i=>modelTransform[i]*local[i]),Enumerable.Range(0,3).Sum(i=>modelTransform[3+i]*local[i]),Enumerable.Range(0,3).Sum(i=>modelTransform[6+i]*local[i]))-origin;
            // Removes the axial part of delta. Example: delta (3,0,−5) with normal (0,0,1) gives
            // height 5, radial (3,0,0) and distance 3.
            var height=-delta.Dot(normal);var radial=delta+height*normal;var distance=radial.Length;
            // Every off-axis point must lie in the same half-plane through the axis, so the first
            // radial direction found becomes the reference for the rest.
            if(distance>1e-7){var unit=(1/distance)*radial;if(radialDirection.HasValue)Require(unit.DistanceTo(radialDirection.Value)<1e-9);else radialDirection=unit;}
            return new[]{distance,height};
        }
        var points=new Dictionary<string,Tuple<double,double,string>>(StringComparer.Ordinal);var counts=new Dictionary<string,int>(StringComparer.Ordinal);var lines=new List<Tuple<string,string>>();
        foreach(var row in ((JsonValue.Array)solved.Get("segments")).Items){
            var segment=(JsonObject)row;NoErrors(segment);if(((JsonValue.Bool)segment.Get("construction")).Value)continue;
            var geometry=(JsonObject)segment.Get("geometry");Require(geometry.Get("kind").AsString()=="line");var endpoints=new List<string>();
            foreach(var field in new[]{"start","end"}){
                var endpoint=(JsonObject)geometry.Get(field);var id=endpoint.Get("id").AsString();var reference=endpoint.Get("persistent_reference").AsString();Require(!string.IsNullOrEmpty(reference));var solvedPoint=Endpoint(endpoint);
                // A point id reached from several segments must keep the same reference and the
                // same solved coordinates.
                if(points.TryGetValue(id,out var previous))Require(previous.Item3==reference && Math.Abs(previous.Item1-solvedPoint[0])<1e-7 && Math.Abs(previous.Item2-solvedPoint[1])<1e-7);else points.Add(id,Tuple.Create(solvedPoint[0],solvedPoint[1],reference));
                counts[id]=counts.TryGetValue(id,out var count)?count+1:1;endpoints.Add(id);
            }
            // A segment whose two ends are the same point is rejected.
            Require(endpoints[0]!=endpoints[1]);lines.Add(Tuple.Create(endpoints[0],endpoints[1]));
        }
        // Exactly four lines over four distinct points, each point used by exactly two lines,
        // allows only a single 4-cycle or two separate doubled pairs.
        Require(lines.Count==4 && points.Count==4 && points.Values.Select(point=>point.Item3).Distinct(StringComparer.Ordinal).Count()==4 && counts.Values.All(count=>count==2));
        var connected=new HashSet<string>{points.Keys.First()};
        // Four propagation passes are enough for four points; requiring all four connected rules
        // out the two doubled pairs.
        for(int pass=0;pass<4;pass++)foreach(var line in lines)if(connected.Contains(line.Item1)||connected.Contains(line.Item2)){connected.Add(line.Item1);connected.Add(line.Item2);}
        Require(connected.Count==4);
        // Diameter in metres × 500 gives the radius in mm (0.01 m → 5 mm); BlindDepth × 1000 gives
        // the depth in mm.
        var diameter=Number(element,"Diameter")*500;var depth=Number(element,"BlindDepth")*1000;Require(diameter>0 && depth>0);
        // Corners of the expected half-section, in order: axis top, rim top, rim bottom, axis
        // bottom.
        var expected=new[]{Tuple.Create(0.0,0.0),Tuple.Create(diameter,0.0),Tuple.Create(diameter,depth),Tuple.Create(0.0,depth)};
        // Each expected corner must match exactly one solved point.
        Require(expected.All(p=>points.Values.Count(q=>Near(p,q))==1));
        for(int i=0;i<4;i++)
        {
            var a=expected[i];var b=expected[(i+1)%4];
            // Each side of the expected rectangle must be exactly one line, in either direction.
            Require(lines.Count(e=>{var s=points[e.Item1];var t=points[e.Item2];return (Near(a,s)&&Near(b,t))||(Near(a,t)&&Near(b,s));})==1);
        }
        // Converts back to metres: a radius of 5 mm × 0.002 gives a diameter of 0.01 m, and a
        // depth in mm × 0.001 gives metres.
        return new Measurement{DiameterSi=diameter*0.002,DepthSi=depth*0.001,ProfileReference=profile};
    }
}
}
