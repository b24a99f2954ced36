/*
 * Turns SolidWorks sketch geometry and related feature data into JsonValue trees, scaling metre
 * values to millimetres with MToMm. SketchGeometry lists a sketch's points, its segments, and the
 * segments inside its block instances, each sorted by a string id built from the SolidWorks type
 * and ID array. SegmentGeometry builds each segment's geometry by kind and maps block content into
 * host sketch and model coordinates. Most optional fields go through ReadField, which records COM,
 * cast and not-supported failures under "extraction_errors" instead of aborting the whole row. The
 * Wire helpers check arc wire-edge evidence and throw NotSupportedException whenever a value is
 * missing, malformed or nonfinite.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Runtime.InteropServices; using ElveVel.Executor.Core; using SolidWorks.Interop.sldworks; namespace ElveVel.Executor.SolidWorks { public sealed partial class SwInspector {
/// <summary>
/// Points whose Type equals this value are flagged "is_origin" by PointInfo and EntityReferences;
/// block points never are.
/// </summary>
private const int SketchOriginPointType=8;
/// <summary>
/// Works only when the sketch transform is exactly the identity, compared with no tolerance:
/// indices 0, 4 and 8 (the 3x3 diagonal) and 12 (the scale that ApplyTransform multiplies by) must
/// be 1.0, and the other twelve must be 0.0. This lets wire-body coordinates be reported directly
/// as sketch coordinates. The wire must hold exactly one circular edge, so "edge_count" is always 1
/// in the result. CircleParams supplies the centre from its first three values and the radius from
/// index 6.
/// </summary>
private static JsonValue.Object ArcWireEvidence(ISketch sketch,ISketchSegment segment){
 var transform=sketch.ModelToSketchTransform;if(transform==null)throw new NotSupportedException("3D arc sketch transform unavailable");
 if(WireValues(((IMathTransform)transform).ArrayData,16,"sketch transform",true).Where((value,index)=>value!=(index==0||index==4||index==8||index==12?1.0:0.0)).Any())throw new NotSupportedException("3D arc wire evidence requires an exact identity sketch transform");
 var body=segment.CreateWireBody();if(body==null)throw new NotSupportedException("3D arc CreateWireBody returned no body");
 object nativeEdges=((IBody2)body).GetEdges();if(nativeEdges==null)throw new NotSupportedException("3D arc wire edges unavailable");
 object[] edgeItems=SwCom.Objs(nativeEdges);IEdge edge=edgeItems.Length==1?edgeItems[0] as IEdge:null;if(edge==null)throw new NotSupportedException("3D arc wire must contain exactly one readable edge");
 ICurve curve=edge.GetCurve() as ICurve;if(curve==null||!curve.IsCircle())throw new NotSupportedException("3D arc wire edge is not circular");
 var circle=WireValues(curve.CircleParams,7,"circle parameters");
 CurveParamData parameterData=edge.GetCurveParams3();if(parameterData==null)throw new NotSupportedException("3D arc wire edge parameters unavailable");
 double start=parameterData.UMinValue,end=parameterData.UMaxValue;if(!WireFinite(start)||!WireFinite(end)||end<=start)throw new NotSupportedException("3D arc wire edge parameter limits must be finite and increasing");
 // Halving each bound before adding them keeps the midpoint parameter from overflowing. Evaluate2
 // may return more than a position, and WirePointMm keeps only the first three values.
 var edgeStart=WirePointMm(edge.Evaluate2(start,0));var edgeEnd=WirePointMm(edge.Evaluate2(end,0));var midpoint=WirePointMm(edge.Evaluate2(start/2+end/2,0));
 double segmentLength=WirePositiveMm(segment.GetLength(),"segment length"),edgeLength=WirePositiveMm(curve.GetLength3(start,end),"edge length"),radius=WirePositiveMm(circle[6],"circle radius");
 return new JsonValue.Object{["kind"]=S("sketch_segment_wire_edge"),["edge_count"]=new JsonValue.Number(edgeItems.Length,true,false),["circle_center_mm"]=Numbers(WirePointMm(circle),1.0),["circle_radius_mm"]=N(radius),["start_mm"]=Numbers(edgeStart,1.0),["end_mm"]=Numbers(edgeEnd,1.0),["midpoint_mm"]=Numbers(midpoint,1.0),["segment_length_mm"]=N(segmentLength),["edge_length_mm"]=N(edgeLength)};}
private static bool WireFinite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
/// <summary>
/// The check runs after scaling, so a finite metre value that overflows to infinity in millimetres
/// is also rejected.
/// </summary>
private static double WirePositiveMm(double metres,string field){double value=metres*MToMm;if(!WireFinite(value)||value<=0)throw new NotSupportedException("3D arc wire "+field+" must be finite and positive");return value;}
private static double[] WirePointMm(object native){var raw=WireValues(native,3,"point");var mm=raw.Select(value=>value*MToMm).ToArray();if(mm.Any(value=>!WireFinite(value)))throw new NotSupportedException("3D arc wire point overflows millimetres");return mm;}
/// <summary>
/// Accepts any one-dimensional Array and reads from GetLowerBound(0), so non-zero-based COM arrays
/// work. Extra trailing elements are ignored unless exactLength is set. Each element must be a
/// boxed double, so an int or float element fails the type test.
/// </summary>
private static double[] WireValues(object native,int count,string field,bool exactLength=false){var values=native as Array;if(values==null||values.Rank!=1||values.Length<count||(exactLength&&values.Length!=count))throw new NotSupportedException("3D arc wire "+field+" unavailable or malformed");var result=new double[count];for(int i=0;i<count;i++){double value;if(!(values.GetValue(values.GetLowerBound(0)+i) is double numeric)||!WireFinite(value=numeric))throw new NotSupportedException("3D arc wire "+field+" is nonfinite or not numeric");result[i]=value;}return result;}
/// <summary>
/// Unlike N, this passes false for the last Number flag.
/// </summary>
private static JsonValue MotionVector(params double[]values){var output=new JsonValue.Array();foreach(double value in values)output.Add(new JsonValue.Number(value,false,false));return output;}
/// <summary>
/// Every field is read through ReadField, so one failing property does not stop the others. Of the
/// outputs of ListExternalFileReferences2, only the statuses are used, each converted to an int.
/// </summary>
private JsonValue LinkedPartDefinition(IModelDoc2 doc,Feature feature,IDerivedPartFeatureData data){var row=new JsonValue.Object{["definition_kind"]=S("linked_part")};ReadField(row,"source_document",()=>S(data.PathName));ReadField(row,"source_configuration",()=>S(data.PartConfiguration));ReadField(row,"import_solids",()=>new JsonValue.Bool(data.ImportSolidBodies));ReadField(row,"import_surfaces",()=>new JsonValue.Bool(data.ImportSurf));ReadField(row,"reference_statuses",()=>{object modelPaths,componentPaths,features,dataTypes,statuses,referenceEntities,featureComponents;int configOption;string configName;feature.ListExternalFileReferences2(out modelPaths,out componentPaths,out features,out dataTypes,out statuses,out referenceEntities,out featureComponents,out configOption,out configName);var result=new JsonValue.Array();foreach(object value in SwCom.Objs(statuses))result.Add(N(Convert.ToInt32(value)));return result;});return row;}
private static JsonValue.Number N(double x)=>new JsonValue.Number(x,false,true);private static JsonValue.String S(string x)=>new JsonValue.String(x);private static JsonValue.Array Numbers(object values,double scale=1){var a=new JsonValue.Array();foreach(var v in SwCom.Dbls(values))a.Add(N(v*scale));return a;}
/// <summary>
/// Only COM, invalid-cast and not-supported exceptions are caught; any other exception propagates.
/// On failure the field is left out, and an entry with the field name, message and HRESULT as eight
/// hex digits goes into "extraction_errors", which is created on the first failure.
/// </summary>
private void ReadField(JsonValue.Object row,string field,Func<JsonValue> read){try{row.Add(field,read());}catch(Exception e)when(e is COMException||e is InvalidCastException||e is NotSupportedException){if(!row.TryGet("extraction_errors",out JsonValue errors)){errors=new JsonValue.Array();row.Add("extraction_errors",errors);}(((JsonValue.Array)errors)).Add(new JsonValue.Object{["field"]=S(field),["message"]=S(e.Message),["hresult"]=S(e.HResult.ToString("X8"))});_log("inspection field "+field+" unavailable: "+e.Message);}}
private static bool ReadBool(JsonValue.Object row,string field){return row.TryGet(field,out JsonValue v)&&v is JsonValue.Bool b&&b.Value;}
/// <summary>
/// stackHasIt and specific run only when generic is exactly 0. For example, generic 0 with
/// stackHasIt true returns specific(), while generic 2.5 returns 2.5 without calling either
/// delegate.
/// </summary>
private static double StackSize(double generic,Func<bool> stackHasIt,Func<double> specific){return generic==0&&stackHasIt()?specific():generic;}
/// <summary>
/// Builds an id such as "point:1:3:7" from type 1 and ID [3,7]. The invariant culture keeps the
/// number formatting the same on every machine, because these strings set the output order.
/// </summary>
private static string PointId(ISketchPoint p)=>"point:"+p.Type.ToString(CultureInfo.InvariantCulture)+":"+string.Join(":",SwCom.Dbls(p.GetID()).Select(x=>x.ToString(CultureInfo.InvariantCulture)));
/// <summary>
/// On the interface, GetType() is the SolidWorks segment-type method returning a number, not the
/// CLR type.
/// </summary>
private static string SegmentId(ISketchSegment s)=>"segment:"+s.GetType().ToString(CultureInfo.InvariantCulture)+":"+string.Join(":",SwCom.Dbls(s.GetID()).Select(x=>x.ToString(CultureInfo.InvariantCulture)));
/// <summary>
/// Treats pt as a row vector times the 3x3 block at t[0..8], then multiplies by the scale t[12] and
/// adds the translation t[9..11]. For example, an identity rotation with scale 2 and translation
/// (1,0,0) maps (1,1,0) to (3,2,0).
/// </summary>
private static double[] ApplyTransform(double[] t,double[] pt){var o=new double[3];for(int c=0;c<3;c++){o[c]=0;for(int r=0;r<3;r++)o[c]+=pt[r]*t[r*3+c];o[c]=o[c]*t[12]+t[9+c];}return o;}
/// <summary>
/// Determinant of the 3x3 block only; a negative value marks a mirrored transform, and
/// SegmentGeometry uses it to flip rotation direction.
/// </summary>
private static double Determinant(double[] t)=>t[0]*(t[4]*t[8]-t[5]*t[7])-t[1]*(t[3]*t[8]-t[5]*t[6])+t[2]*(t[3]*t[7]-t[4]*t[6]);
/// <summary>
/// "global" holds the point moved by the block transform into host-sketch coordinates, reported as
/// "sketch_mm". "local" applies the inverse of the host's model-to-sketch transform to give model
/// coordinates, reported as "model_mm".
/// </summary>
private JsonValue.Object BlockPointInfo(ISketch host,ISketchPoint p,double[] block,string prefix){var global=ApplyTransform(block,new[]{p.X,p.Y,p.Z});var local=ApplyTransform(SwCom.Dbls(((IMathTransform)((IMathTransform)host.ModelToSketchTransform).Inverse()).ArrayData),global);
var row=new JsonValue.Object{["id"]=S(prefix+PointId(p)),["solidworks_type"]=N(p.Type),["is_origin"]=new JsonValue.Bool(false),["sketch_mm"]=Numbers(global,MToMm),["model_mm"]=Vec3Json(new Vec3(local[0]*MToMm,local[1]*MToMm,local[2]*MToMm))};return row;}
private JsonValue.Object PointInfo(ISketch sk,ISketchPoint p){var row=new JsonValue.Object{["id"]=S(PointId(p)),["solidworks_type"]=N(p.Type),["is_origin"]=new JsonValue.Bool(p.Type==SketchOriginPointType),["sketch_mm"]=Numbers(new[]{p.X,p.Y,p.Z},MToMm),["model_mm"]=Vec3Json(ToModel(sk,(SketchPoint)(object)p))};return row;}
/// <summary>
/// Points always get id, type, origin flag and sketch coordinates. Owner and persistent-reference
/// fields are added only when document is given, and "is_local" only when context is given; it is
/// true when IsSame returns 1. Segments get just an id and the optional "is_local". Any other
/// entity is marked "external_or_unsupported".
/// </summary>
private JsonValue.Array EntityReferences(object entities,ISketch context=null,IModelDoc2 document=null,Func<ISketchPoint,IFeature>ownerFeature=null){var output=new JsonValue.Array();foreach(object value in SwCom.Objs(entities)){var row=new JsonValue.Object();if(value is ISketchPoint point){row.Add("id",S(PointId(point)));row.Add("solidworks_type",N(point.Type));row.Add("is_origin",new JsonValue.Bool(point.Type==SketchOriginPointType));row.Add("sketch_mm",Numbers(new[]{point.X,point.Y,point.Z},MToMm));if(document!=null){ReadField(row,"owner_sketch",()=>PointOwnerSketchIdentity(document,point,ownerFeature));ReadField(row,"persistent_reference",()=>InspectionEvidence.PersistentReference(document.Extension.GetPersistReference3(point)));ReadField(row,"persistent_reference_roundtrip",()=>new JsonValue.Bool(PersistentEntityReferenceRoundTrips(document,point)));}if(context!=null)ReadField(row,"is_local",()=>{var endpointSketch=point.GetSketch();return new JsonValue.Bool(endpointSketch!=null&&_sw.IsSame(endpointSketch,context)==1);});}else if(value is ISketchSegment segment){row.Add("id",S(SegmentId(segment)));if(context!=null)ReadField(row,"is_local",()=>{var segmentSketch=segment.GetSketch();return new JsonValue.Bool(segmentSketch!=null&&_sw.IsSame(segmentSketch,context)==1);});}else row.Add("kind",S("external_or_unsupported"));output.Add(row);}return output;}
/// <summary>
/// The transform is reported raw in SI units. Points and segments are sorted by id so the output
/// order does not depend on COM enumeration order. A failing geometry read leaves the segment entry
/// in place with the error recorded.
/// </summary>
private JsonValue.Object SketchGeometry(ISketch sk){var output=new JsonValue.Object{["coordinate_units"]=S("mm"),["model_to_sketch_transform_si"]=Numbers(sk.ModelToSketchTransform.ArrayData) };var points=new JsonValue.Array();foreach(var p in SwCom.Objs(sk.GetSketchPoints()).Cast<ISketchPoint>().OrderBy(PointId))points.Add(PointInfo(sk,p));output.Add("points",points);var segments=new JsonValue.Array();foreach(var segment in SwCom.Objs(sk.GetSketchSegments()).Cast<ISketchSegment>().OrderBy(SegmentId)){var item=new JsonValue.Object();item.Add("id",S(SegmentId(segment)));item.Add("construction",new JsonValue.Bool(segment.ConstructionGeometry));item.Add("solidworks_type",N(segment.GetType()));ReadField(item,"geometry",()=>SegmentGeometry(sk,segment));
// Block instances keep enumeration order, and only the definition's own segments are read. A
// missing definition yields a placeholder entry of kind "unsupported". Ids and point ids get the
// "block:name:" prefix so they stay distinct from host entities.
segments.Add(item);}foreach(object value in SwCom.Objs(sk.GetSketchBlockInstances())){if(value is ISketchBlockInstance block){string prefix="block:"+block.Name+":";var transform=SwCom.Dbls(((IMathTransform)block.BlockToSketchTransform).ArrayData);ISketch definition=((ISketchBlockDefinition)block.Definition)?.GetSketch();if(definition==null){var missing=new JsonValue.Object{["id"]=S(prefix+"definition"),["block_instance"]=S(block.Name)};var geometry=new JsonValue.Object{["kind"]=S("unsupported")};missing.Add("geometry",geometry);segments.Add(missing);continue;}foreach(var segment in SwCom.Objs(definition.GetSketchSegments()).Cast<ISketchSegment>().OrderBy(SegmentId)){var item=new JsonValue.Object{["id"]=S(prefix+SegmentId(segment)),["construction"]=new JsonValue.Bool(segment.ConstructionGeometry),["solidworks_type"]=N(segment.GetType()),["block_instance"]=S(block.Name)};ReadField(item,"geometry",()=>SegmentGeometry(sk,segment,transform,prefix));segments.Add(item);}}}output.Add("segments",segments);return output;}
/// <summary>
/// Inside a block, points go through BlockPointInfo and the radius is multiplied by the block scale
/// block[12]; for example, 0.01 m at scale 2 becomes 0.02 m before millimetre conversion. Ellipse
/// fields are added without ReadField, so a failure there makes the caller record the whole
/// geometry as an error.
/// </summary>
private JsonValue.Object SegmentGeometry(ISketch sk,ISketchSegment segment,double[] block=null,string prefix=""){Func<ISketchPoint,JsonValue.Object>point=p=>block==null?PointInfo(sk,p):BlockPointInfo(sk,p,block,prefix);double lengthScale=block==null?1:block[12];var geometry=new JsonValue.Object();
if(segment is ISketchLine line){geometry.Add("kind",S("line"));geometry.Add("start",point((ISketchPoint)line.GetStartPoint2()));geometry.Add("end",point((ISketchPoint)line.GetEndPoint2()));}
else if(segment is ISketchArc arc){bool circle=arc.IsCircle()!=0;
// A mirrored block (negative determinant) reverses the arc's direction, so the sign is flipped.
// The normal is reported only outside blocks.
geometry.Add("kind",S(circle?"circle":"arc"));geometry.Add("start",point((ISketchPoint)arc.GetStartPoint2()));geometry.Add("end",point((ISketchPoint)arc.GetEndPoint2()));geometry.Add("center",point((ISketchPoint)arc.GetCenterPoint2()));geometry.Add("radius_mm",N(arc.GetRadius()*MToMm*lengthScale));ReadField(geometry,"rotation_direction",()=>N(arc.GetRotationDir()*(block!=null&&Determinant(block)<0?-1:1)));if(block==null){ReadField(geometry,"normal_sketch",()=>Numbers(arc.GetNormalVector()));}
// Extra wire-edge evidence is read only for partial arcs outside blocks.
if(block==null&&!circle)ReadArcWireIf3D(sk,segment,geometry);}
else if(segment is ISketchEllipse ellipse){geometry.Add("kind",S("ellipse"));geometry.Add("start",point((ISketchPoint)ellipse.GetStartPoint2()));geometry.Add("end",point((ISketchPoint)ellipse.GetEndPoint2()));geometry.Add("center",point((ISketchPoint)ellipse.GetCenterPoint2()));geometry.Add("major",point((ISketchPoint)ellipse.GetMajorPoint2()));geometry.Add("minor",point((ISketchPoint)ellipse.GetMinorPoint2()));geometry.Add("rotation_direction",N(ellipse.GetRotationDir()*(block!=null&&Determinant(block)<0?-1:1)));}
else if(segment is ISketchSpline spline){if(block!=null)throw new NotSupportedException("spline inside a sketch block is not mapped");geometry.Add("kind",S("spline"));ReadField(geometry,"bspline",()=>SplineInfo(InspectionEvidence.RequireAvailable((ICurve)segment.GetCurve(),"sketch spline curve unavailable")));
// A spline inside a block throws before reaching here, and the caller records that throw as a
// geometry error. Only ISketchPoint entries count as fit points. A handle counts as driving if it
// is tangent-driving or curvature-controlled.
ReadField(geometry,"is_style_spline",()=>new JsonValue.Bool(spline.IsStyleSpline));ReadField(geometry,"is_rational",()=>new JsonValue.Bool(spline.IsRationalCurve));ReadField(geometry,"fit_points",()=>{var fitPoints=new JsonValue.Array();foreach(object value in SwCom.Objs(spline.GetPoints2()))if(value is ISketchPoint fitPoint)fitPoints.Add(point(fitPoint));return fitPoints;});ReadField(geometry,"driving_handle_count",()=>{int count=0;foreach(object value in SwCom.Objs(spline.GetSplineHandles()))if(value is ISplineHandle handle&&(handle.TangentDriving||handle.CurvatureControlled))count++;return N(count);});}
else geometry.Add("kind",S("unsupported"));return geometry;}
} }
