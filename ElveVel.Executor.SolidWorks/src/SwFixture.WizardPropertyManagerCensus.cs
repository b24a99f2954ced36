/*
 * Runs a census of a native SolidWorks Wizard PropertyManager page on an explicitly bound, empty
 * fixture instance, working only on a private copy of the source part. With no editIdentity the
 * page is entered by running a command on a top face chosen by a ray; with one, an identified
 * existing feature is selected and opened through FeatEditDef. A SimplePmpWindowProbe records the
 * UI during entry, and a second probe records the page. The page is then cancelled, and
 * before/after inspection and measurement are compared. Evidence JSON is written to the output
 * folder as each stage completes, and result.json is written in a finally block whatever happens.
 * The two helpers at the end check that the bound instance still holds only the owned document,
 * and whether a command or page is still open.
 */
using System; using System.IO; using System.Drawing; using System.Diagnostics; using System.Runtime.InteropServices; using System.Threading; using System.Linq; using ElveVel.Executor.Core; using Object=ElveVel.Executor.Core.JsonValue.Object; using String=ElveVel.Executor.Core.JsonValue.String; using Number=ElveVel.Executor.Core.JsonValue.Number; using Bool=ElveVel.Executor.Core.JsonValue.Bool; using Null=ElveVel.Executor.Core.JsonValue.Null; using sw=SolidWorks.Interop; using swx=SolidWorks.Interop.swconst; using swcp=SolidWorks.Interop.swcommands;

