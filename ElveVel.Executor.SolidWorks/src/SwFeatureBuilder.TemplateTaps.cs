/*
 * Builds native hole features in a SolidWorks part and checks each result by reading it back.
 * BuildSwSimpleHole creates a Simple Hole, pins its location point with a fixed relation,
 * rebuilds, and compares diameter, depth and position with the plan. BuildTemplateTap inserts a
 * seed part as a library feature and dissolves it to leave one hole wizard feature. It then sets
 * that feature's catalog data and turns the seed's temporary global variables into either live
 * equations or literal dimension values. It calls RenameTemplateChildren after the catalog commit
 * and BindTemplateProfileDrivers after the helper globals are removed. Failures raise
 * SwStepFailure with a code, and the seed document is closed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Only literal drivers and a plain blind, unflipped, unscoped end are built. Plan lengths
        /// are in millimetres and go through MmToM, and angles are in degrees and go through
        /// PI/180.
        /// </summary>
        public Feature BuildSwSimpleHole(PlanStep step, SwSimpleHoleDefinition d)
        {
            // Unsupported end or scope states are refused before the model is touched, so a
            // refused step leaves no partial feature behind.
            if (d.ReverseEnd != null || d.End.EndConditionName != "swEndCondBlind" || d.End.DraftWhileExtruding
                || d.End.ReverseOffset || d.End.TranslateSurface || d.FlipSideToCut || d.ReverseDirection
                || d.FeatureScope || d.AssemblyFeatureScope || d.PropagateFeatureToParts)
                throw new SwStepFailure("sw_simple_hole_native_state_unqualified");
            // Equation-driven values are refused because only numeric values are written. A null
            // draft angle counts as not live.
            if (d.Center.Any(v => v.IsLive) || d.Diameter.IsLive || d.End.Depth.IsLive || (d.End.DraftAngle?.IsLive ?? false))
                throw new SwStepFailure("sw_simple_hole_native_driver_binding_unqualified");
            // The matched planar face is wrapped in a BuiltSketch with the plan frame as host, so
            // SelectNativeWizardHost can select it the same way it selects a sketch host.
            var support = _sketches.MatchPlanarFace(d.Support,"native Simple Hole support");
            var built = new BuiltSketch {
                Definition = new SketchDefinition { Frame = d.Frame, Host = new SketchHost { Kind = "face_probe", FaceProbe = d.Support } },
                ActualFrame = d.Frame, HostEntity = support
            };
            // The plan centre is 2D in the frame. A zero z places it on the frame plane before it
            // is mapped to model coordinates for the selection point.
            var actualCenter = d.Frame.ToModel(new Vec3(d.Center[0].Value,d.Center[1].Value,0));
            SelectNativeWizardHost(built, actualCenter,true,false);
            var end=d.End;
            // Lengths are converted to metres, so a 6.5 mm diameter becomes 0.0065. A 2° draft
            // becomes about 0.0349 rad, and a null draft angle becomes 0. The draft direction flag
            // is passed as the negation of DraftOutward.
            var f = _ctx.Fm.SimpleHole2(
                d.Diameter.Value*MmToM,true,d.FlipSideToCut,d.ReverseDirection,end.EndCondition,0,end.Depth.Value*MmToM,0,
                end.DraftWhileExtruding,false,!end.DraftOutward,true,(end.DraftAngle?.Value??0)*Math.PI/180,0,end.ReverseOffset,false,end.TranslateSurface,false,
                d.FeatureScope,d.AutoSelect,d.AssemblyFeatureScope,d.AutoSelectComponents,d.PropagateFeatureToParts);
            if(f==null) throw new SwStepFailure("sw_simple_hole_native_creator_refused");
            _sketches.SafeRename(f,step.Name);
            // The type check confirms the created feature really is a hole sketch feature before
            // its children are trusted.
            if(((IFeature)f).GetTypeName2()!="SketchHole") throw new SwStepFailure("sw_simple_hole_native_feature_identity_mismatch");
            Feature sub=null; ISketch location=null;
            // Walks the direct sub-features. Exactly one of them must be a sketch, which holds the
            // hole location, so a second sketch is treated as ambiguous rather than guessed.
            for(var child=((IFeature)f).GetFirstSubFeature() as Feature;child!=null;child=((IFeature)child).GetNextSubFeature() as Feature) {
                if(((IFeature)child).GetSpecificFeature2() is ISketch sk) {
                    if(location!=null) throw new SwStepFailure("sw_simple_hole_location_sketch_ambiguous");
                    location=sk; sub=child;
                }
            }
            if(location==null) throw new SwStepFailure("sw_simple_hole_location_sketch_missing");
            // The location sketch's frame must match the plan frame, so the sketch-local
            // coordinates written below mean the same thing as the plan centre.
            RequireOwnedNativeHoleFrame(d.Frame,_sketches.ReadSketchFrame(location));
            var segs=SwCom.Objs(location.GetSketchSegments());
            var arcs=segs.OfType<ISketchArc>().ToArray();
            // The profile must be a single full circle, and its centre point is the hole location
            // that gets moved.
            if(segs.Length!=1 || arcs.Length!=1 || arcs[0].IsCircle()!=1) throw new SwStepFailure("sw_simple_hole_native_profile_not_single_circle");
            var point=(ISketchPoint)arcs[0].GetCenterPoint2();
            // Selection is cleared first so that EditSketch opens only this location sketch.
            _ctx.Doc.ClearSelection2(true);
            if(!((IFeature)sub).Select2(false,0)) throw new SwStepFailure("sw_simple_hole_location_selection_failed");
            _ctx.Doc.EditSketch();
            try {
                // All relations are removed so the point can move freely. The fixed relation then
                // pins it at the plan coordinates in sketch-local metres, so later rebuilds cannot
                // drift it.
                location.RelationManager.DeleteAllRelations();
                if(!point.SetCoords(d.Center[0].Value*MmToM,d.Center[1].Value*MmToM,0))
                    throw new SwStepFailure("sw_simple_hole_location_edit_refused");
                if(!point.Select4(false,null)) throw new SwStepFailure("sw_simple_hole_location_selection_failed");
                _ctx.Doc.SketchAddConstraints("sgFIXED");
            } finally {
                // Runs even when an edit step throws, so the document leaves sketch-edit mode and
                // keeps no stray selection.
                _ctx.Skm.InsertSketch(true); _ctx.Doc.ClearSelection2(true);
            }
            // A rebuild and health check come before readback so the definition reflects the
            // edited sketch.
            if(!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sw_simple_hole_native_rebuild_failed");
            CheckFeatureHealthy(f);
            // NaN is rejected explicitly because Math.Abs(NaN - x) > 1e-9 is false and would
            // otherwise pass the 1 nm tolerance. The definition object is released on every path.
            var def=((IFeature)f).GetDefinition() as ISimpleHoleFeatureData2 ?? throw new SwStepFailure("sw_simple_hole_native_definition_missing");
            try {
                var diameter=def.Diameter; var depth=def.Depth;
                if(double.IsNaN(diameter)||double.IsInfinity(diameter)||double.IsNaN(depth)||double.IsInfinity(depth)
                    || def.Type!=end.EndCondition || Math.Abs(diameter-d.Diameter.Value*MmToM)>1e-9
                    || Math.Abs(depth-end.Depth.Value*MmToM)>1e-9 || def.ReverseDirection!=d.ReverseDirection
                    || def.DraftWhileExtruding!=end.DraftWhileExtruding)
                    throw new SwStepFailure("sw_simple_hole_native_readback_mismatch");
            } finally { Marshal.ReleaseComObject(def); }
            // Expects sketch-local metres with z at zero. For example, a centre of (10, 5) mm must
            // read back as x = 0.010 and y = 0.005.
            var x=point.X;var y=point.Y;var z=point.Z;
            if(double.IsNaN(x)||double.IsInfinity(x)||double.IsNaN(y)||double.IsInfinity(y)||double.IsNaN(z)||double.IsInfinity(z)
                || Math.Abs(x-d.Center[0].Value*MmToM)>1e-9 || Math.Abs(y-d.Center[1].Value*MmToM)>1e-9 || Math.Abs(z)>1e-9)
                throw new SwStepFailure("sw_simple_hole_native_position_mismatch");
            return f;
        }

        /// <summary>
        /// The sourceSketch and points locate the holes, reverse sets the wizard direction, and
        /// resolveScopeBodies is invoked only when the definition is scoped to bodies.
        /// </summary>
        private Feature BuildTemplateTap(PlanStep step, SwWizardHoleDefinition definition, BuiltSketch sourceSketch,
            SketchPoint[] sourcePoints, Vec3[] modelPoints, bool reverse, Func<List<IBody2>> resolveScopeBodies) {
            // The drivers dictionary is keyed by role names such as ThreadDepth, TapDrillDepth and
            // TapDrillDiameter, which later steps look up.
            if (!NativeTapTemplateContract.TryGetDrivers(definition, out var drivers)) throw new SwStepFailure("sw_hole_template_contract_mismatch");
            // The persisted template seed uses degree strings. Do not infer the global
            // angular unit from the current option: a document could already be in
            // radians, which would make a numerically valid expression wrong.
            if(!_ctx.AngularEquationsInDegrees)
                throw new SwStepFailure("equation binding kept numeric-only: document angular equation units could not be verified as degrees");
            var revision=_ctx.Sw.RevisionNumber();
            if(!NativeTapTemplateContract.SupportsRevision(revision))
                throw new SwStepFailure("sw_hole_template_requires_solidworks_2026: "+(revision??"unavailable"));
            // A null hole type value counts as not threaded here. The mappings pair a seed global
            // name with a driver role: through-all has none, threaded has only the thread depth,
            // and other types have both depths.
            var threaded=definition.ExpectedHoleTypeValue.GetValueOrDefault()==48;
            var through=NativeTapTemplateContract.UsesThroughAllThread(definition);
            var mappings=through ? new Tuple<string,string>[0] : threaded
                ? new[]{Tuple.Create(TapSeedGlobals[1],"ThreadDepth")}
                : new[]{Tuple.Create(TapSeedGlobals[0],"TapDrillDepth"),Tuple.Create(TapSeedGlobals[1],"ThreadDepth")};
            var source=_ctx.Exporter.TapSeed(definition.Catalog.FastenerType,definition.ExpectedHoleTypeValue.Value,through);
            // The finally block closes any open document with this name, so an already-open copy
            // is refused up front instead of being closed at the end.
            if(_ctx.Sw.GetOpenDocumentByName(source)!=null) throw new SwStepFailure("sw_hole_template_source_already_open");
            RequireFreeSeedGlobals(_ctx.Eq,mappings.Select(mapping=>mapping.Item1));
            var temps=new List<string>();
            // Snapshots the left-hand targets of existing non-global equations, compared
            // ordinally. The search below then only accepts equations the template itself added.
            var beforeTargets=new HashSet<string>(Enumerable.Range(0,_ctx.Eq.GetCount()).Where(i=>!_ctx.Eq.get_GlobalVariable(i))
                .Select(i=>_ctx.Eq.get_Equation(i).Split('=')[0].Trim()),StringComparer.Ordinal);
            _ctx.Log("native Wizard template begin "+step.Name);
            try {
                // Each helper global gets its driver value in round-trip invariant form, for
                // example "G" = 12.5. Add2 returns a negative index on failure, and the names go
                // into temps for removal later.
                foreach(var mapping in mappings) {
                    var value=drivers[mapping.Item2].Value.ToString("R",CultureInfo.InvariantCulture);
                    if(_ctx.Eq.Add2(-1,"\""+mapping.Item1+"\" = "+value,true)<0)
                        throw new SwStepFailure("sw_hole_template_global_create_failed");
                    temps.Add(mapping.Item1);
                }
                // LinkToLibraryPart is false so the inserted feature is not tied to the seed file.
                // The callback selects the sketch host at the first model point for the insertion.
                var libData=(ILibraryFeatureData)_ctx.Fm.CreateDefinition(69); // swFmLibFeature
                if(!libData.Initialize(source))
                    throw new SwStepFailure("sw_hole_template_initialize_failed");
                libData.LinkToLibraryPart=false;
                var libraryOwner=CreateLibraryFeature(libData,()=>SelectNativeWizardHost(sourceSketch,modelPoints[0],false,true));
                if(libraryOwner==null) throw new SwStepFailure("sw_hole_template_create_failed: "+LibraryInsertDiagnostics());
                var wizards=new List<Feature>();
                // Recursively collects every hole wizard feature at any depth under the library
                // owner. Exactly one is required.
                void Find(Feature feature){ if(((IFeature)feature).GetTypeName2()=="HoleWzd") wizards.Add(feature);
                    for(var child=((IFeature)feature).GetFirstSubFeature() as Feature;child!=null;child=((IFeature)child).GetNextSubFeature() as Feature) Find(child); }
                Find(libraryOwner);
                if(wizards.Count!=1) throw new SwStepFailure("sw_hole_template_owner_ambiguous");
                // A persist reference is taken before dissolving the library feature, because that
                // changes the tree. The wizard is then re-resolved from the token and its type
                // checked again.
                var wiz=wizards[0]; var ownerToken=(byte[])_ctx.Ext.GetPersistReference3(wiz);
                _ctx.Doc.ClearSelection2(true);
                if(!((IFeature)libraryOwner).Select2(false,0) || !_ctx.Doc.DissolveLibraryFeature())
                    throw new SwStepFailure("sw_hole_template_dissolve_failed");
                wiz=_ctx.Ext.GetObjectByPersistReference3(ownerToken,out var tokenError) as Feature;
                if(tokenError!=(int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || wiz==null || ((IFeature)wiz).GetTypeName2()!="HoleWzd")
                    throw new SwStepFailure("sw_hole_template_owner_changed");
                _sketches.SafeRename(wiz,step.Name);
                // From here on, this step's hole feature list holds only this wizard.
                _stepHoleFeatures.Clear();
                _stepHoleFeatures.Add(wiz);
                AttachTemplateTapLocations(wiz,sourcePoints,modelPoints,definition.Catalog.FastenerType==43?1:2);
                // The expected major diameter is read only for fastener type 43. It is compared
                // with ThreadDiameter after the cosmetics are refreshed.
                double? tapClass2=definition.Catalog.FastenerType==43
                    ? NativeTapTemplateCatalog.MajorDiameterMeters(_ctx.Sw,definition)
                    : (double?)null;
                // After AccessSelections, either ModifyDefinition or ReleaseSelectionAccess must
                // end the access. The committed flag makes sure the release only happens when the
                // modify did not succeed.
                var wd=(IWizardHoleFeatureData2)((IFeature)wiz).GetDefinition();
                if(!wd.AccessSelections(_ctx.Doc,null)) throw new SwStepFailure("sw_hole_template_selections_unavailable");
                var committed=false;
                try {
                    if(!wd.ChangeStandard(definition.Catalog.Standard,definition.Catalog.FastenerType,definition.Catalog.Size))
                        throw new SwStepFailure("sw_hole_template_catalog_refused");
                    if(through) {
                        wd.ThreadEndCondition=1;
                    }
                    wd.ReverseDirection=reverse;
                    wd.FeatureScope=definition.FeatureScope;
                    wd.AutoSelect=false;
                    // AutoSelect is off, so only the resolved bodies are used. Their count must
                    // equal the plan's body list, and each is wrapped in DispatchWrapper so the
                    // array is marshalled as COM dispatch objects.
                    if(definition.FeatureScope) {
                        var bodies=resolveScopeBodies();
                        if(bodies.Count!=definition.FeatureBodies.Length) throw new SwStepFailure("sw_hole_template_scope_census_mismatch");
                        wd.FeatureScopeBodies=bodies.Select(body=>new DispatchWrapper(body)).ToArray();
                        _ctx.Log("native Wizard template scope setter requested "+bodies.Count+" bodies");
                    }
                    // The drill diameter role and property depend on the threaded branch. The
                    // value is converted from millimetres to metres.
                    if(drivers.TryGetValue(threaded?"ThruTapDrillDiameter":"TapDrillDiameter",out var tapDrill))
                        if(threaded) wd.ThruTapDrillDiameter=tapDrill.Value*MmToM; else wd.TapDrillDiameter=tapDrill.Value*MmToM;
                    if(!String.IsNullOrEmpty(definition.ThreadClass)) wd.ThreadClass=definition.ThreadClass;
                    committed=((IFeature)wiz).ModifyDefinition(wd,_ctx.Doc,null)
                        ;
                    if(!committed) throw new SwStepFailure("sw_hole_template_catalog_commit_failed");
                } finally {
                    if(!committed) wd.ReleaseSelectionAccess();
                }
                // The children get step-based names, for example cad_tap_4_tap_profile_1.
                RenameTemplateChildren(wiz,"cad_tap_"+step.Index.ToString(CultureInfo.InvariantCulture));
                var owned=new Dictionary<string,IDimension>(StringComparer.Ordinal);
                foreach(var mapping in mappings)
                {
                    // Finds the single new non-global equation whose right side is exactly the
                    // quoted helper global. Its left side names the seed dimension that this role
                    // drives.
                    var indexes=Enumerable.Range(0,_ctx.Eq.GetCount()).Where(i=>!_ctx.Eq.get_GlobalVariable(i)
                        && !beforeTargets.Contains(_ctx.Eq.get_Equation(i).Split('=')[0].Trim())
                        && _ctx.Eq.get_Equation(i).Split('=').Length==2 && _ctx.Eq.get_Equation(i).Split('=')[1].Trim()=="\""+mapping.Item1+"\"").ToArray();
                    if(indexes.Length!=1) throw new SwStepFailure("sw_hole_template_equation_identity_ambiguous: "+mapping.Item2);
                    var index=indexes[0]; var name=_ctx.Eq.get_Equation(index).Split('=')[0].Trim();
                    var dimension=_ctx.Doc.Parameter(name.Trim('"')) as IDimension; var owner=dimension==null?null:dimension.GetFeatureOwner();
                    // For fastener type 43, the thread depth's seed dimension can be missing after
                    // the catalog change. The regenerated dimension is then found and the equation
                    // is retargeted to it.
                    if(mapping.Item2=="ThreadDepth" && definition.Catalog.FastenerType==43 && (dimension==null || owner==null))
                    {
                        dimension=NativeTapTemplateMetadata.RegeneratedThreadDepthDimension(_ctx.Doc,wiz);
                        var target=EquationText.DimensionTarget(dimension.FullName);
                        _ctx.Log("native Wizard template regenerated depth target "+name+" -> "+target);
                        name="\""+target+"\"";
                        _ctx.Eq.set_Equation(index,name+" = \""+mapping.Item1+"\"");
                        owner=dimension.GetFeatureOwner();
                    }
                    if(dimension==null || dimension.GetType()!=(int)swParamType_e.swParamTypeDouble || owner==null)
                    {
                        var ownerName=owner==null?"missing":((IFeature)owner).Name;
                        throw new SwStepFailure("sw_hole_template_dimension_owner_missing: role="+mapping.Item2+"; target="+name+"; dimension="+(dimension==null?"missing":dimension.FullName)+"; owner="+ownerName);
                    }
                    // The owner must be a direct sub-feature of this wizard and of the expected
                    // type: CosmeticThread for thread depth and ProfileFeature for the drill
                    // depth.
                    bool ownedByWizard=false;
                    for(var child=((IFeature)wiz).GetFirstSubFeature() as Feature;child!=null;child=((IFeature)child).GetNextSubFeature() as Feature)
                        if(_ctx.Sw.IsSame(child,owner)==1) ownedByWizard=true;
                    var expectedOwner = mapping.Item2=="ThreadDepth" ? "CosmeticThread" : "ProfileFeature";
                    if(!ownedByWizard || ((IFeature)owner).GetTypeName2()!=expectedOwner) throw new SwStepFailure("sw_hole_template_dimension_owner_mismatch");
                    var driver=drivers[mapping.Item2];
                    // A live driver replaces the helper reference with its own parenthesised
                    // expression. A literal driver deletes the equation, checks that none still
                    // targets the dimension, then sets the value in this configuration, for
                    // example 8 mm becomes 0.008 m.
                    if(driver.IsLive)
                        _ctx.Eq.set_Equation(index,name+" = ("+driver.Equation.Text+")");
                    else {
                        _ctx.Eq.Delete(index);
                        if(EquationRollback.IndicesFor((IList<string>)EquationTexts(),EquationText.DimensionTarget(dimension.FullName)).Count!=0) throw new SwStepFailure("sw_hole_template_literal_equation_removal_failed");
                        if(dimension.SetSystemValue3(driver.Value*MmToM,(int)swSetValueInConfiguration_e.swThisConfiguration,null)!=(int)swSetValueReturnStatus_e.swSetValue_Successful)
                            throw new SwStepFailure("sw_hole_template_literal_depth_edit_refused: "+mapping.Item2);
                    }
                    // The ThreadDepth entry is passed later to RefreshTemplateCosmetics. For
                    // through-all there are no mappings, so null is passed instead.
                    owned.Add(mapping.Item2,dimension);
                    RecordBinding(step,"native_hole."+mapping.Item2,driver.IsLive?"bound":"literal",dimension.FullName,driver.Equation?.Text);
                }
                // A helper global is deleted only once no non-global equation refers to it. Single
                // throws unless exactly one matching global exists.
                foreach(var name in temps)
                {
                    if(Enumerable.Range(0,_ctx.Eq.GetCount()).Where(i=>!_ctx.Eq.get_GlobalVariable(i)
                        && _ctx.Eq.get_Equation(i).Split('=')[1].Contains("\""+name+"\"")).ToArray().Length!=0)
                        throw new SwStepFailure("sw_hole_template_helper_still_referenced");
                    var index=Enumerable.Range(0,_ctx.Eq.GetCount()).Single(i=>_ctx.Eq.get_GlobalVariable(i)
                        && _ctx.Eq.get_Equation(i).Split('=')[0].Trim()=="\""+name+"\"");
                    _ctx.Eq.Delete(index);
                }
                // Equations are evaluated and the model rebuilt so the retargeted dimensions take
                // effect before the profile drivers and cosmetics are handled.
                _ctx.Eq.EvaluateAll();
                if(!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sw_hole_template_rebuild_failed");
                BindTemplateProfileDrivers(step,wiz,drivers,threaded);
                RefreshTemplateCosmetics(wiz,through?null:owned["ThreadDepth"],tapClass2);
                if(tapClass2.HasValue){
                    // Checks the rebuilt thread diameter against the catalog major diameter within
                    // 1e-9 m and releases the definition on every path.
                    var checked2=(IWizardHoleFeatureData2)((IFeature)wiz).GetDefinition();try{if(Math.Abs(checked2.ThreadDiameter-tapClass2.Value)>1e-9) throw new SwStepFailure("sw_hole_template_catalog_major_mismatch");}finally{Marshal.ReleaseComObject(checked2);}
                }
                RecordBinding(step,"native_hole.positions","bound",wiz.Name,null);
                _ctx.Log("native Wizard template geometry readback "+step.Name);
                // Geometry is read back first and metadata second, each logged so a failure can be
                // traced to its phase.
                VerifyNativeWizardReadback(wiz,definition,reverse,modelPoints);
                _ctx.Log("native Wizard template metadata readback "+step.Name);
                NativeTapTemplateMetadata.VerifyFeature(_ctx.Doc,wiz,definition,null);
                _ctx.Log("native Wizard template complete "+step.Name);
                return wiz;
            } finally {
                // Closes the seed document on success or failure so it is not left open.
                var doc=_ctx.Sw.GetOpenDocumentByName(source) as IModelDoc2;
                if(doc!=null) _ctx.Sw.CloseDoc(doc.GetTitle());
            }
        }

        /// <summary>
        /// The through flag receives the caller's threaded value. Roles with no driver are skipped,
        /// live drivers must report "bound", and literal drill angles are converted from degrees,
        /// so 118° becomes about 2.059 rad. One evaluation and rebuild runs after all edits.
        /// </summary>
        private void BindTemplateProfileDrivers(PlanStep step,Feature wizard,IDictionary<string,Driver> drivers,bool through)
        {
            var precisePath=through
                ? new[]{Tuple.Create("ThruTapDrillDiameter","Thru Tap Drill Dia.")}
                : new[]{Tuple.Create("TapDrillDiameter","Tap Drill Dia."),Tuple.Create("DrillAngle","Drill Angle")};
            foreach(var item in precisePath) {
                if(!drivers.TryGetValue(item.Item1,out var driver)) continue;
                var dimension=NativeTapTemplateMetadata.KnownProfileDimension(_ctx.Doc,wizard,item.Item2);
                if(driver.IsLive) {
                    if(AddHoleEquation(dimension.FullName,driver.Equation.Text,out var error)!="bound") throw new SwStepFailure("sw_hole_template_profile_binding_refused: "+item.Item1+" "+error);
                } else {
                    var value=driver.Value*(item.Item1=="DrillAngle"?Math.PI/180:MmToM);
                    if(dimension.SetSystemValue3(value,(int)swSetValueInConfiguration_e.swThisConfiguration,null)!=(int)swSetValueReturnStatus_e.swSetValue_Successful)
                        throw new SwStepFailure("sw_hole_template_profile_edit_refused: "+item.Item1);
                }
                RecordBinding(step,"native_hole."+item.Item1,driver.IsLive?"bound":"literal",dimension.FullName,driver.Equation?.Text);
            }
            _ctx.Eq.EvaluateAll();
            if(!_ctx.Doc.ForceRebuild3(false)) throw new SwStepFailure("sw_hole_template_profile_rebuild_failed");
        }

        private void RenameTemplateChildren(Feature wizard,string prefix)
        {
            // Names are chosen in a first pass and applied in a second, by re-resolving persist
            // references, so the sibling walk finishes before any name changes.
            var renames=new List<Tuple<byte[],string>>();int profiles=0,threads=0;
            for(var child=((IFeature)wizard).GetFirstSubFeature() as Feature;child!=null;child=((IFeature)child).GetNextSubFeature() as Feature)
            {
                var type=((IFeature)child).GetTypeName2();
                if(type!="ProfileFeature" && type!="CosmeticThread") continue;
                var suffix=type=="ProfileFeature" ? "_tap_profile_"+(++profiles) : "_tap_thread_"+(++threads);
                // Counters keep profile and thread names distinct within one call. A name already
                // in use gets a suffix starting at 2, for example cad_tap_4_tap_thread_1_2.
                var root=prefix+suffix;var candidate=root;int n=2;
                while(((IFeatureManager)_ctx.Fm).IsNameUsed((int)swNameType_e.swFeatureName,candidate)) candidate=root+"_"+n++.ToString(CultureInfo.InvariantCulture);
                renames.Add(Tuple.Create<byte[],string>((byte[])_ctx.Ext.GetPersistReference3(child),candidate));
            }
            foreach(var rename in renames)
            {
                int st;
                var child=_ctx.Ext.GetObjectByPersistReference3(rename.Item1,out st) as Feature;
                if(st!=(int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || child==null) throw new SwStepFailure("sw_hole_template_child_identity_missing");
                // Reading the name back catches a rename the document silently ignored.
                child.Name=rename.Item2;
                if(child.Name!=rename.Item2) throw new SwStepFailure("sw_hole_template_child_rename_refused");
            }
        }
    }
}
