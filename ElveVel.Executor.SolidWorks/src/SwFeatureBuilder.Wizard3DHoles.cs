/*
 * Creates a native Hole Wizard hole whose locations lie in a 3D sketch on a single solid body, and
 * checks JSON probe evidence about far-side countersink state for through-all holes. The builder
 * selects the first support face with a ray and has HoleWizard5 create the hole with one initial
 * locator point. It then edits the hole's own 3D sketch to add the remaining points, each made
 * coincident with its resolved support face. Support faces are captured as persistent references
 * before creation and re-resolved afterwards, so a face whose identity changes stops the step.
 * Both validators read only finite numbers, compare them with a relative tolerance, and throw a
 * step failure for any field they cannot prove.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using ElveVel.Executor.Core; using SolidWorks.Interop.sldworks; using SolidWorks.Interop.swconst;
namespace ElveVel.Executor.SolidWorks {
  public sealed partial class SwFeatureBuilder {
    Feature BuildSwWizardHole3D(PlanStep step, SwWizardHoleDefinition definition, BuildPlan plan) {
      // Compared with the Type of the initial locator and of every point created later, so all
      // hole locations share one point kind.
      const int expectedPointType = 1;
      RequireNativeWizard3D(definition);
      var ownedPositions = definition.OwnedPositions3D;
      // The document must contain exactly one solid body, so a part with no bodies or with several
      // bodies fails here.
      var selectedBodies = new SwMeasure(_ctx.Sw,_ctx.Log).SolidBodies(_ctx.Doc);
      if (selectedBodies.Length != 1) throw new SwStepFailure("sw_hole_3d_body_scope_unqualified");
      var points = ownedPositions.Points.Select(Model3D).ToArray();
      // ToDictionary throws if two relations share a PointId. The indexer on the next line throws
      // if a point has no relation.
      var relationByPoint = ownedPositions.Relations.ToDictionary(relation => relation.PointId, StringComparer.Ordinal);
      var supports = ownedPositions.Points.Select(point => ResolveNative3DSupport(relationByPoint[point.Id], Model3D(point), plan)).ToArray();
      // References are taken before any geometry changes so the same faces can be found again
      // after the hole and sketch edits.
      var supportReferences = supports.Select(face => Native3DReference(face)).ToArray();
      var supportNormal = NativeWizard3DSupport.NormalAt(supports[0], points[0]);
      var initial = points[0];
      _ctx.Doc.ClearSelection2(true);
      // The ray starts one normal length outside the initial point and points back along the
      // normal, so the first face it hits should be the support. For example, point (10,0,5) mm
      // with normal (0,0,1) casts from (10,0,6) mm toward (0,0,-1), after conversion to metres.
      if (!_ctx.Doc.Extension.SelectByRay((initial.X+supportNormal.X)*MmToM, (initial.Y+supportNormal.Y)*MmToM, (initial.Z+supportNormal.Z)*MmToM, -supportNormal.X, -supportNormal.Y, -supportNormal.Z, 1e-06, (int)swSelectType_e.swSelFACES, false, 0, 0))
        throw new SwStepFailure("sw_hole_3d_support_selection_failed");
      object selectedObject = ((ISelectionMgr)_ctx.Doc.SelectionManager).GetSelectedObject6(1, 0);
      // A hit on a different face, such as a nearer face in front of the support, fails this
      // persistent ID comparison.
      if (selectedObject == null || _ctx.Doc.Extension.IsSamePersistentID(supportReferences[0], Native3DReference(selectedObject)) != 1)
        throw new SwStepFailure("sw_hole_3d_support_selection_identity_mismatch");
      var diameter = NativeSlotSeedDriver(definition,definition.Diameter,"HoleDiameter"); var depth = NativeSlotSeedDriver(definition,definition.Depth,"HoleDepth"); var angleControl = definition.Controls.SingleOrDefault(control=>control.Name=="DrillAngle"); var angle = NativeSlotSeedDriver(definition,angleControl==null?null:angleControl.Value,"DrillAngle");
      // Diameter and depth must be positive, and the drill angle must lie strictly between 0 and
      // 180.
      if (diameter == null || depth == null || angle == null || diameter.Value <= 0d || depth.Value <= 0d || angle.Value <= 0d || angle.Value >= 180d) throw new SwStepFailure("sw_hole_3d_explicit_blind_profile_required");
      // All twelve slots default to -1.0 unless seeding fills them, and they are passed by
      // position into HoleWizard5.
      var formulaRows=Enumerable.Repeat(-1.0,12).ToArray(); SeedNativeSlotProperties(definition,formulaRows);
      var hole=_ctx.Fm.HoleWizard5(definition.GeneralType,definition.Catalog.Standard,definition.Catalog.FastenerType,definition.Catalog.Size,checked((short)definition.CreatorEndCondition),NativeHoleValue(diameter,"length"),NativeHoleValue(depth,"length"),-1.0,formulaRows[0],formulaRows[1],formulaRows[2],formulaRows[3],formulaRows[4],formulaRows[5],formulaRows[6],formulaRows[7],formulaRows[8],formulaRows[9],formulaRows[10],formulaRows[11],definition.ThreadClass,false,false,false,false,definition.AutoSelectComponents,false);
      if (hole == null || hole.GetTypeName2() != "HoleWzd") throw new SwStepFailure("sw_hole_3d_native_creator_refused");
      // The list is cleared so it holds only this step's hole.
      _stepHoleFeatures.Clear(); _stepHoleFeatures.Add(hole); _sketches.SafeRename(hole,step.Name);
      var holeDefinition = hole.GetDefinition() as IWizardHoleFeatureData2;
      if (holeDefinition == null) throw new SwStepFailure("sw_hole_native_definition_missing");
      // owned is moved to qualifiedOwned only after every locator check passes.
      Feature owned = null; Feature qualifiedOwned = null; ISketch pointSketch = null; try {
        // Selection access is granted here and released in the inner finally, even when a check
        // throws.
        if (!holeDefinition.AccessSelections(_ctx.Doc,null)) throw new SwStepFailure("sw_hole_native_selections_unavailable");
        try {
          var locators = SwCom.Objs((object)holeDefinition.GetSketchPoints());
          // HoleWizard5 must have produced exactly one locator, and it must sit in a 3D sketch.
          if (locators.Length != 1 || !(locators[0] is ISketchPoint initialLocator) || initialLocator.Type != expectedPointType || !((ISketch)initialLocator.GetSketch()).Is3D()) throw new SwStepFailure("sw_hole_3d_initial_locator_unqualified");
          var sketchPoint = initialLocator; pointSketch = (ISketch)sketchPoint.GetSketch();
          // Finds the single child feature whose sketch is the locator's sketch. A second match is
          // treated as ambiguous rather than picked arbitrarily.
          foreach (Feature child in Native3DChildren(hole)) { var childSketch = child.GetSpecificFeature2() as ISketch; if (childSketch != null && _ctx.Sw.IsSame(childSketch,pointSketch)==(int)swObjectEquality.swObjectSame){ if(owned!=null)throw new SwStepFailure("sw_hole_3d_owned_locator_ambiguous"); owned=child;} }
          // The owned sketch may hold points only; any segment disqualifies it.
          if (owned == null || SwCom.Objs((object)pointSketch.GetSketchSegments()).Length != 0) throw new SwStepFailure("sw_hole_3d_owned_locator_missing");
          var ownedSupport = _ctx.Doc.Extension.GetObjectByPersistReference3(supportReferences[0], out int supportStatus) as IFace2; if (supportStatus != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || ownedSupport == null || _ctx.Doc.Extension.IsSamePersistentID(supportReferences[0],Native3DReference(ownedSupport)) != 1) throw new SwStepFailure("sw_hole_3d_initial_support_identity_changed");
          RequireNative3DRelation(sketchPoint,ownedSupport,pointSketch);
          // Sketch coordinates are in metres, so they are scaled to millimetres and must lie
          // within 1e-5 mm of the requested first point.
          if (new Vec3(sketchPoint.X * 1000.0, sketchPoint.Y * 1000.0, sketchPoint.Z * 1000.0).DistanceTo(initial) > 1e-5) throw new SwStepFailure("sw_hole_3d_initial_point_mismatch");
          qualifiedOwned = owned; owned = null;
        } finally { holeDefinition.ReleaseSelectionAccess(); }
      } finally { Marshal.ReleaseComObject(holeDefinition); }
      _ctx.Doc.ClearSelection2(true);
      // Selecting the owned sketch first makes EditSketch open that sketch rather than another
      // one.
      if (!qualifiedOwned.Select2(false,0)) throw new SwStepFailure("sw_hole_3d_locator_selection_failed");
      _ctx.Doc.EditSketch();
      try {
        var ownedSketch = _ctx.Doc.GetActiveSketch2() as ISketch;
        if (ownedSketch == null || !ownedSketch.Is3D() || _ctx.Sw.IsSame(ownedSketch,pointSketch) != (int)swObjectEquality.swObjectSame) throw new SwStepFailure("sw_hole_3d_owned_locator_edit_mismatch");
        // Starts at index 1 because point 0 was already placed by HoleWizard5.
        for (int index = 1; index < ownedPositions.Points.Length; index++) {
          int supportStatus; var support = _ctx.Doc.Extension.GetObjectByPersistReference3(supportReferences[index], out supportStatus) as IFace2; if (supportStatus != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || support == null || _ctx.Doc.Extension.IsSamePersistentID(supportReferences[index],Native3DReference(support)) != 1) throw new SwStepFailure("sw_hole_3d_support_identity_changed");
          var point = points[index]; var sketchPoint=_ctx.Skm.CreatePoint(point.X*MmToM,point.Y*MmToM,point.Z*MmToM); if(sketchPoint==null || sketchPoint.Type != expectedPointType) throw new SwStepFailure("sw_hole_3d_owned_point_creation_failed");
          // Each added point is made coincident with its own support face. The next call then
          // confirms the relation exists.
          ownedSketch.RelationManager.AddRelation(new[]{new DispatchWrapper(sketchPoint),new DispatchWrapper(support)},(int)swConstraintType_e.swConstraintType_COINCIDENT);
          RequireNative3DRelation(sketchPoint,support,ownedSketch);
        }
      } finally { _ctx.Skm.Insert3DSketch(true); _ctx.Doc.ClearSelection2(true); }
      _sketches.SafeRename(qualifiedOwned,ownedPositions.Name);
      // The first rebuild lets the hole pick up the new locator points before properties are
      // applied. The second rebuild runs after the drivers are bound.
      if(!_ctx.Doc.ForceRebuild3(false))throw new SwStepFailure("sw_hole_3d_native_rebuild_failed");
      ApplyNativeWizardProperties(hole,definition,false,null,null);
      BindNativeWizardDrivers(step,hole,definition);
      if(!_ctx.Doc.ForceRebuild3(false))throw new SwStepFailure("sw_hole_3d_native_rebuild_failed");
      CheckFeatureHealthy(hole);VerifyNativeWizardReadback(hole,definition,false,points);
      var postDefinition=hole.GetDefinition() as IWizardHoleFeatureData2;
      // Scope flags are read back from a fresh definition and must equal the requested ones.
      try { if(postDefinition==null||postDefinition.AssemblyFeatureScope!=definition.AssemblyFeatureScope||postDefinition.AutoSelectComponents!=definition.AutoSelectComponents||postDefinition.PropagateFeatureToParts!=definition.PropagateFeatureToParts)throw new SwStepFailure("sw_hole_3d_native_scope_readback_mismatch");}
      finally { if(postDefinition!=null)Marshal.ReleaseComObject(postDefinition); }
      return hole;
    }
    /// <summary>
    /// Lazily walks the hole's sub-features and rejects any repeated persistent reference or more
    /// than 256 children. This stops a chain that loops or runs away. Failures surface while the
    /// caller is enumerating.
    /// </summary>
    IEnumerable<Feature> Native3DChildren(Feature feature) {
      var seen = new HashSet<string>(StringComparer.Ordinal);
      for (var child = feature.GetFirstSubFeature() as Feature; child != null; child = child.GetNextSubFeature() as Feature) {
        if(seen.Count>=256 || !seen.Add(Convert.ToBase64String(Native3DReference(child))))throw new SwStepFailure("sw_hole_3d_owned_child_census_invalid");
        yield return child;
      }
    }
    /// <summary>
    /// Accepts evidence only when the source and restored states match the expected state and the
    /// far-side countersink size survived restoration. It also requires that two samples move the
    /// value to opposite sides of the source value.
    /// </summary>
    static void ValidateThroughCounterboreFarProof(JsonValue.Object evidence,int endCondition,double? currentFarDiameter=null,double? currentFarAngle=null,bool? currentFarFlag=null){
      SwStepFailure Invalid()=>new SwStepFailure("sw_hole_counterbore_far_state_unproved");
      double Read(JsonValue.Object row,string key){JsonValue value;if(row==null||!row.TryGet(key,out value)||!(value is JsonValue.Number raw)||double.IsNaN(raw.Value)||double.IsInfinity(raw.Value))throw Invalid();return raw.Value;}
      // The tolerance is relative, with an absolute floor of 1e-10. For example, 1.0 against
      // 1.0000000005 differs by 5e-10, which is within max(1e-10, 1e-9), so the two count as
      // equal.
      bool Same(double left,double right)=>Math.Abs(left-right)<=Math.Max(1e-10,Math.Max(Math.Abs(left),Math.Abs(right))*1e-9);
      void State(JsonValue.Object row,string prefix){if(Read(row,prefix+"type")!=15||Read(row,prefix+"end_condition")!=1||!row.TryGet(prefix+"far_side_countersink",out var value)||!(value is JsonValue.Bool raw)||!raw.Value)throw Invalid();}
      if(evidence==null||!evidence.TryGet("kind",out var kind)||!(kind is JsonValue.String label)||label.Value!="causal_probe")throw Invalid();
      State(evidence,"source_");State(evidence,"restored_");
      double diameter=Read(evidence,"source_far_countersink_diameter_si"),angle=Read(evidence,"source_far_countersink_angle_si");
      // Angles are in radians, so they must lie in (0, π). Any current far diameter, angle or flag
      // given by the caller must also agree with the source.
      if(endCondition!=(int)swEndConditions_e.swEndCondThroughAll||diameter<=0||angle<=0||angle>=Math.PI||!Same(Read(evidence,"restored_far_countersink_diameter_si"),diameter)||!Same(Read(evidence,"restored_far_countersink_angle_si"),angle)||(currentFarDiameter.HasValue&&(!Same(currentFarDiameter.Value,diameter)||double.IsNaN(currentFarDiameter.Value)||double.IsInfinity(currentFarDiameter.Value)))||(currentFarAngle.HasValue&&(!Same(currentFarAngle.Value,angle)||double.IsNaN(currentFarAngle.Value)||double.IsInfinity(currentFarAngle.Value)))||(currentFarFlag.HasValue&&!currentFarFlag.Value))throw Invalid();
      double clearance=Read(evidence,"source_head_clearance_si"),source=Read(evidence,"source_value_si"),field=Read(evidence,"source_field_value");
      // The source value must equal field plus head clearance. For example, field 0.01 with
      // clearance 0.002 requires source 0.012.
      if(clearance<0||field<=0||!Same(source,field+clearance)||!Same(Read(evidence,"restored_value_si"),source)||!Same(Read(evidence,"restored_field_value"),field))throw Invalid();
      if(!evidence.TryGet("samples",out var samplesValue)||!(samplesValue is JsonValue.Array samples)||samples.Items.Count!=2)throw Invalid();
      double product=1;
      // Each sample must keep the far countersink unchanged, obey value = field + clearance, and
      // differ from the source.
      foreach(var item in samples.Items){if(!(item is JsonValue.Object second))throw Invalid();State(second,"");double value=Read(second,"value_si"),secondField=Read(second,"field_value");if(!Same(Read(second,"far_countersink_diameter_si"),diameter)||!Same(Read(second,"far_countersink_angle_si"),angle)||secondField<=0||!Same(value,secondField+clearance)||Same(value,source))throw Invalid();product*=value-source;}
      // A negative product means one sample lies above the source and one below. For example,
      // source 10 with samples 9 and 11 gives -1·1 = -1, which passes, while samples 11 and 12
      // give 1·2 = 2, which fails.
      if(product>=0)throw Invalid();
    }
    /// <summary>
    /// Countersink variant of the check above, using a different type code and no clearance
    /// relation. It requires two arrays, samples and angle_samples, of exactly two entries each.
    /// </summary>
    static void ValidateThroughCountersinkFarProof(JsonValue.Object proof,int endCondition,
      double? currentFarDiameter=null,double? currentFarAngle=null,bool? currentFarFlag=null) {
      SwStepFailure Invalid()=>new SwStepFailure("sw_hole_countersink_far_state_unproved");
      double Number(JsonValue.Object value, string key) {
        if (value == null || !value.TryGet(key, out var output) || !(output is JsonValue.Number number) ||
            double.IsNaN(number.Value) || double.IsInfinity(number.Value)) throw Invalid();
        return number.Value;
      }
      // Unlike the counterbore version, this comparison itself rejects NaN or infinite inputs.
      bool Same(double left,double right) => !double.IsNaN(left)&&!double.IsInfinity(left)&&
        !double.IsNaN(right)&&!double.IsInfinity(right)&&
        Math.Abs(left-right)<=Math.Max(1e-10,Math.Max(Math.Abs(left),Math.Abs(right))*1e-9);
      void State(JsonValue.Object value,string prefix) {
        if (Number(value,prefix+"type")!=45||Number(value,prefix+"end_condition")!=1||
            !value.TryGet(prefix+"far_side_countersink",out var flag)||!(flag is JsonValue.Bool far)||!far.Value)
          throw Invalid();
      }
      // The through-all end condition is checked before any field is read.
      if (proof==null||endCondition!=(int)swEndConditions_e.swEndCondThroughAll||!proof.TryGet("kind",out var kind)||
          !(kind is JsonValue.String kindText)||kindText.Value!="causal_probe")
        throw Invalid();
      State(proof,"source_");State(proof,"restored_");
      double diameter=Number(proof,"source_far_countersink_diameter_si"),angle=Number(proof,"source_far_countersink_angle_si");
      if(diameter<=0||angle<=0||angle>=Math.PI||!Same(Number(proof,"restored_far_countersink_diameter_si"),diameter)||
         !Same(Number(proof,"restored_far_countersink_angle_si"),angle)||(currentFarDiameter.HasValue&&
         !Same(currentFarDiameter.Value,diameter))||(currentFarAngle.HasValue&&!Same(currentFarAngle.Value,angle))||
         (currentFarFlag.HasValue&&!currentFarFlag.Value))
        throw Invalid();
      // Each sample only has to keep the required state and the source far diameter and angle.
      // Sample values are not compared with the source here.
      foreach(var field in new[]{"samples","angle_samples"}) {
        if(!proof.TryGet(field,out var raw)||!(raw is JsonValue.Array arrayValue)||arrayValue.Items.Count!=2)
          throw Invalid();
        foreach(var item in arrayValue.Items) {
          if(!(item is JsonValue.Object second))throw Invalid();
          State(second,"");
          if(!Same(Number(second,"far_countersink_diameter_si"),diameter)||
             !Same(Number(second,"far_countersink_angle_si"),angle))
            throw Invalid();
        }
      }
    }
  }
}