namespace ElveVel.Executor.SolidWorks {
    public static partial class SwFixture {
        /// <summary>
        /// Returns the result only when every check passes; any failure surfaces as SwExportFailure
        /// after result.json has kept whatever was collected. A null editIdentity selects manual
        /// entry; otherwise it must provide source_sha256, configuration, native_properties and
        /// feature_persistent_reference.
        /// </summary>
        static Object ProbeWizardPropertyManagerCensusCore(int pid, string source, string output, Object editIdentity){
            const int wizardCommand=39,cancelCommand=-1;
            if(pid<=0)throw new SwExportFailure("precondition","an explicit positive fixture PID is required");
            source=Path.GetFullPath(source);output=Path.GetFullPath(output);
            // The output path must not exist at all, so every evidence file belongs to this run
            // and nothing earlier is overwritten.
            if(!File.Exists(source)||Directory.Exists(output)||File.Exists(output))throw new SwExportFailure("precondition","Wizard census requires an existing stock source and fresh output");
            // In edit mode the hash must equal the one recorded at identity admission, otherwise
            // the stored feature reference and properties could describe another file. Hash and
            // mtime are kept to prove in the finally block that the source was never touched.
            var sourceHash=SwIntake.Sha256OfFile(source);if(editIdentity!=null&&sourceHash!=editIdentity.Get("source_sha256").AsString())throw new SwExportFailure("source_mismatch","Wizard editor source changed after identity admission");var sourceMtime=File.GetLastWriteTimeUtc(source).Ticks;
            // The logger appends into the output folder, so it can only be created after the
            // directory exists.
            Directory.CreateDirectory(output);Action<string>log=v=>File.AppendAllText(Path.Combine(output,"executor.log"),v+Environment.NewLine);
            var result=new Object();result.Add("schema",new String(editIdentity==null?"solidworks_wizard_propertymanager_census.v1":"solidworks_wizard_feature_propertymanager_census.v1"));result.Add("requested_pid",new Number(pid));result.Add("source_path",new String(source));result.Add("source_sha256_before",new String(sourceHash));result.Add("source_mtime_utc_ticks_before",new String(sourceMtime.ToString()));result.Add("automatic_cancel_latency_guaranteed",new Bool(false));result.Add("observer_cad_com_calls",new Number(0));result.Add("observer_cancel_actions",new Number(0));result.Add("commands_assembly",new String(typeof(swcp.swCommands_e).Assembly.FullName));result.Add("wizard_command",new Number(wizardCommand));result.Add("cancel_command",new Number(cancelCommand));
            // The PID comparison rejects a binding that resolved to any process other than the
            // requested one.
            var sw=SwRot.BindByPid(pid,5000,log);if(sw==null||sw.GetProcessID()!=pid)throw new SwExportFailure("solidworks_bind","explicit fixture instance unavailable");
            // preflight.json is written before the emptiness check, so the observed document count
            // is kept even when that check throws.
            int before=SwCom.Objs(sw.GetDocuments()).Count();result.Add("document_count_before",new Number(before));SimpleProbeWrite(output,"preflight.json",result);
            // Requires zero documents, no active document and no open command or page; from here
            // on WizardCensusAssertDocument expects exactly one document, the owned copy.
            if(before!=0||sw.ActiveDoc!=null||!WizardCensusCommandClosed(sw,null))throw new SwExportFailure("precondition","Wizard census requires the assigned instance to be empty and idle");
            // The random token names the working copy and is passed to both probes and to the
            // RunCommand title, tying windows and files to this run.
            var token=Guid.NewGuid().ToString("N");
            var working=Path.Combine(output,(editIdentity==null?"wizard_census_":"wizard_editor_")+token+".sldprt");
            // Copy with overwrite false throws if the name already exists; only this copy is ever
            // opened, never the source.
            File.Copy(source,working,false);result.Add("owned_working_path",new String(working));
            // Declared outside the try so the finally block can stop the probe, close the document
            // and compute "completed".
            sw.sldworks.IModelDoc2 doc=null;SwFixture.SimplePmpWindowProbe probe=null;bool nativeCancel=false,stateRestored=false;
            try{
                // Opens silently; edit mode opens the configuration recorded in the identity so
                // the stored feature reference resolves against it, while manual mode passes an
                // empty configuration name.
                int err=0;int warn=0;doc=sw.OpenDoc6(working,(int)swx.swDocumentTypes_e.swDocPART,(int)swx.swOpenDocOptions_e.swOpenDocOptions_Silent,editIdentity==null?"":editIdentity.Get("configuration").AsString(),ref err,ref warn);
                // doc is reset to null so the finally block does not close a document this run did
                // not open.
                if((warn&(int)swx.swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen)!=0){doc=null;throw new SwExportFailure("document_open","owned Wizard copy was already open");}
                if(doc==null||err!=0||!string.Equals(doc.GetPathName(),working,StringComparison.OrdinalIgnoreCase))throw new SwExportFailure("document_open","owned Wizard copy did not open exactly");
                // Activated without rebuild so geometry and feature state stay as saved in the
                // copy.
                sw.ActivateDoc3(doc.GetTitle(),false,(int)swx.swRebuildOnActivation_e.swDontRebuildActiveDoc,ref err);
                WizardCensusAssertDocument(sw,doc,pid,working);
                if(!WizardCensusCommandClosed(sw,doc)||doc.GetActiveSketch2()!=null)throw new SwExportFailure("precondition","owned Wizard copy opened in an active command or sketch");
                // The before inspection and measurement are the baseline compared with the after
                // state near the end; the STEP exports are extra evidence only.
                var ins=new SwInspector(sw,log);var beforeInspection=ins.InspectOpen(doc);SimpleProbeWrite(output,"inspection-before.json",beforeInspection);
                var ms=new SwMeasure(sw,log);var beforeMeasurementObject=ms.Measure(doc);var beforeMeasurement=SimplePmpMeasureJson(beforeMeasurementObject);SimpleProbeWrite(output,"measure-before.json",beforeMeasurement);
                SwReverseCapture.SaveStep(doc,Path.Combine(output,"before.step"),log);
                var manualEntry=editIdentity==null;
                if(!manualEntry){
                    // Edit mode: resolves the identified feature and records its native properties
                    // and persistent reference before anything is opened.
                    var ownerBefore=WizardEditorOwner(doc,editIdentity);
                    var capturedBefore=WizardEditorCapturedProperties(beforeInspection,editIdentity);
                    SimpleProbeWrite(output,"owner-native-before.json",capturedBefore);
                    result.Add("expected_source_native_properties",editIdentity.Get("native_properties"));
                    result.Add("selected_owner_reference",InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(ownerBefore)));
                    // The selection is cleared first so that a count of one below means the owner
                    // alone is selected.
                    doc.ClearSelection2(true);
                    if(!ownerBefore.Select2(false,0))throw new SwExportFailure("native_step","exact Wizard feature selection failed");
                    var selected=((sw.sldworks.ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1,0);
                    var selectedRef=selected==null?null:doc.Extension.GetPersistReference3(selected) as byte[];
                    var expectedRef=Convert.FromBase64String(editIdentity.Get("feature_persistent_reference").AsString());
                    // Selection is accepted only if exactly one object is selected, its reference
                    // is byte-equal to the stored one and IsSamePersistentID returns 1.
                    if(((sw.sldworks.ISelectionMgr)doc.SelectionManager).GetSelectedObjectCount2(-1)!=1||selectedRef==null||!expectedRef.SequenceEqual(selectedRef)||doc.Extension.IsSamePersistentID(expectedRef,selectedRef)!=1)throw new SwExportFailure("profile_identity","Wizard editor selected a different native feature");
                }else{
                // Manual mode: scans every planar face of every solid body for one facing +Z
                // through the point (0.04, 0.03, 0.015).
                sw.sldworks.IFace2 topFace=null;
                foreach(var bodyObject in ms.SolidBodies(doc)){
                    var body=(sw.sldworks.IBody2)bodyObject;
                    foreach(var faceObject in SwCom.Objs(body.GetFaces())){
                        var face=(sw.sldworks.IFace2)faceObject;
                        if(((sw.sldworks.ISurface)face.GetSurface()).IsPlane()){
                            var normal=SwCom.Dbls(face.Normal);
                            var hit=SwCom.Dbls(face.GetClosestPointOn(0.04,0.03,0.015));
                            // A face qualifies when its normal z is at least 0.999999 and its
                            // closest point to the probe point equals that point within 1e-9 on
                            // each axis. For example, a face at z=0.015 covering x=0.04, y=0.03
                            // returns the point itself and qualifies, while a face at z=0.02
                            // returns z=0.02, off by 0.005, and is rejected.
                            if(normal.Length==3 && hit.Length>=3 && !(normal[2]<0.999999) && !(Math.Abs(hit[0]-0.04)>1e-9) && !(Math.Abs(hit[1]-0.03)>1e-9) && !(Math.Abs(hit[2]-0.015)>1e-9)){
                                // A second match throws instead of picking one, so entry never
                                // depends on face order.
                                if(topFace!=null)throw new SwExportFailure("precondition","stock top face is ambiguous");
                                topFace=face;
                            }
                        }
                    }
                }
                if(topFace==null)throw new SwExportFailure("precondition","stock517 top face is absent");
                doc.ClearSelection2(true);
                // Casts a ray straight down (-Z) from 0.001 above the probe point with radius
                // 1e-6. The selected object must be the very face the scan found, so the selection
                // and the geometry check agree.
                if(!doc.Extension.SelectByRay(0.04,0.03,0.016,0,0,-1,1e-6,(int)swx.swSelectType_e.swSelFACES,false,0,0)||sw.IsSame(((sw.sldworks.ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1,0),topFace)!=1){
                    throw new SwExportFailure("precondition","Wizard entry ray did not select the resolved top face");
                }
                result.Add("selected_face_reference",InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(topFace)));
                }
                var frame=sw.IFrameObject();
                // The entry probe watches the main frame window and writes to the output root,
                // with no expected view yet.
                probe=new SwFixture.SimplePmpWindowProbe(new IntPtr(frame.GetHWndx64()),pid,token,output,false,null);
                probe.Prepare();
                probe.AssertOwnedWindow();
                WizardCensusAssertDocument(sw,doc,pid,working);
                if(manualEntry){
                    // Enablement is tested while the resolved face is selected.
                    var enabled=sw.IsCommandEnabled(wizardCommand);
                    result.Add("wizard_command_enabled",new Bool(enabled));
                    if(!enabled)throw new SwExportFailure("precondition","native Wizard command is not enabled on the selected face");
                }
                result.Add("command_before_entry",SimplePmpCommandState(sw,doc));
                result.Add("entry_call_started",new Bool(true));
                // The in-progress file is persisted before the entry call, so if that call blocks
                // or the process dies the evidence still shows entry was attempted.
                SimpleProbeWrite(output,"result-in-progress.json",result);
                probe.Start();
                bool runReturn;
                if(manualEntry){
                    runReturn=sw.RunCommand(wizardCommand,"Wizard census "+token);
                }else{
                    result.Add("entry_api",new String("IModelDoc2.FeatEditDef"));
                    SimpleProbeWrite(output,"result-in-progress.json",result);
                    // FeatEditDef returns nothing, so runReturn is set to true and entry_return is
                    // recorded as null for this mode.
                    doc.FeatEditDef();
                    runReturn=true;
                }
                // nativeCancel only mirrors runReturn; it is one of the conditions for
                // "completed".
                result.Add("entry_call_returned",new Bool(true));nativeCancel=runReturn;
                result.Add("entry_return",manualEntry?(JsonValue)new Bool(runReturn):new Null());
                WizardCensusAssertDocument(sw,doc,pid,working);
                var afterEntry=SimplePmpCommandState(sw,doc);result.Add("command_after_entry_return",afterEntry);
                result.Add("entry_observation_error",probe.ObservationError==null?(JsonValue)new Null():new String(probe.ObservationError));
                // The entry probe is stopped here because the variable is replaced by the page
                // probe below.
                probe.Stop();
                var pageOut=Path.Combine(output,"wizard-page");Directory.CreateDirectory(pageOut);WizardCensusAssertDocument(sw,doc,pid,working);
                var preObservation=SimplePmpCommandState(sw,doc);
                SwFixture.SimplePmpWindowProbe.WizardScrollViewQualification expectedView=null;
                if(manualEntry){
                    // Manual mode builds the expected view from the command id, page name and
                    // ui_active observed now; the checked cast throws on an id outside int range.
                    expectedView=new SwFixture.SimplePmpWindowProbe.WizardScrollViewQualification(checked((int)((Number)preObservation.Get("command_id")).Value),preObservation.Get("page_name").AsString(),((Bool)preObservation.Get("ui_active")).Value);
                }else{
                    // Edit mode requires the command context to be unchanged since entry, the UI
                    // to be active and the page name to be non-empty.
                    WizardEditorSameObservedContext(afterEntry,preObservation);
                    if(!((Bool)preObservation.Get("ui_active")).Value||string.IsNullOrEmpty(preObservation.Get("page_name").AsString()))throw new SwExportFailure("native_ui_observation_unavailable","native Wizard feature editor did not remain active");
                    // A qualification is built only when the page name equals this literal; every
                    // other page passes null.
                    expectedView=preObservation.Get("page_name").AsString()=="uiDveHwHoleSpec_c"?SwFixture.SimplePmpWindowProbe.WizardScrollViewQualification.ForOwnedFeatureEdit(checked((int)((Number)preObservation.Get("command_id")).Value),preObservation.Get("page_name").AsString(),true,editIdentity.Get("feature_persistent_reference").AsString()):null;
                    // Records the enum member name for the observed id, or an empty string when
                    // the value is not a defined member.
                    result.Add("observed_edit_command_enum",new String(Enum.GetName(typeof(swcp.swCommands_e),(swcp.swCommands_e)checked((int)((Number)preObservation.Get("command_id")).Value))??""));
                }
                result.Add("command_before_page_observation",preObservation);
                // The page probe writes into wizard-page and is seeded with the page name seen
                // right after entry.
                probe=new SwFixture.SimplePmpWindowProbe(new IntPtr(frame.GetHWndx64()),pid,token,pageOut,false,expectedView);
                probe.Prepare();probe.SetPageName(afterEntry.Get("page_name").AsString());probe.Start();
                // Waits for the page observation with 8000 as the limit before re-checking
                // document and command state.
                probe.WaitForObservation(8000);
                WizardCensusAssertDocument(sw,doc,pid,working);
                var afterPage=SimplePmpCommandState(sw,doc);result.Add("command_after_page_observation",afterPage);
                if(manualEntry){
                    // Manual mode requires the same command id, the same page and an active UI
                    // after observation, otherwise the evidence cannot be tied to the Wizard page.
                    if(((Number)afterPage.Get("command_id")).Value!=wizardCommand||afterPage.Get("page_name").AsString()!=expectedView.PageName||!((Bool)afterPage.Get("ui_active")).Value)throw new SwExportFailure("native_ui_observation_unavailable","native Wizard command/page changed during observation");
                }else{
                    WizardEditorSameObservedContext(preObservation,afterPage);
                }
                // Cancel is issued only if something is still open; if the page closed by itself
                // the cancel_* keys stay absent.
                if(!WizardCensusCommandClosed(sw,doc)){
                    var cancelState=SimplePmpCommandState(sw,doc);result.Add("command_before_cancel",cancelState);
                    if(manualEntry){
                        // Refuses to cancel a command this run did not start.
                        if(((Number)cancelState.Get("command_id")).Value!=wizardCommand)throw new SwExportFailure("native_step","a different command became active; refusing cancellation");
                    }else{
                        WizardEditorSameObservedContext(preObservation,cancelState);
                    }
                    probe.AssertOwnedWindow();WizardCensusAssertDocument(sw,doc,pid,working);
                    // Persisted before the cancel call, for the same reason as before entry.
                    result.Add("cancel_call_started",new Bool(true));SimpleProbeWrite(output,"result-in-progress.json",result);
                    bool cancelReturn=sw.RunCommand(cancelCommand,"");
                    result.Add("cancel_call_returned",new Bool(true));result.Add("cancel_return",new Bool(cancelReturn));
                }
                var afterCancel=SimplePmpCommandState(sw,doc);result.Add("command_after_cancel",afterCancel);
                // If the page is still open, nothing is saved or force-closed; the finally block
                // then leaves the copy open and flags it.
                if(!WizardCensusCommandClosed(sw,doc))throw new SwExportFailure("native_step","Wizard cancellation remains unconfirmed; no save or forced close");
                doc.ClearSelection2(true);
                // After clearing, zero selected objects and no active sketch are required.
                if(((sw.sldworks.ISelectionMgr)doc.SelectionManager).GetSelectedObjectCount2(-1)!=0||doc.GetActiveSketch2()!=null)throw new SwExportFailure("native_step","Wizard cancel left a selection or sketch active");
                var afterInspection=ins.InspectOpen(doc);SimpleProbeWrite(output,"inspection-after.json",afterInspection);
                if(!manualEntry){
                    // Edit mode checks that the owning feature still resolves after cancel and
                    // records its reference.
                    var ownerAfter=WizardEditorOwner(doc,editIdentity);result.Add("owner_reference_after_cancel",InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(ownerAfter)));
                    SimpleProbeWrite(output,"owner-native-after.json",WizardEditorCapturedProperties(afterInspection,editIdentity));
                }
                var afterMeasurementObject=ms.Measure(doc);
                var afterMeasurement=SimplePmpMeasureJson(afterMeasurementObject);SimpleProbeWrite(output,"measure-after.json",afterMeasurement);
                SwReverseCapture.SaveStep(doc,Path.Combine(output,"after.step"),log);
                // The state counts as restored only when both the inspection and the measurement
                // compare equal through SimplePmpSame.
                stateRestored=SimplePmpSame(beforeInspection,afterInspection)&&SimplePmpSame(beforeMeasurement,afterMeasurement);
                result.Add("native_state_unchanged",new Bool(stateRestored));
                result.Add("ui_observation_complete",new Bool(probe.ObservationComplete));
                result.Add("ui_observation_error",probe.ObservationError==null?(JsonValue)new Null():new String(probe.ObservationError));
                // A state change is reported before an incomplete observation, so the more serious
                // failure wins.
                if(!stateRestored)throw new SwExportFailure("source_restore_failed","Wizard census/cancel changed the owned stock state");
                if(!runReturn || !probe.ObservationComplete)throw new SwExportFailure("native_ui_observation_unavailable","Wizard control-map observation was incomplete; partial owned evidence retained");
            }finally{
                // probe is null if failure came before it was created, and otherwise it is the
                // latest one, usually the page probe.
                probe?.Stop();
                try{
                    if(doc!=null){
                        WizardCensusAssertDocument(sw,doc,pid,working);
                        // Closes the copy only when no command or page is open; otherwise it stays
                        // open, the document count stays at 1 and the check below throws.
                        if(WizardCensusCommandClosed(sw,doc))sw.CloseDoc(doc.GetTitle());else result.Add("owned_copy_left_open_for_supervised_cancel",new Bool(true));
                    }
                }finally{
                    int after=SwCom.Objs(sw.GetDocuments()).Count();
                    var sourceAfter=File.Exists(source)?SwIntake.Sha256OfFile(source):null;var mtimeAfter=File.Exists(source)?File.GetLastWriteTimeUtc(source).Ticks:(long?)null;
                    // The source must match its starting hash and mtime exactly; a missing source
                    // counts as changed.
                    bool sourceUnchanged=File.Exists(source)&&SwIntake.Sha256OfFile(source)==sourceHash&&File.GetLastWriteTimeUtc(source).Ticks==sourceMtime;
                    // The working copy must still hash like the source, showing it was never
                    // saved; a missing copy counts as changed.
                    bool workingUnchanged=File.Exists(working)&&SwIntake.Sha256OfFile(working)==sourceHash;
                    // "completed" needs every preservation check plus a true entry return,
                    // restored state and a complete observation by the current probe.
                    result.Add("document_count_after",new Number(after));result.Add("original_empty_document_set_preserved",new Bool(after==0));result.Add("source_sha256_after",sourceAfter==null?(JsonValue)new Null():new String(sourceAfter));result.Add("source_mtime_utc_ticks_after",mtimeAfter==null?(JsonValue)new Null():new String(((long)mtimeAfter).ToString()));result.Add("source_sha_mtime_unchanged",new Bool(sourceUnchanged));result.Add("owned_copy_bytes_unchanged",new Bool(workingUnchanged));result.Add("completed",new Bool(nativeCancel && stateRestored && sourceUnchanged && workingUnchanged && after==0 && probe!=null && probe.ObservationComplete));
                    // Written in the finally block, so it is also produced when the try threw.
                    SimpleProbeWrite(output,"result.json",result);
                    // A throw here replaces any exception already propagating from the try, so
                    // preservation failures take precedence.
                    if(!sourceUnchanged || !workingUnchanged || after!=0)throw new SwExportFailure("source_restore_failed","Wizard census source/copy/document preservation is incomplete; see retained result");
                }
            }
            // Reached only when every check in the try and finally blocks passed.
            return result;
        }
        static void WizardCensusAssertDocument(sw.sldworks.ISldWorks sw,sw.sldworks.IModelDoc2 doc,int pid,string working){
            // Fails unless the PID still matches, the active document is this one, both paths
            // equal the working path (case-insensitive) and exactly one document is open.
            if(sw.GetProcessID()!=pid||!(sw.ActiveDoc is sw.sldworks.IModelDoc2 active)||sw.IsSame(active,doc)!=1||!string.Equals(active.GetPathName(),working,StringComparison.OrdinalIgnoreCase)||!string.Equals(doc.GetPathName(),working,StringComparison.OrdinalIgnoreCase)||SwCom.Objs(sw.GetDocuments()).Count()!=1)throw new SwExportFailure("precondition","exact PID/owned document/single-document context was lost");
        }
        static bool WizardCensusCommandClosed(sw.sldworks.ISldWorks sw,sw.sldworks.IModelDoc2 doc){
            // Closed means the UI is inactive and the page name is null or empty; both must hold.
            var state=SimplePmpCommandState(sw,doc);return !((Bool)state.Get("ui_active")).Value&&string.IsNullOrEmpty(state.Get("page_name").AsString());
        }
    }
}
