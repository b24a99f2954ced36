/*
 * Turns JSON plan entries for native Wizard hole and Thread features into typed definition
 * objects, and rejects any entry that breaks the schema with a PlanSchemaError. Each error carries
 * the dotted path built up in `where`. The per-row loaders check shape, keys, lengths and the
 * field combinations that are allowed together, and they use NativeHoleContracts and
 * NativeThreadContracts for the family, end-condition and parameter tables.
 * CheckSwWizardHoleReferences and CheckSwThreadReferences take the whole step array, so they can
 * only run once every step has been loaded. Those passes resolve node ids to earlier steps of the
 * expected op. The small JSON helpers at the end (Obj, CheckKeys, Get, LoadStr, LoadOptStr) are
 * shared by every loader.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
      /// <summary>
      /// Loading happens in stages: read the fields, then check positions and body scope, then end
      /// reference, then legacy versus catalog, then creator controls, properties, witness or
      /// expected type, and finally profile dimensions. Later checks read values set by earlier
      /// stages, for example Catalog, LegacyTypeName and ExpectedHoleType.
      /// </summary>
      private static SwWizardHoleDefinition LoadSwWizardHoleDefinition(JsonValue value, string where)
      {
        var row = Obj(value, where);
        // Only unknown keys are rejected here. Which keys are required is decided by the
        // individual loaders, which call Get or LoadStr directly.
        CheckKeys(row, new HashSet<string> { "positions","owned_positions","owned_positions_3d","general_type","catalog","end_condition","diameter","depth","length","controls","properties","profile_dimensions","thread_class","reverse_direction","feature_scope","auto_select","assembly_feature_scope","auto_select_components","propagate_feature_to_parts","witness","legacy_type","expected_hole_type","near_side_countersink","far_side_countersink","under_head_countersink","end_reference","bodies" }, where);
        // Absent or null optional fields read as null: a driver, bounded text, a tri-state flag.
        Driver nr(string key) => row.TryGet(key, out var v) && !v.IsNull() ? LoadDriver(v, where + "." + key) : null;
        string ns(string key) => LoadOptStr(row, key, where, 200);
        bool? nt(string key) => row.TryGet(key, out var v) && !v.IsNull() ? LoadBool(row, key, where) : (bool?)null;
        // The required fields are general_type, end_condition and the six scope/direction
        // booleans. Positions, catalog, witness and end_reference become null when they are
        // missing or JSON null.
        var definition = new SwWizardHoleDefinition {
          Positions = row.TryGet("positions", out var positions) && !positions.IsNull() ? LoadProfileRef(positions, where + ".positions") : null,
          OwnedPositions = row.TryGet("owned_positions", out var owned) && !owned.IsNull() ? LoadSwOwnedHolePositions(owned, where + ".owned_positions") : null,
          OwnedPositions3D = row.TryGet("owned_positions_3d", out var owned3D) && !owned3D.IsNull() ? LoadSwOwnedHolePositions3D(owned3D, where + ".owned_positions_3d") : null,
          GeneralTypeName = LoadStr(row, "general_type", where, 200),
          EndConditionName = LoadStr(row, "end_condition", where, 200),
          Catalog = row.TryGet("catalog", out var catalog) && !catalog.IsNull() ? LoadSwHoleCatalog(catalog, where + ".catalog") : null,
          Diameter = nr("diameter"), Depth = nr("depth"), Length = nr("length"),
          LegacyTypeName = ns("legacy_type"), ExpectedHoleType = ns("expected_hole_type"),
          Witness = row.TryGet("witness", out var witness) && !witness.IsNull() ? LoadSwHoleWitness(witness, where + ".witness") : null,
          ReverseDirection = LoadBool(row, "reverse_direction", where), FeatureScope = LoadBool(row, "feature_scope", where),
          AutoSelect = LoadBool(row, "auto_select", where), AssemblyFeatureScope = LoadBool(row, "assembly_feature_scope", where),
          AutoSelectComponents = LoadBool(row, "auto_select_components", where), PropagateFeatureToParts = LoadBool(row, "propagate_feature_to_parts", where),
          NearSideCountersink = nt("near_side_countersink"), FarSideCountersink = nt("far_side_countersink"),
          UnderHeadCountersink = nt("under_head_countersink"),
          EndReference = row.TryGet("end_reference", out var endReference) && !endReference.IsNull() ? LoadSwWizardEndReference(endReference, where + ".end_reference") : null,
        };
        // With owned_positions_3d present, the 3D profile check replaces the two-way rule.
        // Otherwise exactly one of positions and owned_positions must be set. If both are null,
        // null==null is true and the load throws. If both are set, false==false is true and it
        // throws as well.
        if (definition.OwnedPositions3D != null) CheckSwOwned3DProfileReference(definition, where); else if ((definition.Positions == null) == (definition.OwnedPositions == null)) throw new PlanSchemaError(where + ": exactly one positions or owned_positions is required");
        // This fills FeatureBodies and MemberBodies, and the scope checks below add up their
        // lengths.
        LoadExtrudeBodies(row, where, out definition.FeatureBodies, out definition.MemberBodies);
        // thread_class is required and must be a JSON string of at most 200 characters. Unlike
        // LoadStr, this check accepts an empty string.
        var threadClass = Get(row, "thread_class", where) as JsonValue.String;
        if (threadClass == null || threadClass.Value.Length > 200) throw new PlanSchemaError(where + ".thread_class must be bounded native text");
        definition.ThreadClass = threadClass.Value;
        definition.GeneralType = NativeHoleContracts.GeneralTypeCode(definition.GeneralTypeName);
        NativeHoleContracts.WizardEndConditionCode(definition.EndConditionName);
        // The same end-condition name gives two separate codes, one stored as EndCondition and one
        // as CreatorEndCondition.
        definition.EndCondition = NativeHoleContracts.EndConditionCode(definition.EndConditionName);
        definition.CreatorEndCondition = NativeHoleContracts.WizardEndConditionCode(definition.EndConditionName);
        // Together these two checks allow three scope states. Bodies selected requires
        // FeatureScope on and AutoSelect off. FeatureScope on with AutoSelect off requires bodies.
        // Any other flag combination requires no bodies.
        bool hasBodies = definition.FeatureBodies.Length + definition.MemberBodies.Length != 0;
        if (hasBodies && (!definition.FeatureScope || definition.AutoSelect)) throw new PlanSchemaError(where + ": selected native bodies require FeatureScope on and AutoSelect off");
        if (definition.FeatureScope && !definition.AutoSelect && !hasBodies) throw new PlanSchemaError(where + ": manual native scope requires selected body references");
        // End conditions missing from this map must not carry an end reference. Each listed
        // condition needs a reference of one of its own kinds.
        var endConditionReferenceKinds = new Dictionary<string, string[]>{
          {"swEndCondUpToVertex", new[]{"point"}}, {"swEndCondUpToSurface", new[]{"plane","face"}},
          {"swEndCondOffsetFromSurface", new[]{"plane","face"}}, {"swEndCondUpToSelection", new[]{"plane","face","point"}},
        };
        // Worked example: swEndCondUpToSurface with a "point" reference finds the key, and a
        // reference is present, so the first test passes. The kind is not in {plane, face}, so the
        // load throws. An unmapped condition such as Blind with no reference gives false != false
        // and passes.
        if (endConditionReferenceKinds.TryGetValue(definition.EndConditionName, out var allowedEndKinds)
            != (definition.EndReference != null) || definition.EndReference != null && !allowedEndKinds.Contains(definition.EndReference.Kind))
          throw new PlanSchemaError(where + ": native selected end requires exactly its qualified selected reference");
        // Legacy Wizard entries carry neither catalog nor witness, and native-catalog entries need
        // a catalog and must not name a legacy type.
        var legacy = definition.GeneralTypeName == "swWzdLegacy";
        if (legacy && (definition.Catalog != null || definition.Witness != null)) throw new PlanSchemaError(where + ": legacy Wizard cannot carry catalog or witness");
        if (!legacy && (definition.Catalog == null || definition.LegacyTypeName != null)) throw new PlanSchemaError(where + ": native catalog Wizard needs catalog and forbids legacy type");
        // The creator is looked up from the family and legacy type, and only creators that accept
        // slot length may receive a length driver.
        var creator = NativeHoleContracts.GetCreator(definition.GeneralTypeName, definition.LegacyTypeName);
        if (legacy) definition.LegacyType = NativeHoleContracts.HoleTypeCode(definition.LegacyTypeName);
        if (!creator.AcceptsSlotLength && definition.Length != null) throw new PlanSchemaError(where + ": native slot length is only valid for a slot family");
        // controls is required, even if it is an empty array, and may hold at most twelve entries.
        var controls = Get(row, "controls", where) as JsonValue.Array;
        if (controls == null || controls.Items.Count > 12) throw new PlanSchemaError(where + ".controls must contain at most twelve controls");
        // Control names must be unique under ordinal, case-sensitive comparison. So "Depth" and
        // "depth" count as two different names.
        var seenControls = new HashSet<string>(StringComparer.Ordinal); var concrete = new List<SwWizardControl>();
        // Legacy entries have no catalog, so the applicability check below receives a null
        // standard for them.
        var standard = definition.Catalog == null ? null : NativeHoleContracts.StandardName(definition.Catalog.Standard);
        foreach (var rawControl in controls.Items) { var cObject = Obj(rawControl, where + ".controls[]"); CheckKeys(cObject, new HashSet<string> { "name","value" }, where + ".controls[]");
          var name = LoadStr(cObject, "name", where + ".controls[]", 200); if (!seenControls.Add(name)) throw new PlanSchemaError(where + ": duplicate native creator control");
          // Each control name is resolved against the creator family, and the parameter it returns
          // decides applicability, slot, quantity and any enum domain.
          var parameter = NativeHoleContracts.GetParameter(definition.GeneralTypeName, definition.LegacyTypeName, name);
          if (!parameter.Applicable(definition.EndConditionName, standard)) throw new PlanSchemaError(where + ": native control is inactive for this end/standard");
          var control = LoadDriver(Get(cObject, "value", where + ".controls[]"), where + ".controls[].value");
          // A control with an enum domain must be a literal, not an equation, and its value must
          // be in that domain.
          if (parameter.EnumDomain != null && (control.Equation != null || !NativeHoleContracts.ChoiceContains(parameter.EnumDomain, control.Value))) throw new PlanSchemaError(where + ": native choice controls require literal values in their own enum domain");
          concrete.Add(new SwWizardControl { Name = name, Value = control, Slot = parameter.Slot, Quantity = parameter.Quantity, EnumDomain = parameter.EnumDomain });
        }
        // Tap and pipe-tap families are rejected unless one of their controls is named exactly
        // "CosmeticThreadType".
        if ((definition.GeneralTypeName == "swWzdTap" || definition.GeneralTypeName == "swWzdPipeTap") && !seenControls.Contains("CosmeticThreadType")) throw new PlanSchemaError(where + ": threaded native plans must carry explicit cosmetic-thread choice");
        definition.Controls = concrete.ToArray();
        // properties is optional. If it is present it must be an array of at most 64 name/value
        // objects.
        if (row.TryGet("properties", out var propertiesValue)) {
          if (!(propertiesValue is JsonValue.Array properties) || properties.Items.Count > 64) throw new PlanSchemaError(where + ".properties must contain at most 64 native numeric dimensions");
          var seenProperties = new HashSet<string>(StringComparer.Ordinal); var concreteProperties = new List<SwWizardControl>();
          foreach(var rawProperty in properties.Items){ var pObject = Obj(rawProperty, where + ".properties[]"); CheckKeys(pObject, new HashSet<string>{"name","value"}, where + ".properties[]");
            // A property name is accepted only when GeometryUnit returns a unit for it, and each
            // name may appear once.
            var name = LoadStr(pObject, "name", where + ".properties[]", 200); var unit = NativeHoleContracts.GeometryUnit(name); if(unit == null || !seenProperties.Add(name)) throw new PlanSchemaError(where + ": unknown or duplicate native numeric geometry property");
            // A property whose unit is "rad" is stored with quantity "angle". Every other known
            // unit is stored as "length".
            concreteProperties.Add(new SwWizardControl { Name = name, Value = LoadDriver(Get(pObject,"value", where + ".properties[]"), where + ".properties[].value"), Quantity = unit == "rad" ? "angle" : "length" });
          } definition.Properties = concreteProperties.ToArray();
        }
        // A witness must use the same catalog as the definition, and its hole type must belong to
        // the definition's general type family.
        if (definition.Witness != null && (!SameSwHoleCatalog(definition.Witness.Catalog, definition.Catalog) || NativeHoleContracts.FamilyForHole(definition.Witness.HoleType) != definition.GeneralTypeName)) throw new PlanSchemaError(where + ": native witness catalog or creator family differs");
        if (definition.ExpectedHoleType != null)
        {
          // The expected hole type must belong to the same family. If a witness is present, the
          // expected type must also equal the witness's hole type.
          if (NativeHoleContracts.FamilyForHole(definition.ExpectedHoleType) != definition.GeneralTypeName || (definition.Witness != null && definition.Witness.HoleType != definition.ExpectedHoleType)) throw new PlanSchemaError(where + ": expected native type differs from creator family or witness");
          definition.ExpectedHoleTypeValue = NativeHoleContracts.HoleTypeCode(definition.ExpectedHoleType);
          // With an expected hole type set, any property in radians is rejected.
          if (definition.Properties.Any(property => NativeHoleContracts.GeometryUnit(property.Name) == "rad")) throw new PlanSchemaError(where + ": custom native dimension is not valid for the selected hole type");
        }
        // profile_dimensions is optional, limited to 16 entries, and each role may appear once.
        if (row.TryGet("profile_dimensions", out var profileDimensionsValue)){
          if(!(profileDimensionsValue is JsonValue.Array profileDimensions)|| profileDimensions.Items.Count>16) throw new PlanSchemaError(where+".profile_dimensions must be a bounded native profile dimension array");
          var concreteProfileDimensions=new List<SwWizardProfileDimension>(); var seenProfileRoles=new HashSet<string>(StringComparer.Ordinal);
          foreach(var raw in profileDimensions.Items){ var pdObject=Obj(raw,where+".profile_dimensions[]"); CheckKeys(pdObject,new HashSet<string>{"role","value"},where+".profile_dimensions[]");
            var role=LoadStr(pdObject,"role",where+".profile_dimensions[]",200); if(!seenProfileRoles.Add(role)||NativeHoleContracts.ProfileDimensionUnit(role)==null) throw new PlanSchemaError(where+": unknown or duplicate native profile dimension role");
            // A role is checked against ExpectedHoleType, or against the witness's hole type when
            // no expected type is given. If neither is set, every profile dimension is rejected.
            var actualHoleType=definition.ExpectedHoleType??definition.Witness?.HoleType; if(actualHoleType==null||!NativeHoleContracts.ProfileDimensionApplies(actualHoleType,role)) throw new PlanSchemaError(where+": native profile dimension role does not apply to the actual hole type");
            // Only the driver's Value is compared, so zero and negative values fail the positive
            // check.
            var dimensionValue=LoadDriver(Get(pdObject,"value",where+".profile_dimensions[]"),where+".profile_dimensions[].value"); if(dimensionValue.Value<=0) throw new PlanSchemaError(where+": native profile dimension must be positive");
            concreteProfileDimensions.Add(new SwWizardProfileDimension{Role=role,Value=dimensionValue});
          }
          definition.ProfileDimensions=concreteProfileDimensions.ToArray();
        }
        return definition;
      }
      /// <summary>
      /// The kind decides the single payload key allowed next to it. "face" needs a face probe,
      /// while "plane" and "point" need a node_id. NodeId and Face are set so that exactly one of
      /// them is non-null.
      /// </summary>
      private static SwWizardEndReference LoadSwWizardEndReference(JsonValue value,string where){var o=Obj(value,where); var kind=LoadEnum(o,"kind",new HashSet<string>{"plane","point","face"},where); CheckKeys(o, kind=="face"?new HashSet<string>{"kind","face"}:new HashSet<string>{"kind","node_id"},where); return new SwWizardEndReference{Kind=kind,NodeId=kind=="face"?null:LoadStr(o,"node_id",where,200),Face=kind=="face"?LoadFaceProbe(Get(o,"face",where),where+".face"):null};}
      /// <summary>
      /// This pass goes over all steps at once. For each hole with owned 3D positions, its inline
      /// point ids, relation ids and its own node id must not equal any step's NodeId, and must not
      /// repeat across holes. Each relation's producer must match exactly one step with a smaller
      /// Index. A plane or point end reference must name an earlier ref_plane or ref_point step,
      /// whereas face references are not resolved here.
      /// </summary>
      private static void CheckSwWizardHoleReferences(PlanStep[] steps,string where){var owned3DIds=new HashSet<string>(StringComparer.Ordinal);foreach(var step in steps)if(step.Definition is SwWizardHoleDefinition hole){if(hole.OwnedPositions3D!=null){var inlineIds=new HashSet<string>(hole.OwnedPositions3D.Points.Select(point=>point.Id),StringComparer.Ordinal);inlineIds.UnionWith(hole.OwnedPositions3D.Relations.Select(relation=>relation.Id));inlineIds.Add(hole.OwnedPositions3D.NodeId);if(steps.Any(source=>inlineIds.Contains(source.NodeId)))throw new PlanSchemaError(where+": owned3D entities cannot shadow a standalone step");if(inlineIds.Any(id=>!owned3DIds.Add(id)))throw new PlanSchemaError(where+": owned3D entities must belong to exactly one native hole feature");foreach(var relation in hole.OwnedPositions3D.Relations)if(steps.Count(source=>source.Index<step.Index&&source.NodeId==relation.ProducerNodeId)!=1)throw new PlanSchemaError(where+": native3D support producer must name one exact earlier step");}if(hole.EndReference!=null&&hole.EndReference.Kind!="face"){var op=hole.EndReference.Kind=="plane"?"ref_plane":"ref_point";if(!steps.Any(source=>source.Index<step.Index&&source.NodeId==hole.EndReference.NodeId&&source.Op==op))throw new PlanSchemaError(where+": native hole end reference must name an earlier "+op+" step");}
        // Member bodies must name a strictly earlier step whose definition is a structural member.
        // Their segment must also match, by SegmentKey, a segment in one of that member's groups.
        foreach(var body in hole.FeatureBodies)CheckPlanBodyRef(body,step,steps,where); foreach(var body in hole.MemberBodies){if(!body.MemberStep.HasValue||body.MemberStep.Value>=step.Index||!(steps[body.MemberStep.Value].Definition is StructuralMemberDefinition member))throw new PlanSchemaError(where+": native hole member_step must index an earlier structural_member");if(!member.Groups.SelectMany(group=>group.Segments).Any(segment=>SegmentKey(segment)==SegmentKey(body.Segment)))throw new PlanSchemaError(where+": native hole scope segment does not belong to its member step");}}}
      /// <summary>
      /// persistent_ref is base64 text that must decode to between 1 and 65536 bytes and contain no
      /// whitespace. 65536 bytes encode to 4*ceil(65536/3) = 87384 characters, which fits inside
      /// the 90000-character string limit. The sketch name must not be blank.
      /// </summary>
      private static SwThreadProfilePoint LoadSwThreadProfilePoint(JsonValue value,string where){var o=Obj(value,where);CheckKeys(o,new HashSet<string>{"sketch_name","persistent_ref","point_mm"},where);var p=new SwThreadProfilePoint{SketchName=LoadStr(o,"sketch_name",where,200),PersistentRef=LoadStr(o,"persistent_ref",where,90000),PointMm=LoadVec3(o,"point_mm",where,false)};byte[] ref_ ;try{ref_=Convert.FromBase64String(p.PersistentRef);}catch(FormatException){throw new PlanSchemaError(where+": invalid base64 profile-point identity");}if(ref_.Length==0||ref_.Length>65536||p.PersistentRef.Any(char.IsWhiteSpace)||string.IsNullOrWhiteSpace(p.SketchName))throw new PlanSchemaError(where+": invalid profile-sketch point identity");return p;}
      /// <summary>
      /// Each kind allows exactly one payload key: point, plane and axis use node_id, edge uses
      /// edges, face uses face, and vertex uses point_mm. Edge references must expect exactly one
      /// edge.
      /// </summary>
      private static SwThreadReference LoadSwThreadReference(JsonValue value,string where){JsonValue.Object o=Obj(value,where);string k=LoadStr(o,"kind", where,200);string key;switch(k){case"point":case"plane":case"axis":key="node_id";break;case"edge":key="edges";break;case"face":key="face";break;case"vertex":key="point_mm";break;default:throw new PlanSchemaError(where+": unknown native Thread selected entity kind");}CheckKeys(o,new HashSet<string>{"kind",key}, where);var r=new SwThreadReference{Kind=k};if(key=="node_id")r.NodeId=LoadStr(o,key,where,200);if(key=="face")r.Face=LoadFaceProbe(Get(o,key,where),where+".face");if(key=="point_mm")r.PointMm=LoadVec3(o,key,where,false);if(key=="edges"){r.Edges=LoadEdgeProbeGroup(Get(o,key,where),where+".edges");if(r.Edges.ExpectedCount!=1)throw new PlanSchemaError(where+": native Thread requires one selected edge");}return r;}
      /// <summary>
      /// These four local readers share one rule: a key that is missing or JSON null becomes null.
      /// So Flag and Reference produce tri-state values that the combination checks below compare
      /// with true or null.
      /// </summary>
      private static SwThreadDefinition LoadSwThreadDefinition(JsonValue value,string where){var row=Obj(value,where);string Text(string key){return row.TryGet(key,out var v)&&!v.IsNull()?LoadStr(row,key,where,200):null;} Driver Number(string key){return row.TryGet(key,out var v)&&!v.IsNull()?LoadDriver(v,where+"."+key):null;} bool? Flag(string key){return row.TryGet(key,out var v)&&!v.IsNull()?(bool?)LoadBool(row,key,where):null;} SwThreadReference Reference(string key){return row.TryGet(key,out var v)&&!v.IsNull()?LoadSwThreadReference(v,where+"."+key):null;}
       CheckKeys(row,new HashSet<string>{"edge","profile","end_condition","start_reference","end_reference","profile_location","thread_method","mirror_type","blind_depth","revolutions","offset_distance","thread_start_angle","end_condition_offset_distance","diameter","pitch","rotation_angle","number_of_starts","offset","reverse_offset","reverse_direction","end_condition_offset","end_condition_offset_reverse","maintain_thread_length","diameter_override","pitch_override","mirror_profile","right_handed","multiple_start","trim_start_face","trim_end_face"},where);
       // The profile must be an object with only type, size and an optional source. Type and Size
       // must not be blank.
       var profile=Obj(Get(row,"profile",where),where+".profile");CheckKeys(profile,new HashSet<string>{"type","size","source"},where+".profile");var p=new SwThreadProfile{Type=LoadStr(profile,"type",where,200),Size=LoadStr(profile,"size",where,200)};if(string.IsNullOrWhiteSpace(p.Type)||string.IsNullOrWhiteSpace(p.Size))throw new PlanSchemaError(where+": native Thread profile Type/Size must be nonempty");
       // evidence_sha256 must be exactly 64 lowercase hex characters. The \A and \z anchors stop a
       // trailing newline or extra text from matching.
       if(profile.TryGet("source",out var sourceValue)&&!sourceValue.IsNull()){var s=Obj(sourceValue,where+".profile.source");CheckKeys(s,new HashSet<string>{"artifact","evidence_sha256","solidworks_revision","configuration"},where+".profile.source");p.Source=new SwThreadProfileSource{Artifact=LoadStr(s,"artifact",where,200),EvidenceSha256=LoadStr(s,"evidence_sha256",where,200),SolidWorksRevision=LoadStr(s,"solidworks_revision",where,200),Configuration=LoadStr(s,"configuration",where,200)};if(string.IsNullOrWhiteSpace(p.Source.Artifact)||string.IsNullOrWhiteSpace(p.Source.SolidWorksRevision)||string.IsNullOrWhiteSpace(p.Source.Configuration)||!Regex.IsMatch(p.Source.EvidenceSha256,"\\A[0-9a-f]{64}\\z"))throw new PlanSchemaError(where+": Thread source needs exact retained profile provenance");}
       // When a retained source is present, its configuration must equal the profile Size exactly.
       if(p.Source!=null&&p.Source.Configuration!=p.Size)throw new PlanSchemaError(where+": Thread Size must match retained profile configuration");
       // The starting edge group must expect one edge, and UpToSelection goes with an end
       // reference (and only with it). Axis end references are rejected, and a profile location
       // needs a profile source. Blind depth and revolutions are valid only under their own end
       // conditions. Diameter, pitch and start count each need their override flag set to true,
       // not just present. Sizes must be positive and offsets nonnegative. Starts must be a whole
       // number from 2 to 1000, so 2.5 truncates to 2, fails, and is rejected. Start angle must
       // lie in [0,360) and rotation angle in [0,360].
       var d=new SwThreadDefinition{Profile=p,Edge=LoadEdgeProbeGroup(Get(row,"edge",where),where+".edge"),EndCondition=LoadStr(row,"end_condition",where,200),ThreadMethod=Text("thread_method"),MirrorType=Text("mirror_type"),StartReference=Reference("start_reference"),EndReference=Reference("end_reference"),ProfileLocation=row.TryGet("profile_location",out var location)&&!location.IsNull()?LoadSwThreadProfilePoint(location,where+".profile_location"):null,BlindDepth=Number("blind_depth"),Revolutions=Number("revolutions"),OffsetDistance=Number("offset_distance"),ThreadStartAngle=Number("thread_start_angle"),EndConditionOffsetDistance=Number("end_condition_offset_distance"),Diameter=Number("diameter"),Pitch=Number("pitch"),RotationAngle=Number("rotation_angle"),NumberOfStarts=Number("number_of_starts"),Offset=Flag("offset"),ReverseOffset=Flag("reverse_offset"),ReverseDirection=Flag("reverse_direction"),EndConditionOffset=Flag("end_condition_offset"),EndConditionOffsetReverse=Flag("end_condition_offset_reverse"),MaintainThreadLength=Flag("maintain_thread_length"),DiameterOverride=Flag("diameter_override"),PitchOverride=Flag("pitch_override"),MirrorProfile=Flag("mirror_profile"),RightHanded=Flag("right_handed"),MultipleStart=Flag("multiple_start"),TrimStartFace=Flag("trim_start_face"),TrimEndFace=Flag("trim_end_face")};NativeThreadContracts.Code("thread_ends",d.EndCondition);if(d.ThreadMethod!=null)NativeThreadContracts.Code("thread_methods",d.ThreadMethod);if(d.MirrorType!=null)NativeThreadContracts.Code("thread_mirror_types",d.MirrorType);if(d.Edge.ExpectedCount!=1)throw new PlanSchemaError(where+": Thread requires one starting edge");if((d.EndCondition=="swThreadEndCondition_UpToSelection")!=(d.EndReference!=null))throw new PlanSchemaError(where+": Thread up-to-selection requires exactly its end reference");if(d.EndReference?.Kind=="axis"||(d.ProfileLocation!=null&&d.Profile.Source==null))throw new PlanSchemaError(where+": invalid native Thread selected reference kind");if((d.BlindDepth!=null&&d.EndCondition!="swThreadEndCondition_Blind")||(d.Revolutions!=null&&d.EndCondition!="swThreadEndCondition_Revolutions"))throw new PlanSchemaError(where+": inactive Thread end dimension");if((d.Diameter!=null&&d.DiameterOverride!=true)||(d.Pitch!=null&&d.PitchOverride!=true)||(d.NumberOfStarts!=null&&d.MultipleStart!=true))throw new PlanSchemaError(where+": Thread dimension requires its explicit override flag");foreach(var z in new[]{d.BlindDepth,d.Revolutions,d.Diameter,d.Pitch,d.NumberOfStarts})if(z!=null&&z.Value<=0)throw new PlanSchemaError(where+": Thread dimension must be positive");foreach(var z in new[]{d.OffsetDistance,d.EndConditionOffsetDistance})if(z!=null&&z.Value<0)throw new PlanSchemaError(where+": Thread offset distance must be nonnegative");if(d.NumberOfStarts!=null&&(d.NumberOfStarts.Value!=Math.Truncate(d.NumberOfStarts.Value)||d.NumberOfStarts.Value<2||d.NumberOfStarts.Value>1000))throw new PlanSchemaError(where+": Thread number_of_starts must be integer 2..1000");if((d.ThreadStartAngle!=null&&(d.ThreadStartAngle.Value<0||d.ThreadStartAngle.Value>=360))||(d.RotationAngle!=null&&(d.RotationAngle.Value<0||d.RotationAngle.Value>360)))throw new PlanSchemaError(where+": Thread angle outside native domain");return d;}
      /// <summary>
      /// Only point, plane and axis references are resolved. Each must match exactly one step
      /// across the whole plan by NodeId, and that step must come earlier and have the matching
      /// ref_point, ref_plane or ref_axis op. A later step with the same id therefore makes the
      /// reference fail too.
      /// </summary>
      private static void CheckSwThreadReferences(PlanStep[] steps,string where){foreach(var step in steps)if(step.Definition is SwThreadDefinition d)foreach(var r in new[]{d.StartReference,d.EndReference}){if(r==null||(r.Kind!="point"&&r.Kind!="plane"&&r.Kind!="axis"))continue;string op=r.Kind=="point"?"ref_point":r.Kind=="plane"?"ref_plane":"ref_axis";var hits=steps.Where(source=>source.NodeId==r.NodeId).ToArray();if(hits.Length!=1||hits[0].Index>=step.Index||hits[0].Op!=op)throw new PlanSchemaError(where+": native Thread reference must name one earlier "+op);}}
      /// <summary>
      /// Returns the value as an object, or throws with the path when it is any other JSON value,
      /// including null.
      /// </summary>
      private static JsonValue.Object Obj(JsonValue v, string where) { var o = v as JsonValue.Object; if (!(v is JsonValue.Object)) throw new PlanSchemaError(where + " must be a JSON object"); return o; }
       /// <summary>
       /// Keys that are listed as allowed but missing are not reported here.
       /// </summary>
       private static void CheckKeys(JsonValue.Object o, HashSet<string> allowed, string where) { foreach (var k in o.Keys) if (!allowed.Contains(k)) throw new PlanSchemaError(where + " has unknown key: " + k); }
       /// <summary>
       /// A key that is present with JSON null passes this check, so callers that need text or a
       /// number must still check the type.
       /// </summary>
       private static JsonValue Get(JsonValue.Object o, string key, string where) { JsonValue v; if (!o.TryGet(key, out v)) throw new PlanSchemaError(where + "." + key + " is required"); return v; }
       /// <summary>
       /// The string must be present, be a JSON string, be non-empty, and be at most `limit` UTF-16
       /// characters long. A number, a null or "" all fail with the non-empty-string message.
       /// </summary>
       private static string LoadStr(JsonValue.Object o, string key, string where, int limit) {
         var v = Get(o, key, where) as JsonValue.String;
         if (v == null || v.Value.Length == 0) throw new PlanSchemaError(where + "." + key + " must be a non-empty string");
         if (v.Value.Length > limit) throw new PlanSchemaError(where + "." + key + " exceeds " + limit + " characters");
         return v.Value;
       }
       /// <summary>
       /// A missing or null key gives null. A present value still has to pass every LoadStr rule,
       /// so an empty string is rejected, not treated as absent.
       /// </summary>
       private static string LoadOptStr(JsonValue.Object o, string key, string where, int limit) { JsonValue v; if (!o.TryGet(key, out v) || v.IsNull()) return null; return LoadStr(o, key, where, limit); }
    }
}
