/*
 * Checks an exported Advanced Hole whose diameter or depth is live against what SolidWorks
 * actually built. The native definition is read back, run through NativeAdvancedFlatGeometry's
 * profile proof, and its element values are compared with the authored driver values. Any
 * mismatch, or any failure to read or prove the profile, raises SwExportFailure with code
 * verify_failed.
 */
using System;
using System.Linq;
using ElveVel.Executor.Core;
namespace ElveVel.Executor.SolidWorks {
internal static class NativeAdvancedFlatVerification {
    /// <summary>
    /// Only a single straight near element with a live Diameter or BlindDepth is verified.
    /// </summary>
    internal static bool HasLiveFields(SwAdvancedHoleDefinition definition)=>definition.Near.Length==1 && definition.Near[0] is SwAdvancedStraightElement element && (element.Diameter.IsLive || element.BlindDepth.IsLive);
    internal static void Verify(global::SolidWorks.Interop.sldworks.ISldWorks sw,global::SolidWorks.Interop.sldworks.IModelDoc2 doc,global::SolidWorks.Interop.sldworks.IFeature owner,SwAdvancedHoleDefinition definition){
        if(!HasLiveFields(definition)) return;
        // Measure's return value is discarded; it is called for its geometry checks, and Element
        // then supplies the row to compare.
        JsonValue.Object row; try{ var defn=new SwInspector(sw,_=>{}).ReadNativeAdvancedFlatDefinition(doc,owner);NativeAdvancedFlatGeometry.Measure(defn);row=NativeAdvancedFlatGeometry.Element(defn);}
        catch(Exception error) when(error is NotSupportedException || error is JsonError || error is InvalidCastException) {throw new SwExportFailure("verify_failed","native Advanced live element identity/physical profile proof unavailable: "+error.Message);}
        // Same rejects a non-finite native value and allows 1e-9 of difference, in metres.
        double Number(string key)=>((JsonValue.Number)row.Get(key)).Value;bool Same(double a,double b)=>!double.IsNaN(a) && !double.IsInfinity(a) && Math.Abs(a-b)<=1e-9;
        var element=(SwAdvancedStraightElement)definition.Near[0];
        // Authored sizes are in mm and are scaled by 0.001. Catalog values must match exactly, and
        // optional authored fields are compared only when set, the enum-like ones by their native
        // codes.
        if(!Same(Number("Diameter"),element.Diameter.Value*0.001) || !Same(Number("BlindDepth"),element.BlindDepth.Value*0.001) || Number("Standard")!=element.Catalog.Standard || Number("FastenerType")!=element.Catalog.FastenerType || row.Get("Size").AsString()!=element.Catalog.Size || (element.FitType!=null && Number("FitType")!=NativeHoleContracts.AdvancedCode("fits",element.FitType)) || (element.ClassificationType!=null && Number("ClassificationType")!=NativeHoleContracts.AdvancedCode("classifications",element.ClassificationType)) || (element.Filter!=null && Number("Filter")!=NativeHoleContracts.AdvancedCode("filters",element.Filter)) || (element.HoleFit!=null && row.Get("HoleFit").AsString()!=element.HoleFit) || (element.ShaftFit!=null && row.Get("ShaftFit").AsString()!=element.ShaftFit)) throw new SwExportFailure("verify_failed","native Advanced live element SDK/profile values differ from authored drivers");
    }
}
}
