/*
 * Builds a SolidWorks assembly fixture from an existing native part. It opens the part read-only,
 * creates a new assembly from a template and inserts two instances of the part, the second raised
 * by the extrusion height. It then fixes the lower instance and mates the lower instance's top cap
 * coincident and anti-aligned with the upper instance's bottom cap. CreatePlaneMateAssembly runs
 * the whole sequence inside one SwSession and calls SetFixed, SetTransform, CapFace and
 * FindSingleMate in turn; each throws SwExportFailure when a step cannot be confirmed. SHA-256
 * digests of the part, taken before and after, confirm the source file was not modified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks {
    public static class SwReverseFixture {
        /// <summary>
        /// Returns a JSON summary only after every step succeeds. Any failure surfaces as
        /// SwExportFailure, whose first argument names the stage.
        /// </summary>
        public static ElveVel.Executor.Core.JsonValue.Object CreatePlaneMateAssembly(string exePath, string runDir, string partPath, string assemblyPath, double heightMm) {
            // Paths are normalised first, so the case-insensitive comparison below catches the
            // same file written in two different ways.
            partPath = Path.GetFullPath(partPath); assemblyPath = Path.GetFullPath(assemblyPath);
            if (!File.Exists(partPath) || !partPath.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase)) throw new SwExportFailure("precondition", "the plane-mate fixture requires an existing native part");
            // An existing assembly path is rejected, so the fixture never overwrites a file.
            if (File.Exists(assemblyPath) || !assemblyPath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) || string.Equals(partPath, assemblyPath, StringComparison.OrdinalIgnoreCase)) throw new SwExportFailure("precondition", "the plane-mate fixture requires a new assembly path");
            if (double.IsNaN(heightMm) || double.IsInfinity(heightMm) || heightMm <= 0) throw new SwExportFailure("precondition", "the source extrusion height must be finite and positive");
            // The digest is taken before SolidWorks touches the part and is compared again after
            // the assembly is saved and closed.
            var before = Digest(partPath);
            Directory.CreateDirectory(runDir); Directory.CreateDirectory(Path.GetDirectoryName(assemblyPath));
            // Log messages are discarded.
            Action<string> log = message => { };
            using (var session = new SwSession(runDir, exePath, log, null, null, null, null)) {
                session.Start(300);
                var sw = session.Sw;
                var errors = 0; var warnings = 0;
                // The source stays open until both instances are placed, and is closed only after
                // that.
                var loaded = SwCom.Call(() => sw.OpenDoc6(partPath, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly | (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings), "OpenDoc6(reverse fixture source, read-only)", log) as IModelDoc2;
                if (loaded == null) throw new SwExportFailure("precondition", "the source part could not be loaded");
                var sourceTitle = loaded.GetTitle();
                var template = sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly);
                // Falls back to a fixed template path when the user preference is empty or points
                // to a missing file.
                if (string.IsNullOrEmpty(template) || !File.Exists(template)) template = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2026\templates\Assembly.asmdot";
                if (!File.Exists(template)) throw new SwExportFailure("document_create", "no assembly template is available");
                var document = SwCom.Call(() => (object)sw.NewDocument(template, (int)swDwgPaperSizes_e.swDwgPaperAsize, 0, 0), "NewDocument(reverse plane-mate fixture)", log) as IModelDoc2;
                if (document == null) throw new SwExportFailure("document_create", "the fixture assembly could not be created");
                document.ShowFeatureErrorDialog = false;
                var assembly = (IAssemblyDoc)document;
                var title = document.GetTitle();
                var activationError = 0;
                // Activation makes the new assembly the active document for the component and
                // selection calls that follow.
                SwCom.Call(() => (object)sw.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activationError), "ActivateDoc3(reverse fixture)", log);
                var first = SwCom.Call(() => assembly.AddComponent5(partPath, 0, "", false, "", 0, 0, 0), "AddComponent5(reverse fixture first)", log) as IComponent2;
                // AddComponent5 takes metres, so a height of 25 mm is passed as 0.025.
                var second = SwCom.Call(() => assembly.AddComponent5(partPath, 0, "", false, "", 0, 0, heightMm / 1000.0), "AddComponent5(reverse fixture second)", log) as IComponent2;
                if (first == null || second == null) throw new SwExportFailure("step_failed", "the two fixture components could not be inserted");
                // Both instances are unfixed so the explicit transforms below can position them
                // exactly.
                SetFixed(document, assembly, first, false, log); SetFixed(document, assembly, second, false, log);
                var math = (IMathUtility)sw.GetMathUtility();
                SetTransform(first, math, 0, log); SetTransform(second, math, heightMm, log);
                // Only the lower instance is fixed again; the upper one stays free, so the mate
                // can constrain it against the fixed one.
                SetFixed(document, assembly, first, true, log);
                SwCom.Call(() => { sw.CloseDoc(sourceTitle); }, "CloseDoc(reverse fixture preload)", log);
                if (!SwCom.Call(() => document.ForceRebuild3(false), "ForceRebuild3(reverse fixture placements)", log)) throw new SwExportFailure("step_failed", "the fixture placement rebuild failed");
                // For a 25 mm part, upper is the lower instance's face at local z = 25 with its
                // normal along +Z. lower is the upper instance's face at local z = 0 with its
                // normal along -Z.
                var upper = CapFace(first, heightMm, 1);
                var lower = CapFace(second, 0, -1);
                document.ClearSelection2(true);
                var selectionManager = (ISelectionMgr)document.SelectionManager;
                // Both faces share one select data with mark 1.
                var selectData = selectionManager.CreateSelectData();
                ((ISelectData)selectData).Mark = 1;
                // The second Select4 appends, so both faces are selected together when AddMate5
                // reads the selection.
                if (!SwCom.Call(() => ((IEntity)upper).Select4(false, selectData), "Select4(actual upper cap)", log) || !SwCom.Call(() => ((IEntity)lower).Select4(true, selectData), "Select4(actual lower cap)", log)) throw new SwExportFailure("step_failed", "the actual source cap faces could not be selected");
                var mateError = 0;
                // A coincident, anti-aligned mate seats the two caps face to face with opposing
                // normals.
                var mate = SwCom.Call(() => assembly.AddMate5((int)swMateType_e.swMateCOINCIDENT, (int)swMateAlign_e.swMateAlignANTI_ALIGNED, false, 0, 0, 0, 1, 1, 0, 0, 0, false, false, 0, out mateError), "AddMate5(reverse actual cap faces)", log);
                document.ClearSelection2(true);
                // The selection is cleared before this check, so a failed mate leaves no stale
                // selection behind.
                if (mate == null || mateError != (int)swAddMateError_e.swAddMateError_NoError) throw new SwExportFailure("step_failed", "the source cap mate could not be created (status " + mateError + ")");
                // Renaming relies on the fresh assembly holding exactly this one mate.
                var feature = FindSingleMate(document);
                feature.Name = "source_cap_seat";
                // A clean result needs a successful rebuild and an empty what's-wrong list.
                if (!SwCom.Call(() => document.ForceRebuild3(false), "ForceRebuild3(reverse source mate)", log) || document.Extension.GetWhatsWrongCount() != 0) throw new SwExportFailure("verify_failed", "the actual source face mate does not rebuild cleanly");
                bool hasError;
                if (feature.GetErrorCode2(out hasError) != (int)swFeatureError_e.swFeatureErrorNone) throw new SwExportFailure("verify_failed", "the source face mate reports an error or warning");
                var saveErrors = 0; var saveWarnings = 0; object export = null; object advanced = null;
                // Saved silently in the current file version.
                if (!SwCom.Call(() => document.Extension.SaveAs3(assemblyPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, export, advanced, ref saveErrors, ref saveWarnings), "SaveAs3(reverse plane-mate fixture)", log)) throw new SwExportFailure("save_failed", "the fixture assembly could not be saved (errors " + saveErrors + ")");
                SwCom.Call(() => { sw.CloseDoc(document.GetTitle()); }, "CloseDoc(reverse plane-mate fixture)", log);
                // Detects any write to the source part made while it was open.
                if (Digest(partPath) != before) throw new SwExportFailure("verify_failed", "the read-only source part changed while creating its fixture");
                return new ElveVel.Executor.Core.JsonValue.Object {
                    { "assembly_path", new ElveVel.Executor.Core.JsonValue.String(assemblyPath) },
                    { "part_path", new ElveVel.Executor.Core.JsonValue.String(partPath) },
                    { "source_part_unchanged", new ElveVel.Executor.Core.JsonValue.Bool(true) },
                    { "source_sha256", new ElveVel.Executor.Core.JsonValue.String("sha256:" + before) },
                    { "mate_name", new ElveVel.Executor.Core.JsonValue.String("source_cap_seat") },
                    { "height_mm", new ElveVel.Executor.Core.JsonValue.Number(heightMm, false, true) },
                };
            }
        }
        /// <summary>
        /// Returns early when the component already has the requested state. Otherwise it selects
        /// the component, fixes or unfixes it, and re-reads IsFixed to confirm the change.
        /// </summary>
        static void SetFixed(IModelDoc2 document, IAssemblyDoc assembly, IComponent2 component, bool value, Action<string> log) {
            if (component.IsFixed() == value) return;
            document.ClearSelection2(true);
            if (!component.Select4(false, null, false)) throw new SwExportFailure("step_failed", "the fixture component cannot be selected for fixation");
            if (value) SwCom.Call(() => { assembly.FixComponent(); }, "FixComponent(reverse fixture)", log); else SwCom.Call(() => { assembly.UnfixComponent(); }, "UnfixComponent(reverse fixture)", log);
            document.ClearSelection2(true);
            if (component.IsFixed() != value) throw new SwExportFailure("step_failed", "the fixture fixation state did not change");
        }
        static void SetTransform(IComponent2 component, IMathUtility utility, double zMm, Action<string> log) {
            // Row-major 4x4 identity matrix, with the Z translation in millimetres at index 11.
            // SwTransform.ToSwTransformArray reshapes it into the array that CreateTransform
            // accepts.
            var rows = new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, zMm, 0, 0, 0, 1 };
            var transform = utility.CreateTransform(SwTransform.ToSwTransformArray(rows)) as MathTransform;
            if (transform == null) throw new SwExportFailure("step_failed", "the fixture transform could not be created");
            SwCom.Call(() => { component.Transform2 = transform; }, "Transform2(reverse fixture)", log);
        }
        /// <summary>
        /// Finds the single planar face in the component's solid bodies whose normal points along
        /// normalSign times Z and whose plane lies at localZMm.
        /// </summary>
        static IFace2 CapFace(IComponent2 component, double localZMm, int normalSign) {
            object rawBodies;
            var matches = new List<IFace2>();
            foreach (IBody2 body in SwCom.Objs(component.GetBodies3((int)swBodyType_e.swSolidBody, out rawBodies)).Cast<IBody2>()) foreach (IFace2 face in SwCom.Objs(body.GetFaces()).Cast<IFace2>()) {
                var surface = face.GetSurface() as ISurface;
                if (surface == null || !surface.IsPlane()) continue;
                var parameters = SwCom.Dbls(surface.PlaneParams);
                var normal = SwCom.Dbls(face.Normal);
                // PlaneParams holds the normal and then a point, so index 5 is the point's Z in
                // metres. For example, 0.025 × 1000 = 25 mm matches a request of 25 within 0.00001
                // mm. The normal test allows only about 1e-8 of tilt.
                if (parameters.Length >= 6 && normal.Length >= 3 && normal[2] * normalSign > 0.99999999 && Math.Abs(parameters[5] * 1000 - localZMm) <= 0.00001) matches.Add(face);
            }
            // Zero matches, or several coplanar matching faces, both count as a failure.
            if (matches.Count != 1) throw new SwExportFailure("precondition", "the source part does not expose exactly one requested extrusion cap");
            // The match is mapped to this component's assembly-context face, falling back to the
            // part face when no mapping is returned.
            return component.GetCorresponding(matches[0]) as IFace2 ?? matches[0];
        }
        static IFeature FindSingleMate(IModelDoc2 document) {
            var features = new List<IFeature>();
            // Collects every child of every MateGroup feature, so the count below covers all mates
            // in the document.
            for (var feature = document.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature) if (feature.GetTypeName2() == "MateGroup") for (var child = feature.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature) features.Add(child);
            if (features.Count != 1) throw new SwExportFailure("verify_failed", "the fresh fixture did not create exactly one native mate");
            return features[0];
        }
        /// <summary>
        /// Returns the lowercase hexadecimal SHA-256 of the file bytes, without separators.
        /// </summary>
        static string Digest(string path) { using (var stream = File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    }
}
