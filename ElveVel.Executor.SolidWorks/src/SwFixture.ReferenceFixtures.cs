/*
 * Drives a SolidWorks session through COM to build, inspect and edit test fixture files, returning
 * each method's findings as a JsonValue object. Each public method makes its paths absolute,
 * starts an SwSession in runDir and opens or creates documents. It saves through SaveAs and closes
 * every document in a finally block, so a thrown SwExportFailure still releases it; the session is
 * disposed only after those closes, when the method returns. CreateReferenceFixtures writes a
 * drawing and an assembly that CheckReferenceFixtures reopens and reports on, while EditPart,
 * SetGlobal and EditEquations rewrite a part file in place. Missing inputs raise a "precondition"
 * failure, and SetGlobal can also raise an "outcome" failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;
using J = ElveVel.Executor.Core.JsonValue;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    /// <summary>
    /// Builds a real drawing and a real assembly over the given sample part: a
    /// drawing view via <c>CreateDrawViewFromModelView3</c>, and a fresh mate
    /// via <c>AddComponent5</c> + selection + <c>CreateMateData</c> + <c>CreateMate</c>.
    /// </summary>
    public static J.Object CreateReferenceFixtures(
        string exePath, string runDir, string partPath,
        string drawingPath, string assemblyPath)
    {
        // GetFullPath makes relative paths absolute and Replace turns any forward slash into the
        // platform separator, so SolidWorks receives one form of each path; the drawing view and
        // the inserted component both reference partPath in this form.
        partPath = Path.GetFullPath(partPath).Replace('/', Path.DirectorySeparatorChar);
        drawingPath = Path.GetFullPath(drawingPath).Replace('/', Path.DirectorySeparatorChar);
        assemblyPath = Path.GetFullPath(assemblyPath).Replace('/', Path.DirectorySeparatorChar);
        // The session is started in runDir, so the directory must exist first; CreateDirectory
        // does nothing if it is already there.
        Directory.CreateDirectory(runDir);
        using SwSession session = new(runDir, exePath, Console.Error.WriteLine);
        // Start must run before Sw is read; the using declaration disposes the session at method
        // exit, after both finally blocks have closed their documents.
        session.Start();
        ISldWorks sw = session.Sw;
        var result = new J.Object();

        // ---- Drawing: a view of the sample part, then save as a drawing. ----
        IModelDoc2 drawing = (IModelDoc2)SwCom.Call(() =>
            sw.NewDocument(DrawingTemplate, 8, 0, 0), "NewDocument(drawing)");
        // A null document means no drawing can be made, so the method stops before anything is
        // opened or saved.
        if (drawing == null)
        {
            throw new SwExportFailure("precondition", "NewDocument(drawing) returned null");
        }
        try
        {
            int dErr = 0, dWarn = 0;
            // The part is opened silently before the view is created, so the view is built from a
            // loaded model; dErr is reported in the exception message when the open returns null.
            if (SwCom.Call(() => sw.OpenDoc6(partPath, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref dErr, ref dWarn),
                "OpenDoc6(drawing preload)") == null)
            {
                throw new SwExportFailure("precondition",
                    $"could not preload the part for the drawing view (errors {dErr})");
            }
            // Opening the part makes it the active document, so the drawing is reactivated by its
            // title, without a rebuild, before a view is added to it.
            string drawingTitle = drawing.GetTitle();
            int dActErr = 0;
            SwCom.Call(() => sw.ActivateDoc3(drawingTitle, false,
                (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref dActErr),
                "ActivateDoc3(drawing)");

            IDrawingDoc drawingDoc = (IDrawingDoc)drawing;
            // Places the part's "*Front" named view on the sheet at x 0.1, y 0.15 in SolidWorks
            // API units (meters). A null view is recorded as drawing_view_created false rather
            // than thrown, and the drawing is still saved.
            View view = SwCom.Call(() => drawingDoc.CreateDrawViewFromModelView3(
                    partPath, "*Front", 0.1, 0.15, 0),
                "CreateDrawViewFromModelView3");
            result.Add("drawing_view_created", new J.Bool(view is not null));
            // A rebuild failure is swallowed so that the save still runs.
            try { drawing.EditRebuild3(); } catch { /* best effort */ }
            SaveAs(sw, drawing, drawingPath);
        }
        finally
        {
            // Runs even when an exception is thrown above, so the new drawing is closed before the
            // assembly is started.
            CloseDoc(sw, drawing);
        }

        // ---- Assembly: insert the part and coincident-mate it to a plane. ---
        IModelDoc2 assembly = (IModelDoc2)SwCom.Call(() =>
            sw.NewDocument(AssemblyTemplate, 0, 0, 0), "NewDocument(assembly)");
        if (assembly == null)
        {
            throw new SwExportFailure("precondition", "NewDocument(assembly) returned null");
        }
        // The title is read before the try because it is needed both to reactivate the assembly
        // and to build the component plane's selection name below.
        string title = assembly.GetTitle();
        try
        {
            // Uses the same preload and reactivation as the drawing: the part is open when
            // AddComponent5 inserts it, and the assembly is active again to receive it.
            int pErr = 0, pWarn = 0;
            if (SwCom.Call(() => sw.OpenDoc6(partPath, (int)swDocumentTypes_e.swDocPART,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref pErr, ref pWarn),
                "OpenDoc6(preload)") == null)
            {
                throw new SwExportFailure("precondition",
                    $"could not preload the part for AddComponent5 (errors {pErr})");
            }
            int actErr = 0;
            SwCom.Call(() => sw.ActivateDoc3(title, false,
                (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref actErr),
                "ActivateDoc3(assembly)");

            IAssemblyDoc asm = (IAssemblyDoc)assembly;
            // Inserts the part at x 0.05 with empty configuration strings; Name2 of the returned
            // component is read below to address its plane.
            Component2 component = SwCom.Call(() => asm.AddComponent5(partPath,
                    0,
                    "", false, "",
                    0.05, 0, 0),
                "AddComponent5");
            if (component == null)
            {
                throw new SwExportFailure("precondition", "AddComponent5 returned null");
            }
            string componentName = component.Name2;

            bool mated = false;
            string mateDetail = "component inserted";

            // A fixed component has no degrees of freedom; free it so the mate
            // is a real, movable constraint.
            bool wasFixed = SwCom.Call(() => component.IsFixed(), "IsFixed");
            // UnfixComponent acts on the current selection, so the selection is cleared and the
            // component alone is selected first.
            if (wasFixed)
            {
                assembly.ClearSelection2(true);
                SwCom.Call(() => component.Select4(false, null, false), "Select4(component)");
                SwCom.Call(() => asm.UnfixComponent(), "UnfixComponent");
            }
            result.Add("component_was_fixed", new J.Bool(wasFixed));
            // IsFixed is read a second time after the unfix, so component_fixed reports the
            // resulting state and differs from component_was_fixed when the unfix took effect.
            result.Add("component_fixed", new J.Bool(SwCom.Call(() => component.IsFixed(), "IsFixed")));

            // Select the assembly's own "Front Plane" and the component's, then
            // create a coincident mate from them.
            assembly.ClearSelection2(true);
            // The first SelectByID2 passes append false and replaces any selection, and the second
            // passes true, so both planes end up selected together with mark 1 for CreateMateData
            // to use.
            bool planeTop = SwCom.Call(() => assembly.Extension.SelectByID2(
                    "Front Plane", "PLANE", 0, 0, 0, false, 1, null, 0),
                "SelectByID2(asm plane)");
            // Component entities are addressed as plane@component@assembly title; for a component
            // "bracket-1" in assembly "Assem1" this gives "Front Plane@bracket-1@Assem1".
            string compRef = $"Front Plane@{componentName}@{title}";
            bool planeComp = SwCom.Call(() => assembly.Extension.SelectByID2(
                    compRef, "PLANE", 0, 0, 0, true, 1, null, 0),
                "SelectByID2(component plane)");
            if (planeTop && planeComp)
            {
                IAssemblyDoc asmDoc = (IAssemblyDoc)assembly;
                // CreateMate is tried only when CreateMateData returned data; in every other case
                // mated stays false.
                object data = SwCom.Call(() => asmDoc.CreateMateData((int)swMateType_e.swMateCOINCIDENT),
                    "CreateMateData");
                object mate = data == null ? null : SwCom.Call(() => asmDoc.CreateMate(data),
                    "CreateMate");
                if (mate != null)
                {
                    mated = true;
                    mateDetail = "coincident mate created";
                }
                else
                {
                    // The detail names which of the two calls gave nothing, so a mate_created of
                    // false can be told apart by cause.
                    mateDetail = data == null
                        ? "CreateMateData returned nothing"
                        : "CreateMate returned nothing (the M5 journal-block class when an interactive session is open)";
                }
            }
            else
            {
                // Both flags are reported, e.g. "assembly=True, component=False" when only the
                // component's plane could not be selected.
                mateDetail =
                    $"plane selection failed (assembly={planeTop}, component={planeComp})";
            }

            // The selection is cleared before the rebuild and save, so the two selected planes are
            // released first.
            assembly.ClearSelection2(true);
            try { assembly.EditRebuild3(); } catch { /* best effort */ }
            SaveAs(sw, assembly, assemblyPath);
            // Mate results are added only after SaveAs returns; if the save throws, the method
            // returns no result at all.
            result.Add("mate_created", new J.Bool(mated));
            result.Add("mate_detail", new J.String(mateDetail));
        }
        finally
        {
            CloseDoc(sw, assembly);
        }
        return result;
    }

    /// <summary>
    /// Checks whether the built fixtures still carry their reference features
    /// after reopening: a drawing's view referencing the part
    /// (<c>IView.GetReferencedModelName</c>), and an assembly's mates.
    /// </summary>
    public static J.Object CheckReferenceFixtures(
        string exePath, string runDir, string partPath,
        string drawingPath, string assemblyPath)
    {
        partPath = Path.GetFullPath(partPath).Replace('/', Path.DirectorySeparatorChar);
        drawingPath = Path.GetFullPath(drawingPath).Replace('/', Path.DirectorySeparatorChar);
        assemblyPath = Path.GetFullPath(assemblyPath).Replace('/', Path.DirectorySeparatorChar);
        Directory.CreateDirectory(runDir);
        using SwSession session = new(runDir, exePath, Console.Error.WriteLine);
        session.Start();
        ISldWorks sw = session.Sw;
        var result = new J.Object();
        // err and warn are reused by both OpenDoc6 calls below, one for the drawing and one for
        // the assembly.
        int err = 0, warn = 0;

        IModelDoc2 drawing = SwCom.Call(() => sw.OpenDoc6(drawingPath,
                (int)swDocumentTypes_e.swDocDRAWING,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn),
            "OpenDoc6(drawing)");
        if (drawing == null)
        {
            throw new SwExportFailure("precondition",
                $"could not open the drawing fixture (errors {err})");
        }
        try
        {
            // The What's Wrong count below is taken from a freshly rebuilt document.
            SwCom.Call(() => drawing.ForceRebuild3(false), "ForceRebuild3(drawing)");
            int dWrong = drawing.Extension.GetWhatsWrongCount();
            string referenced = null;
            bool firstViewPresent = false;
            try
            {
                // GetFirstView returns the sheet itself, so GetNextView gives the first model view
                // on it; only that one view's reference is read.
                object firstSheetView = ((IDrawingDoc)drawing).GetFirstView();
                object firstView = firstSheetView == null ? null : ((IView)firstSheetView).GetNextView();
                if (firstView != null)
                {
                    firstViewPresent = true;
                    referenced = ((IView)firstView).GetReferencedModelName();
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the view is stored as text instead of thrown, so the
                // drawing and assembly reports are still produced; the path comparison below then
                // uses this text.
                referenced = "unreadable: " + ex.Message;
            }
            // viewCount counts every view that GetViews returns for the current sheet, independent
            // of the single view checked above.
            int viewCount = SwCom.Objs(((ISheet)((IDrawingDoc)drawing).GetCurrentSheet()).GetViews()).Length;
            var drawingResult = new J.Object();
            drawingResult.Add("whats_wrong_count", new J.Number(dWrong, true));
            drawingResult.Add("view_count", new J.Number(viewCount, true));
            drawingResult.Add("view_present", new J.Bool(firstViewPresent));
            // True only when a model view was found and its referenced path, made absolute, equals
            // partPath ignoring case.
            drawingResult.Add("view_references_part", new J.Bool(
                firstViewPresent && referenced != null
                && string.Equals(Path.GetFullPath(referenced), Path.GetFullPath(partPath),
                    StringComparison.OrdinalIgnoreCase)));
            result.Add("drawing", drawingResult);
        }
        finally
        {
            // The drawing is closed before the assembly is opened, so only one fixture is open at
            // a time.
            CloseDoc(sw, drawing);
        }

        IModelDoc2 assembly = SwCom.Call(() => sw.OpenDoc6(assemblyPath,
                (int)swDocumentTypes_e.swDocASSEMBLY,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn),
            "OpenDoc6(assembly)");
        if (assembly == null)
        {
            throw new SwExportFailure("precondition",
                $"could not open the assembly fixture (errors {err})");
        }
        try
        {
            SwCom.Call(() => assembly.ForceRebuild3(false), "ForceRebuild3(assembly)");
            int aWrong = assembly.Extension.GetWhatsWrongCount();
            int componentFeatures = 0;
            var mates = new J.Array();
            // The first pass counts top-level features of type "ReferenceComponent" or "Reference"
            // as components and descends only into "MateGroup" features to list their mates.
            for (Feature f = (Feature)assembly.FirstFeature(); f != null;
                 f = (Feature)f.GetNextFeature())
            {
                string typeName = f.GetTypeName2();
                if (typeName == "ReferenceComponent" || typeName == "Reference")
                {
                    componentFeatures++;
                }
                if (typeName != "MateGroup")
                {
                    continue;
                }
                for (Feature mate = (Feature)f.GetFirstSubFeature(); mate != null;
                     mate = (Feature)mate.GetNextSubFeature())
                {
                    // If GetErrorCode2 throws, the mate is still listed, with error_code -1 and
                    // is_warning false.
                    bool isWarning = false;
                    int code = -1;
                    try { code = mate.GetErrorCode2(out isWarning); } catch { /* best effort */ }
                    var mateEntry = new J.Object();
                    mateEntry.Add("name", new J.String(mate.Name));
                    mateEntry.Add("type", new J.String(mate.GetTypeName2()));
                    mateEntry.Add("error_code", new J.Number(code, true));
                    mateEntry.Add("is_warning", new J.Bool(isWarning));
                    mateEntry.Add("suppressed", new J.Bool(mate.IsSuppressed()));
                    mates.Add(mateEntry);
                }
            }
            var features = new J.Array();
            // The second pass lists every top-level feature type in tree order and appends "!"
            // plus the error code when it is nonzero, so a "Reference" with code 5 appears as
            // "Reference!5"; a feature whose code read throws keeps code 0 and gets no suffix.
            for (Feature f = (Feature)assembly.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
            {
                bool isWarning = false;
                int code = 0;
                try { code = f.GetErrorCode2(out isWarning); } catch { /* best effort */ }
                features.Add(new J.String(f.GetTypeName2()
                    + (code != 0 ? "!" + code : "")));
            }
            var assemblyResult = new J.Object();
            assemblyResult.Add("feature_types", features);
            assemblyResult.Add("whats_wrong_count", new J.Number(aWrong, true));
            assemblyResult.Add("component_count", new J.Number(componentFeatures, true));
            assemblyResult.Add("mates", mates);
            result.Add("assembly", assemblyResult);
        }
        finally
        {
            CloseDoc(sw, assembly);
        }
        return result;
    }

    /// <summary>
    /// Deletes one editable feature: the last feature in the tree that is not
    /// an origin folder, history folder or mate group.
    /// </summary>
    public static J.Object EditPart(string exePath, string runDir, string partPath)
    {
        partPath = Path.GetFullPath(partPath).Replace('/', Path.DirectorySeparatorChar);
        Directory.CreateDirectory(runDir);
        using SwSession session = new(runDir, exePath, Console.Error.WriteLine);
        session.Start();
        ISldWorks sw = session.Sw;
        int err = 0, warn = 0;
        IModelDoc2 doc = SwCom.Call(() => sw.OpenDoc6(partPath,
                (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn),
            "OpenDoc6(edit)");
        if (doc == null)
        {
            throw new SwExportFailure("precondition",
                $"could not open the part for editing (errors {err})");
        }
        string title = doc.GetTitle();
        try
        {
            // target is overwritten at every feature that is not skipped, so after the walk it
            // holds the last qualifying one; it stays null if no feature qualifies.
            Feature target = null;
            for (Feature f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
            {
                string typeName = f.GetTypeName2();
                if (typeName == "OriginFolderFeature" || typeName == "HistoryFolder"
                    || typeName == "MateGroup")
                {
                    continue;
                }
                target = f;
            }
            if (target == null)
            {
                throw new SwExportFailure("precondition", "no deletable feature found");
            }
            // The name is kept for the result and for the error message if selection fails.
            string name = target.Name;
            // EditDelete acts on the current selection, so the selection is cleared and only the
            // target is selected; a failed select stops the method before anything is deleted or
            // saved.
            doc.ClearSelection2(true);
            bool sel = SwCom.Call(() => target.Select2(false, 0), "Select2(feature)");
            if (!sel)
            {
                throw new SwExportFailure("precondition",
                    $"could not select feature '{name}' for deletion");
            }
            SwCom.Call(() => doc.EditDelete(), "EditDelete");
            try { doc.EditRebuild3(); } catch { /* best effort */ }
            // The part is saved over its own path, so the deletion is written to the input file.
            SaveAs(sw, doc, partPath);
            var res = new J.Object();
            res.Add("deleted_feature", new J.String(name));
            return res;
        }
        finally
        {
            CloseDoc(sw, doc);
        }
    }

    /// <summary>
    /// Sets one global variable's value (equation-driven edit).
    /// </summary>
    public static J.Object SetGlobal(
        string exePath, string runDir, string partPath,
        string docName, double value)
    {
        partPath = Path.GetFullPath(partPath).Replace('/', Path.DirectorySeparatorChar);
        Directory.CreateDirectory(runDir);
        using SwSession session = new(runDir, exePath, Console.Error.WriteLine);
        session.Start();
        ISldWorks sw = session.Sw;
        int err = 0, warn = 0;
        IModelDoc2 doc = SwCom.Call(() => sw.OpenDoc6(partPath,
                (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn),
            "OpenDoc6(set-global)");
        if (doc == null)
        {
            throw new SwExportFailure("precondition", $"could not open the part (errors {err})");
        }
        try
        {
            IEquationMgr eqMgr = doc.GetEquationMgr();
            // Finds the first row that is a global variable and whose defined name equals docName
            // exactly (case-sensitive ==); a non-global row with that name is passed over.
            int found = -1;
            for (int i = 0; i < eqMgr.GetCount(); i++)
            {
                if (eqMgr.get_GlobalVariable(i)
                    && SwInspector.DefinedName(eqMgr.get_Equation(i)) == docName)
                {
                    found = i;
                    break;
                }
            }
            if (found < 0)
            {
                throw new SwExportFailure("precondition",
                    $"no global variable '{docName}'");
            }
            // Two-step: the first write of the row may rename it, only the next
            // one restores the chosen identity. A definition that itself
            // contains a quote would break the composed string.
            string Compose(string n) =>
                "\"" + n + "\" = " + value.ToString(CultureInfo.InvariantCulture);
            // outcome is 0 when the first write kept the name, 2 when the second write restored
            // it, and 1 when the name still differs after both writes; only 1 stops the method.
            int outcome = 0;
            // For docName "Width" and value 2.5, Compose gives "\"Width\" = 2.5"; InvariantCulture
            // writes the decimal point as a period on any machine culture.
            string text = Compose(docName);
            SwCom.Call(() => eqMgr.set_Equation(found, text), "set global");
            // The row is read back and its defined name compared with docName to detect whether
            // the first write renamed it.
            string now = SwCom.Str("equation read after set", () => eqMgr.get_Equation(found));
            string name = SwInspector.DefinedName(now);
            if (name != docName)
            {
                outcome = 1;
                // The second write repeats the text for docName, and success is judged by whether
                // the row now defines docName.
                SwCom.Call(() => eqMgr.set_Equation(found, text), "re-set (two-step)");
                now = SwCom.Str("equation read after re-set", () => eqMgr.get_Equation(found));
                if (SwInspector.DefinedName(now) == docName)
                {
                    outcome = 2;
                }
            }
            if (outcome == 1)
            {
                throw new SwExportFailure("outcome",
                    $"global '{docName}' was written thrice and kept being "
                    + "generated (doc-comp-shape); the stored text is left as set");
            }
            // EvaluateAll and the rebuild run only after the name check passes, so the document is
            // saved with the new definition evaluated.
            SwCom.Call(() => eqMgr.EvaluateAll(), "EvaluateAll");
            SwCom.Call(() => doc.ForceRebuild3(false), "ForceRebuild3");
            SaveAs(sw, doc, partPath);
            var res = new J.Object();
            res.Add("variable", new J.String(docName));
            // get_Value reads the evaluated value at the row index found above, after the rebuild
            // and the save.
            res.Add("value", new J.Number(eqMgr.get_Value(found)));
            return res;
        }
        finally
        {
            CloseDoc(sw, doc);
        }
    }

    /// <summary>
    /// Fixture-only equation-row maintenance (test support):
    /// applies <c>add:&lt;row&gt;</c> / <c>delete:&lt;name&gt;</c> ops in order,
    /// evaluates, saves. Each op's SolidWorks result is returned verbatim —
    /// a rejected add is an observation, not a failure.
    /// </summary>
    public static J.Object EditEquations(
        string exePath, string runDir, string partPath, IReadOnlyList<string> ops)
    {
        partPath = Path.GetFullPath(partPath).Replace('/', Path.DirectorySeparatorChar);
        Directory.CreateDirectory(runDir);
        using SwSession session = new(runDir, exePath, Console.Error.WriteLine);
        session.Start();
        ISldWorks sw = session.Sw;
        int err = 0, warn = 0;
        IModelDoc2 doc = SwCom.Call(() => sw.OpenDoc6(partPath,
                (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn),
            "OpenDoc6(equations)");
        if (doc == null)
        {
            throw new SwExportFailure("precondition", $"could not open the part (errors {err})");
        }
        try
        {
            IEquationMgr eqMgr = doc.GetEquationMgr();
            var applied = new J.Array();
            // Ops run in list order on one equation manager, so a later delete can remove a row
            // added by an earlier add; an op with neither prefix throws before EvaluateAll and
            // SaveAs run, so nothing is saved.
            foreach (string op in ops)
            {
                int r;
                if (op.StartsWith("add:", StringComparison.Ordinal))
                {
                    string row = op.Substring("add:".Length);
                    // The text after "add:" is passed unchanged with index -1, and Add2's return
                    // is recorded as the op's result without being checked.
                    r = SwCom.Call(() => eqMgr.Add2(-1, row, true), "Add2(fixture)");
                }
                else if (op.StartsWith("delete:", StringComparison.Ordinal))
                {
                    string name = op.Substring("delete:".Length);
                    // r stays 0 when no row defines the name; otherwise every matching row is
                    // deleted and r holds the return of the last Delete, which is made on the
                    // lowest-numbered match.
                    r = 0;
                    // from the end: deleting a row can renumber the rows after it
                    for (int i = eqMgr.GetCount() - 1; i >= 0; i--)
                    {
                        // With matching rows 1 and 3, row 3 is deleted first, so row 1 still has
                        // its index when the loop reaches it.
                        if (SwInspector.DefinedName(eqMgr.get_Equation(i)) == name)
                        {
                            // The lambda captures idx, a copy of i fixed for this iteration.
                            int idx = i;
                            r = SwCom.Call(() => eqMgr.Delete(idx), "Delete(fixture)");
                        }
                    }
                }
                else
                {
                    throw new SwExportFailure("precondition",
                        $"equation op must be add:<row> or delete:<name>: {op}");
                }
                var opResult = new J.Object();
                opResult.Add("op", new J.String(op));
                opResult.Add("result", new J.Number(r, true));
                applied.Items.Add(opResult);
            }
            SwCom.Call(() => eqMgr.EvaluateAll(), "EvaluateAll");
            SwCom.Call(() => doc.ForceRebuild3(false), "ForceRebuild3");
            SaveAs(sw, doc, partPath);
            var rows = new J.Array();
            // Rows are listed after evaluation and saving, so the result shows the text and global
            // flag of every row left in the part, including rows no op touched.
            int n = eqMgr.GetCount();
            for (int i = 0; i < n; i++)
            {
                var rowResult = new J.Object();
                rowResult.Add("text", new J.String(eqMgr.get_Equation(i)));
                rowResult.Add("global", new J.Bool(eqMgr.get_GlobalVariable(i)));
                rows.Items.Add(rowResult);
            }
            var res = new J.Object();
            res.Add("ops", applied);
            res.Add("rows", rows);
            return res;
        }
        finally
        {
            CloseDoc(sw, doc);
        }
    }
}
