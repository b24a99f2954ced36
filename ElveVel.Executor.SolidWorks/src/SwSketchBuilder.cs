/*
 * Turns plan sketch definitions into native SolidWorks sketches and the datum planes they sit on.
 * Build picks or creates the host, opens a sketch there and maps plan millimetres into the
 * sketch's live frame. It then creates entities, ties them together and applies authored relations
 * and dimensions. Remaining freedom is pinned with driving dimensions, alignment relations or
 * sgFIXED until the sketch solves, then bound dimensions get equations that are read back to
 * confirm them. _pendingBindings, _deferredPins and _appliedAxisRelations are per-build state
 * cleared at the start of each Build, while KnownPlanes persists across builds. The class also
 * holds planar-face matching, helper-plane creation and owned-hole verification helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Frame = ElveVel.Executor.Core.Frame;
using SketchRelation = ElveVel.Executor.Core.SketchRelation;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>SolidWorks realization of an admitted §12.1 SketchDefinition.</summary>
    public sealed partial class SwSketchBuilder
    {
        /// <summary>
        /// Plan values are millimetres and the API works in metres: multiplying by this goes from
        /// mm to m and dividing comes back. The same 0.001 also serves as a millimetre tolerance,
        /// as in the diagonal-midpoint-to-origin check and the face-offset note in Build.
        /// </summary>
        const double MmToM = 0.001;
        /// <summary>
        /// Wall-clock limit for ReleaseConflictingPin's trial loop. It is checked before each
        /// trial, so the last trial can run past it.
        /// </summary>
        const int PinTrialBudgetSeconds = 90;
        /// <summary>
        /// The element type SelectCoordinateSystemElement requires when selecting a coordinate
        /// system's XY plane as a sketch host.
        /// </summary>
        const int CoordinateSystemXYPlaneElement = 0;
        /// <summary>
        /// The element type SelectCoordinateSystemElement requires when selecting a coordinate
        /// system's origin point for the anchor coincidence.
        /// </summary>
        const int CoordinateSystemOriginElement = 6;
        /// <summary>
        /// First argument to InsertReferencePoint on the three-point-plane fallback that puts
        /// reference points on the helper sketch points.
        /// </summary>
        const int ReferencePointType = 7;

        /// <summary>
        /// Shared document context: document, extension, sketch and feature managers, equation
        /// manager, log and exporter all come through it.
        /// </summary>
        readonly SwDocContext _ctx;

        public SwSketchBuilder(SwDocContext ctx)
        {
            _ctx = ctx;
        }

        void BuildCoordinateSystemAnchor(
            SketchDefinition definition,
            BuiltSketch built,
            ISketch sketch)
        {
            var host = built.DatumHost;
            if (host?.CoordinateSystem is null)
                throw new SwStepFailure(
                    "datum tracking anchor has no exact native coordinate-system owner");
            // Start the anchor point 13 mm left of and 17 mm below the lowest existing point, in
            // metres, so it does not start on existing geometry before the coincidence moves it.
            // For example, points with minimum x 0.02 m and minimum y 0.005 m give a start of
            // (0.007, -0.012).
            const double insetM = 0.013;
            const double heightM = 0.017;
            // DefaultIfEmpty(0) makes a sketch with no points start from (0,0), which gives
            // (-0.013, -0.017).
            double x = built.Points.Values.Select(p => p.X)
                .DefaultIfEmpty(0).Min() - insetM;
            double y = built.Points.Values.Select(p => p.Y)
                .DefaultIfEmpty(0).Min() - heightM;
            // A start coordinate of exactly zero is moved to the negative inset, so the point
            // never starts on a sketch axis.
            if (Math.Abs(x) < 1e-8) x = -insetM;
            if (Math.Abs(y) < 1e-8) y = -heightM;
            // Build runs with AddToDB on. The caller's value is saved here and put back in the
            // finally, whatever happens in between.
            bool previous = _ctx.Skm.AddToDB;
            SketchPoint anchor;
            try
            {
                // The point is created with AddToDB on. The flag is switched off again before the
                // selection and relation steps.
                _ctx.Skm.AddToDB = true;
                anchor = _ctx.Skm.CreatePoint(x, y, 0);
                _ctx.Skm.AddToDB = false;
                if (anchor is null)
                    throw new SwStepFailure(
                        "native datum tracking anchor was not created");
                _ctx.Doc.ClearSelection2(true);
                // The anchor is selected alone first (append false). This makes it the first of
                // exactly two selected objects.
                if (!anchor.Select4(false, ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData()))
                    throw new SwStepFailure(
                        "native datum tracking anchor could not be selected");
                // The coordinate-system origin is appended to the selection.
                // SelectCoordinateSystemOrigin throws if the selection is refused or resolves to
                // another element or owner.
                SelectCoordinateSystemOrigin(host.CoordinateSystem, append: true);
                // Exactly two objects must be selected, or sgCOINCIDENT could join the wrong
                // entities.
                if (((ISelectionMgr)_ctx.Doc.SelectionManager).GetSelectedObjectCount2(-1) != 2)
                    throw new SwStepFailure(
                        "native datum tracking coincidence has an ambiguous selection set");
                _ctx.Doc.SketchAddConstraints("sgCOINCIDENT");
                // The relation is confirmed before the point is recorded as FaceAnchor. A throw
                // here leaves FaceAnchor unset, and the finally still restores AddToDB.
                VerifyCoordinateSystemAnchor(built, sketch, anchor);
            }
            finally
            {
                _ctx.Skm.AddToDB = previous;
            }
            // From here TryPinAxis, CreateZeroPinAnchor and PinByOriginRelation measure against
            // this point instead of the sketch origin.
            built.FaceAnchor = anchor;
            // Offset from the host origin to the plan origin, projected onto the sketch's actual
            // axes, in mm. For example, plan origin (10,0,5), host origin (0,0,5) and actual X
            // (1,0,0) give AnchorOffsetU 10 and AnchorOffsetV 0. TryPinAxis adds these offsets so
            // pins measure from the host origin.
            var delta = definition.Frame.Origin - host.Frame.Origin;
            built.AnchorOffsetU = delta.Dot(built.ActualFrame.X);
            built.AnchorOffsetV = delta.Dot(built.ActualFrame.Y);
            built.Notes.Add(
                "coordinate pins reference the verified native coordinate-system origin of "
                + host.CoordinateSystem.Name);
            _ctx.Doc.ClearSelection2(true);
        }

        void VerifyCoordinateSystemAnchor(
            BuiltSketch built,
            ISketch sketch,
            SketchPoint anchor)
        {
            // Round-trip invariant formatting, so the diagnostic shows exact doubles.
            string Number(double value) => value.ToString(
                "R",
                CultureInfo.InvariantCulture);

            // Called right after the anchor is created and again after Build closes a
            // datum-tracking sketch. The anchor must still be coincident and in place after the
            // solve.
            var host = built.DatumHost;
            if (host?.CoordinateSystem is null || anchor is null)
                throw new SwStepFailure(
                    "datum tracking anchor has no exact native coordinate-system owner or anchor");
            // The anchor's persistent ID is a second way to recognize it among a relation's
            // entities when IsSame does not report a match.
            var persisted = _ctx.Ext.GetPersistReference3(anchor) as byte[];
            var manager = sketch.RelationManager;
            bool exact = false;
            var inspected = new List<string>();
            // GetRelations(0) lists the sketch's relations. Only coincident relations are
            // inspected.
            foreach (var relation in SwCom.Objs(manager.GetRelations(0)).OfType<ISketchRelation>())
            {
                if (relation.GetRelationType() != (int)swConstraintType_e.swConstraintType_COINCIDENT)
                    continue;
                bool matches = false;
                var relationPoints = new List<string>();
                foreach (var point in SwCom.Objs(relation.GetEntities()).OfType<ISketchPoint>())
                {
                    // IsSame returns 1 for the same object. Any other value counts as no match on
                    // this test.
                    int native = _ctx.Sw.IsSame(point, anchor);
                    var candidate = _ctx.Ext.GetPersistReference3(point) as byte[];
                    // -1 records that no persistent comparison was possible because one of the IDs
                    // is missing or empty. Only a result of 1 counts as a match.
                    int persistentComparison = persisted is not null
                        && persisted.Length != 0
                        && candidate is { Length: > 0 }
                        ? _ctx.Ext.IsSamePersistentID(persisted, candidate)
                        : -1;
                    relationPoints.Add(
                        "native=" + native + "/persistent=" + persistentComparison);
                    // A point matches when either identity test returns exactly 1.
                    matches |= native == 1 || persistentComparison == 1;
                }
                // Each relation's suppression flag and per-point test results go into the failure
                // diagnostic.
                inspected.Add(
                    "suppressed=" + relation.Suppressed + "/points="
                    + string.Join(",", relationPoints));
                // At least one unsuppressed coincident relation must touch the anchor.
                exact |= !relation.Suppressed && matches;
            }
            // Expected position: the host coordinate-system origin expressed in the sketch's
            // actual frame, in mm.
            var localExpected = LocalOf(built, host.Frame.Origin);
            string diagnostic =
                "actual_local_mm=("
                + Number(anchor.X / MmToM) + ","
                + Number(anchor.Y / MmToM) + "), expected_local_mm=("
                + Number(localExpected.U) + ","
                + Number(localExpected.V) + "), coincidence="
                + exact + ", automatic_solve="
                + sketch.GetAutomaticSolve() + ", relations=["
                + string.Join(";", inspected) + "]";
            // Besides the relation, the anchor must be finite and within 1e-8 m of the expected
            // local position. Sketch X/Y are in metres and the expected values in mm, hence the
            // MmToM factor.
            if (
                !exact
                || double.IsNaN(anchor.X)
                || double.IsInfinity(anchor.X)
                || double.IsNaN(anchor.Y)
                || double.IsInfinity(anchor.Y)
                || Math.Abs(anchor.X - localExpected.U * MmToM) > 1e-8
                || Math.Abs(anchor.Y - localExpected.V * MmToM) > 1e-8)
            {
                throw new SwStepFailure(
                    "native datum tracking anchor did not acquire the exact coordinate-system origin: "
                    + diagnostic);
            }
            _ctx.Log?.Invoke(
                "native datum anchor verified: " + host.CoordinateSystem.Name);
        }

        /// <summary>
        /// Hides a helper reference feature in the graphics area. Every failure is logged as
        /// cosmetic and swallowed, and the selection is cleared in the finally whatever the
        /// outcome.
        /// </summary>
        void BlankHelperRefPoint(Feature feature, string what)
        {
            try
            {
                _ctx.Doc.ClearSelection2(true);
                // If the feature cannot be selected, BlankRefGeom would act on nothing, so the
                // helper is left visible.
                if (!feature.Select2(false, 0))
                {
                    _ctx.Log(what + " left visible: it could not be selected for blanking (cosmetic only)");
                    return;
                }
                SwCom.Call(() => _ctx.Doc.BlankRefGeom(), "BlankRefGeom(" + what + ")", _ctx.Log);
                _ctx.Log("blanked " + what + " (helper reference point hidden in the graphics area; cosmetic only)");
            }
            catch (Exception e)
            {
                _ctx.Log(what + " left visible: blanking failed (cosmetic only): " + e.Message);
            }
            finally
            {
                // Clearing the selection can itself fail here, and that failure is ignored too.
                try { _ctx.Doc.ClearSelection2(true); } catch { }
            }
        }

        /// <summary>
        /// Anchor for a sketch on a fragile face host: a point coincident with the verified face
        /// center reference when one exists, otherwise the midpoint of a construction diagonal
        /// between the face's two farthest vertices. On the diagonal path any failure deletes the
        /// created entities, records a note, and leaves the pins on the sketch origin.
        /// </summary>
        void TryBuildFaceAnchor(SketchDefinition def, BuiltSketch b, ISketch sk)
        {
            // Used only for face_probe hosts and only when PinPoints finds no datum coordinate
            // system. Throws on the face-center path propagate to Build. On the diagonal path,
            // failures are caught and noted.
            if (def.Host.Kind != "face_probe") return;
            if (b.FaceCenterReference is not null)
            {
                // Map(0,0) is the plan origin in sketch millimetres. The point starts there, and
                // the coincidence with the face center reference holds it.
                ElveVel.Executor.Core.MappedPoint mapped = b.Map.Map(0, 0);
                SketchPoint anchor = _ctx.Skm.CreatePoint(mapped.U * MmToM, mapped.V * MmToM, 0);
                _ctx.Doc.ClearSelection2(true);
                SelectData anchorData =
                    (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                anchor.Select4(false, anchorData);
                // Append mode keeps the anchor point selected, so the coincidence joins the point
                // and the face center reference.
                if (!((IFeature)b.FaceCenterReference).Select2(true, 0))
                    throw new SwStepFailure(
                        "face center reference could not be selected");
                _ctx.Doc.SketchAddConstraints("sgCOINCIDENT");
                b.FaceAnchor = anchor;
                b.Notes.Add(
                    "face anchor coincident with the verified native face center reference");
                return;
            }
            // Without a resolved host face there are no vertices to build a diagonal from.
            var face = b.HostEntity as IFace2;
            if (face is null)
            {
                b.Notes.Add("face anchor skipped: no resolved host face; pins go to the sketch origin");
                return;
            }
            var vertexRefs = FaceVerticesMm(face);
            // Exactly four distinct vertices are required. Rectangles and other parallelograms
            // pass this count, and the bisection test below rejects other quadrilaterals.
            if (vertexRefs.Count != 4)
            {
                b.Notes.Add(
                    "diagonal face anchor skipped: no verified native face center and "
                    + "the face is not a four-vertex parallelogram");
                return;
            }
            // Finds the farthest vertex pair over the six pairs. A tie keeps the earlier pair
            // because the comparison is strict. For a square with corners (0,0), (10,0), (10,10),
            // (0,10), pair 0–2 is found first at 14.14 mm and pair 1–3 does not replace it.
            int i1 = 0, i2 = 1;
            double far = -1;
            for (int i = 0; i < vertexRefs.Count; i++)
                for (int j = i + 1; j < vertexRefs.Count; j++)
                {
                    AnchorVertex pair = vertexRefs[i];
                    double d = pair.Position.DistanceTo(vertexRefs[j].Position);
                    if (d > far) { far = d; i1 = i; i2 = j; }
                }
            // Everything created below is recorded so the catch can delete it if any step fails.
            var created = new List<object>();
            try
            {
                // The two chosen vertices are converted from model mm into the sketch's actual
                // frame.
                MappedPoint pMapped = LocalOf(b, vertexRefs[i1].Position);
                MappedPoint qMapped = LocalOf(b, vertexRefs[i2].Position);
                SketchPoint p = SwCom.Call(
                    () => _ctx.Skm.CreatePoint(pMapped.U * MmToM, pMapped.V * MmToM, 0),
                    "CreatePoint(anchor a)", _ctx.Log);
                SketchPoint q = SwCom.Call(
                    () => _ctx.Skm.CreatePoint(qMapped.U * MmToM, qMapped.V * MmToM, 0),
                    "CreatePoint(anchor b)", _ctx.Log);
                created.Add(p);
                created.Add(q);
                // CoincideAnchorPoint is given each created point with its native vertex, so the
                // diagonal ends follow the face.
                CoincideAnchorPoint(b, p, vertexRefs[i1].Vertex, "anchor a~vertex");
                CoincideAnchorPoint(b, q, vertexRefs[i2].Vertex, "anchor b~vertex");
                var diagonal = SwCom.Call(
                    () => _ctx.Skm.CreateLine(
                        pMapped.U * MmToM, pMapped.V * MmToM, 0,
                        qMapped.U * MmToM, qMapped.V * MmToM, 0),
                    "CreateLine(anchor)", _ctx.Log);
                // A construction line does not become profile geometry.
                diagonal.ConstructionGeometry = true;
                created.Add(diagonal);
                // Both diagonal ends are tied to the anchor points, so the line follows the
                // vertices.
                TieAnchorEndpoint(diagonal, p, useStart: true);
                TieAnchorEndpoint(diagonal, q, useStart: false);
                // The expected midpoint is the average of the two mapped ends. It is both the new
                // point's start position and the target of the check after solving.
                var midMapped = new MappedPoint(
                    (pMapped.U + qMapped.U) / 2,
                    (pMapped.V + qMapped.V) / 2);
                // The midpoint is held by an sgATMIDDLE relation on the diagonal. Before it is
                // created, both diagonals must bisect each other at the plan frame origin.
                var ea = vertexRefs[i1].Position;
                // If the pair's midpoint also equals the midpoint of the other two corners (within
                // 1e-6 mm), the diagonals bisect each other, which holds for a parallelogram. The
                // midpoint must also lie within MmToM (0.001 mm) of the plan frame origin. A
                // trapezoid fails the first test, and a face off the plan origin fails the second.
                var eb = vertexRefs[i2].Position;
                // The two indices not in the farthest pair are the other diagonal's ends.
                var corners = Enumerable.Range(0, 4).Where(
                    k => k != i1 && k != i2).ToArray();
                var other = 0.5 * (vertexRefs[corners[0]].Position
                    + vertexRefs[corners[1]].Position);
                var midpoint = 0.5 * (ea + eb);
                if (other.DistanceTo(midpoint) > 1e-6
                    || midpoint.DistanceTo(def.Frame.Origin) > MmToM)
                    throw new SwStepFailure(
                        "the diagonals do not bisect at the plan face centroid");
                SketchPoint anchorMid = SwCom.Call(
                    () => _ctx.Skm.CreatePoint(midMapped.U * MmToM, midMapped.V * MmToM, 0),
                    "CreatePoint(anchor mid)", _ctx.Log);
                created.Add(anchorMid);
                _ctx.Doc.ClearSelection2(true);
                SelectData midSel = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                anchorMid.Select4(false, midSel);
                // The midpoint is selected first and the diagonal appended, so sgATMIDDLE puts the
                // point at the line's middle.
                if (!diagonal.Select4(true, midSel))
                    throw new SwStepFailure("anchor diagonal could not be selected for the midpoint relation");
                SwCom.Call(() => _ctx.Doc.SketchAddConstraints("sgATMIDDLE"),
                    "SketchAddConstraints(sgATMIDDLE)", _ctx.Log);
                var rm = sk.RelationManager;
                bool atMiddle = false;
                // Any ATMIDDLE relation found in the sketch counts as proof. The first one found
                // ends the scan.
                foreach (ISketchRelation rel in SwCom.Objs(SwCom.Call<object>(
                    () => rm.GetRelations(0), "GetRelations(anchor verify)", _ctx.Log))
                    .Cast<ISketchRelation>())
                    if (rel.GetRelationType() == (int)swConstraintType_e.swConstraintType_ATMIDDLE)
                    { atMiddle = true; break; }
                if (!atMiddle)
                    throw new SwStepFailure("anchor midpoint relation did not apply (no ATMIDDLE relation on the sketch)");
                // After solving, the midpoint must have stayed within 1e-5 m of the expected
                // position.
                if (Math.Abs(anchorMid.X - midMapped.U * MmToM) > 1e-5 ||
                    Math.Abs(anchorMid.Y - midMapped.V * MmToM) > 1e-5)
                    throw new SwStepFailure("anchor midpoint settled at (" + anchorMid.X + "," + anchorMid.Y +
                        ") m, expected (" + (midMapped.U * MmToM) + "," + (midMapped.V * MmToM) + ")");
                // A solver failure status left by the anchor construction aborts the anchor. The
                // catch then removes what was built.
                int cs = RebuiltStatus(sk);
                if (cs == (int)swConstrainedStatus_e.swOverConstrained ||
                    cs == (int)swConstrainedStatus_e.swNoSolution ||
                    cs == (int)swConstrainedStatus_e.swInvalidSolution)
                    throw new SwStepFailure("anchor construction left the sketch in status " + cs);
                b.FaceAnchor = anchorMid;
                b.Notes.Add("generated face anchor: diagonal midpoint over the host face's farthest vertex pair (" +
                    far.ToString("0.###") + " mm apart); fragile-host pins measure against it, not the sketch origin");
            }
            catch (Exception e)
            {
                // Everything this attempt created is removed. The sketch then pins against its
                // origin as before, and the exception is not rethrown.
                DeleteSketchEntities(created);
                b.Notes.Add("face anchor failed (" + e.Message + "); pins fall back to the sketch origin");
            }
        }

        /// <summary>
        /// Distinct edge vertex positions of a face, in model millimetres. Each retains the
        /// native vertex whose coincidence is later authored into the sketch.
        /// </summary>
        List<AnchorVertex> FaceVerticesMm(IFace2 face)
        {
            // Collects the start and end vertex of every edge. Vertices closer than 1e-6 mm to one
            // already kept are dropped, and the first native vertex at a position is the one kept.
            var list = new List<AnchorVertex>();
            var edges = SwCom.Objs(SwCom.Call(() => face.GetEdges(), "GetEdges", _ctx.Log));
            foreach (Edge e in edges)
                foreach (object o in new object[] { e.GetStartVertex(), e.GetEndVertex() })
                {
                    // Edges without a start or end vertex contribute nothing.
                    if (o is null) continue;
                    var v = (Vertex)o;
                    double[] p = SwCom.Dbls(v.GetPoint());
                    // Vertex points come back in metres and are stored in mm.
                    var mm = new Vec3(p[0] * 1000.0, p[1] * 1000.0, p[2] * 1000.0);
                    if (!list.Exists(x => x.Position.DistanceTo(mm) < 1e-6))
                        list.Add(new AnchorVertex { Position = mm, Vertex = v });
                }
            return list;
        }

        MappedPoint LocalOf(BuiltSketch b, Vec3 modelMm)
        {
            // Local Z is dropped; only the in-plane U/V are used.
            Vec3 local = b.ActualFrame.ToFrame(modelMm);
            return new MappedPoint(local.X, local.Y);
        }

        /// <summary>Coincide one end point of a construction line to a face-vertex anchor point.</summary>
        void TieAnchorEndpoint(SketchSegment diagonal, SketchPoint anchorPoint, bool useStart)
        {
            // Only a SketchLine exposes its ends here. Any other segment kind returns without a
            // tie.
            SketchPoint end = null;
            if (diagonal is SketchLine sln)
                end = (SketchPoint)(useStart ? sln.GetStartPoint2() : sln.GetEndPoint2());
            if (end is null) return;
            _ctx.Doc.ClearSelection2(true);
            SelectData sel = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            end.Select4(false, sel);
            anchorPoint.Select4(true, sel);
            // An API throw becomes SwStepFailure so TryBuildFaceAnchor's catch cleans up.
            try { _ctx.Doc.SketchAddConstraints("sgCOINCIDENT"); }
            catch (Exception e) { throw new SwStepFailure("anchor diagonal endpoint tie failed: " + e.Message); }
        }

        void DeleteSketchEntities(List<object> entities)
        {
            // Ordering by key descending puts points (key 1) before segments (key 0). Each
            // deletion selects its entity alone, and failures are swallowed per entity so cleanup
            // continues.
            foreach (object o in entities.OrderByDescending(x => x is SketchSegment ? 0 : 1))
            {
                try
                {
                    _ctx.Doc.ClearSelection2(true);
                    SelectData sel = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                    if (o is SketchPoint pt)
                    {
                        pt.Select4(false, sel);
                        _ctx.Doc.EditDelete();
                        continue;
                    }
                    if (o is SketchSegment sg)
                    {
                        sg.Select4(false, sel);
                        _ctx.Doc.EditDelete();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a Bernstein-form equation spline for a Bezier entity. x(t) and y(t) are sums over
        /// the control points named by ThroughIds, and each coefficient refers to the driving pin
        /// dimension of the same point in the earlier control sketch. The curve follows those
        /// dimensions through the equation.
        /// </summary>
        SketchSegment CreateBezierCurve(SketchEntity curve, SketchDefinition def, BuiltSketch built)
        {
            BuiltSketch controls = built.BezierControls
                ?? throw new SwStepFailure("Bezier curves require an earlier control sketch");

            // Returns one control coordinate as equation text. Zero becomes "0". A point with a
            // control-sketch pin becomes a quoted dimension reference, with a minus sign added for
            // negative coordinates because the pin measures a distance. A literal becomes a number
            // in metres.
            string Coefficient(string id, bool x)
            {
                SketchEntity entity = def.Entities.First(e => e.Id == id && e.Type == "point");
                // The coordinate is taken in this sketch's mapped frame, matching the axis the
                // control sketch's _x/_y pin measures.
                MappedPoint mapped = built.Map.Map(entity.X.Value, entity.Y.Value);
                double value = x ? mapped.U : mapped.V;
                if (Math.Abs(value) < 1e-9) return "0";
                string pin = id + (x ? "_x" : "_y");
                if (controls.GeneratedPinDisplays.TryGetValue(pin, out DisplayDimension display))
                {
                    string fullName = display.GetDimension2(0).FullName;
                    string target = EquationText.DimensionTarget(fullName);
                    return (value < 0 ? "-" : "") + "\"" + target + "\"";
                }
                // A live coordinate without a driving pin would turn into a frozen number, so the
                // build stops instead.
                if (entity.X.IsLive || entity.Y.IsLive)
                    throw new SwStepFailure(
                        "Bezier control coordinate has no driving dimension: " + pin);
                // Literal fallback, converted from mm to metres and written in invariant format
                // with up to 13 decimals.
                return (value * 0.001).ToString("0.#############", CultureInfo.InvariantCulture);
            }

            // Term i is (P_i)*C(n,i)*t^i*(1-t)^(n-i). The binomial C is advanced with C(n,i+1) =
            // C(n,i)*(n-i)/(i+1), which stays exact in integers. Degree 3 gives coefficients
            // 1,3,3,1, so the second term reads "(P1)*3*t*(1-t)*(1-t)". ThroughIds must hold at
            // least degree+1 ids.
            string Polynomial(bool x)
            {
                int degree = curve.Degree.Value;
                var terms = new List<string>();
                int coefficient = 1;
                for (int i = 0; i <= degree; i++)
                {
                    string term = "("
                        + Coefficient(curve.ThroughIds[i], x) + ")*" + coefficient;
                    for (int j = 0; j < i; j++) term += "*t";
                    for (int j = i; j < degree; j++) term += "*(1-t)";
                    terms.Add(term);
                    if (i < degree) coefficient = coefficient * (degree - i) / (i + 1);
                }
                return string.Join("+", terms);
            }

            _ctx.Doc.ClearSelection2(true);
            // The x and y expressions are passed with an empty z and a parameter range from "0" to
            // "1". Creation starts from a cleared selection.
            SketchSpline spline = _ctx.Skm.CreateEquationSpline2(
                Polynomial(true), Polynomial(false), "", "0", "1", false,
                0.0, 0.0, 0.0, true, true);
            if (spline is null)
                throw new SwStepFailure("native Bezier equation curve creation failed");
            SketchSegment segment = (SketchSegment)spline;
            // The construction flag comes from the plan entity.
            segment.ConstructionGeometry = curve.Construction;
            built.Notes.Add("Bezier curve " + curve.Id
                + " uses earlier control-sketch dimensions and a locked parameter range");
            return segment;
        }

        /// <summary>
        /// A dimension whose equation is added only after the sketch closes. A null EquationText
        /// means the dimension stays literal.
        /// </summary>
        sealed class PendingBinding
        {
            public DisplayDimension DisplayDimension;
            public string Name;
            public string EquationText;
        }

        /// <summary>
        /// Filled by AddAuthoredDimensions and TryPinAxis and drained by AddBindingEquations.
        /// ForgetGeneratedPin removes entries for pins that are dropped.
        /// </summary>
        readonly List<PendingBinding> _pendingBindings = new List<PendingBinding>();
        /// <summary>
        /// Pins whose dimension was removed while an earlier conflict was present.
        /// RestoreDeferredPins retries them after the sketch closes.
        /// </summary>
        readonly List<Tuple<SketchEntity, bool>> _deferredPins = new List<Tuple<SketchEntity, bool>>();

        /// <summary>
        /// One host plane the session learned this run, with a mm frame read back from SolidWorks.
        /// Learned planes are reused across sketch and feature steps. <see cref="ForgetPlanesFrom"/>
        /// drops the helpers a failed expansion left behind.
        /// </summary>
        public sealed class PlaneEntry
        {
            /// <summary>
            /// The plane feature a sketch is opened on.
            /// </summary>
            public Feature Feature;
            /// <summary>
            /// Frame read back from the model, in mm. ResolveGraphDatumHost compares plan frames
            /// against it.
            /// </summary>
            public Frame Frame;
            /// <summary>
            /// When set, sketches open on this coordinate system's XY plane and pins anchor on its
            /// origin.
            /// </summary>
            public Feature CoordinateSystem;
            public Driver[] OriginDrivers;
            public bool ExplicitCoordinateSystem;
            /// <summary>
            /// -1 means no authored datum step owns the entry. ResolveGraphDatumHost matches
            /// DatumStep against this value.
            /// </summary>
            public int StepIndex = -1;
        }

        /// <summary>
        /// Appended in discovery order, so a count taken earlier can be passed to ForgetPlanesFrom
        /// to drop later entries.
        /// </summary>
        public List<PlaneEntry> KnownPlanes { get; } = new List<PlaneEntry>();

        /// <summary>Drop the remembered planes from index <paramref name="count"/> on; returns how many went.</summary>
        public int ForgetPlanesFrom(int count)
        {
            // A negative count is treated as zero, and a count at or past the end drops nothing.
            // With 5 entries and count 3, entries 3 and 4 go and 2 is returned. Only list entries
            // are removed; the features stay in the model.
            if (count < 0) count = 0;
            int dropped = KnownPlanes.Count - count;
            if (dropped <= 0) return 0;
            KnownPlanes.RemoveRange(count, dropped);
            return dropped;
        }

        /// <summary>Build, constrain, and close one authored sketch on a matched host plane.</summary>
        public BuiltSketch Build(PlanStep step, SketchDefinition def, BuiltSketch bezierControls = null)
        {
            // Build runs in order: host selection, InsertSketch, frame map, entities and ties with
            // the solver paused, relations, authored dimensions, pins, then staged extra pinning
            // while under-constrained. It then closes and recovers from over-constraint, retries
            // deferred pins, adds equations and returns. With Bezier entities, a points-only
            // control sketch is built first by a recursive call.
            if (bezierControls is null
                && def.Entities.Any(entity => entity.Type == "bezier"))
            {
                // Materialise only the same-plane point entities as a real control sketch first.
                // Its dimensions drive the resulting equation spline.
                var controlDefinition = new SketchDefinition
                {
                    Frame = def.Frame,
                    Host = def.Host,
                    Entities = def.Entities.Where(entity => entity.Type == "point").ToArray(),
                    Relations = new SketchRelation[0],
                    Dimensions = new SketchDimension[0],
                };
                // The control definition holds no Bezier entity, so the recursion goes only one
                // level. It runs before the lists below are cleared, because it uses them itself.
                bezierControls = Build(new PlanStep
                {
                    Index = step.Index,
                    NodeId = step.NodeId + "~controls",
                    Name = step.Name + "_controls",
                }, controlDefinition);
                // The control sketch's bindings go to the exporter here, since only the outer
                // BuiltSketch is returned.
                foreach (BindingRecord record in bezierControls.Bindings)
                    _ctx.Exporter.RecordBinding(record);
            }
            // Per-build state is reset only after the control sketch, so nothing from that build
            // leaks into this one.
            _pendingBindings.Clear();
            _deferredPins.Clear();
            _appliedAxisRelations.Clear();
            var built = new BuiltSketch
            {
                FragileHost = def.Host.Fragile,
                BezierControls = bezierControls,
                Definition = def,
            };
            // InsertSketch opens on the current selection. The datum host's XY plane, or the host
            // plane feature, is therefore selected alone first.
            if (def.Host.Kind == "graph_datum")
            {
                Feature target = ResolveGraphDatumHost(step, def.Frame, built);
                built.HostEntity = target;
                _ctx.Doc.ClearSelection2(true);
                if (built.DatumHost?.CoordinateSystem is not null)
                    SelectCoordinateSystemXY(built.DatumHost.CoordinateSystem);
                else if (!target.Select2(false, 0))
                    throw new SwStepFailure("sketch host plane selection failed");
            }
            else
            {
                // The face host is resolved, a face center reference is attempted, and the host is
                // resolved again. Any change made by TryCreateFaceCenterReference is then in place
                // before the sketch opens.
                ResolveFaceHost(step, def.Host.FaceProbe, def.Frame, built);
                TryCreateFaceCenterReference(step, def, built);
                ResolveFaceHost(step, def.Host.FaceProbe, def.Frame, built);
            }
            // The same InsertSketch(true) call opens the sketch here and closes it in the finally.
            _ctx.Skm.InsertSketch(true);
            var sketchObj = _ctx.Skm.ActiveSketch;
            if (sketchObj is null) throw new SwStepFailure("InsertSketch left no active sketch");
            var sk = sketchObj;
            try
            {
                // The actual frame is read from the live sketch rather than from the plan.
                // Everything after this maps into it.
                built.ActualFrame = ReadSketchFrame(sk);
                Frame entityFrame = def.Frame;
                if (def.Host.Kind == "face_probe")
                {
                    // Re-origin the entity frame onto the verified host face along its normal so the
                    // sketch maps onto the face rather than a small offset off it.
                    entityFrame = FaceHostOffset.OntoHost(def.Frame, built.ActualFrame, out double faceOffsetMm);
                    // A non-zero offset means the entity frame was moved onto the face. The note
                    // records the distance.
                    if (faceOffsetMm != 0)
                        built.Notes.Add("host face lies " + faceOffsetMm.ToString("0.########", CultureInfo.InvariantCulture)
                                        + " mm off the plan frame (within the checkpoints' " + MmToM.ToString(CultureInfo.InvariantCulture)
                                        + " mm floor); the sketch maps onto the face");
                }
                try
                {
                    // FrameMap fails when the plan frame cannot be mapped onto the host's frame.
                    // That is reported as a host mismatch.
                    built.Map = FrameMap.Between(entityFrame, built.ActualFrame);
                }
                catch (FrameMapError e)
                {
                    throw new SwStepFailure("sketch host does not match the plan frame: " + e.Message);
                }
                built.Notes.Add("frame map " + (built.Map.AxisAligned ? "axis-aligned" : "rotated")
                                + (built.Map.Mirrors ? " mirrored" : "") + " rotation " + built.Map.RotationDeg.ToString("0.###") + "deg");
                // Entities are added straight to the database and not displayed while the build
                // runs. Both flags are reset in the outer finally.
                _ctx.Skm.AddToDB = true;
                _ctx.Skm.DisplayWhenAdded = false;
                var phases = new SketchPhaseTimer(_ctx.Log, step.Name);
                // DeferSolve reports whether it actually turned the solver off. ResumeSolve runs
                // only in that case.
                bool paused = DeferSolve(sk, built);
                try
                {
                    CreateEntities(def, built);
                    phases.Mark("entities", def.Entities.Length);
                    AddStructuralTies(def, built);
                    phases.Mark("structural ties", built.Segments.Count);
                    // Generated sketches are held by sgFIXED instead of coordinate pins, which is
                    // not allowed for a sketch that tracks a datum origin.
                    if (def.Generated)
                    {
                        if (built.TracksDatumOrigin)
                            throw new SwStepFailure(
                                "generated sketch geometry cannot retain a live datum-origin relationship");
                        FixGeneratedGeometry(def, built);
                        phases.Mark("generated fixes",
                            built.Points.Count + built.Segments.Count);
                    }
                }
                finally
                {
                    // The solver resumes once all entities and structural ties exist.
                    if (paused) ResumeSolve(sk, built);
                }
                // Relations are added after the solver resumes, so each one solves against the
                // tied geometry.
                AddRelations(def, built);
                if (built.StructuralTiesApplied > 0)
                    built.Notes.Add(built.StructuralTiesApplied + " point coincidence(s) applied (structural ties and point-to-point relations)");
                AddAuthoredDimensions(def, built);
                phases.Mark("relations and dimensions",
                    def.Relations.Length + def.Dimensions.Length);
                // A literal point-only sketch is fixed directly. Otherwise, non-generated sketches
                // get coordinate pins.
                if (!def.Generated && !FixLiteralPointOnlySketch(def, built, sk))
                {
                    PinPoints(def, built, sk);
                    phases.Mark("pins", built.Points.Count);
                }
                built.ConstrainedStatus = RebuiltStatus(sk);
                // Datum-tracking sketches that are still under-constrained get radius pins on
                // their centered arcs and circles.
                if (!def.Generated && built.TracksDatumOrigin && built.ConstrainedStatus == (int)swConstrainedStatus_e.swUnderConstrained)
                {
                    PinTrackingSketchRadii(built);
                    built.ConstrainedStatus = RebuiltStatus(sk);
                    phases.Mark("tracking radius pins", built.Segments.Count);
                }
                // Non-tracking, non-generated sketches that are still under-constrained get
                // AutoDimension2. A failure there is only noted.
                if (!def.Generated && !built.TracksDatumOrigin && built.ConstrainedStatus == (int)swConstrainedStatus_e.swUnderConstrained)
                {
                    try
                    {
                        _ctx.Doc.ClearSelection2(true);
                        int generated = sk.AutoDimension2(1, 1, -1, 1, -1);
                        built.Notes.Add("AutoDimension2 generated " + generated + " dimensions/relations (generated pinning; numeric)");
                    }
                    catch (Exception e)
                    {
                        built.Notes.Add("AutoDimension2 failed: " + e.Message);
                    }
                    built.ConstrainedStatus = RebuiltStatus(sk);
                    phases.Mark("auto-dimension", 1);
                }
                // Last resort: sgFIXED on remaining points and segments. Entities named by
                // authored dimensions are excluded.
                if (!def.Generated && !built.TracksDatumOrigin && built.ConstrainedStatus == (int)swConstrainedStatus_e.swUnderConstrained)
                {
                    FixRemaining(built, sk, AuthoredDimensionPoints(def));
                    built.ConstrainedStatus = RebuiltStatus(sk);
                    phases.Mark("residual fixes",
                        built.Points.Count + built.Segments.Count);
                }
            }
            finally
            {
                // The sketch is closed whether or not the build threw. Errors here are swallowed
                // so the original exception propagates.
                try
                {
                    _ctx.Skm.AddToDB = false;
                    _ctx.Skm.DisplayWhenAdded = true;
                    if (_ctx.Skm.ActiveSketch != null)
                    {
                        _ctx.Doc.ClearSelection2(true);
                        _ctx.Skm.InsertSketch(true);
                    }
                }
                catch { }
            }
            // The closed sketch must be the newest feature and a ProfileFeature, otherwise the
            // step fails.
            var feature = _ctx.Ext.GetLastFeatureAdded();
            if (feature is null || feature.GetTypeName2() != "ProfileFeature")
                throw new SwStepFailure("closed sketch is not a ProfileFeature (got " + (feature is null ? "null" : feature.GetTypeName2()) + ")");
            SafeRename(feature, step.Name);
            // A rebuild refreshes the constrained status before it is read.
            try { _ctx.Doc.EditRebuild3(); } catch { }
            built.ConstrainedStatus = sk.GetConstrainedStatus();
            // Recovery after over-constraint or failure. First, any driving dimension that is
            // neither authored nor a registered pin is removed or released to driven;
            // AutoDimension2 output is of this kind. If still over-constrained, pins that
            // duplicate an authored dimension's point are released first, then any pin.
            if (built.ConstrainedStatus == (int)swConstrainedStatus_e.swOverConstrained
                || built.ConstrainedStatus == (int)swConstrainedStatus_e.swNoSolution
                || built.ConstrainedStatus == (int)swConstrainedStatus_e.swInvalidSolution)
            {
                var authoredNames = new HashSet<string>(built.AuthoredDimensionNames);
                foreach (string pin in built.GeneratedPinNames)
                    authoredNames.Add(pin);
                var redundant = new List<Dimension>();
                for (object o = feature.GetFirstDisplayDimension(); o != null; o = feature.GetNextDisplayDimension(o))
                {
                    Dimension d = ((DisplayDimension)o).GetDimension2(0);
                    // Only driving dimensions can over-constrain, so driven ones are left alone.
                    if (!authoredNames.Contains(d.Name) && d.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriving)
                        redundant.Add(d);
                }
                int removed = 0, released = 0;
                foreach (Dimension dim in redundant)
                {
                    DisplayDimension display = FindDisplayDimension(feature, dim.Name);
                    if (display == null) continue;
                    // RemoveDimension deletes the dimension when it can and otherwise makes it
                    // driven. The two outcomes are counted separately for the note.
                    PinRemoval removal = RemoveDimension(display, feature);
                    if (removal == PinRemoval.Removed) removed++;
                    else if (removal == PinRemoval.Driven) released++;
                }
                try { _ctx.Doc.EditRebuild3(); } catch { }
                built.ConstrainedStatus = sk.GetConstrainedStatus();
                built.Notes.Add("removed " + removed + " and released " + released + " of " + redundant.Count + " generated dimensions after over-constraint; status now " + built.ConstrainedStatus);
                if (built.ConstrainedStatus == (int)swConstrainedStatus_e.swOverConstrained)
                {
                    // The narrower pass runs first, so a pin that repeats an authored dimension is
                    // preferred over an arbitrary one.
                    var authoredPoints = AuthoredDimensionPoints(def);
                    ReleaseConflictingPin(built, feature, sk, pin =>
                        built.GeneratedPinPoint.TryGetValue(pin, out string point)
                        && authoredPoints.Contains(point),
                        "duplicated an authored dimension");
                    ReleaseConflictingPin(built, feature, sk, pin => true, "over-constrained the sketch");
                }
            }
            // Deferred pins are retried only when the sketch ended under-constrained;
            // RestoreDeferredPins checks this itself.
            RestoreDeferredPins(def, built, feature, sk);
            // Under- and over-constrained results are accepted as solved but not unique and
            // recorded in the notes. Any other status besides fully constrained aborts the step.
            if (built.ConstrainedStatus == (int)swConstrainedStatus_e.swUnderConstrained
                || built.ConstrainedStatus == (int)swConstrainedStatus_e.swOverConstrained)
            {
                built.Notes.Add("constraint status " + built.ConstrainedStatus
                                + " after solving (solved, not fully defined; recorded, geometry "
                                + "proceeds - section 12.1 discloses it)");
                _ctx.Log("sketch " + step.Name + " solved status " + built.ConstrainedStatus + " (not fully defined); notes: "
                                + string.Join(" | ", built.Notes.ToArray()));
            }
            else if (built.ConstrainedStatus != (int)swConstrainedStatus_e.swFullyConstrained)
            {
                _ctx.Log("sketch " + step.Name + " UNSOLVED status " + built.ConstrainedStatus + "; notes: "
                                + string.Join(" | ", built.Notes.ToArray()));
                throw new SwStepFailure("sketch did not solve: constrained status " + built.ConstrainedStatus + " (only under-constrained (2) and over-constrained (4) are solved-but-not-unique and recorded; this is not one of them)");
            }
            // The anchor is checked again after closing and rebuilding, so a tracking sketch whose
            // anchor drifted fails here.
            if (built.TracksDatumOrigin)
                VerifyCoordinateSystemAnchor(
                    built,
                    sk,
                    built.FaceAnchor);
            built.SketchFeature = feature;
            // Equations go in only after the sketch feature exists and is named, because the
            // dimension full names come from it.
            AddBindingEquations(built, step);
            // The face center reference is hidden as the last step, after everything that selects
            // it.
            if (built.FaceCenterReference is not null)
                BlankHelperRefPoint(built.FaceCenterReference, step.Name + "_face_center");
            return built;
        }

        /// <summary>
        /// Defer the solver for one block of authoring: every structural entity and tie lands
        /// first and the solve happens once afterwards.
        /// </summary>
        bool DeferSolve(ISketch sk, BuiltSketch b)
        {
            // If the solver is already off, nothing is paused and false is returned. A failure
            // leaves the solver on and the build continues.
            try
            {
                if (!sk.GetAutomaticSolve()) return false;
                sk.SetAutomaticSolve(false);
                return true;
            }
            catch (Exception e)
            {
                b.Notes.Add("automatic solve could not be deferred (" + e.Message + "); building with it on");
                return false;
            }
        }

        /// <summary>Turn the solver back on; a failure aborts the step.</summary>
        void ResumeSolve(ISketch sk, BuiltSketch b)
        {
            try
            {
                // Leaving the solver off would corrupt later solving, so a failure here is fatal.
                sk.SetAutomaticSolve(true);
            }
            catch (Exception e)
            {
                throw new SwStepFailure("automatic solve could not be turned back on: " + e.Message);
            }
        }

        Feature ResolveGraphDatumHost(PlanStep step, Frame frame, BuiltSketch built)
        {
            // An authored datum step must own exactly one known plane with both a feature and a
            // coordinate system.
            if (built.Definition?.Host?.DatumStep is int ownerStep)
            {
                PlaneEntry[] owned = KnownPlanes
                    .Where(entry => entry.StepIndex == ownerStep).ToArray();
                if (owned.Length != 1
                    || owned[0].Feature is null
                    || owned[0].CoordinateSystem is null)
                    throw new SwStepFailure(
                        "authored datum step " + ownerStep
                        + " has no unique native coordinate-system host");
                try
                {
                    // Only the check matters: FrameMap.Between throws when the plan frame cannot
                    // map onto the owner's frame. The map itself is discarded.
                    FrameMap.Between(frame, owned[0].Frame);
                }
                catch (FrameMapError e)
                {
                    throw new SwStepFailure(
                        "authored datum frame mismatch: " + e.Message);
                }
                built.DatumHost = owned[0];
                return owned[0].Feature;
            }
            // Without an owner, the best matching known plane is reused. -1 means none fits.
            int hostIndex = PlaneFrames.BestHost(
                KnownPlanes.ConvertAll(entry => entry.Frame), frame);
            if (hostIndex >= 0)
            {
                built.DatumHost = KnownPlanes[hostIndex];
                return KnownPlanes[hostIndex].Feature;
            }
            // The new helper is remembered with StepIndex -1 and no coordinate system. Later
            // sketches on a matching frame reuse it through BestHost.
            Feature helper = CreateHelperPlane(frame, step.Name + "_host_plane");
            SafeRename(helper, step.Name + "_host_plane");
            KnownPlanes.Add(new PlaneEntry { Feature = helper, Frame = frame });
            built.Notes.Add("created helper host plane for sketch node " + step.NodeId + " (helper provenance: owner node)");
            return helper;
        }

        /// <summary>
        /// Select the XY plane of a native coordinate system in the current editing context and
        /// confirm the selected element's type and owner.
        /// </summary>
        public void SelectCoordinateSystemXY(Feature coordinateSystem, Vec3? pick = null)
            => SelectCoordinateSystemElement(
                coordinateSystem,
                "XY Plane",
                CoordinateSystemXYPlaneElement,
                append: false,
                pick);

        /// <summary>
        /// Select the coordinate system's origin point itself and confirm the selected element's
        /// type and owner.
        /// </summary>
        public void SelectCoordinateSystemOrigin(Feature coordinateSystem, bool append = false)
            => SelectCoordinateSystemElement(
                coordinateSystem,
                "Point",
                CoordinateSystemOriginElement,
                append);

        /// <summary>
        /// Selects "&lt;name&gt;\&lt;component&gt;" of the coordinate system by name, then confirms
        /// the selection. The confirmed selection must be a coordinate-system element of the
        /// expected type, owned by this same coordinate system.
        /// </summary>
        void SelectCoordinateSystemElement(
            Feature coordinateSystem,
            string component,
            int expectedRole,
            bool append,
            Vec3? pick = null)
        {
            if (coordinateSystem is null)
                throw new SwStepFailure("native coordinate-system host is unavailable");
            // The pick point defaults to the model origin and is converted from mm to metres.
            var point = pick ?? new Vec3(0, 0, 0);
            bool selected = _ctx.Ext.SelectByID2(
                coordinateSystem.Name + "\\" + component,
                "COORDSYS",
                point.X * MmToM,
                point.Y * MmToM,
                point.Z * MmToM,
                append,
                0,
                null,
                (int)swSelectOption_e.swSelectOptionDefault);
            if (!selected)
                throw new SwStepFailure(
                    "native coordinate-system " + component + " selection refused");
            var selection = (ISelectionMgr)_ctx.Doc.SelectionManager;
            // Selection indices are 1-based, so the count is the index of the newest selection.
            // With append, that is the element just added.
            int count = selection.GetSelectedObjectCount2(-1);
            var element = selection.GetSelectedCoordSysElement(
                count,
                -1)
                as ICoordinateSystemElement;
            // A missing element, another element type, or another owner (IsSame not 1) all fail
            // the same way.
            if (element is null
                || element.GetElementType() != expectedRole
                || _ctx.Sw.IsSame(
                    element.GetCoordinateSystem(), coordinateSystem) != 1)
                throw new SwStepFailure(
                    "native coordinate-system " + component
                    + " selection identity is unresolved");
        }

        public IFace2 MatchPlanarFace(FaceProbe probe, string what)
        {
            // Only planar faces are candidates. Their list index is what the matcher returns.
            List<FaceRef> faces = PlanarFaces();
            ProbeResolution r = ProbeMatcher.MatchPlanarFace(probe, FaceCandidates(faces),
                MmToM);
            // The probe outcome is exported whatever it is, before a mismatch throws.
            _ctx.Exporter.RecordProbe(new ProbeRecord { Kind = "face", Result = r.Result, WorstDistanceMm = r.WorstSampleDistanceMm, Detail = r.Detail ?? what + " for " + probe.SourceNodeId });
            if (r.Result != "matched") throw new SwStepFailure(what + " probe " + r.Result + ": " + r.Detail);
            // The first matched candidate's face is returned.
            return faces[r.MatchedCandidates[0]].Face;
        }

        static List<FaceCandidate> FaceCandidates(List<FaceRef> faces)
        {
            // Adapts native faces to the matcher's millimetre interface. The candidate name is
            // built from body and face indices, and area goes from m² to mm² (×1e6).
            return faces.ConvertAll(fr => new FaceCandidate
            {
                Name = "body" + fr.BodyIndex + "face" + fr.FaceIndex,
                AreaMm2 = fr.Face.GetArea() * 1e6,
                ClosestPoint = p =>
                {
                    // The query point goes to metres for the API, and the closest point comes back
                    // in mm.
                    double[] cp = SwCom.Dbls(fr.Face.GetClosestPointOn(p.X * MmToM, p.Y * MmToM, p.Z * MmToM));
                    return new Vec3(cp[0] * 1000, cp[1] * 1000, cp[2] * 1000);
                },
                NormalAt = p =>
                {
                    // The query point is ignored: a planar face has one normal, read from the
                    // face.
                    double[] n = SwCom.Dbls(fr.Face.Normal);
                    return new Vec3(n[0], n[1], n[2]);
                },
            });
        }

        /// <summary>Largest coplanar planar face against a datum plane (§12.1 fallback).</summary>
        public IFace2 CoplanarFaceNearest(Frame frame, Vec3 point)
        {
            List<FaceRef> faces = PlanarFaces();
            // -1 from the fallback chooser means no face qualified, returned as null.
            int chosen = FaceHostFallback.Choose(FaceCandidates(faces), frame, point, out _);
            return chosen >= 0 ? faces[chosen].Face : null;
        }

        /// <summary>
        /// Walks solid bodies, then sheet bodies. The face index counts every face returned by
        /// GetFaces, including non-planar ones, so a name refers to the face's position in that
        /// list.
        /// </summary>
        List<FaceRef> PlanarFaces()
        {
            var list = new List<FaceRef>();
            int bodyIndex = 0;
            foreach (object b in _ctx.Measure.SolidBodies(_ctx.Doc)
                .Concat(_ctx.Measure.SheetBodies(_ctx.Doc)))
            {
                var body = (IBody2)b;
                int faceIndex = 0;
                foreach (IFace2 f in SwCom.Objs(SwCom.Call(() => body.GetFaces(), "GetFaces", _ctx.Log)))
                {
                    if (((Surface)f.GetSurface()).IsPlane())
                        list.Add(new FaceRef { Face = f, BodyIndex = bodyIndex, FaceIndex = faceIndex });
                    faceIndex++;
                }
                bodyIndex++;
            }
            return list;
        }

        struct FaceRef { public IFace2 Face; public int BodyIndex; public int FaceIndex; }

        /// <summary>
        /// A datum plane exactly matching the planner frame: an offset of a scanned axis-aligned
        /// reference plane, or a three-point plane derived from the frame itself.
        /// </summary>
        public Feature CreateHelperPlane(
            Frame frame,
            string helperPrefix,
            List<Feature> createdFeatures = null)
        {
            // Frames with an axis-aligned normal first try an offset of an existing reference
            // plane. Others, and axis-aligned frames with no parallel plane, get a three-point
            // plane. New features go into createdFeatures when the caller passes a list.
            if (PlaneFrames.AxisAligned(frame.Z))
            {
                Feature offset = CreateOffsetPlane(frame);
                if (offset != null) { createdFeatures?.Add(offset); return offset; }
                _ctx.Log("no scanned RefPlane is parallel to axis-aligned frame normal ("
                         + frame.Z.X + "," + frame.Z.Y + "," + frame.Z.Z + "); building a three-point plane");
            }
            return CreateThreePointPlane(frame, helperPrefix, createdFeatures);
        }

        /// <summary>
        /// Scans the feature tree for the first six RefPlane features and takes the first one
        /// parallel to the frame normal. null means no such plane was found.
        /// </summary>
        Feature CreateOffsetPlane(Frame frame)
        {
            Feature bestDef = null;
            Frame bestFrame = default(Frame);
            Feature f = (Feature)_ctx.Doc.FirstFeature();
            int seen = 0;
            while (f != null && seen < 6)
            {
                if (f.GetTypeName2() == "RefPlane")
                {
                    seen++;
                    Frame? pf = ReadPlaneFrame(f);
                    if (pf.HasValue && PlaneFrames.Parallel(pf.Value.Z, frame.Z))
                    {
                        bestDef = f;
                        bestFrame = pf.Value;
                        break;
                    }
                }
                f = (Feature)f.GetNextFeature();
            }
            if (bestDef == null) return null;
            _ctx.Doc.ClearSelection2(true);
            if (!bestDef.Select2(false, 0)) throw new SwStepFailure("default plane selection failed");
            // Signed distance from the reference plane to the frame origin along the reference
            // normal, converted to metres.
            double offsetM = (frame.Origin - bestFrame.Origin).Dot(bestFrame.Z) * MmToM;
            object r;
            // Near zero gives a coincident plane. A positive distance is used directly, and a
            // negative one is passed as its magnitude with the flip option. For example, a
            // reference at the origin with normal +Z and a frame origin at z = -25 mm gives a
            // flipped distance of 0.025.
            if (Math.Abs(offsetM) < 1e-9)
                r = SwCom.Call(() => _ctx.Fm.InsertRefPlane((int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident, 0.0, 0, 0.0, 0, 0.0),
                    "InsertRefPlane(coincident)", _ctx.Log);
            else if (offsetM > 0)
                r = SwCom.Call(() => _ctx.Fm.InsertRefPlane((int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance, offsetM, 0, 0.0, 0, 0.0),
                    "InsertRefPlane(distance)", _ctx.Log);
            else
                r = SwCom.Call(() => _ctx.Fm.InsertRefPlane(
                    (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance
                    | (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_OptionFlip,
                    -offsetM, 0, 0.0, 0, 0.0), "InsertRefPlane(distance flip)", _ctx.Log);
            if (r == null) throw new SwStepFailure("InsertRefPlane returned null");
            // If the call does not return the feature itself, the newest feature is used. The
            // result must then pass VerifyPlaneFrame.
            var feat = r as Feature ?? _ctx.Ext.GetLastFeatureAdded();
            VerifyPlaneFrame(feat, frame);
            return feat;
        }

        /// <summary>
        /// Three-point datum plane through the frame's origin and its two basis endpoints. The points
        /// are drawn in a helper 3D sketch; when SolidWorks refuses the sketch points, temporary
        /// reference points are inserted on them instead. All helpers are deleted on failure.
        /// </summary>
        Feature CreateThreePointPlane(Frame frame, string helperPrefix, List<Feature> createdFeatures)
        {
            // Degenerate frames are refused before any model change.
            if (!PlaneFrames.TryThreePoints(frame, out Vec3[] pts, out string why))
                throw new SwStepFailure("three-point plane refused before SolidWorks: " + why);
            var tempFeatures = new List<Feature>();
            // The name of the last feature before this call lets IsNewFeature tell new features
            // apart from older ones.
            Feature prev = _ctx.Ext.GetLastFeatureAdded();
            string prevName = prev?.Name;
            // Records whether the helper sketch was found and tracked, so the catch knows whether
            // it still has to look for it.
            bool sketchClosed = false;
            try
            {
                var sketchPoints = new SketchPoint[3];
                _ctx.Doc.ClearSelection2(true);
                SwCom.Call(() => _ctx.Skm.Insert3DSketch(false), "Insert3DSketch(plane points)", _ctx.Log);
                _ctx.Skm.AddToDB = true;
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        Vec3 p = pts[i];
                        sketchPoints[i] = SwCom.Call(() => _ctx.Skm.CreatePoint(p.X * MmToM, p.Y * MmToM, p.Z * MmToM),
                            "CreatePoint(plane point " + i + ")", _ctx.Log);
                    }
                }
                finally
                {
                    _ctx.Skm.AddToDB = false;
                }
                SwCom.Call(() => _ctx.Skm.Insert3DSketch(true), "close 3D sketch(plane points)", _ctx.Log);
                Feature skf = _ctx.Ext.GetLastFeatureAdded();
                // The closed sketch is tracked for cleanup only if it really is a new 3D sketch
                // feature.
                if (IsNewFeature(skf, "3DProfileFeature", prevName, tempFeatures))
                {
                    tempFeatures.Add(skf);
                    sketchClosed = true;
                    SafeRename(skf, helperPrefix + "_geometry");
                }
                else _ctx.Log("three-point plane: the closed helper sketch is not the last feature added (got " + (skf is null ? "null" : skf.GetTypeName2()) + ")");
                // Null points are checked only after the 3D sketch is closed, so a throw does not
                // leave sketch editing open.
                for (int i = 0; i < 3; i++)
                    if (sketchPoints[i] is null)
                        throw new SwStepFailure("three-point plane: CreatePoint " + i + " returned null");

                // First attempt: select the three sketch points, with marks 0, 1 and 2, and insert
                // a plane through them.
                Feature plane = TryThreeReferencePlane(frame, "sketch points",
                    () =>
                    {
                        SelectionMgr selMgr = (SelectionMgr)_ctx.Doc.SelectionManager;
                        for (int i = 0; i < 3; i++)
                        {
                            SelectData selData = (SelectData)selMgr.CreateSelectData();
                            selData.Mark = i;
                            if (!sketchPoints[i].Select4(i > 0, selData)) return false;
                        }
                        return true;
                    }, out string fromSketchPoints);
                if (plane != null)
                {
                    if (createdFeatures != null)
                    {
                        createdFeatures.AddRange(tempFeatures);
                        createdFeatures.Add(plane);
                    }
                    NoteThreePointPlane(plane, frame, "the helper sketch's points", null);
                    return plane;
                }

                // Fallback: put a reference point on each sketch point and build the plane through
                // those.
                _ctx.Log("three-point plane on sketch points failed: " + fromSketchPoints + "; trying reference points");
                var refPoints = new Feature[3];
                for (int i = 0; i < 3; i++)
                {
                    _ctx.Doc.ClearSelection2(true);
                    SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                    // A sketch point that cannot be selected cannot host a reference point, so
                    // this route ends.
                    if (!sketchPoints[i].Select4(false, selData))
                        throw new SwStepFailure("three-point plane: sketch point " + i
                                                + " could not be selected for a reference point (sketch points: " + fromSketchPoints + ")");
                    object o = SwCom.Call(() => _ctx.Fm.InsertReferencePoint(ReferencePointType, 0, 0.0, 1), "InsertReferencePoint(plane point " + i + ")", _ctx.Log);
                    object[] made = SwCom.Objs(o);
                    // The new feature is taken from the returned array, or else from the newest
                    // feature.
                    Feature tmp = (made.Length > 0 ? made[0] as Feature : null) ?? (Feature)_ctx.Ext.GetLastFeatureAdded();
                    // The result must be a new feature and neither a plane nor the helper sketch.
                    // Otherwise nothing usable was added.
                    if (o == null || !IsNewFeature(tmp, null, prevName, tempFeatures) || tmp.GetTypeName2() == "RefPlane" || tmp.GetTypeName2() == "3DProfileFeature")
                        throw new SwStepFailure("three-point plane: InsertReferencePoint " + i + " added no reference point (sketch points: "
                                                + fromSketchPoints + "): " + ReadErrorMessages());
                    tempFeatures.Add(tmp);
                    SafeRename(tmp, helperPrefix + "_point" + i);
                    refPoints[i] = tmp;
                }
                // Second attempt: select the three reference-point features, with marks 0, 1 and
                // 2.
                plane = TryThreeReferencePlane(frame, "reference points",
                    () =>
                    {
                        for (int i = 0; i < 3; i++)
                            if (!refPoints[i].Select2(i > 0, i)) return false;
                        return true;
                    }, out string fromRefPoints);
                // Both failure reasons are reported together.
                if (plane == null)
                    throw new SwStepFailure("three-point plane failed: on sketch points " + fromSketchPoints + "; on reference points " + fromRefPoints);
                NoteThreePointPlane(plane, frame, "reference points", fromSketchPoints);
                // Blank the helper reference points so the graphics area stays clean. Cosmetic,
                // and never failing the build.
                for (int i = 0; i < refPoints.Length; i++)
                    if (refPoints[i] != null) BlankHelperRefPoint(refPoints[i], helperPrefix + "_point" + i);
                // Helpers are handed to the caller only on success. On failure they are deleted
                // below.
                if (createdFeatures != null)
                {
                    createdFeatures.AddRange(tempFeatures);
                    createdFeatures.Add(plane);
                }
                return plane;
            }
            catch
            {
                // Leave no 3D-sketch edit state or half-built helpers behind on a refusal.
                try { _ctx.Skm.AddToDB = false; } catch (Exception e) { _ctx.Log("reset AddToDB after failed three-point plane failed: " + e.Message); }
                // Sketch editing is closed before deletion, because deletion happens outside the
                // sketch.
                try
                {
                    if (_ctx.Skm.ActiveSketch != null)
                    {
                        _ctx.Doc.ClearSelection2(true);
                        SwCom.Call(() => _ctx.Skm.Insert3DSketch(true), "close failed plane-point sketch", _ctx.Log);
                    }
                }
                catch (Exception e) { _ctx.Log("close failed plane-point sketch failed: " + e.Message); }
                // The helper sketch was created but not yet tracked, so the newest feature is
                // checked for it here.
                if (!sketchClosed)
                {
                    try
                    {
                        Feature skf = _ctx.Ext.GetLastFeatureAdded();
                        // It is inserted at the front because DeleteHelpers works from the end.
                        // Features made after the sketch are deleted before it.
                        if (IsNewFeature(skf, "3DProfileFeature", prevName, tempFeatures)) tempFeatures.Insert(0, skf);
                    }
                    catch (Exception e) { _ctx.Log("find failed plane-point sketch failed: " + e.Message); }
                }
                DeleteHelpers(tempFeatures, "failed three-point plane " + helperPrefix);
                // The caller still receives the original exception after cleanup.
                throw;
            }
        }

        /// <summary>
        /// Select the three referenced entities, insert a datum plane, and keep it only when the new
        /// RefPlane carries no fatal error and matches the planner frame; otherwise the plane is
        /// deleted and the attempt is reported as failed.
        /// </summary>
        Feature TryThreeReferencePlane(Frame frame, string route, Func<bool> selectReferences, out string failure)
        {
            // Every refusal returns null with a reason in failure. Only COM faults are caught;
            // other exceptions propagate.
            failure = null;
            Feature plane = null;
            try
            {
                Feature prev = _ctx.Ext.GetLastFeatureAdded();
                string prevName = prev?.Name;
                _ctx.Doc.ClearSelection2(true);
                // A partial selection is cleared before giving up, so nothing carries over to the
                // next attempt.
                if (!selectReferences())
                {
                    _ctx.Doc.ClearSelection2(true);
                    failure = "the three " + route + " could not be selected";
                    return null;
                }
                int selected = -1;
                try { selected = ((SelectionMgr)_ctx.Doc.SelectionManager).GetSelectedObjectCount2(-1); }
                catch (Exception e) { _ctx.Log("selection count read failed: " + e.Message); }
                // All three references use the coincident constraint with zero values.
                var made = SwCom.Call(() => _ctx.Fm.InsertRefPlane(
                    (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident,
                    0.0, (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident,
                    0.0, (int)swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Coincident,
                    0.0), "InsertRefPlane(three " + route + ")", _ctx.Log);
                _ctx.Doc.ClearSelection2(true);
                if (made == null)
                {
                    failure = "InsertRefPlane returned null with " + selected
                              + " selected: " + ReadErrorMessages();
                    return null;
                }
                var feature = made as Feature ?? _ctx.Ext.GetLastFeatureAdded();
                // A result that is not a RefPlane, or has the same name as the previous last
                // feature, means no new plane was made.
                if (feature is null || feature.GetTypeName2() != "RefPlane"
                    || string.Equals(feature.Name, prevName, StringComparison.OrdinalIgnoreCase))
                {
                    failure = "InsertRefPlane added no new RefPlane feature (last feature "
                              + (feature is null ? "null" : feature.GetTypeName2() + " '" + feature.Name + "'") + ")";
                    return null;
                }
                plane = feature;
                bool ignored;
                // A plane with a fatal error is deleted, so a failed route leaves no faulted
                // feature behind.
                int faultCode = feature.GetErrorCode2(out ignored);
                if (FeatureHealth.IsFatal(faultCode, ignored))
                {
                    failure = "the plane carries fatal error code " + faultCode + ": " + ReadErrorMessages();
                    DeleteHelpers(new List<Feature> { plane }, "faulted three-point plane");
                    return null;
                }
                // A plane that misses the plan frame is deleted as well.
                try { VerifyPlaneFrame(plane, frame); }
                catch (SwStepFailure e)
                {
                    failure = e.Message;
                    DeleteHelpers(new List<Feature> { plane }, "unverified three-point plane");
                    return null;
                }
                return plane;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                failure = "COM fault (0x" + e.HResult.ToString("X8") + "): " + e.Message;
                if (plane != null) DeleteHelpers(new List<Feature> { plane }, "faulted three-point plane");
                return null;
            }
        }

        /// <summary>
        /// Feature names are compared case-insensitively against the pre-call last feature and
        /// against every helper already tracked. A null typeName skips the type check.
        /// </summary>
        static bool IsNewFeature(Feature feature, string typeName, string previousName, List<Feature> helpers)
        {
            if (feature is null) return false;
            if (typeName != null && feature.GetTypeName2() != typeName) return false;
            string n = feature.Name;
            if (string.Equals(n, previousName, StringComparison.OrdinalIgnoreCase)) return false;
            foreach (Feature h in helpers)
                if (string.Equals(n, h.Name, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Deletes in reverse order, so later features go before the ones they may depend on. Each
        /// failure is logged and the loop goes on, and a rebuild follows at the end.
        /// </summary>
        void DeleteHelpers(List<Feature> features, string why)
        {
            for (int i = features.Count - 1; i >= 0; i--)
            {
                try
                {
                    _ctx.Doc.ClearSelection2(true);
                    if (features[i].Select2(false, 0)) _ctx.Doc.EditDelete();
                    else _ctx.Log(why + ": helper " + i + " could not be selected for deletion");
                }
                catch (Exception e) { _ctx.Log(why + ": helper " + i + " deletion failed: " + e.Message); }
            }
            try { _ctx.Doc.EditRebuild3(); } catch (Exception e) { _ctx.Log(why + ": rebuild after helper deletion failed: " + e.Message); }
        }

        /// <summary>
        /// Logs and exports how the plane was built. It reports whether the plane normal matches or
        /// reverses the plan z and the in-plane rotation of its x axis. A failed read-back is
        /// noted, never thrown.
        /// </summary>
        void NoteThreePointPlane(Feature plane, Frame frame, string references, string sketchPointFailure)
        {
            string note = "plane built through three points of the plan frame on " + references;
            if (sketchPointFailure != null) note += " (the sketch points were refused: " + sketchPointFailure + ")";
            try
            {
                Frame? made = ReadPlaneFrame(plane);
                if (made.HasValue)
                {
                    note += "; normal " + (PlaneFrames.SameSense(made.Value.Z, frame.Z)
                            ? "along" : "reversed against") + " the plan z; plane x at "
                            + PlaneFrames.InPlaneRotationDeg(frame, made.Value)
                                  .ToString("0.###", CultureInfo.InvariantCulture) + " deg from the plan x";
                }
            }
            catch (Exception e) { note += "; frame read-back failed: " + e.Message; }
            _ctx.Log(note);
            _ctx.Exporter?.RecordNote(note);
        }

        /// <summary>
        /// Only the first of the three message arrays is read. Any failure yields a placeholder
        /// text instead of an exception.
        /// </summary>
        string ReadErrorMessages()
        {
            try
            {
                object a = null, b = null, c = null;
                _ctx.Sw.GetErrorMessages(out a, out b, out c);
                object[] msgs = SwCom.Objs(a);
                if (msgs.Length == 0) return "(no messages)";
                return string.Join(" | ", Array.ConvertAll(msgs, t => t.ToString()));
            }
            catch { return "(unavailable)"; }
        }

        public Frame? ReadPlaneFrame(Feature planeFeature)
        {
            // The plane's transform rows give its x/y/z axes; the translation is its origin in metres.
            var refPlane = planeFeature.GetSpecificFeature2() as IRefPlane;
            // Features that are not reference planes give null.
            if (refPlane == null) return null;
            double[] ct = SwCom.Dbls(refPlane.Transform.ArrayData);
            // Array entries 0–8 give the x, y and z axis rows. Entries 9–11 give the translation
            // in metres, stored here in mm.
            return new Frame
            {
                X = new Vec3(ct[0], ct[1], ct[2]),
                Y = new Vec3(ct[3], ct[4], ct[5]),
                Z = new Vec3(ct[6], ct[7], ct[8]),
                Origin = new Vec3(ct[9] * 1000, ct[10] * 1000, ct[11] * 1000),
            };
        }

        /// <summary>
        /// The normal must be parallel to the plan normal, and the plan origin must lie within 1e-6
        /// mm of the plane.
        /// </summary>
        void VerifyPlaneFrame(Feature feat, Frame expected)
        {
            Frame? pf = ReadPlaneFrame(feat);
            if (pf == null) throw new SwStepFailure("created plane has no IRefPlane");
            if (!PlaneFrames.Parallel(pf.Value.Z, expected.Z))
                throw new SwStepFailure("created plane normal deviates from the plan frame (|cos| "
                                        + PlaneFrames.AbsCos(pf.Value.Z, expected.Z).ToString("R", CultureInfo.InvariantCulture) + ")");
            double off = PlaneFrames.OffsetMm(pf.Value, expected.Origin);
            // Written as a negated <= so that a NaN offset also fails.
            if (!(Math.Abs(off) <= 1e-6))
                throw new SwStepFailure("created plane misses the plan origin by "
                                        + off.ToString("R", CultureInfo.InvariantCulture) + " mm");
        }

        /// <summary>
        /// The sketch frame in model coordinates, re-derived from the live SolidWorks objects: origin
        /// from the sketch local origin, axes from the unit-vector transform rows. This is the
        /// build-time actual frame, never the plan's.
        /// </summary>
        public Frame ReadSketchFrame(ISketch sk)
        {
            // The inverse of model-to-sketch maps sketch coordinates into the model. Its ArrayData
            // holds the 3×3 rotation in entries 0–8, translation in 9–11 and scale in 12.
            MathTransform inv = (MathTransform)((MathTransform)sk.ModelToSketchTransform).Inverse();
            double[] m = SwCom.Dbls(inv.ArrayData);
            // The inverse maps sketch->model; apply it to a vector/point, results in mm.
            Vec3 Apply(double x, double y, double z, bool vectorOnly)
            {
                // For each component j: the sum over i of v_i·m[3i+j], times the scale, plus the
                // translation for points. The result is converted from metres to mm. For example,
                // with an identity rotation and translation (0,0,0.05), the sketch origin maps to
                // (0,0,50) mm.
                double[] o = new double[3];
                double[] v = { x, y, z };
                for (int j = 0; j < 3; j++)
                {
                    double s = 0;
                    for (int i = 0; i < 3; i++) s += v[i] * m[i * 3 + j];
                    o[j] = s * m[12] + (vectorOnly ? 0 : m[9 + j]);
                }
                return new Vec3(o[0] * 1000, o[1] * 1000, o[2] * 1000);
            }
            Vec3 ApplyUnit(double x, double y, double z)
            {
                // Axes use rotation and scale only, with no translation and no mm factor, so they
                // stay unitless direction vectors.
                double[] o = new double[3];
                double[] v = { x, y, z };
                for (int j = 0; j < 3; j++)
                {
                    double s = 0;
                    for (int i = 0; i < 3; i++) s += v[i] * m[i * 3 + j];
                    o[j] = s * m[12];
                }
                return new Vec3(o[0], o[1], o[2]);
            }
            return new Frame
            {
                Origin = Apply(0, 0, 0, false),
                X = ApplyUnit(1, 0, 0),
                Y = ApplyUnit(0, 1, 0),
                Z = ApplyUnit(0, 0, 1),
            };
        }

        public static double Deg2Rad(double deg) { return deg * Math.PI / 180.0; }

        public void SafeRename(Feature feat, string name)
        {
            // A rename failure is logged and the original name stays. Callers must not rely on the
            // new name.
            try { feat.Name = name; }
            catch (Exception e) { _ctx.Log("rename to '" + name + "' failed: " + e.Message); }
        }

        void SafeRenameDimension(Dimension dim, string name)
        {
            // A failed dimension rename is silent, so later lookups by the authored name can miss
            // that dimension.
            try { dim.Name = name; } catch { }
        }

        /// <summary>
        /// Authored §12.1 dimensions. Each is created at its expected value, renamed to the authored
        /// id, recorded as a binding, and queued for its equation when the value is live.
        /// </summary>
        void AddAuthoredDimensions(SketchDefinition def, BuiltSketch b)
        {
            // Each dimension is created, renamed to its authored id and listed as authored.
            // Build's over-constraint recovery never removes authored dimensions. A dimension that
            // cannot be created is noted as lost and skipped.
            foreach (SketchDimension d in def.Dimensions)
            {
                DisplayDimension created = CreateAuthoredDimension(
                    def, b, d, out bool isDiameter);
                if (created == null)
                {
                    b.Notes.Add("authored dimension " + d.Id + " (" + d.Type + ") could not be created; recorded as lost");
                    continue;
                }
                SafeRenameDimension(created.GetDimension2(0), d.Id);
                b.AuthoredDimensionNames.Add(d.Id);
                // Only live values carry equation text. Literal ones are queued with null, and
                // AddBindingEquations skips them.
                string equationText = d.Value.IsLive ? d.Value.Equation.Text : null;
                if (isDiameter)
                {
                    // When the radius was realized on a full circle, the measured value is a
                    // diameter, so the bound expression is converted with DiameterEquation.
                    equationText = RadiusDimension.DiameterEquation(equationText);
                    b.Notes.Add("authored dimension " + d.Id
                                + " realized as a diameter dimension (full-circle AddDimension2); bound at 2x the radius expression");
                }
                b.Bindings.Add(new BindingRecord
                {
                    NodeId = d.Id,
                    Role = "authored_" + d.Type,
                    Status = d.Value.IsLive ? "bound" : "literal",
                    Target = d.Id,
                    EquationText = equationText,
                });
                // Queued for equation binding after the sketch closes.
                _pendingBindings.Add(new PendingBinding { DisplayDimension = created, Name = d.Id, EquationText = equationText });
            }
        }

        DisplayDimension CreateAuthoredDimension(SketchDefinition def, BuiltSketch b, SketchDimension dim,
            out bool isDiameter)
        {
            // Selection order is TargetId, then AId, then BId. An empty list, or any id that
            // cannot be selected, gives no dimension.
            isDiameter = false;
            var ids = new List<string>();
            if (dim.TargetId != null) ids.Add(dim.TargetId);
            if (dim.AId != null) ids.Add(dim.AId);
            if (dim.BId != null) ids.Add(dim.BId);
            if (ids.Count == 0) return null;
            if (!SelectEntities(b, ids.ToArray())) return null;
            const double offsetM = 0.008;
            double tx, ty;
            if (dim.Type == "radius")
            {
                // text sits on the arc a little beyond the expected radius, off the circle itself.
                Tuple<double, double> c = EntityAnchor(def, ids[0]);
                // The text goes at 45° from the center (0.707 ≈ cos 45°), 8 mm beyond the expected
                // radius. With an identity map, a center at (10,0) mm and r = 5 put it at
                // (0.019191, 0.009191) m.
                MappedPoint m = b.Map.Map(c.Item1, c.Item2);
                double rM = dim.Value.Value * MmToM;
                tx = m.U * MmToM + (rM + offsetM) * 0.707;
                ty = m.V * MmToM + (rM + offsetM) * 0.707;
            }
            else
            {
                Tuple<double, double> pa = EntityAnchor(def, ids[0]);
                Tuple<double, double> pb = ids.Count > 1 ? EntityAnchor(def, ids[1]) : pa;
                // Linear and angle text goes 8 mm off the midpoint, along the left normal (-v, u)
                // of the A→B direction. With an identity map, A (0,0) and B (20,0) place it at
                // (0.010, 0.008) m. Coincident anchors fall back to a diagonal offset.
                MappedPoint mid = b.Map.Map((pa.Item1 + pb.Item1) / 2, (pa.Item2 + pb.Item2) / 2);
                MappedPoint dir = b.Map.Map(pb.Item1 - pa.Item1, pb.Item2 - pa.Item2);
                double len = Math.Sqrt(dir.U * dir.U + dir.V * dir.V);
                if (len < 1e-9) { tx = mid.U * MmToM + offsetM; ty = mid.V * MmToM + offsetM; }
                else { tx = mid.U * MmToM + (-dir.V / len * offsetM); ty = mid.V * MmToM + (dir.U / len * offsetM); }
            }
            object added = SwCom.Call(() => _ctx.Doc.AddDimension2(tx, ty, 0), "AddDimension2(" + dim.Id + ")", _ctx.Log);
            if (added == null) return null;
            var dd = (DisplayDimension)added;
            var swDim = dd.GetDimension2(0);
            // The value the dimension measures on creation, in SI units. An empty read counts as
            // 0.
            object gv = swDim.GetSystemValue3((int)swInConfigurationOpts_e.swAllConfiguration, null);
            double measured = gv != null && SwCom.Objs(gv).Length > 0 ? Convert.ToDouble(SwCom.Objs(gv)[0]) : 0.0;
            // The expected SI value: angles go from degrees to radians, lengths from mm to metres.
            double expected = dim.Value.Value * (dim.Type == "angle" ? Math.PI / 180.0 : MmToM);
            // A diameter reading is considered only for a radius dimension that targets a full
            // circle.
            bool diameter = dim.Type == "radius"
                && dim.TargetId != null && def.Entities.Any(x => x.Id == dim.TargetId && x.Type == "circle");
            // A rejected dimension is deleted so it cannot drive the geometry to a wrong value.
            RadiusDimension.MatchResult match = RadiusDimension.Match(expected, measured, diameter);
            if (!match.Accepted)
            {
                DeleteDimension(dd, swDim);
                b.Notes.Add("authored dimension " + dim.Id + " measured " + measured + " m, expected " + expected + " m; removed");
                return null;
            }
            isDiameter = match.IsDiameter;
            return dd;
        }

        /// <summary>
        /// Plan-mm placement anchor: the point itself, the center of an arc or circle, or the
        /// midpoint of a line. Unknown ids and other types fall back to (0,0).
        /// </summary>
        Tuple<double, double> EntityAnchor(SketchDefinition def, string id)
        {
            SketchEntity e = def.Entities.FirstOrDefault(x => x.Id == id);
            if (e == null) return Tuple.Create(0.0, 0.0);
            if (e.Type == "point") return Tuple.Create(e.X.Value, e.Y.Value);
            if (e.Type == "circle" || e.Type == "arc") return PointCoords(def, e.CenterId);
            if (e.Type == "line")
            {
                Tuple<double, double> s = PointCoords(def, e.StartId), f = PointCoords(def, e.EndId);
                return Tuple.Create((s.Item1 + f.Item1) / 2, (s.Item2 + f.Item2) / 2);
            }
            return Tuple.Create(0.0, 0.0);
        }

        void AddBindingEquations(BuiltSketch b, PlanStep step)
        {
            // One pending binding may fail Add2 while others succeed, so record Add2's returned index
            // for each binding separately (never assume index N is binding N).
            var added = new List<Tuple<PendingBinding, Dimension, int, string, double>>();
            // Each bound entry gets an equation on its dimension. Its records are first downgraded
            // to numeric_only and upgraded again only after a successful read-back.
            foreach (PendingBinding p in _pendingBindings)
            {
                if (p.EquationText is null) continue;
                // If the document's angular equation units are not verified as degrees, no
                // equation is written and the binding stays numeric.
                if (!_ctx.AngularEquationsInDegrees)
                {
                    foreach (BindingRecord record in b.Bindings)
                        if (record.Target == p.Name && record.Status == "bound")
                            record.Status = "numeric_only";
                    b.Notes.Add("equation binding kept numeric-only: document angular equation units could not be verified as degrees (" + p.Name + ")");
                    continue;
                }
                foreach (BindingRecord record in b.Bindings)
                    if (record.Target == p.Name && record.Status == "bound")
                        record.Status = "numeric_only";
                Dimension dim = p.DisplayDimension.GetDimension2(0);
                string fullName = dim.FullName;
                string target = EquationText.DimensionTarget(fullName);
                string text = "\"" + target + "\" = ("
                              + p.EquationText + ")";
                // The dimension's value before the equation exists. The equation must reproduce
                // it, so a binding that would move geometry is not accepted.
                double exactSi = dim.SystemValue;
                // Index -1 appends. A negative return means Add2 refused the equation.
                int index = SwCom.Call(() => _ctx.Eq.Add2(-1, text, false), "Eq.Add2(" + target + ")",
                    _ctx.Log);
                if (index >= 0) added.Add(Tuple.Create(p, dim, index, text, exactSi));
                else { b.Bindings.Add(new BindingRecord { NodeId = step.NodeId, Role = "binding_failed", Status = "numeric_only", Target = fullName, EquationText = p.EquationText }); b.Notes.Add("equation binding failed for " + p.Name + " (" + fullName + ")"); }
            }
            // The pending list is consumed here. Entries stay in added only for read-back.
            _pendingBindings.Clear();
            SwCom.Call(() => _ctx.Eq.EvaluateAll(), "EvaluateAll", _ctx.Log);
            bool rebuilt = _ctx.Doc.EditRebuild3();
            bool[] disabled = null;
            string disabledFailure = null;
            // Disabled flags may be unsupported. The reason is kept for the note, and no binding
            // can then verify.
            try { disabled = SwEquationStates.ReadDisabled(_ctx.Eq); }
            catch (NotSupportedException e) { disabledFailure = e.Message; }
            foreach (Tuple<PendingBinding, Dimension, int, string, double> a in added)
            {
                PendingBinding pend = a.Item1;
                Dimension dim = a.Item2;
                int index = a.Item3;
                double read = dim.SystemValue;
                // Verification requires a successful rebuild, an enabled equation at the returned
                // index, identical equation text, and a finite value. The value must be within
                // max(1e-10, 1e-8·|old|) of the old one. For example, 25 mm = 0.025 accepts
                // 0.0250000001 and rejects 0.02501.
                bool verified = rebuilt
                    && disabled != null
                    && index < disabled.Length
                    && !disabled[index]
                    && _ctx.Eq.get_Equation(index) == a.Item4
                    && !double.IsNaN(read)
                    && !double.IsInfinity(read)
                    && Math.Abs(read - a.Item5)
                        <= Math.Max(1e-10, Math.Abs(a.Item5) * 1e-8);
                if (verified)
                {
                    // Verified: records with this target that carry equation text are marked bound
                    // again.
                    foreach (BindingRecord record in b.Bindings)
                        if (record.Target == pend.Name
                            && record.EquationText != null)
                            record.Status = "bound";
                }
                else
                    b.Notes.Add("equation readback unqualified for " + pend.Name + (disabledFailure == null
                        ? " (exact active equation/nominal dimension not retained)" : " (" + disabledFailure + ")"));
                // An equation record is added either way, keyed by the dimension's full name.
                b.Bindings.Add(new BindingRecord { NodeId = step.NodeId, Role = "equation",
                    Status = verified ? "bound" : "numeric_only", Target = dim.FullName, EquationText = pend.EquationText });
            }
        }

        void CreateEntities(SketchDefinition def, BuiltSketch b)
        {
            // Points that exist only as spline fit points get no standalone sketch point.
            var throughOnly = SplineFitPoints.OnlyThrough(def);
            if (throughOnly.Count > 0)
                b.Notes.Add(throughOnly.Count + " spline fit point(s) are drawn by their splines (no standalone point, no pin)");
            foreach (SketchEntity e in def.Entities)
            {
                switch (e.Type)
                {
                    case "point":
                    {
                        if (throughOnly.Contains(e.Id)) break;
                        // Every coordinate is mapped into the actual sketch frame and converted
                        // from mm to metres.
                        MappedPoint m = b.Map.Map(e.X.Value, e.Y.Value);
                        SketchPoint pt = SwCom.Call(() => _ctx.Skm.CreatePoint(m.U * MmToM, m.V * MmToM, 0), "CreatePoint", _ctx.Log);
                        if (pt == null) throw new SwStepFailure("CreatePoint(" + e.Id + ") returned null");
                        // The construction flag of a point cannot be carried over and is only
                        // noted.
                        if (e.Construction) b.Notes.Add("point " + e.Id + " flagged construction in the plan; SolidWorks sketch points carry no construction state");
                        b.Points[e.Id] = pt;
                        break;
                    }
                    case "line":
                    {
                        Tuple<double, double> s = PointCoords(def, e.StartId), f = PointCoords(def, e.EndId);
                        MappedPoint ms = b.Map.Map(s.Item1, s.Item2), mf = b.Map.Map(f.Item1, f.Item2);
                        SketchSegment seg = SwCom.Call(() => _ctx.Skm.CreateLine(ms.U * MmToM, ms.V * MmToM, 0, mf.U * MmToM, mf.V * MmToM, 0), "CreateLine", _ctx.Log);
                        if (seg == null) throw new SwStepFailure("CreateLine(" + e.Id + ") returned null");
                        if (e.Construction) seg.ConstructionGeometry = true;
                        b.Segments[e.Id] = seg;
                        break;
                    }
                    case "arc":
                    {
                        Tuple<double, double> c = PointCoords(def, e.CenterId);
                        double r = e.Radius.Value;
                        // Missing arc angles default to 0° and 90°. For example, center (0,0) and
                        // r = 10 give start (10,0) and end (0,10) in plan mm.
                        double a0 = e.StartAngleDeg == null ? 0 : e.StartAngleDeg.Value;
                        double a1 = e.EndAngleDeg == null ? 90 : e.EndAngleDeg.Value;
                        double[] p0 = { c.Item1 + r * Math.Cos(Deg2Rad(a0)), c.Item2 + r * Math.Sin(Deg2Rad(a0)) };
                        double[] p1 = { c.Item1 + r * Math.Cos(Deg2Rad(a1)), c.Item2 + r * Math.Sin(Deg2Rad(a1)) };
                        MappedPoint mc = b.Map.Map(c.Item1, c.Item2), m0 = b.Map.Map(p0[0], p0[1]), m1 = b.Map.Map(p1[0], p1[1]);
                        // A mirroring frame map reverses the sweep direction, so clockwise is
                        // flipped. -1 requests clockwise and 1 counter-clockwise.
                        bool cw = e.Clockwise == true ^ b.Map.Mirrors;
                        short dir = cw ? (short)-1 : (short)1;
                        SketchSegment arc = SwCom.Call(() => _ctx.Skm.CreateArc(mc.U * MmToM, mc.V * MmToM, 0,
                                                          m0.U * MmToM, m0.V * MmToM, 0, m1.U * MmToM, m1.V * MmToM, 0, dir), "CreateArc", _ctx.Log);
                        if (arc == null) throw new SwStepFailure("CreateArc(" + e.Id + ") returned null");
                        if (e.Construction) arc.ConstructionGeometry = true;
                        b.Segments[e.Id] = arc;
                        break;
                    }
                    case "circle":
                    {
                        Tuple<double, double> c = PointCoords(def, e.CenterId);
                        MappedPoint mc = b.Map.Map(c.Item1, c.Item2);
                        // The radius goes from mm to metres. The center is mapped like any point.
                        SketchSegment circ = SwCom.Call(() => _ctx.Skm.CreateCircleByRadius(mc.U * MmToM, mc.V * MmToM, 0, e.Radius.Value * MmToM), "CreateCircleByRadius", _ctx.Log);
                        if (circ == null) throw new SwStepFailure("CreateCircle(" + e.Id + ") returned null");
                        if (e.Construction) circ.ConstructionGeometry = true;
                        b.Segments[e.Id] = circ;
                        break;
                    }
                    case "spline":
                    {
                        var flat = new List<double>();
                        string[] ids = e.ThroughIds;
                        for (int i = 0; i < ids.Length; i++)
                        {
                            Tuple<double, double> pt = PointCoords(def, ids[i]);
                            MappedPoint m = b.Map.Map(pt.Item1, pt.Item2);
                            flat.Add(m.U * MmToM);
                            flat.Add(m.V * MmToM);
                            flat.Add(0.0);
                        }
                        // A closed spline with at least three fit points gets its first point
                        // repeated at the end, unless the last one already equals it exactly.
                        if (e.Closed == true && flat.Count >= 9)
                        {
                            if (flat[0] != flat[flat.Count - 3] || flat[1] != flat[flat.Count - 2])
                            {
                                flat.Add(flat[0]);
                                flat.Add(flat[1]);
                                flat.Add(flat[2]);
                            }
                        }
                        SketchSegment sp = SwCom.Call(() => _ctx.Skm.CreateSpline(flat.ToArray()), "CreateSpline", _ctx.Log);
                        if (sp == null) throw new SwStepFailure("CreateSpline(" + e.Id + ") returned null");
                        if (e.Construction) sp.ConstructionGeometry = true;
                        b.Segments[e.Id] = sp;
                        // Spline shape follows its fit points numerically and has no equation
                        // binding.
                        b.Bindings.Add(new BindingRecord { NodeId = e.Id, Role = "spline_through_points", Status = "numeric_only", Target = "spline fit points", EquationText = null });
                        break;
                    }
                    case "bezier":
                        b.Segments[e.Id] = CreateBezierCurve(e, def, b);
                        break;
                    default:
                        throw new SwStepFailure("unsupported sketch entity type " + e.Type);
                }
            }
            int splines = def.Entities.Count(x => x.Type == "spline");
            if (splines > 0) b.Notes.Add(splines + " spline(s) created from fit points (numeric_only; no style-spline API)");
        }

        Tuple<double, double> PointCoords(SketchDefinition def, string id)
        {
            // A missing id, a non-point entity, or a point without X or Y is fatal.
            SketchEntity p = def.Entities.FirstOrDefault(x => x.Id == id);
            if (p == null || p.Type != "point" || p.X == null || p.Y == null)
                throw new SwStepFailure("entity " + id + " is not a point with coordinates");
            return Tuple.Create(p.X.Value, p.Y.Value);
        }

        /// <summary>Tie arc/line endpoints and centers to their named points so the figure is one topology.</summary>
        void AddStructuralTies(SketchDefinition def, BuiltSketch b)
        {
            // Only entities that became segments are tied.
            foreach (SketchEntity e in def.Entities)
            {
                SketchSegment seg;
                if (!b.Segments.TryGetValue(e.Id, out seg)) continue;
                if (e.Type == "line" || e.Type == "arc")
                {
                    TieEndpoint(seg, e.StartId, true, b);
                    TieEndpoint(seg, e.EndId, false, b);
                }
                if ((e.Type == "arc" || e.Type == "circle") && e.CenterId != null && b.Points.ContainsKey(e.CenterId))
                {
                    SketchPoint cp = null;
                    // The center is read only when the segment is a SketchArc; otherwise no center
                    // tie is made.
                    if (seg is SketchArc arc) cp = (SketchPoint)arc.GetCenterPoint2();
                    if (cp != null) ApplyPointCoincidence(cp, b.Points[e.CenterId], b, e.Id + " center~" + e.CenterId);
                }
                // Open splines of non-generated sketches get their ends tied. Generated sketches
                // hold splines with sgFIXED instead.
                if (e.Type == "spline" && e.ThroughIds.Length >= 2 && e.Closed != true && !def.Generated)
                    TieSplineEnds(e, seg, b);
                if (e.Type == "bezier")
                {
                    // A Bezier equation spline must expose exactly two points, taken as its start
                    // and end.
                    SketchPoint[] ends = SwCom.Objs(((SketchSpline)seg).GetPoints2())
                        .Cast<SketchPoint>().ToArray();
                    if (ends.Length != 2)
                        throw new SwStepFailure("Bezier curve did not expose two endpoints");
                    string first = e.ThroughIds[0];
                    string last = e.ThroughIds[e.ThroughIds.Length - 1];
                    ApplyPointCoincidence(ends[0], b.Points[first], b, "Bezier start");
                    ApplyPointCoincidence(ends[1], b.Points[last], b, "Bezier end");
                    // Both axes of the Bezier end points are marked held. Pinning skips them,
                    // since the control sketch's dimensions drive them through the equations.
                    foreach (string pointId in new[] { first, last })
                    {
                        b.MarkAxisHeld(pointId, true);
                        b.MarkAxisHeld(pointId, false);
                    }
                }
            }
        }

        /// <summary>Coincide a non-closed spline's named end points with the matching native fit-point sketch points.</summary>
        void TieSplineEnds(SketchEntity e, SketchSegment segment, BuiltSketch b)
        {
            object[] pts = SwCom.Objs(((SketchSpline)segment).GetPoints2());
            // With fewer than two points there is nothing to tie.
            if (pts.Length < 2) return;
            var ends = new[] { (SketchPoint)pts[0], (SketchPoint)pts[pts.Length - 1] };
            foreach (string nameId in new[] { e.ThroughIds[0], e.ThroughIds[e.ThroughIds.Length - 1] })
            {
                SketchPoint target;
                if (!b.Points.TryGetValue(nameId, out target)) continue;
                double[] target3 = Coords(target);
                // Each named end joins whichever spline end is nearer (squared distance), so the
                // spline's direction does not matter. A tie goes to the first end.
                SketchPoint nearest = Dist2(Coords(ends[0]), target3) <= Dist2(Coords(ends[1]), target3) ? ends[0] : ends[1];
                ApplyPointCoincidence(nearest, target, b, e.Id + " end~" + nameId);
            }
        }

        static double[] Coords(SketchPoint point)
        {
            // Native sketch point coordinates, in metres.
            return new[] { ((ISketchPoint)point).X, ((ISketchPoint)point).Y,
                           ((ISketchPoint)point).Z };
        }

        void TieEndpoint(SketchSegment segment, string pointId, bool useStart, BuiltSketch b)
        {
            // A missing id, or a segment that is neither line nor arc, leaves the end untied.
            if (pointId == null || !b.Points.ContainsKey(pointId)) return;
            SketchPoint endPt = null;
            if (segment is SketchArc arc) endPt = useStart ? (SketchPoint)arc.GetStartPoint2() : (SketchPoint)arc.GetEndPoint2();
            else if (segment is SketchLine line) endPt = useStart ? (SketchPoint)line.GetStartPoint2() : (SketchPoint)line.GetEndPoint2();
            if (endPt == null) return;
            ApplyPointCoincidence(endPt, b.Points[pointId], b, (useStart ? "start" : "end") + "~" + pointId);
        }

        void ApplyPointCoincidence(SketchPoint a, SketchPoint c, BuiltSketch b, string what)
        {
            _ctx.Doc.ClearSelection2(true);
            SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            a.Select4(false, selData);
            c.Select4(true, selData);
            // Only successful coincidences are counted. A failure is noted and the build
            // continues.
            try { _ctx.Doc.SketchAddConstraints("sgCOINCIDENT"); b.StructuralTiesApplied++; }
            catch (Exception e) { b.Notes.Add("structural coincidence " + what + " failed: " + e.Message); }
        }

        SketchEntity EntityOf(SketchDefinition def, string id)
        {
            if (id == null) return null;
            return def.Entities.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>Start or end point id shared by two segments, if any.</summary>
        string SharedPointId(SketchDefinition def, SketchEntity a, SketchEntity c)
        {
            // Returns the first start or end id of a that is also an end of c, or null.
            string[] endsA = new[] { a.StartId, a.EndId };
            string[] endsC = new[] { c.StartId, c.EndId };
            foreach (string x in endsA)
                if (x != null && Array.IndexOf(endsC, x) >= 0) return x;
            return null;
        }

        void AddRelations(SketchDefinition def, BuiltSketch b)
        {
            foreach (SketchRelation r in def.Relations)
            {
                // The dictionary lookup runs first, so an unlisted relation type throws
                // KeyNotFoundException before any branch.
                string constraint = RelationConstraints[r.Type];
                if (r.Type == "coincident") { AddCoincident(def, b, r); continue; }
                if (r.Type == "horizontal" || r.Type == "vertical") { AddAxisAlignedRelation(def, b, r, constraint); continue; }
                // Other types select AId, BId and AboutId in that order, skipping nulls, and apply
                // the mapped constraint. Unresolved ids drop the relation with a note.
                if (!SelectEntities(b, r.AId, r.BId, r.AboutId)) { b.Notes.Add("relation " + r.Type + " dropped: unresolved entities"); continue; }
                try { _ctx.Doc.SketchAddConstraints(constraint); b.Notes.Add("relation " + r.Type + " applied"); }
                catch (Exception e) { b.Notes.Add("relation " + r.Type + " dropped: " + e.Message); }
            }
        }

        void AddCoincident(SketchDefinition def, BuiltSketch b, SketchRelation relation)
        {
            SketchEntity ea = EntityOf(def, relation.AId), ec = EntityOf(def, relation.BId);
            if (ea == null || ec == null) { b.Notes.Add("relation coincident dropped: unresolved entities"); return; }
            // Two points get a direct coincidence.
            if (ea.Type == "point" && ec.Type == "point")
            {
                ApplyPointCoincidence(b.Points[ea.Id], b.Points[ec.Id], b, ea.Id + "~" + ec.Id);
                return;
            }
            string shared = SharedPointId(def, ea, ec);
            // Two segments sharing an end id are already tied through that point, so a second
            // coincidence would duplicate it.
            if (ea.Type != "point" && ec.Type != "point" && shared != null)
            {
                b.Notes.Add("relation coincident(" + ea.Id + "," + ec.Id + ") implied by structural tie on " + shared + "; not duplicated");
                return;
            }
            // A point already tied as a start, end or center of the other entity needs no extra
            // coincidence.
            if (ea.Type == "point" && Array.IndexOf(new[] { ec.StartId, ec.EndId, ec.CenterId }, ea.Id) >= 0
                || ec.Type == "point" && Array.IndexOf(new[] { ea.StartId, ea.EndId, ea.CenterId }, ec.Id) >= 0)
            {
                b.Notes.Add("relation coincident(" + ea.Id + "," + ec.Id + ") implied by structural tie; not duplicated");
                return;
            }
            // The remaining case is a point and a segment. The point is joined to the segment's
            // nearer end, not to an interior position.
            SketchPoint pt = ea.Type == "point" ? b.Points[ea.Id] : b.Points[ec.Id];
            SketchEntity other = ea.Type == "point" ? EntityOf(def, relation.BId) : ea;
            SketchSegment seg;
            if (!b.Segments.TryGetValue(other.Id, out seg)) { b.Notes.Add("relation coincident dropped: " + relation.AId + "/" + relation.BId + " unresolved"); return; }
            double[] pc = Coords(pt);
            double da, db;
            SketchPoint ps, pe;
            if (seg is SketchArc sa) { ps = (SketchPoint)sa.GetStartPoint2(); pe = (SketchPoint)sa.GetEndPoint2(); }
            else if (seg is SketchLine sl) { ps = (SketchPoint)sl.GetStartPoint2(); pe = (SketchPoint)sl.GetEndPoint2(); }
            else { b.Notes.Add("relation coincident(" + relation.AId + "," + relation.BId + ") dropped: unsupported segment kind"); return; }
            double[] sp = Coords(ps), ep = Coords(pe);
            da = Dist2(pc, sp);
            db = Dist2(pc, ep);
            // A tie goes to the start point.
            SketchPoint nearest = da <= db ? ps : pe;
            ApplyPointCoincidence(nearest, pt, b, relation.AId + "~" + relation.BId);
        }

        static double Dist2(double[] a, double[] b)
        {
            double s = 0;
            // Squared distance, enough for comparing distances.
            for (int i = 0; i < 3; i++) s += (a[i] - b[i]) * (a[i] - b[i]);
            return s;
        }

        /// <summary>
        /// Horizontal/vertical relations already applied in the current sketch, keyed by relation
        /// type and entity id. A relation is applied only along the axis the line actually has
        /// in the sketch after the frame map; otherwise its coordinate pins hold it.
        /// </summary>
        readonly HashSet<string> _appliedAxisRelations = new HashSet<string>();

        /// <summary>
        /// Applies horizontal and vertical relations along the axis each line actually has after
        /// the frame map. The mapped direction, not the plan name, decides sgHORIZONTAL2D or
        /// sgVERTICAL2D.
        /// </summary>
        void AddAxisAlignedRelation(SketchDefinition def, BuiltSketch b, SketchRelation relation, string constraint)
        {
            var targets = new List<string>();
            bool namedTargets = relation.AId != null || relation.BId != null;
            if (namedTargets)
            {
                if (relation.AId != null) targets.Add(relation.AId);
                if (relation.BId != null) targets.Add(relation.BId);
            }
            else
            {
                // With no named targets, horizontal takes every plan line with |dy| < 1e-9.
                // Vertical takes every other line, and oblique ones are filtered out by ActualAxis
                // further down.
                bool wantHorizontal = relation.Type == "horizontal";
                foreach (SketchEntity e in def.Entities)
                {
                    if (e.Type != "line") continue;
                    Tuple<double, double> s = PointCoords(def, e.StartId), f = PointCoords(def, e.EndId);
                    bool actualHorizontal = Math.Abs(s.Item2 - f.Item2) < 1e-9;
                    if (actualHorizontal == wantHorizontal) targets.Add(e.Id);
                }
            }
            if (targets.Count == 0) { b.Notes.Add("relation " + relation.Type + " dropped: no entities qualify"); return; }
            foreach (string id in targets)
            {
                // Each type:id pair is applied once per build.
                if (!_appliedAxisRelations.Add(relation.Type + ":" + id))
                { b.Notes.Add("relation " + relation.Type + " on " + id + " already applied; duplicate skipped"); continue; }
                SketchSegment seg;
                if (!b.Segments.TryGetValue(id, out seg)) { b.Notes.Add("relation " + relation.Type + " on " + id + " dropped: not a segment"); continue; }
                SketchEntity entity = def.Entities.First(x => x.Id == id);
                if (namedTargets && entity.Type != "line")
                {
                    b.Notes.Add("relation " + relation.Type + " on " + id + " dropped: " +
                                AxisRelationPolicy.NamedTargetSkip(entity.Type, 0, 0, relation.Type));
                    continue;
                }
                // Plan direction is used by the named-target policy.
                Tuple<double, double> s = PointCoords(def, entity.StartId), f = PointCoords(def, entity.EndId);
                string mapSkip = namedTargets
                    ? AxisRelationPolicy.NamedTargetSkip(entity.Type, f.Item1 - s.Item1,
                        f.Item2 - s.Item2, relation.Type)
                    : null;
                if (mapSkip != null)
                {
                    b.Notes.Add("relation " + relation.Type + " on " + id + " not applied: "
                                + mapSkip + "; its coordinate pins hold it");
                    continue;
                }
                MappedPoint ms = b.Map.Map(s.Item1, s.Item2), mf = b.Map.Map(f.Item1, f.Item2);
                // Mapped direction decides the axis. For example, a plan-horizontal line under a
                // 90° rotation becomes vertical in the sketch and gets sgVERTICAL2D.
                string actualAxis = AxisRelationPolicy.ActualAxis(
                    mf.U - ms.U, mf.V - ms.V);
                if (actualAxis == null)
                {
                    // The note says whether the line was oblique in the plan or only became
                    // oblique through the map rotation.
                    bool drawnOblique = AxisRelationPolicy.ActualAxis(
                        f.Item1 - s.Item1, f.Item2 - s.Item2) == null;
                    b.Notes.Add("relation " + relation.Type + " on " + id + " not applied: "
                        + (drawnOblique
                            ? "the line is neither horizontal nor vertical in the plan frame"
                            : "frame map rotated " + b.Map.RotationDeg.ToString("0.######",
                                  CultureInfo.InvariantCulture)
                              + "deg, so the line is oblique in the sketch axes")
                        + "; its coordinate pins hold it");
                    continue;
                }
                string actual = actualAxis == "horizontal"
                    ? "sgHORIZONTAL2D" : "sgVERTICAL2D";
                _ctx.Doc.ClearSelection2(true);
                SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                if (!seg.Select4(false, selData)) { b.Notes.Add("relation " + relation.Type + " on " + id + " dropped: selection failed"); continue; }
                try
                {
                    _ctx.Doc.SketchAddConstraints(actual);
                    b.Notes.Add("relation " + relation.Type + " applied to " + id);
                }
                catch (Exception e) { b.Notes.Add("relation " + relation.Type + " on " + id + " dropped: " + e.Message); }
            }
        }

        bool SelectEntities(BuiltSketch b, params string[] ids)
        {
            // The first non-null id replaces the selection and later ones append. Points are
            // looked up before segments. An unknown id returns false and leaves a partial
            // selection.
            _ctx.Doc.ClearSelection2(true);
            bool first = true;
            foreach (string id in ids)
            {
                if (id == null) continue;
                SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                SketchPoint pt;
                if (b.Points.TryGetValue(id, out pt)) pt.Select4(!first, selData);
                else
                {
                    SketchSegment sg;
                    if (b.Segments.TryGetValue(id, out sg)) sg.Select4(!first, selData);
                    else return false;
                }
                first = false;
            }
            return true;
        }

        /// <summary>
        /// Deterministic helper name from SHA-256 of node, point and axis joined by newlines. It
        /// takes the first 20 lowercase hex characters after "sw_owned_". If the name is already in
        /// names, "_1", "_2" and so on are tried. The chosen name is added to names.
        /// </summary>
        static string OwnedCoordinateHelperName(string node, string point, string axis,
            HashSet<string> names)
        {
            string digest;
            using (SHA256 sha = SHA256.Create())
                digest = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(node + "\n" + point + "\n" + axis)))
                    .Replace("-", "").ToLowerInvariant();
            string first = "sw_owned_" + digest.Substring(0, 20);
            string name = first;
            for (int attempt = 0; !names.Add(name); attempt++)
                name = first + "_" + (attempt + 1).ToString(CultureInfo.InvariantCulture);
            return name;
        }

        static void RequireOwnedCoordinateEquation(IEquationMgr manager, int helperIndex,
            int dimensionIndex, string helperText, string dimensionText,
            double expectedMm)
        {
            // Both indices must lie inside the disabled-state array and both equations must be
            // enabled. The helper must be a global variable with exactly the expected text, and
            // its value must be finite and within 1e-7 of expectedMm.
            bool[] disabled = SwEquationStates.ReadDisabled(manager);
            if (helperIndex < 0 || dimensionIndex < 0 || helperIndex >= disabled.Length
                || dimensionIndex >= disabled.Length)
                throw new SwStepFailure("sw_hole_owned_coordinate_equation_not_adopted");
            double actual = manager.get_Value(helperIndex);
            if (disabled[helperIndex] || disabled[dimensionIndex]
                || !manager.get_GlobalVariable(helperIndex)
                || manager.get_Equation(helperIndex) != helperText
                || manager.get_Equation(dimensionIndex) != dimensionText
                || double.IsNaN(actual) || double.IsInfinity(actual)
                || Math.Abs(actual - expectedMm) > 1e-7)
                throw new SwStepFailure("sw_hole_owned_coordinate_equation_not_adopted");
        }

        static void RequireOwnedCoordinateReadback(double dimensionSi,
            double pointSi, double expectedMm)
        {
            // The dimension holds a magnitude and the point a signed coordinate. An expected -12
            // mm needs a dimension of 0.012 m and a point at -0.012 m, each within 1e-8.
            if (double.IsNaN(dimensionSi) || double.IsInfinity(dimensionSi)
                || double.IsNaN(pointSi) || double.IsInfinity(pointSi)
                || Math.Abs(dimensionSi - Math.Abs(expectedMm) * MmToM) > 1e-8
                || Math.Abs(pointSi - expectedMm * MmToM) > 1e-8)
                throw new SwStepFailure(
                    "sw_hole_owned_coordinate_dimension_mismatch");
        }

        static Driver MappedOwnedCoordinateDriver(FrameMap map, bool xAxis,
            Driver x, Driver y)
        {
            // Picks row (A,B,Tx) for the sketch x axis or (C,D,Ty) for y. The numeric value is
            // coefficientX·x + coefficientY·y + offset.
            double coefficientX = xAxis ? map.A : map.C;
            double coefficientY = xAxis ? map.B : map.D;
            double offset = xAxis ? map.Tx : map.Ty;
            double value = coefficientX * x.Value + coefficientY * y.Value + offset;
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new SwStepFailure(
                    "sw_hole_owned_coordinate_mapping_nonfinite");
            var terms = new List<string>();
            var variables = new HashSet<string>(StringComparer.Ordinal);
            // Literal drivers fold into the offset, and live drivers become equation terms.
            AddCoordinateMappingTerm(coefficientX, x, ref offset, terms, variables);
            AddCoordinateMappingTerm(coefficientY, y, ref offset, terms, variables);
            // No live term remains, so a plain literal driver is returned.
            if (terms.Count == 0)
                return new Driver { Value = value };
            bool identityX = Math.Abs(coefficientX - 1.0) < 1e-12
                && Math.Abs(coefficientY) < 1e-12;
            bool identityY = Math.Abs(coefficientY - 1.0) < 1e-12
                && Math.Abs(coefficientX) < 1e-12;
            // A pure identity on one input with zero translation returns that live driver
            // unchanged, equation included.
            if (identityX && Math.Abs(xAxis ? map.Tx : map.Ty) < 1e-12 && x.IsLive)
                return x;
            if (identityY && Math.Abs(xAxis ? map.Tx : map.Ty) < 1e-12 && y.IsLive)
                return y;
            // Otherwise the folded offset becomes the final term. For example, A=0, B=1, Tx=5 with
            // a live y "H" gives "(H) + (5 mm)" in EquationText.Millimetres form.
            terms.Add("(" + EquationText.Millimetres(offset) + ")");
            return new Driver
            {
                Value = value,
                Equation = new Equation
                {
                    Text = string.Join(" + ", terms),
                    Variables = variables.OrderBy(v => v, StringComparer.Ordinal).ToArray(),
                    Binding = "bound",
                },
            };
        }

        static double OwnedCoordinateInitialValue(Driver driver, double nonzeroStage)
        {
            // A zero value is replaced by the given non-zero stage value; any other value is kept.
            if (driver.Value != 0)
                return driver.Value;
            return nonzeroStage;
        }

        static string OwnedCoordinateMagnitudeEquation(string helper,
            Driver driver)
        {
            // The equation makes the helper the absolute value of the mapped coordinate, since a
            // dimension holds a magnitude.
            string mapped = driver.IsLive
                ? driver.Equation.Text
                : EquationText.Millimetres(driver.Value);
            return "\"" + helper + "\" = abs(" + mapped + ")";
        }

        struct AnchorVertex
        {
            public Vec3 Position;
            public Vertex Vertex;
        }

        static void AddCoordinateMappingTerm(double coefficient, Driver driver,
            ref double offset, List<string> terms, HashSet<string> variables)
        {
            // Coefficients below 1e-12 contribute nothing.
            if (Math.Abs(coefficient) < 1e-12)
                return;
            if (!driver.IsLive)
            {
                offset += coefficient * driver.Value;
                return;
            }
            string text = driver.Equation.Text;
            // A unit coefficient wraps the live text in parentheses only. Others multiply it by
            // the formatted coefficient. The driver's variables are collected.
            terms.Add(Math.Abs(coefficient - 1.0) < 1e-12
                ? "(" + text + ")"
                : "(" + EquationText.Number(coefficient) + " * (" + text + "))");
            foreach (string name in driver.Equation.Variables ?? new string[0])
                variables.Add(name);
        }

        internal static string FormatNative(Vec3 v)
        {
            // Comma-joined round-trip invariant doubles for log lines.
            return string.Join(",", new[] { v.X, v.Y, v.Z }.Select(n =>
                n.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Verify every point of a built sketch against its expected local coordinates and its
        /// expected model position, read in the sketch's current frame.
        /// </summary>
        public void VerifyOwnedHolePositions(BuiltSketch built, Vec3[] modelPoints)
        {
            // The sketch is read from the built feature, and the frame it has now is used.
            if (built.SketchFeature?.GetSpecificFeature2() is not ISketch sketch)
                throw new SwStepFailure("sw_hole_owned_coordinate_sketch_unavailable");
            VerifyOwnedHolePositionsInFrame(built, modelPoints, ReadSketchFrame(sketch));
        }

        void VerifyOwnedHolePositionsInFrame(BuiltSketch built, Vec3[] modelPoints,
            Frame currentFrame)
        {
            SketchDefinition definition = built.Definition;
            FrameMap native = NativeOwnedHoleFrames.Map(
                definition.Frame, currentFrame);
            // One model point is required per entity. Every entity is read as a point with X/Y and
            // looked up in Points.
            if (modelPoints.Length != definition.Entities.Length)
                throw new SwStepFailure("sw_hole_owned_coordinate_count_mismatch");
            for (int i = 0; i < definition.Entities.Length; i++)
            {
                SketchEntity entity = definition.Entities[i];
                MappedPoint local = native.Map(entity.X.Value, entity.Y.Value);
                SketchPoint actual = built.Points[entity.Id];
                double actualU = actual.X;
                double actualV = actual.Y;
                Vec3 actualModel = currentFrame.ToModel(
                    new Vec3(actualU * 1000.0, actualV * 1000.0, 0.0));
                // On any mismatch, the full expected and actual local, model and frame values are
                // logged first. The local check throws before the model check.
                if (double.IsNaN(actualU) || double.IsInfinity(actualU)
                    || double.IsNaN(actualV) || double.IsInfinity(actualV)
                    || Math.Abs(actualU - local.U * MmToM) > 1e-8
                    || Math.Abs(actualV - local.V * MmToM) > 1e-8
                    || actualModel.DistanceTo(modelPoints[i]) > 0.0001)
                {
                    _ctx?.Log?.Invoke(
                        "owned-position-readback point="
                        + entity.Id + " expected_local_mm="
                        + local.U.ToString("R", CultureInfo.InvariantCulture)
                        + "," + local.V.ToString("R", CultureInfo.InvariantCulture)
                        + " actual_local_mm="
                        + (actualU * 1000.0).ToString("R", CultureInfo.InvariantCulture)
                        + ","
                        + (actualV * 1000.0).ToString("R", CultureInfo.InvariantCulture)
                        + " expected_model_mm="
                        + FormatNative(modelPoints[i])
                        + " actual_model_mm=" + FormatNative(actualModel)
                        + " frame_origin_mm="
                        + FormatNative(currentFrame.Origin)
                        + " frame_x=" + FormatNative(currentFrame.X)
                        + " frame_y=" + FormatNative(currentFrame.Y)
                        + " frame_z=" + FormatNative(currentFrame.Z));
                }
                // Local check: each coordinate within 1e-8 m of the mapped plan value.
                if (double.IsNaN(actualU) || double.IsInfinity(actualU)
                    || double.IsNaN(actualV) || double.IsInfinity(actualV)
                    || Math.Abs(actualU - local.U * MmToM) > 1e-8
                    || Math.Abs(actualV - local.V * MmToM) > 1e-8)
                    throw new SwStepFailure("sw_hole_owned_coordinate_point_mismatch");
                // Model check: the read-back model position within 0.0001 mm of the given point.
                if (actualModel.DistanceTo(modelPoints[i]) > 0.0001)
                    throw new SwStepFailure("sw_hole_owned_coordinate_model_position_mismatch");
            }
        }

        int RebuiltStatus(ISketch sk)
        {
            // Reads the constrained status directly; no rebuild is run here.
            return sk.GetConstrainedStatus();
        }

        static HashSet<string> AuthoredDimensionPoints(SketchDefinition def)
        {
            // Collects every id an authored dimension references: points and segments alike.
            // Pinning and fixing treat these as already held.
            var points = new HashSet<string>();
            foreach (SketchDimension d in def.Dimensions)
            {
                if (d.TargetId != null) points.Add(d.TargetId);
                if (d.AId != null) points.Add(d.AId);
                if (d.BId != null) points.Add(d.BId);
            }
            return points;
        }

        void PinPoints(SketchDefinition def, BuiltSketch b, ISketch sk)
        {
            // The anchor is chosen first. A datum coordinate system wins over a fragile face, and
            // with neither the pins measure from the sketch origin.
            if (b.DatumHost?.CoordinateSystem is not null)
            {
                BuildCoordinateSystemAnchor(def, b, sk);
            }
            else if (b.FragileHost)
            {
                TryBuildFaceAnchor(def, b, sk);
            }
            // A spline's fit points are drawn by the spline and carry no independent constraints.
            var throughOnly = SplineFitPoints.OnlyThrough(def);
            foreach (SketchEntity e in def.Entities)
            {
                if (e.Type != "point" || e.X == null || e.Y == null) continue;
                // Bezier start and end points are driven through the control sketch, so they are
                // skipped.
                if (def.Entities.Any(c => c.Type == "bezier"
                        && (c.ThroughIds[0] == e.Id
                            || c.ThroughIds[c.ThroughIds.Length - 1] == e.Id))) continue;
                if (throughOnly.Contains(e.Id)) continue;
                // Pinning stops as soon as the sketch is fully constrained. Each point gets x,
                // then y.
                if (RebuiltStatus(sk) == (int)swConstrainedStatus_e.swFullyConstrained)
                    break;
                TryPinAxis(def, b, e, true, sk);
                TryPinAxis(def, b, e, false, sk);
            }
        }

        /// <summary>
        /// A generated sketch has no literal coordinates. Its points, splines, and circles are pinned
        /// with sgFIXED, which defines each entity completely and adds no dimension; the authored
        /// relations and dimensions alongside them carry the real constraint system.
        /// </summary>
        void FixGeneratedGeometry(SketchDefinition def, BuiltSketch b)
        {
            // Builds a list of selectors. Points and circles named by authored dimensions are
            // skipped, while every spline is included. Each selector takes the append flag and
            // reports success, though point selectors always report true.
            var authoredPoints = AuthoredDimensionPoints(def);
            var pending = new List<Func<bool, bool>>();
            int points = 0, splineThroughPoints = 0, splines = 0, circles = 0;
            var selMgr = (SelectionMgr)_ctx.Doc.SelectionManager;
            foreach (var p in b.Points)
            {
                if (authoredPoints.Contains(p.Key)) continue;
                var point = p.Value;
                pending.Add(append =>
                {
                    point.Select4(append, (SelectData)selMgr.CreateSelectData());
                    return true;
                });
                points++;
            }
            // A spline's fit points are constrained through the spline they shape (sgFIXED over the
            // whole entity) rather than as standalone points.
            foreach (SketchEntity entity in def.Entities)
            {
                if (!b.Segments.TryGetValue(entity.Id, out SketchSegment segment)) continue;
                if (entity.Type == "circle" && !authoredPoints.Contains(entity.Id))
                {
                    pending.Add(append => segment.Select4(append, (SelectData)selMgr.CreateSelectData()));
                    circles++;
                }
                else if (entity.Type == "spline")
                {
                    pending.Add(append => segment.Select4(append, (SelectData)selMgr.CreateSelectData()));
                    splines++; splineThroughPoints += entity.ThroughIds.Length;
                }
            }
            if (pending.Count == 0) return;
            _ctx.Doc.ClearSelection2(true);
            // Bulk attempt: select all items with append after the first. The watchdog beats every
            // 256 selections.
            bool appended = true;
            for (int i = 0; i < pending.Count; i++)
            {
                if (i % 256 == 0) SwWatchdog.BeatCurrent(
                    "select generated geometry " + i + "/" + pending.Count);
                appended &= pending[i](i > 0);
            }
            int selected = -1;
            try
            {
                selected = ((SelectionMgr)_ctx.Doc.SelectionManager).GetSelectedObjectCount2(-1);
            }
            catch { }
            int failures = 0;
            string scope;
            // One sgFIXED covers everything only if each selector succeeded, the selection count
            // equals the item count, and the fix applied. Otherwise each item is selected and
            // fixed alone.
            if (appended && selected == pending.Count && TryFixSelection())
                scope = "one sgFIXED over " + pending.Count + " selected item(s)";
            else
            {
                // A refused bulk fix is retried one item at a time.
                scope = "one sgFIXED per item (the bulk selection held " + selected + " of "
                        + pending.Count + ")";
                for (int i = 0; i < pending.Count; i++)
                {
                    // The per-item path beats the watchdog every 64 items and counts failures for
                    // the note.
                    if (i % 64 == 0) SwWatchdog.BeatCurrent(
                        "fix generated geometry " + i + "/" + pending.Count);
                    _ctx.Doc.ClearSelection2(true);
                    if (!pending[i](false) || !TryFixSelection()) failures++;
                }
            }
            _ctx.Doc.ClearSelection2(true);
            b.Notes.Add("generated geometry fixed: " + points + " point(s), " + splines
                         + " spline(s) through " + splineThroughPoints + " fit point(s), " + circles
                         + " circle(s) sgFIXED (generated pins, no dimensions) by " + scope
                         + (failures > 0 ? "; " + failures + " fix(es) failed" : ""));
        }

        bool TryFixSelection()
        {
            try
            {
                // A refused constraint is logged and returns false instead of throwing.
                _ctx.Doc.SketchAddConstraints("sgFIXED");
                return true;
            }
            catch (Exception e)
            {
                _ctx.Log("sgFIXED on a generated sketch selection failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fix every point of a zero-relation, zero-dimension, point-only sketch whose coordinates are
        /// literal. Returns false when the sketch is not of that kind.
        /// </summary>
        bool FixLiteralPointOnlySketch(SketchDefinition def, BuiltSketch b, ISketch sk)
        {
            // Sketches hosted on a coordinate system go through PinPoints, so they keep their
            // anchor.
            if (b.DatumHost?.CoordinateSystem is not null)
                return false;
            // Applies only when there is at least one entity, no relations, no dimensions, and
            // every entity is a point with literal X and Y.
            if (def.Entities.Length == 0 || def.Relations.Length != 0 || def.Dimensions.Length != 0)
                return false;
            foreach (SketchEntity e in def.Entities)
            {
                if (e.Type != "point" || e.X == null || e.Y == null || e.X.Equation != null || e.Y.Equation != null)
                    return false;
            }
            foreach (SketchEntity e in def.Entities)
            {
                _ctx.Doc.ClearSelection2(true);
                SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                // Each point is fixed alone. A point that cannot be selected is fatal.
                if (!b.Points[e.Id].Select4(false, selData))
                    throw new SwStepFailure("literal sketch point " + e.Id + " could not be selected for fixing");
                _ctx.Doc.SketchAddConstraints("sgFIXED");
                b.Notes.Add("point " + e.Id + " sgFIXED (literal point-only sketch)");
            }
            int status = RebuiltStatus(sk);
            // After fixing, the sketch must be fully constrained or the step fails.
            if (status != (int)swConstrainedStatus_e.swFullyConstrained)
                throw new SwStepFailure("literal point-only sketch did not fully constrain after fixing (status " + status + ")");
            return true;
        }

        /// <summary>
        /// Pin one coordinate of a point: a driving dimension from the origin, the face anchor, or a
        /// displaced zero anchor; a zero literal coordinate is pinned by an alignment relation instead.
        /// Nothing is done once the sketch is fully constrained.
        /// </summary>
        void TryPinAxis(SketchDefinition def, BuiltSketch b, SketchEntity e, bool xAxis, ISketch sk)
        {
            // Returns at once when the sketch is already fully constrained.
            if (RebuiltStatus(sk) == (int)swConstrainedStatus_e.swFullyConstrained)
                return;
            // m is the point in sketch mm, measured from the sketch origin.
            MappedPoint m = b.Map.Map(e.X.Value, e.Y.Value);
            bool anchored = b.FaceAnchor != null;
            double origin = xAxis ? m.U : m.V;
            // Coordinate of this point relative to the anchor, from the frame map's linear part
            // plus the anchor's offset from the plan origin.
            double offsetLocal = xAxis
                ? b.Map.A * e.X.Value + b.Map.B * e.Y.Value
                : b.Map.C * e.X.Value + b.Map.D * e.Y.Value;
            // Anchored pins measure from the anchor: the linear part of the map plus the anchor's
            // offset, leaving out the map translation. For example, with a 90° map (A=0, B=-1) and
            // plan (5,3), the x value is -3, or -1 with AnchorOffsetU = 2.
            double originOffset = xAxis ? b.AnchorOffsetU : b.AnchorOffsetV;
            if (anchored) offsetLocal += originOffset;
            // Pin relative to the anchor rather than the sketch origin when one exists.
            double value = anchored ? offsetLocal : origin;
            // Live coordinates get equation text relative to the anchor or to the sketch origin.
            // Literal ones get null.
            string eq = anchored
                ? EquationText.Relative(b.Map, xAxis, e.X, e.Y)
                : EquationText.Combine(b.Map, xAxis, e.X, e.Y);
            // The anchor offset is added to the equation as well, so value and equation agree.
            if (anchored && eq != null && Math.Abs(originOffset) > 1e-12)
                eq = "((" + eq + ") + " + EquationText.Millimetres(originOffset) + ")";
            SketchPoint displacedAnchor = null;
            // A zero distance cannot be a driving dimension. A live zero uses a displaced helper
            // point, and its shift is added to both value and equation. A literal zero uses an
            // alignment relation, and if that fails the axis stays unpinned.
            if (Math.Abs(value) < 1e-9)
            {
                if (eq != null)
                {
                    displacedAnchor = CreateZeroPinAnchor(b, e, xAxis, m,
                        out double shift);
                    value += shift;
                    eq = "((" + eq + ") + "
                         + EquationText.Number(shift) + ")";
                }
                else if (PinByOriginRelation(b, e, xAxis))
                {
                    b.MarkAxisHeld(e.Id, xAxis);
                    return;
                }
                else
                    return;
            }
            // A null dimension means the coordinate was already held, deferred or refused;
            // CreateOriginDimension has noted which.
            DisplayDimension dd = CreateOriginDimension(b, e, xAxis, m, sk,
                displacedAnchor);
            if (dd == null) return;
            // Pin names are "<id>_x" or "<id>_y". Bezier coefficients, release and partial-pin
            // replacement find pins by these names.
            string name = e.Id + (xAxis ? "_x" : "_y");
            SafeRenameDimension(dd.GetDimension2(0), name);
            b.GeneratedPinNames.Add(name);
            b.GeneratedPinOrder.Add(name);
            b.GeneratedPinPoint[name] = e.Id;
            b.GeneratedPinDisplays[name] = dd;
            b.MarkAxisHeld(e.Id, xAxis);
            double signedValue = value;
            // A negative coordinate is measured as a distance, so its equation is wrapped in abs.
            if (eq != null && signedValue < 0)
                eq = "(abs((" + eq + ")))";
            b.Bindings.Add(new BindingRecord { NodeId = e.Id, Role = (xAxis ? "pin_x" : "pin_y"), Status = eq != null ? "bound" : "literal", Target = name, EquationText = eq });
            _pendingBindings.Add(new PendingBinding { DisplayDimension = dd, Name = name, EquationText = eq });
        }

        /// <summary>
        /// A live coordinate that is currently zero still needs a real driving dimension. Place a
        /// helper point 10 mm below the smallest coordinate on that axis and pin the dimension
        /// against it; the returned shift is the helper's offset in millimetres.
        /// </summary>
        SketchPoint CreateZeroPinAnchor(BuiltSketch b, SketchEntity entity, bool xAxis,
            MappedPoint mapped, out double shiftMm)
        {
            // The helper goes 10 mm below the smallest coordinate on this axis among all points
            // and the anchor, and sits at the anchor's (or origin's) other coordinate.
            double anchorU = b.FaceAnchor != null ? b.FaceAnchor.X : 0.0;
            double anchorV = b.FaceAnchor != null ? b.FaceAnchor.Y : 0.0;
            double minimum = b.Points.Values.Select(point =>
                xAxis ? point.X : point.Y).Concat(new[] { xAxis ? anchorU : anchorV })
                .Min() - 0.01;
            double x = xAxis ? minimum : anchorU;
            double y = xAxis ? anchorV : minimum;
            // AddToDB is forced on just for creation, then the prior value is restored.
            bool previous = _ctx.Skm.AddToDB;
            SketchPoint anchor;
            try
            {
                _ctx.Skm.AddToDB = true;
                anchor = _ctx.Skm.CreatePoint(x, y, 0);
            }
            finally { _ctx.Skm.AddToDB = previous; }
            if (anchor == null) throw new SwStepFailure("zero-live coordinate anchor could not be created");
            _ctx.Doc.ClearSelection2(true);
            SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            if (!anchor.Select4(false, selData))
                throw new SwStepFailure("zero-live coordinate anchor could not be selected");
            if (b.FaceAnchor == null)
            {
                // Unanchored: fix the helper in place; its offset from the sketch origin is the shift.
                if (!TryFixSelection())
                    throw new SwStepFailure("zero-live local coordinate anchor could not be fixed");
                // Unanchored: the helper is fixed in place, and the shift is its distance from the
                // origin in mm. With a smallest x of 0.005 m, the helper lands at -0.01 m and the
                // shift is 10 mm. A point at x = 0 then gets a 10 mm dimension.
                shiftMm = -(xAxis ? x : y) / MmToM;
            }
            else
            {
                // Anchored: align the helper with the face anchor on the other axis and hold its
                // offset along this axis with a driving dimension.
                if (!b.FaceAnchor.Select4(true, selData))
                    throw new SwStepFailure("tracked zero-live anchor could not select its face reference");
                // Anchored: the helper is first aligned with the face anchor on the other axis, so
                // only its offset along this axis stays free.
                _ctx.Doc.SketchAddConstraints(ResidualFixPolicy.PointAlignmentConstraint(!xAxis));
                _ctx.Doc.ClearSelection2(true);
                anchor.Select4(false, selData);
                b.FaceAnchor.Select4(true, selData);
                object dimObj = xAxis
                    ? _ctx.Doc.AddHorizontalDimension2(x, y - 0.008, 0.0)
                    : _ctx.Doc.AddVerticalDimension2(x - 0.008, y, 0.0);
                if (dimObj == null)
                    throw new SwStepFailure("tracked zero-live anchor offset dimension was refused");
                Dimension offsetDim = ((DisplayDimension)dimObj).GetDimension2(0);
                // The shift is the anchor's distance to the helper in mm. The dimension must
                // arrive driving and equal that distance within 1e-9 m, or the step fails.
                shiftMm = ((xAxis ? anchorU : anchorV) - minimum) / MmToM;
                if (offsetDim.DrivenState
                        != (int)swDimensionDrivenState_e.swDimensionDriving
                    || Math.Abs(offsetDim.SystemValue - shiftMm * MmToM) > 1e-9)
                    throw new SwStepFailure(
                        "tracked zero-live anchor did not retain its exact constant offset");
                // Named "<id>_x_zero_anchor" or "<id>_y_zero_anchor". The name is not registered
                // as a generated pin.
                SafeRenameDimension(offsetDim, entity.Id
                                 + (xAxis ? "_x_zero_anchor" : "_y_zero_anchor"));
            }
            _ctx.Doc.ClearSelection2(true);
            b.Notes.Add("point " + entity.Id + (xAxis ? " x" : " y")
                        + " zero-valued live coordinate uses displaced "
                        + (b.FaceAnchor == null ? "local" : "face-tracking")
                        + " anchor at exact offset " + shiftMm.ToString() + " mm");
            return anchor;
        }

        /// <summary>
        /// Pin one coordinate of a point by an alignment relation with the face anchor or the sketch
        /// origin. The relation must land on the point; if it moves other points it is taken back.
        /// </summary>
        bool PinByOriginRelation(BuiltSketch b, SketchEntity e, bool xAxis)
        {
            _ctx.Doc.ClearSelection2(true);
            SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            // The point is selected first, then the face anchor or the sketch origin is appended.
            // The origin is tried as an external sketch point and then as a plain sketch point.
            b.Points[e.Id].Select4(false, selData);
            if (b.FaceAnchor != null)
                b.FaceAnchor.Select4(true, selData);
            else if (!_ctx.Ext.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, true, 0, null, 0)
                     && !_ctx.Ext.SelectByID2("Point1@Origin", "SKETCHPOINT", 0, 0, 0, true, 0, null, 0))
            {
                b.Notes.Add("origin point could not be selected for alignment pin of " + e.Id);
                return false;
            }
            try
            {
                ISketch sketch = b.Points[e.Id].GetSketch();
                // Relation signatures and point positions taken before the relation is added.
                // Comparing them afterwards shows what it added and what it moved.
                HashSet<string> before = RelationSignatures(sketch);
                var positionsBefore = PointPositions(b);
                _ctx.Doc.SketchAddConstraints(ResidualFixPolicy.PointAlignmentConstraint(xAxis));
                HashSet<string> added = RelationSignatures(sketch);
                added.ExceptWith(before);
                // At least one new relation must involve this point. Otherwise the axis is left
                // unheld and false is returned.
                if (!ResidualFixPolicy.AlignmentHoldsAxis(added, PointRef(b.Points[e.Id])))
                {
                    b.Notes.Add("origin alignment relation for " + e.Id + (xAxis ? " x" : " y")
                                + " did not appear on the point (" + added.Count
                                + " new relation(s) elsewhere); axis left unheld");
                    return false;
                }
                // If other points moved, the sketch already fixed this coordinate. The relation is
                // taken back, centered arcs get radius pins, and true is returned so the caller
                // marks the axis held.
                List<string> secondaryMoved = ResidualFixPolicy.MovedPoints(positionsBefore, PointPositions(b));
                if (secondaryMoved.Count > 0)
                {
                    UndoMovingAlignment(sketch, before, added, b, positionsBefore, secondaryMoved,
                        e.Id + (xAxis ? " x" : " y"));
                    PinArcRadiiAt(b, e.Id);
                    return true;
                }
                b.Notes.Add("point " + e.Id + (xAxis ? " x" : " y") + " pinned by "
                            + (b.FaceAnchor != null ? "face anchor" : "origin") + " alignment relation");
                return true;
            }
            catch (SwStepFailure)
            {
                // Step failures, such as an undo that cannot be completed, propagate. Other errors
                // are only noted.
                throw;
            }
            catch (Exception e2)
            {
                b.Notes.Add("origin alignment relation for " + e.Id + " failed: " + e2.Message);
                return false;
            }
        }

        /// <summary>
        /// After a point-alignment pin moved points, pin the radii of every arc centered on the
        /// pinned point that has no authored radius, so its endpoints cannot slide.
        /// </summary>
        void PinArcRadiiAt(BuiltSketch b, string centerId)
        {
            SketchDefinition def = b.Definition;
            var authored = AuthoredDimensionPoints(def);
            // Only arcs centered on this point with no authored dimension of their own get a
            // radius pin.
            PinRadii(b, def.Entities.Where(x => x.Type == "arc" && x.CenterId == centerId && !authored.Contains(x.Id)));
        }

        /// <summary>
        /// Pin the radii of a datum-tracked sketch's arcs and circles that have a center point and
        /// no authored radius, before the sketch closes.
        /// </summary>
        void PinTrackingSketchRadii(BuiltSketch b)
        {
            SketchDefinition def = b.Definition;
            var authored = AuthoredDimensionPoints(def);
            // Arcs and circles whose center point exists and that carry no authored dimension get
            // a radius pin.
            PinRadii(b, def.Entities.Where(x => (x.Type == "arc" || x.Type == "circle")
                    && x.CenterId != null && b.Points.ContainsKey(x.CenterId)
                    && !authored.Contains(x.Id)));
        }

        void PinRadii(BuiltSketch b, IEnumerable<SketchEntity> arcs)
        {
            // Each segment is selected and a radius dimension is added with its text at 45°, 8 mm
            // past the radius.
            foreach (SketchEntity arc in arcs.ToList())
            {
                string cid = arc.CenterId;
                SketchSegment seg;
                if (!b.Segments.TryGetValue(arc.Id, out seg)) continue;
                SketchPoint center = b.Points[cid];
                double r = arc.Radius.Value * MmToM;
                _ctx.Doc.ClearSelection2(true);
                if (!seg.Select4(false, (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData()))
                    continue;
                object dimObj2 = SwCom.Call(() => _ctx.Doc.AddDimension2(
                        center.X + (r + 0.008) * 0.707, center.Y + (r + 0.008) * 0.707, 0.0),
                    "AddDimension2(" + arc.Id + " radius pin)", _ctx.Log);
                _ctx.Doc.ClearSelection2(true);
                if (dimObj2 == null) { b.Notes.Add("radius pin for arc " + arc.Id + " not created"); continue; }
                DisplayDimension dd = (DisplayDimension)dimObj2;
                Dimension added = dd.GetDimension2(0);
                // A dimension that arrives driven means the radius is already held, so it is
                // deleted.
                if (added.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriving)
                {
                    DeleteDimension(dd, added);
                    b.Notes.Add("radius pin for arc " + arc.Id + " arrived driven; removed (already constrained)");
                    continue;
                }
                // Registered as "<arc>_r" and mapped to the center point id. A live radius is
                // recorded as numeric_only because no equation is written for it.
                string name = arc.Id + "_r";
                SafeRenameDimension(added, name);
                b.GeneratedPinNames.Add(name);
                b.GeneratedPinOrder.Add(name);
                b.GeneratedPinPoint[name] = cid;
                b.GeneratedPinDisplays[name] = dd;
                b.Bindings.Add(new BindingRecord { NodeId = arc.Id, Role = "pin_radius", Status = arc.Radius.IsLive ? "numeric_only" : "literal", Target = name, EquationText = null });
                b.Notes.Add("arc " + arc.Id + " pinned by its radius");
            }
        }

        static Dictionary<string, double[]> PointPositions(BuiltSketch b)
        {
            // Snapshot of every point's X/Y in metres, keyed ordinally by id.
            var positions = new Dictionary<string, double[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, SketchPoint> pair in b.Points)
                positions[pair.Key] = new[] { pair.Value.X, pair.Value.Y };
            return positions;
        }

        /// <summary>
        /// Take back an alignment pin that moved points the sketch had already determined: undo it
        /// once; if relations or displaced points remain, delete the pin's own relations by signature
        /// and put the moved points back at their captured coordinates. Fails if anything remains.
        /// </summary>
        void UndoMovingAlignment(ISketch sketch, HashSet<string> before, HashSet<string> added,
            BuiltSketch b, Dictionary<string, double[]> positionsBefore, List<string> moved, string what)
        {
            // Move distances are recorded before the undo, in mm, for the note or the failure.
            var movedDetail = moved.Select(id =>
            {
                double dx = b.Points[id].X - positionsBefore[id][0];
                double dy = b.Points[id].Y - positionsBefore[id][1];
                return id + " " + (Math.Sqrt(dx * dx + dy * dy) * 1000).ToString("0.######") + " mm";
            }).ToList();
            string resolved = "undone";
            _ctx.Doc.ClearSelection2(true);
            // A single undo step is tried first.
            SwCom.Call(() => _ctx.Doc.EditUndo2(1), "EditUndo2(alignment pin)", _ctx.Log);
            HashSet<string> after = RelationSignatures(sketch);
            // after holds the pin relations that survived the undo. restored tells whether the
            // whole relation set matches the earlier one.
            after.IntersectWith(added);
            bool restored = RelationSignatures(sketch).SetEquals(before);
            var stillMoved = ResidualFixPolicy.MovedPoints(positionsBefore, PointPositions(b));
            // Fallback: delete any relation whose signature the pin added, then put each moved
            // point back with SetCoords.
            if (after.Count > 0 || stillMoved.Count > 0)
            {
                // The undo refused or left residue: delete the pin's own relations by signature
                // and put the displaced points back by explicit coordinates.
                resolved = "deleted and restored";
                var manager = sketch.RelationManager;
                foreach (ISketchRelation rel in SwCom.Objs(manager.GetRelations(0))
                    .OfType<ISketchRelation>())
                    if (added.Contains(RelationSignature(rel)))
                        SwCom.Call(() => manager.DeleteRelation((global::SolidWorks.Interop.sldworks.SketchRelation)rel),
                            "RelationManager.DeleteRelation(alignment pin)", _ctx.Log);
                foreach (string id in moved)
                    b.Points[id].SetCoords(positionsBefore[id][0], positionsBefore[id][1], 0.0);
                after = RelationSignatures(sketch);
                after.IntersectWith(added);
                restored = RelationSignatures(sketch).SetEquals(before);
            }
            stillMoved = ResidualFixPolicy.MovedPoints(positionsBefore, PointPositions(b));
            // Any leftover pin relation or displaced point is fatal.
            if (after.Count > 0 || stillMoved.Count > 0)
                throw new SwStepFailure(
                    "origin alignment pin of " + what + " moved " + string.Join(", ", movedDetail)
                    + " and could not be taken back (" + after.Count + " relation(s) left, "
                    + stillMoved.Count + " point(s) still displaced)");
            b.Notes.Add("origin alignment pin of " + what + " moved " + string.Join(", ", movedDetail)
                        + " (the sketch already fixes that coordinate); " + resolved
                        + (restored ? "" : " (the sketch's other relations changed with it)"));
        }

        DisplayDimension CreateOriginDimension(BuiltSketch b, SketchEntity e, bool xAxis,
            MappedPoint mapped, ISketch sk, SketchPoint displacedAnchor = null)
        {
            _ctx.Doc.ClearSelection2(true);
            SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            // The point is selected first. The displaced helper, the face anchor, or the sketch
            // origin is appended in that order of preference. If the origin cannot be selected, no
            // dimension is made.
            b.Points[e.Id].Select4(false, selData);
            if (displacedAnchor != null) displacedAnchor.Select4(true, selData);
            else if (b.FaceAnchor != null) b.FaceAnchor.Select4(true, selData);
            else if (!_ctx.Ext.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, true, 0, null, 0)
                     && !_ctx.Ext.SelectByID2("Point1@Origin", "SKETCHPOINT", 0, 0, 0, true, 0, null, 0))
                return null;
            // Dimension text placement, 8 mm off the point.
            double margin = 0.008;
            // Text goes halfway along the measured axis and 8 mm off the point's other coordinate.
            // An x pin on (20,10) mm sits at (0.010, 0.002) m.
            double tx, ty;
            if (xAxis) { tx = (mapped.U * MmToM) * 0.5; ty = mapped.V * MmToM - margin; }
            else { tx = mapped.U * MmToM - margin; ty = (mapped.V * MmToM) * 0.5; }
            object added = null;
            bool threw = false;
            // Status before the dimension shows whether a later conflict was caused by this pin.
            int statusBefore = RebuiltStatus(sk);
            try
            {
                added = xAxis ? _ctx.Doc.AddHorizontalDimension2(tx, ty, 0)
                              : _ctx.Doc.AddVerticalDimension2(tx, ty, 0);
            }
            catch (Exception ex)
            {
                // A throw is recorded and handled like a missing dimension below.
                threw = true;
                b.Notes.Add("pin dimension for " + e.Id + (xAxis ? "_x" : "_y") + " threw: " + ex.Message);
            }
            if (added == null)
            {
                // The policy decides whether a missing dimension, with or without a throw, means
                // the coordinate is already held.
                if (!ResidualFixPolicy.MissingDimensionHoldsPoint(threw)) return null;
                b.Notes.Add("pin dimension for " + e.Id + (xAxis ? "_x" : "_y")
                                 + " not created (coordinate already constrained)");
                b.MarkAxisHeld(e.Id, xAxis);
                return null;
            }
            var dd = (DisplayDimension)added;
            Dimension d = dd.GetDimension2(0);
            if (d.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriving)
            {
                // The coordinate is already held; the driven dimension is removed.
                DeleteDimension(dd, d);
                b.Notes.Add("pin dimension for " + e.Id + (xAxis ? "_x" : "_y")
                                + " arrived driven; removed (already constrained)");
                b.MarkAxisHeld(e.Id, xAxis);
                return null;
            }
            int statusAfter = RebuiltStatus(sk);
            // A dimension that breaks the solve is deleted. If the sketch was already in conflict,
            // the pin goes to _deferredPins for a retry after recovery. Either way the axis is
            // marked held for now.
            if (statusAfter == (int)swConstrainedStatus_e.swOverConstrained
                || statusAfter == (int)swConstrainedStatus_e.swNoSolution
                || statusAfter == (int)swConstrainedStatus_e.swInvalidSolution)
            {
                // A duplicate coordinate authority is removed; when the conflict predates this
                // pin, the pin is deferred and retried after recovery.
                DeleteDimension(dd, d);
                if (statusBefore == (int)swConstrainedStatus_e.swOverConstrained
                    || statusBefore == (int)swConstrainedStatus_e.swNoSolution
                    || statusBefore == (int)swConstrainedStatus_e.swInvalidSolution)
                {
                    _deferredPins.Add(Tuple.Create(e, xAxis));
                    b.Notes.Add("pin dimension for " + e.Id + (xAxis ? "_x" : "_y")
                                + " deferred while an earlier constraint conflict remains");
                }
                else
                    b.Notes.Add("pin dimension for " + e.Id + (xAxis ? "_x" : "_y")
                                + " over-constrained the sketch; removed");
                b.MarkAxisHeld(e.Id, xAxis);
                return null;
            }
            return dd;
        }

        void RestoreDeferredPins(SketchDefinition def, BuiltSketch b,
            Feature feat, ISketch sk)
        {
            // Runs only with deferred pins and an under-constrained status after close. Otherwise
            // the queue is left as it is.
            if (_deferredPins.Count == 0 || b.ConstrainedStatus
                != (int)swConstrainedStatus_e.swUnderConstrained) return;
            Tuple<SketchEntity, bool>[] retry = _deferredPins.ToArray();
            _deferredPins.Clear();
            _ctx.Doc.ClearSelection2(true);
            // The closed sketch is selected and reopened with InsertSketch, because pins can only
            // be added while editing.
            if (!feat.Select2(false, 0))
                throw new SwStepFailure("recovered sketch could not be selected to finish coordinate pinning");
            try
            {
                _ctx.Skm.InsertSketch(true);
                if (_ctx.Skm.ActiveSketch is null)
                    throw new SwStepFailure("recovered sketch did not open to finish coordinate pinning");
                foreach (Tuple<SketchEntity, bool> pin in retry)
                {
                    if (RebuiltStatus(sk) == (int)swConstrainedStatus_e.swFullyConstrained) break;
                    // The held mark set at deferral is cleared first, so the retry is not skipped
                    // as already held.
                    b.ClearAxisHeld(pin.Item1.Id, pin.Item2);
                    TryPinAxis(def, b, pin.Item1, pin.Item2, sk);
                }
            }
            finally
            {
                _ctx.Doc.ClearSelection2(true);
                // The sketch is closed again even after a failure, then rebuilt to refresh the
                // status.
                if (_ctx.Skm.ActiveSketch != null) _ctx.Skm.InsertSketch(true);
            }
            _ctx.Doc.EditRebuild3();
            b.ConstrainedStatus = sk.GetConstrainedStatus();
            b.Notes.Add("retried " + retry.Length + " deferred coordinate pins after constraint recovery; status now " + b.ConstrainedStatus);
        }

        void DeleteDimension(DisplayDimension display, Dimension dimension)
        {
            // The dimension argument is not used. Passing no feature makes RemoveDimension test
            // presence by reselection.
            RemoveDimension(display, null);
        }

        PinRemoval RemoveDimension(
            DisplayDimension display, Feature sketchFeature)
        {
            string selectionName = null;
            string name = null;
            try { selectionName = display.GetNameForSelection(); } catch { }
            try { name = display.GetDimension2(0).Name; } catch { }
            // Reselects the dimension by its selection name. A missing name counts as not
            // selectable.
            Func<bool> select = () =>
            {
                _ctx.Doc.ClearSelection2(true);
                return selectionName != null && _ctx.Ext.SelectByID2(
                    selectionName, "DIMENSION", 0, 0, 0, false, 0, null, 0);
            };
            // With a feature and a name, presence means a display dimension of that name is still
            // on the feature. Otherwise it means the dimension can still be selected.
            Func<bool> present = () =>
            {
                if (sketchFeature != null && name != null)
                    return FindDisplayDimension(sketchFeature, name) != null;
                bool ok = select();
                _ctx.Doc.ClearSelection2(true);
                return ok;
            };
            try
            {
                // Two deletion routes, EditDelete and then DeleteSelection2. Each counts only if
                // the dimension is gone afterwards.
                if (select())
                {
                    _ctx.Doc.EditDelete();
                    _ctx.Doc.ClearSelection2(true);
                    if (!present()) return PinRemoval.Removed;
                }
                if (select())
                {
                    _ctx.Ext.DeleteSelection2(0);
                    _ctx.Doc.ClearSelection2(true);
                    if (!present()) return PinRemoval.Removed;
                }
            }
            catch { }
            finally
            {
                try { _ctx.Doc.ClearSelection2(true); } catch { }
            }
            try
            {
                // If deletion failed, the dimension is made driven. Driven is returned only if
                // that state sticks, and Lingers otherwise.
                DisplayDimension current = sketchFeature != null && name != null
                    ? FindDisplayDimension(sketchFeature, name) : display;
                if (current == null) return PinRemoval.Removed;
                Dimension dim = current.GetDimension2(0);
                dim.DrivenState = (int)swDimensionDrivenState_e.swDimensionDriven;
                if (dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven)
                    return PinRemoval.Driven;
            }
            catch { }
            return PinRemoval.Lingers;
        }

        static DisplayDimension FindDisplayDimension(Feature sketchFeature, string name)
        {
            // Returns the first display dimension on the feature whose dimension has this name, or
            // null.
            for (object o = sketchFeature.GetFirstDisplayDimension(); o != null;
                 o = sketchFeature.GetNextDisplayDimension(o))
            {
                DisplayDimension current = (DisplayDimension)o;
                if (current.GetDimension2(0).Name == name) return current;
            }
            return null;
        }

        static HashSet<string> RelationSignatures(ISketch sketch)
        {
            var signatures = new HashSet<string>(StringComparer.Ordinal);
            // A null sketch yields an empty set.
            if (sketch == null) return signatures;
            foreach (ISketchRelation rel in SwCom.Objs(sketch.RelationManager.GetRelations(0))
                .OfType<ISketchRelation>())
                signatures.Add(RelationSignature(rel));
            return signatures;
        }

        static string RelationSignature(ISketchRelation r)
        {
            // The signature is the relation type plus the sorted entity IDs, so the same relation
            // gives the same text on every read. Two relations with identical type and entities
            // count as one.
            var refs = new List<string>();
            foreach (object o in SwCom.Objs(r.GetEntities()))
            {
                if (o is ISketchPoint p)
                    refs.Add(PointRef(p));
                else if (o is ISketchSegment s)
                    refs.Add("segment:" + string.Join(":", SwCom.Dbls(s.GetID())
                        .Select(x => x.ToString(CultureInfo.InvariantCulture))));
                else refs.Add("other");
            }
            refs.Sort(StringComparer.Ordinal);
            return r.GetRelationType() + "|" + string.Join(",", refs);
        }

        static string PointRef(ISketchPoint p)
        {
            // Built from the point's native ID numbers, not its coordinates, so it stays stable
            // when the point moves.
            return "point:" + string.Join(":", SwCom.Dbls(p.GetID()).Select(
                x => x.ToString(CultureInfo.InvariantCulture)));
        }

        bool DeleteGeneratedPin(BuiltSketch b, Feature sketchFeature, string pinName)
        {
            DisplayDimension display = null;
            // While the sketch is open, the cached display is used. After close, the pin is looked
            // up on the feature by name.
            if (sketchFeature == null)
                b.GeneratedPinDisplays.TryGetValue(pinName, out display);
            else
                display = FindDisplayDimension(sketchFeature, pinName);
            if (display == null) return false;
            PinRemoval removal = RemoveDimension(display, sketchFeature);
            // The policy decides from the removal result whether the pin's binding may be dropped.
            // A lingering pin keeps its binding and equation.
            bool independent = ResidualFixPolicy.MayDropPinBinding(removal);
            if (removal == PinRemoval.Driven)
                b.Notes.Add("generated pin " + pinName
                            + " could not be deleted; released to a driven reference dimension");
            else if (removal == PinRemoval.Lingers)
                b.Notes.Add("generated pin " + pinName
                            + " survived deletion and could not be released; its binding and equation are kept");
            if (independent) ForgetGeneratedPin(b, pinName);
            return independent;
        }

        void ForgetGeneratedPin(BuiltSketch b, string pinName)
        {
            // Drops every trace of the pin: pending equation, pin_x/pin_y bindings, name, order,
            // point and display entries.
            _pendingBindings.RemoveAll(p => p.Name == pinName);
            b.Bindings.RemoveAll(r => r.Target == pinName
                && (r.Role == "pin_x" || r.Role == "pin_y"));
            b.GeneratedPinNames.Remove(pinName);
            b.GeneratedPinOrder.Remove(pinName);
            if (b.GeneratedPinPoint.TryGetValue(pinName, out string pid))
                b.ClearAxisHeld(pid, pinName.EndsWith("_x", StringComparison.Ordinal));
            b.GeneratedPinPoint.Remove(pinName);
            b.GeneratedPinDisplays.Remove(pinName);
        }

        /// <summary>
        /// Release generated pins one by one, newest first, until the sketch leaves the
        /// over-constrained state. A released pin stays in the model as a driven reference
        /// dimension; a release that does not clear the state is restored. Only pins accepted by
        /// <paramref name="eligible"/> are tried, within a time budget.
        /// </summary>
        void ReleaseConflictingPin(BuiltSketch b, Feature feat, ISketch sk,
            Func<string, bool> eligible, string why)
        {
            // Tries pins newest first while the sketch stays over-constrained. Each trial makes
            // one driving pin driven and rebuilds, and the policy judges the new status.
            int trials = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = b.GeneratedPinOrder.Count - 1; i >= 0 && b.ConstrainedStatus
                 == (int)swConstrainedStatus_e.swOverConstrained; i--)
            {
                string pinName = b.GeneratedPinOrder[i];
                if (!eligible(pinName)) continue;
                SwWatchdog.BeatCurrent("ReleaseConflictingPin trial " + (trials + 1));
                // The budget is checked before each trial. Stopping early leaves the status as it
                // is and notes it.
                if (clock.Elapsed.TotalSeconds > PinTrialBudgetSeconds)
                {
                    b.Notes.Add("conflicting-pin search stopped after " + trials
                                + " trial(s) at its " + PinTrialBudgetSeconds
                                + " s budget; status " + b.ConstrainedStatus);
                    return;
                }
                DisplayDimension pin = FindDisplayDimension(feat, pinName);
                if (pin == null) continue;
                Dimension dim;
                double exactSi;
                try
                {
                    dim = pin.GetDimension2(0);
                    // Pins already driven cannot cause the conflict and are skipped.
                    if (dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriving)
                        continue;
                    // The exact value is kept so a failed trial can restore the pin unchanged.
                    exactSi = dim.SystemValue;
                    dim.DrivenState = (int)swDimensionDrivenState_e.swDimensionDriven;
                }
                catch { continue; }
                trials++;
                try { _ctx.Doc.EditRebuild3(); } catch { }
                int st = sk.GetConstrainedStatus();
                if (ResidualFixPolicy.ReleaseClears(st))
                {
                    // A release that clears the state is kept: the pin stays in the model as a
                    // driven reference but is removed from the generated-pin records.
                    ForgetGeneratedPin(b, pinName);
                    b.ConstrainedStatus = st;
                    b.Notes.Add("generated pin " + pinName + " " + why
                                + "; released to a driven reference dimension (trial " + trials
                                + "), status now " + st);
                    return;
                }
                try
                {
                    // A release that does not help is undone: driving again, the exact value
                    // restored, rebuilt and the status reread.
                    dim.DrivenState = (int)swDimensionDrivenState_e.swDimensionDriving;
                    dim.SystemValue = exactSi;
                }
                catch { }
                try { _ctx.Doc.EditRebuild3(); } catch { }
                b.ConstrainedStatus = sk.GetConstrainedStatus();
            }
            if (trials > 0)
                b.Notes.Add("releasing each of " + trials + " generated pin(s) that might have " + why
                            + " did not clear the over-constraint; all restored, status now " + b.ConstrainedStatus);
        }

        void FixRemaining(BuiltSketch b, ISketch sk, HashSet<string> authoredPoints)
        {
            // A spline's fit points are constrained through the spline; they take part in no
            // residual fix.
            var throughOnly = SplineFitPoints.OnlyThrough(b.Definition);
            // Points are handled first, then segments. The loop stops as soon as the sketch is
            // fully constrained.
            foreach (KeyValuePair<string, SketchPoint> kv in b.Points)
            {
                if (throughOnly.Contains(kv.Key)) continue;
                bool held = b.HeldXPointIds.Contains(kv.Key);
                bool held1 = b.HeldYPointIds.Contains(kv.Key);
                // Names the pin on the held axis: "_x" when x is held, otherwise "_y".
                string partialPin = kv.Key + (held ? "_x" : "_y");
                // A generated pin holding only one coordinate of the point is removed so the point
                // can be fixed instead.
                if (!authoredPoints.Contains(kv.Key)
                    && ResidualFixPolicy.ShouldReplacePartialPin(held, held1,
                        b.GeneratedPinNames.Contains(partialPin)))
                {
                    BindingRecord previous = b.Bindings.FirstOrDefault(r => r.Target == partialPin);
                    // A one-axis pin is removed so sgFIXED can hold the whole point. A formerly
                    // bound driver is re-recorded as numeric_only.
                    if (DeleteGeneratedPin(b, null, partialPin))
                    {
                        if (previous is not null && previous.Status == "bound")
                            b.Bindings.Add(new BindingRecord
                            {
                                NodeId = kv.Key,
                                Role = previous.Role,
                                Status = "numeric_only",
                                Target = kv.Key,
                            });
                        b.Notes.Add("removed partial generated pin " + partialPin
                                    + " before sgFIXED" + (previous?.Status == "bound"
                                        ? " (driver is now numeric_only)" : ""));
                    }
                    else b.Notes.Add("partial generated pin " + partialPin + " could not be removed; sgFIXED skipped");
                }
                // Points held by an authored dimension or a held coordinate are left as they are.
                if (!ResidualFixPolicy.MayFixPoint(
                        kv.Key, authoredPoints, b.HeldXPointIds, b.HeldYPointIds))
                {
                    b.Notes.Add("point " + kv.Key + " left to its existing constraints (authored dimension or held coordinate; no sgFIXED)");
                    continue;
                }
                _ctx.Doc.ClearSelection2(true);
                SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                kv.Value.Select4(false, selData);
                try
                {
                    _ctx.Doc.SketchAddConstraints("sgFIXED");
                    b.Notes.Add("point " + kv.Key + " sgFIXED (generated pin), status now " + RebuiltStatus(sk));
                }
                catch (Exception e) { b.Notes.Add("point " + kv.Key + " sgFIXED failed: " + e.Message); }
                int st = RebuiltStatus(sk);
                // Each sgFIXED is followed by a status check. Fully constrained ends the pass.
                if (st == (int)swConstrainedStatus_e.swFullyConstrained) return;
                if (st == (int)swConstrainedStatus_e.swOverConstrained)
                {
                    // An over-constraining fix is rolled back and the pass continues. If the
                    // rollback fails, it stops.
                    if (RemoveFixedRelation(sk, kv.Value))
                    {
                        try { _ctx.Doc.EditRebuild3(); } catch { }
                        b.Notes.Add("generated fix on point " + kv.Key + " over-constrained the sketch; rolled back, status now " + RebuiltStatus(sk));
                    }
                    else { b.Notes.Add("generated pinning over-constrained the sketch at point " + kv.Key + " and the fix could not be rolled back; stopping"); return; }
                }
            }
            foreach (KeyValuePair<string, SketchSegment> kv in b.Segments)
            {
                // Segments named by an authored dimension, or held through pinned points per the
                // policy, are left alone.
                if (authoredPoints.Contains(kv.Key)
                    || !ResidualFixPolicy.MayFixSegment(
                        b.Definition, kv.Key, b.HeldXPointIds, b.HeldYPointIds, authoredPoints))
                {
                    b.Notes.Add("segment " + kv.Key + " left to its existing constraints (authored dimension or generated pin holds it; no sgFIXED)");
                    continue;
                }
                _ctx.Doc.ClearSelection2(true);
                SelectData selData = (SelectData)((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
                if (!kv.Value.Select4(false, selData)) continue;
                try
                {
                    _ctx.Doc.SketchAddConstraints("sgFIXED");
                    b.Notes.Add("segment " + kv.Key + " sgFIXED (generated pin)");
                }
                catch { }
                int st = RebuiltStatus(sk);
                if (st == (int)swConstrainedStatus_e.swFullyConstrained) return;
                if (st == (int)swConstrainedStatus_e.swOverConstrained)
                {
                    if (RemoveFixedRelation(sk, kv.Value))
                    {
                        try { _ctx.Doc.EditRebuild3(); } catch { }
                        b.Notes.Add("generated fix on segment " + kv.Key + " over-constrained the sketch; rolled back, status now " + RebuiltStatus(sk));
                    }
                    else { b.Notes.Add("generated pinning over-constrained the sketch at segment " + kv.Key + " and the fix could not be rolled back; stopping"); return; }
                }
            }
        }

        /// <summary>Remove the FIXED relation of one entity after an over-constraining fix.</summary>
        bool RemoveFixedRelation(ISketch sk, object entity)
        {
            try
            {
                // Deletes the first FIXED relation found on the point or segment and returns what
                // DeleteRelation reported. Other entity kinds, or no FIXED relation, give false.
                object rels = entity is SketchPoint sp ? sp.GetRelations()
                    : entity is SketchSegment seg ? seg.GetRelations() : null;
                if (rels == null) return false;
                foreach (ISketchRelation relation in SwCom.Objs(rels).Cast<ISketchRelation>())
                {
                    if (relation.GetRelationType() != (int)swConstraintType_e.swConstraintType_FIXED) continue;
                    var rm = sk.RelationManager;
                    return SwCom.Call(() => rm.DeleteRelation((global::SolidWorks.Interop.sldworks.SketchRelation)relation), "RelationManager.DeleteRelation(FIXED)", _ctx.Log);
                }
                return false;
            }
            catch (Exception e) { _ctx.Log("FIXED relation rollback failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Plan relation names mapped to SketchAddConstraints tokens; "equal" becomes sgSAMELENGTH.
        /// Coincident, horizontal and vertical are looked up here but handled by their own methods.
        /// </summary>
        static readonly Dictionary<string, string> RelationConstraints = new Dictionary<string, string>
        {
            { "coincident", "sgCOINCIDENT" },
            { "horizontal", "sgHORIZONTAL2D" },
            { "vertical", "sgVERTICAL2D" },
            { "parallel", "sgPARALLEL" },
            { "perpendicular", "sgPERPENDICULAR" },
            { "equal", "sgSAMELENGTH" },
            { "tangent", "sgTANGENT" },
            { "symmetric", "sgSYMMETRIC" },
        };

        /// <summary>3D sketch of one chain node: lines and three-point arcs.</summary>
        public BuiltSketch Build3D(PlanStep step, Sketch3DDefinition definition)
        {
            // Builds a 3D sketch straight from model-mm chain entities, with no host, frame map or
            // pins. Lines use their ends, and arcs get a midpoint from WeldmentGeometry.
            var built = new BuiltSketch();
            _ctx.Doc.ClearSelection2(true);
            // Insert3DSketch(true) opens the sketch here and closes it in the finally.
            _ctx.Skm.Insert3DSketch(true);
            if (_ctx.Skm.ActiveSketch is null)
                throw new SwStepFailure("3D sketch did not open");
            // The caller's AddToDB and DisplayWhenAdded values are saved and restored in the
            // finally.
            bool old = _ctx.Skm.AddToDB;
            bool displayWhenAdded = _ctx.Skm.DisplayWhenAdded;
            try
            {
                _ctx.Skm.AddToDB = true;
                _ctx.Skm.DisplayWhenAdded = false;
                foreach (Sketch3DEntity e in definition.Entities)
                {
                    // Long chains take a while; keep the watchdog informed of progress.
                    SwWatchdog.BeatCurrent("3D path " + step.Name);
                    // Entity ids must be unique because segments are keyed by id.
                    if (built.Segments.ContainsKey(e.Id))
                        throw new SwStepFailure("3D path has duplicate entity ids");
                    Vec3 s = e.Start, f = e.End;
                    SketchSegment seg;
                    if (e.Type == "line") seg = _ctx.Skm.CreateLine(s.X * MmToM, s.Y * MmToM, s.Z * MmToM, f.X * MmToM, f.Y * MmToM, f.Z * MmToM);
                    else
                    { Vec3 mid; try { mid = WeldmentGeometry.ArcMidpoint(e); } catch (ArgumentException ex) { throw new SwStepFailure(ex.Message); } seg = _ctx.Skm.Create3PointArc(s.X * MmToM, s.Y * MmToM, s.Z * MmToM, f.X * MmToM, f.Y * MmToM, f.Z * MmToM, mid.X * MmToM, mid.Y * MmToM, mid.Z * MmToM); }
                    if (seg == null) throw new SwStepFailure("3D path entity creation returned null: " + e.Id);
                    // The construction flag comes from the plan entity.
                    seg.ConstructionGeometry = e.Construction;
                    built.Segments.Add(e.Id, seg);
                }
            }
            finally
            {
                _ctx.Skm.AddToDB = old; _ctx.Skm.DisplayWhenAdded = displayWhenAdded;
                _ctx.Skm.Insert3DSketch(true);
            }
            // The closed result must be the newest feature and a 3DProfileFeature.
            built.SketchFeature = _ctx.Ext.GetLastFeatureAdded();
            if (built.SketchFeature == null || built.SketchFeature.GetTypeName2() != "3DProfileFeature")
                throw new SwStepFailure("3D sketch feature was not created");
            SafeRename(built.SketchFeature, step.Name);
            _ctx.Doc.EditRebuild3();
            return built;
        }
    }
}
