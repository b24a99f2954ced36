/*
 * Turns parsed JSON into plan objects: sketch definitions, hole definitions, drawing plans and the
 * linework graphics of each drawing view. Each loader checks the allowed keys, array caps, enum
 * values and rules between fields, and throws PlanSchemaError at the first problem. The error
 * carries the "where" path, which grows as the loaders descend, for example
 * "drawing_plan.sheets[0]". LoadDrawingDocument parses text and hands the tree to LoadDrawingPlan.
 * LoadDrawingLinework must run afterwards on the built plan with the bundle directory, because it
 * fills each view's Graphics from files beside the plan. Drawing numbers pass through Json.R6
 * before any range test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
        /// <summary>
        /// Loads entities, relations and dimensions first, then the host, and finally applies the
        /// rule for generated sketches, since that rule needs the relations and entities already
        /// loaded. Each of the three arrays is capped at 4096 items, and the cap is tested before
        /// any item is loaded.
        /// </summary>
        static SketchDefinition LoadSketchDefinition(JsonValue.Object o, string where)
        {
            CheckKeys(o, new HashSet<string> { "frame", "host", "entities", "relations", "dimensions", "generated" }, where);
            if (!(Get(o, "entities", where) is JsonValue.Array entsA))
                throw new PlanSchemaError(where + ".entities must be an array");
            if (entsA.Items.Count > 4096)
                throw new PlanSchemaError(where + ".entities exceeds " + 4096);
            var ents = new List<SketchEntity>();
            for (int i = 0; i < entsA.Items.Count; i++)
                ents.Add(LoadSketchEntity(entsA.Items[i], where + ".entities[" + i + "]"));

            if (!(Get(o, "relations", where) is JsonValue.Array relsA))
                throw new PlanSchemaError(where + ".relations must be an array");
            if (relsA.Items.Count > 4096)
                throw new PlanSchemaError(where + ".relations exceeds " + 4096);
            var rels = new List<SketchRelation>();
            foreach (var ri in relsA.Items)
            {
                var ro = Obj(ri, where + ".relation");
                CheckKeys(ro, new HashSet<string> { "type", "a", "b", "about" }, where + ".relation");
                // Relation references are all optional strings of at most 200 characters. This
                // local function lives inside the loop body, so it does not clash with the
                // dimension loop's own Ref.
                string Ref(string key) => LoadOptStr(ro, key, where + ".relation", 200);
                rels.Add(new SketchRelation
                {
                    Type = LoadEnum(ro, "type", RelationTypes, where + ".relation"),
                    AId = Ref("a"),
                    BId = Ref("b"),
                    AboutId = Ref("about"),
                });
            }

            if (!(Get(o, "dimensions", where) is JsonValue.Array dimsA))
                throw new PlanSchemaError(where + ".dimensions must be an array");
            if (dimsA.Items.Count > 4096)
                throw new PlanSchemaError(where + ".dimensions exceeds " + 4096);
            var dims = new List<SketchDimension>();
            foreach (var di in dimsA.Items)
            {
                var d = Obj(di, where + ".dimension");
                CheckKeys(d, new HashSet<string> { "id", "type", "value", "a", "b", "target" }, where + ".dimension");
                // A dimension needs an id and a value driver, while its a, b and target references
                // stay optional.
                string Ref(string key) => LoadOptStr(d, key, where + ".dimension", 200);
                dims.Add(new SketchDimension
                {
                    Id = LoadStr(d, "id", where + ".dimension", 200),
                    Type = LoadEnum(d, "type", DimensionTypes, where + ".dimension"),
                    Value = LoadDriver(Get(d, "value", where + ".dimension"), where + ".dimension.value"),
                    AId = Ref("a"),
                    BId = Ref("b"),
                    TargetId = Ref("target"),
                });
            }

            var host = Obj(Get(o, "host", where), where + ".host");
            CheckKeys(host, new HashSet<string> { "kind", "face_probe", "fragile", "datum_step" }, where + ".host");
            // The probe is loaded whenever it is present and non-null, whatever the kind, so a
            // graph_datum host may still carry one. Only the face_probe kind demands it.
            FaceProbe probe = null;
            if (host.TryGet("face_probe", out var probeV) && !probeV.IsNull())
                probe = LoadFaceProbe(probeV, where + ".host.face_probe");
            string kind = LoadEnum(host, "kind", new HashSet<string> { "graph_datum", "face_probe" }, where + ".host");
            if (kind == "face_probe" && probe == null)
                throw new PlanSchemaError(where + ".host: face_probe host requires a face_probe payload");
            int? datumStep = null;
            // datum_step must lie in 0..4095 and is allowed only on a graph_datum host. Its range
            // is checked before the host kind, so an out-of-range step is reported first.
            if (host.TryGet("datum_step", out var stepV))
            {
                datumStep = (int)LoadInt(host, "datum_step", where + ".host", 0, 4095);
                if (kind != "graph_datum")
                    throw new PlanSchemaError(where + ".host: datum_step requires a graph_datum host");
            }
            // generated is false when the key is absent or null. The short-circuit means LoadBool
            // runs only when a value is present.
            bool generated = o.TryGet("generated", out var genV) && !genV.IsNull() && LoadBool(o, "generated", where);
            if (generated)
            {
                // A generated sketch must have no relations. Its points must also be literal: a
                // point whose X or Y carries an Equation is refused. Entities of other types are
                // not inspected here.
                if (rels.Count != 0)
                    throw new PlanSchemaError(where + ": a generated sketch carries no relations");
                foreach (var e in ents)
                    if (e.Type == "point" && ((e.X != null && e.X.Equation != null) || (e.Y != null && e.Y.Equation != null)))
                        throw new PlanSchemaError(where + ": generated sketch point '" + e.Id + "' must be literal");
            }
            // Frame and the host's fragile flag are read only at this point, so their errors
            // surface after every earlier check has passed.
            return new SketchDefinition
            {
                Frame = LoadFrame(o, "frame", where),
                Host = new SketchHost { Kind = kind, FaceProbe = probe, Fragile = LoadBool(host, "fragile", where + ".host"), DatumStep = datumStep },
                Entities = ents.ToArray(),
                Relations = rels.ToArray(),
                Dimensions = dims.ToArray(),
                Generated = generated,
            };
        }

        static HoleDefinition LoadHoleDefinition(JsonValue.Object o, string where)
        {
            // Returns null for an absent or null key, and otherwise loads the value as a Driver.
            // bottom_angle is the only key that uses it.
            Driver MaybeDriver(string key)
                => o.TryGet(key, out var v) && !v.IsNull() ? LoadDriver(Get(o, key, where), where + "." + key) : null;

            CheckKeys(o, new HashSet<string> {
                "positions", "variant", "diameter", "end", "bottom_shape", "bottom_angle",
                "counterbore", "countersink", "thread", "clearance_for", "clearance_fit" }, where);
            // If a counterbore object is given, both diameter and depth are required. If it is
            // absent or null, both drivers stay null.
            Driver cbDia = null, cbDep = null;
            if (o.TryGet("counterbore", out var cb) && !cb.IsNull())
            {
                var co = Obj(cb, where + ".counterbore");
                CheckKeys(co, new HashSet<string> { "diameter", "depth" }, where + ".counterbore");
                cbDia = LoadDriver(Get(co, "diameter", where + ".counterbore"), where + ".counterbore.diameter");
                cbDep = LoadDriver(Get(co, "depth", where + ".counterbore"), where + ".counterbore.depth");
            }
            Driver csDia = null, csAng = null;
            // A countersink follows the same rule: a present object must carry both diameter and
            // angle.
            if (o.TryGet("countersink", out var cs) && !cs.IsNull())
            {
                var so = Obj(cs, where + ".countersink");
                CheckKeys(so, new HashSet<string> { "diameter", "angle" }, where + ".countersink");
                csDia = LoadDriver(Get(so, "diameter", where + ".countersink"), where + ".countersink.diameter");
                csAng = LoadDriver(Get(so, "angle", where + ".countersink"), where + ".countersink.angle");
            }
            ThreadSpec thread = null;
            if (o.TryGet("thread", out var th) && !th.IsNull())
            {
                var to = Obj(th, where + ".thread");
                CheckKeys(to, new HashSet<string> { "designation", "fit", "thread_class", "hand", "depth",
                    "modelled", "profile", "major_diameter_mm", "pitch_mm", "tpi" }, where + ".thread");
                Driver tdepth = null;
                // Thread depth is optional. A present non-null value becomes a Driver, and any
                // other case leaves it null.
                if (to.TryGet("depth", out var tdv) && !tdv.IsNull())
                    tdepth = LoadDriver(tdv, where + ".thread.depth");
                thread = new ThreadSpec
                {
                    Designation = LoadStr(to, "designation", where + ".thread", 200),
                    Fit = LoadStr(to, "fit", where + ".thread", 32),
                    ThreadClass = LoadOptStr(to, "thread_class", where + ".thread", 32),
                    Hand = LoadEnum(to, "hand", Hands, where + ".thread"),
                    Depth = tdepth,
                    Modelled = LoadBool(to, "modelled", where + ".thread"),
                    Profile = LoadOptStr(to, "profile", where + ".thread", 32),
                    MajorDiameterMm = LoadOptPositive(to, "major_diameter_mm", where + ".thread"),
                    PitchMm = LoadOptPositive(to, "pitch_mm", where + ".thread"),
                    Tpi = LoadOptPositive(to, "tpi", where + ".thread"),
                };
            }
            // The whole hole is built before the policy check below, because
            // TappedNextPolicy.Refusal is handed the finished HoleDefinition.
            var hole = new HoleDefinition
            {
                Positions = LoadProfileRef(Get(o, "positions", where), where + ".positions"),
                Variant = LoadEnum(o, "variant", HoleVariants, where),
                Diameter = LoadDriver(Get(o, "diameter", where), where + ".diameter"),
                End = LoadExtrudeEnd(Get(o, "end", where), where + ".end", true),
                BottomShape = LoadEnum(o, "bottom_shape", BottomShapes, where),
                BottomAngle = MaybeDriver("bottom_angle"),
                CounterboreDiameter = cbDia,
                CounterboreDepth = cbDep,
                CountersinkDiameter = csDia,
                CountersinkAngle = csAng,
                Thread = thread,
                ClearanceFor = LoadOptStr(o, "clearance_for", where, 64),
                ClearanceFit = LoadOptStr(o, "clearance_fit", where, 16),
            };
            // Only holes whose end kind is up_to_next are put to the policy. A non-null refusal
            // string becomes the error text after the path.
            if (hole.End.Kind == "up_to_next")
            {
                string refusal = TappedNextPolicy.Refusal(hole);
                if (refusal != null)
                    throw new PlanSchemaError(where + ": " + refusal);
            }
            return hole;
        }

        /// <summary>Load a drawing plan from its JSON text.</summary>
        public static DrawingPlan LoadDrawingDocument(string text)
        {
            JsonValue root;
            // A JSON syntax failure is rethrown as PlanSchemaError, so callers handle one
            // exception type for bad text and bad structure alike.
            try { root = Json.Parse(text); }
            catch (JsonError e) { throw new PlanSchemaError("drawing plan is not valid JSON: " + e.Message); }
            return LoadDrawingPlan(root);
        }

        /// <summary>Load a drawing plan document from its parsed JSON tree.</summary>
        public static DrawingPlan LoadDrawingPlan(JsonValue root)
        {
            var o = Obj(root, "drawing_plan");
            CheckKeys(o, new HashSet<string> { "schema", "plan_id", "lowering_version", "source", "name", "standard", "model_path", "sheets" }, "drawing_plan");
            // The schema tag must be a JSON string equal to the exact value. A missing key or a
            // non-string value fails the same way.
            if (!o.TryGet("schema", out var schemaV) || !(schemaV is JsonValue.String sv) || sv.Value != "solidworks_drawing_plan.v0")
                throw new PlanSchemaError("drawing_plan.schema must be 'solidworks_drawing_plan.v0'");
            string planId = LoadStr(o, "plan_id", "drawing_plan", 40);
            if (!DrawingVocabulary.PlanIdRe.IsMatch(planId))
                throw new PlanSchemaError("drawing_plan.plan_id must be 'swd-<16 hex>'");
            string name = LoadStr(o, "name", "drawing_plan", 80);
            // The name is at most 80 characters and must pass IsSafePathSegment before it is used
            // as a file stem.
            if (!IsSafePathSegment(name))
                throw new PlanSchemaError("drawing_plan.name must be a safe file stem");
            string modelPath = LoadStr(o, "model_path", "drawing_plan", 80);
            if (modelPath != "model")
                throw new PlanSchemaError("drawing_plan.model_path must be 'model'");
            var src = Obj(Get(o, "source", "drawing_plan"), "drawing_plan.source");
            CheckKeys(src, new HashSet<string> { "graph_digest", "pmi_digest", "document_sha256", "model_plan_id" }, "drawing_plan.source");
            var source = new DrawingPlanSource
            {
                GraphDigest = LoadDigest(src, "graph_digest", "drawing_plan.source"),
                PmiDigest = LoadDigest(src, "pmi_digest", "drawing_plan.source"),
                DocumentSha256 = LoadDigest(src, "document_sha256", "drawing_plan.source"),
                ModelPlanId = LoadStr(src, "model_plan_id", "drawing_plan.source", 40),
            };
            // A plan holds between 1 and 32 sheets. The cap is enforced by DrawingArray and the
            // lower bound by the next check.
            var sheetsA = DrawingArray(o, "sheets", "drawing_plan", 32);
            if (sheetsA.Count == 0)
                throw new PlanSchemaError("drawing_plan.sheets must not be empty");
            var sheets = new List<DrawingSheet>();
            for (int i = 0; i < sheetsA.Count; i++)
                sheets.Add(LoadDrawingSheet(sheetsA[i], "drawing_plan.sheets[" + i + "]"));
            // Sheet ids clash regardless of case, so "A1" and "a1" are refused. View ids and
            // annotation ids below are compared exactly, so views "V1" and "v1" may coexist.
            if (sheets.Select(x => x.Id.ToLowerInvariant()).Distinct().Count() != sheets.Count)
                throw new PlanSchemaError("drawing_plan: duplicate sheet id");
            var viewIds = sheets.SelectMany(x => x.Views).Select(v => v.Id).ToList();
            if (viewIds.Distinct().Count() != viewIds.Count)
                throw new PlanSchemaError("drawing_plan: view ids must be unique across sheets");
            // Linework paths must be unique ignoring case, so two views never name the same file
            // on a case-insensitive file system.
            var lineworkPaths = sheets.SelectMany(x => x.Views).Select(v => v.LineworkPath).ToList();
            if (lineworkPaths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != lineworkPaths.Count)
                throw new PlanSchemaError("drawing_plan: linework paths must be unique ignoring case across sheets");
            var annIds = sheets.SelectMany(x => x.Annotations).Select(a => a.Id).ToList();
            if (annIds.Distinct().Count() != annIds.Count)
                throw new PlanSchemaError("drawing_plan: duplicate annotation id");
            // lowering_version is limited to 6..7 and is read after the sheets. An annotation
            // whose kind appears in AnnotationKindSince needs at least that version. For example,
            // a kind mapped to 7 in a version 6 plan is refused, while kinds absent from the map
            // have no floor.
            int loweringVersion = (int)LoadInt(o, "lowering_version", "drawing_plan", 6, 7);
            foreach (var a in sheets.SelectMany(x => x.Annotations))
                if (DrawingVocabulary.AnnotationKindSince.TryGetValue(a.Kind, out int since) && loweringVersion < since)
                    throw new PlanSchemaError("drawing_plan: annotation " + a.Id + ": " + a.Kind + " needs lowering_version >= " + since);
            return new DrawingPlan
            {
                PlanId = planId,
                LoweringVersion = loweringVersion,
                Source = source,
                Name = name,
                Standard = LoadEnum(o, "standard", DrawingVocabulary.Standards, "drawing_plan"),
                ModelPath = modelPath,
                Sheets = sheets.ToArray(),
            };
        }

        /// <summary>Read each view's linework file beside the plan and check it against the sha256 the plan recorded.</summary>
        public static void LoadDrawingLinework(DrawingPlan plan, string bundleDir)
        {
            // Stops at the first failing view. Views handled before the failure keep the Graphics
            // already assigned to them.
            foreach (var view in plan.Sheets.SelectMany(s => s.Views))
            {
                string where = view.LineworkPath;
                // The recorded path is joined to bundleDir, and that path is also used as the
                // error location.
                string path = Path.Combine(bundleDir, view.LineworkPath);
                byte[] bytes;
                // Both IO and permission failures are reported as a missing file.
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { throw new PlanSchemaError(where + ": the view's linework file is missing"); }
                string got;
                // The hash covers the raw bytes before any decoding. It is formatted as "sha256:"
                // plus 64 lowercase hex digits and compared case-sensitively, so the plan must
                // record it in exactly that form.
                using (var sha = SHA256.Create())
                    got = "sha256:" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                if (got != view.LineworkSha256)
                    throw new PlanSchemaError(where + ": the linework file does not match the plan's linework_sha256");
                JsonValue root;
                // The decoder is built to throw on invalid UTF-8. Its ArgumentException-based
                // error is caught here and reported as not JSON, as is a parse failure.
                try { root = Json.Parse(new UTF8Encoding(false, true).GetString(bytes)); }
                catch (Exception e) when (e is JsonError || e is ArgumentException)
                { throw new PlanSchemaError(where + ": the linework file is not JSON: " + e.Message); }
                var g = LoadDrawingGraphics(root, where);
                // Linework that loads but holds nothing drawable is refused rather than attached.
                if (g.Empty)
                    throw new PlanSchemaError(where + ": a view's linework holds no ink");
                view.Graphics = g;
            }
        }

        /// <summary>
        /// Requires the key to hold an array of at most limit items, with the limit tested
        /// inclusively. An empty array passes.
        /// </summary>
        static List<JsonValue> DrawingArray(JsonValue.Object o, string key, string where, int limit)
        {
            if (!(Get(o, key, where) is JsonValue.Array a))
                throw new PlanSchemaError(where + "." + key + " must be an array");
            if (a.Items.Count > limit)
                throw new PlanSchemaError(where + "." + key + " exceeds " + limit + " entries");
            return a.Items;
        }

        static double DrawingPositive(JsonValue.Object o, string key, string where)
        {
            // The positivity test runs on the Json.R6 result, not on the raw float. The negated
            // comparison also rejects NaN.
            double v = Json.R6(LoadFloat(o, key, where));
            if (!(v > 0))
                throw new PlanSchemaError(where + "." + key + " must be positive");
            return v;
        }

        /// <summary>
        /// The count must lie in min..max inclusive. Each item is read with LoadFloatValue and
        /// passed through Json.R6, and the item's error uses the array's path.
        /// </summary>
        static double[] DrawingNumbers(JsonValue v, string where, int min, int max)
        {
            if (!(v is JsonValue.Array a))
                throw new PlanSchemaError(where + " must be an array of numbers");
            if (a.Items.Count < min || a.Items.Count > max)
                throw new PlanSchemaError(where + " must hold " + min + ".." + max + " numbers");
            var arr = new double[a.Items.Count];
            for (int i = 0; i < arr.Length; i++)
                arr[i] = Json.R6(LoadFloatValue(a.Items[i], where));
            return arr;
        }

        static Point2 DrawingPoint(JsonValue v, string where)
        {
            // A point is exactly two numbers, x then y.
            var xy = DrawingNumbers(v, where, 2, 2);
            return new Point2(xy[0], xy[1]);
        }

        /// <summary>A view's linework: stroke groups by style, placed texts and filled polygons.</summary>
        static DrawingGraphics LoadDrawingGraphics(JsonValue v, string where)
        {
            // Linework may contain only the keys strokes, texts and fills.
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "strokes", "texts", "fills" }, where);
            var strokes = new List<StrokeGroup>();
            // Groups are capped at the number of stroke styles. Together with the distinct-style
            // check below, this allows at most one group per style.
            var strokesA = DrawingArray(o, "strokes", where, DrawingVocabulary.StrokeStyles.Count);
            for (int k = 0; k < strokesA.Count; k++)
            {
                string w = where + ".strokes[" + k + "]";
                var so = Obj(strokesA[k], w);
                CheckKeys(so, new HashSet<string> { "style", "lines", "arcs", "circles" }, w);
                // Each line has 4 numbers, each arc 5 and each circle 3. Every list is capped at
                // 200000 entries.
                var group = new StrokeGroup
                {
                    Style = LoadEnum(so, "style", DrawingVocabulary.StrokeStyles, w),
                    Lines = DrawingArray(so, "lines", w, 200000)
                        .Select((x, j) => DrawingNumbers(x, w + ".lines[" + j + "]", 4, 4)).ToArray(),
                    Arcs = DrawingArray(so, "arcs", w, 200000)
                        .Select((x, j) => DrawingNumbers(x, w + ".arcs[" + j + "]", 5, 5)).ToArray(),
                    Circles = DrawingArray(so, "circles", w, 200000)
                        .Select((x, j) => DrawingNumbers(x, w + ".circles[" + j + "]", 3, 3)).ToArray(),
                };
                // Index 2 of an arc and of a circle is its radius and must be above zero. For
                // example, the circle [10, 20, 0] is refused.
                for (int i = 0; i < group.Arcs.Length; i++)
                    if (!(group.Arcs[i][2] > 0))
                        throw new PlanSchemaError(w + ".arcs[" + i + "] radius must be positive");
                for (int i = 0; i < group.Circles.Length; i++)
                    if (!(group.Circles[i][2] > 0))
                        throw new PlanSchemaError(w + ".circles[" + i + "] radius must be positive");
                strokes.Add(group);
            }
            // The repeat check runs only after every group has loaded, so errors inside a group
            // are reported before a repeated style.
            if (strokes.Select(g => g.Style).Distinct().Count() != strokes.Count)
                throw new PlanSchemaError(where + ".strokes repeats a style");
            var texts = new List<GraphicText>();
            var textsA = DrawingArray(o, "texts", where, 4096);
            for (int i = 0; i < textsA.Count; i++)
                texts.Add(LoadGraphicText(textsA[i], where + ".texts[" + i + "]"));
            // A fill holds 6 to 128 numbers, which is 3 to 64 x, y pairs. A count of 7 passes the
            // range check but fails the parity check that follows.
            var fills = DrawingArray(o, "fills", where, 200000)
                .Select((x, j) => DrawingNumbers(x, where + ".fills[" + j + "]", 6, 128)).ToArray();
            if (fills.Any(f => f.Length % 2 != 0))
                throw new PlanSchemaError(where + ".fills entries must hold x, y pairs");
            return new DrawingGraphics
            {
                Strokes = strokes.ToArray(),
                Texts = texts.ToArray(),
                Fills = fills,
            };
        }

        static GraphicText LoadGraphicText(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "text", "position", "height", "angle_deg" }, where);
            // Text is at most 2000 characters, and its height must be positive after Json.R6. The
            // angle has no range check.
            return new GraphicText
            {
                Text = LoadStr(o, "text", where, 2000),
                Position = DrawingPoint(Get(o, "position", where), where + ".position"),
                Height = DrawingPositive(o, "height", where),
                AngleDeg = Json.R6(LoadFloat(o, "angle_deg", where)),
            };
        }

        static EdgeAnchor LoadEdgeAnchor(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "candidates", "paper_point", "curve", "vertex" }, where);
            // An anchor may list from zero to eight candidate probes.
            var cands = DrawingArray(o, "candidates", where, 8);
            var anchor = new EdgeAnchor
            {
                Candidates = cands.Select((c, i) => LoadEdgeProbe(c, where + ".candidates[" + i + "]")).ToArray(),
                PaperPoint = DrawingPoint(Get(o, "paper_point", where), where + ".paper_point"),
                Curve = LoadPaperCurve(Get(o, "curve", where), where + ".curve"),
                Vertex = LoadBool(o, "vertex", where),
            };
            // A vertex anchor's curve must be a line, and its paper point must lie within 1e-4 of
            // one end. For example, for the line (0,0)-(10,0), the point (10, 0.00005) is 5e-5
            // from the far end and passes.
            if (anchor.Vertex)
            {
                if (anchor.Curve.Kind != "line")
                    throw new PlanSchemaError(where + ": a vertex anchor's curve is a line");
                double[] seg = anchor.Curve.Points;
                double db = Math.Sqrt(Math.Pow(anchor.PaperPoint.X - seg[0], 2) + Math.Pow(anchor.PaperPoint.Y - seg[1], 2));
                double de = Math.Sqrt(Math.Pow(anchor.PaperPoint.X - seg[2], 2) + Math.Pow(anchor.PaperPoint.Y - seg[3], 2));
                if (Math.Min(db, de) > 1e-4)
                    throw new PlanSchemaError(where + ": a vertex anchor's paper_point is one end of its line");
            }
            return anchor;
        }

        static PaperCurve LoadPaperCurve(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "kind", "points", "center", "radius" }, where);
            string kind = LoadEnum(o, "kind", DrawingVocabulary.PaperCurveKinds, where);
            bool hasCenter = o.TryGet("center", out var centerV) && !centerV.IsNull();
            bool hasRadius = o.TryGet("radius", out var radiusV) && !radiusV.IsNull();
            // A line is exactly 4 numbers, x1 y1 x2 y2, with no centre or radius. Ends whose
            // squared distance is below 1e-12, which means closer than 1e-6, are refused.
            if (kind == "line")
            {
                var points = DrawingNumbers(Get(o, "points", where), where + ".points", 4, 4);
                if (hasCenter || hasRadius)
                    throw new PlanSchemaError(where + ": a line has no centre or radius");
                if ((points[0] - points[2]) * (points[0] - points[2]) + (points[1] - points[3]) * (points[1] - points[3]) < 1e-12)
                    throw new PlanSchemaError(where + ": a line needs two distinct ends");
                return new PaperCurve { Kind = kind, Points = points };
            }
            if (kind == "polyline")
            {
                // A polyline holds 4 to 512 numbers in x, y pairs and may not have a centre or
                // radius.
                var points = DrawingNumbers(Get(o, "points", where), where + ".points", 4, 512);
                if (hasCenter || hasRadius)
                    throw new PlanSchemaError(where + ": a polyline has no centre or radius");
                if (points.Length % 2 != 0)
                    throw new PlanSchemaError(where + ": a polyline's points hold x, y pairs");
                // Each pass compares the pair at i with the pair at i+2. The loop stops when no
                // full next pair remains.
                for (int i = 0; i + 3 < points.Length; i += 2)
                    if ((points[i] - points[i + 2]) * (points[i] - points[i + 2]) + (points[i + 1] - points[i + 3]) * (points[i + 1] - points[i + 3]) < 1e-12)
                        throw new PlanSchemaError(where + ": a polyline needs distinct consecutive points");
                return new PaperCurve { Kind = kind, Points = points };
            }
            // Any other kind may carry points only as null or an empty array. It then needs a
            // centre point and a positive radius.
            if (o.TryGet("points", out var ptsV) && !ptsV.IsNull())
            {
                if (!(ptsV is JsonValue.Array pa) || pa.Items.Count != 0)
                    throw new PlanSchemaError(where + ": a circle has no end points");
            }
            return new PaperCurve { Kind = kind, Center = DrawingPoint(Get(o, "center", where), where + ".center"), Radius = DrawingPositive(o, "radius", where) };
        }

        /// <summary>
        /// Loads the "anchors" array with the limit given by the caller, and each item's error path
        /// includes its index.
        /// </summary>
        static EdgeAnchor[] LoadEdgeAnchors(JsonValue.Object o, string where, int limit)
            => DrawingArray(o, "anchors", where, limit)
                .Select((a, i) => LoadEdgeAnchor(a, where + ".anchors[" + i + "]")).ToArray();

        /// <summary>
        /// Yields null when the key is absent or null, and otherwise the Json.R6 value.
        /// </summary>
        static double? DrawingOptFloat(JsonValue.Object o, string key, string where)
            => o.TryGet(key, out var v) && !v.IsNull() ? Json.R6(LoadFloat(o, key, where)) : (double?)null;

        /// <summary>A dimension's tolerance, against the bounds each kind requires.</summary>
        static DimensionTolerancePlan LoadDimensionTolerance(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "kind", "lower", "upper", "decimals", "designation" }, where);
            var tol = new DimensionTolerancePlan
            {
                Kind = LoadEnum(o, "kind", DrawingVocabulary.ToleranceKinds, where),
                Lower = DrawingOptFloat(o, "lower", where),
                Upper = DrawingOptFloat(o, "upper", where),
                Designation = LoadOptStr(o, "designation", where, 32),
            };
            // decimals is optional and limited to 0..8.
            if (o.TryGet("decimals", out var dec) && !dec.IsNull())
                tol.Decimals = (int)LoadInt(o, "decimals", where, 0, 8);
            bool? needs = null, allows = null;
            // needs states whether lower must be present, and allows states whether upper must be
            // present. Both must match exactly: bilateral and limits take both bounds, symmetric
            // and max take only upper, and min takes only lower.
            switch (tol.Kind)
            {
                case "bilateral":
                case "limits":
                    needs = true; allows = true; break;
                case "symmetric":
                    needs = false; allows = true; break;
                case "min":
                    needs = true; allows = false; break;
                case "max":
                    needs = false; allows = true; break;
            }
            // Kinds outside the switch, fit among them, must carry neither bound.
            if (needs.HasValue)
            {
                if (tol.Lower.HasValue != needs.Value || tol.Upper.HasValue != allows.Value)
                    throw new PlanSchemaError(where + ": " + tol.Kind + " tolerance has the wrong bounds");
            }
            else if (tol.Lower.HasValue || tol.Upper.HasValue)
                throw new PlanSchemaError(where + ": " + tol.Kind + " tolerance carries no bounds");
            // A designation is required for a fit tolerance and refused for every other kind.
            if ((tol.Kind == "fit") != (tol.Designation != null))
                throw new PlanSchemaError(where + ": only a fit tolerance carries a designation");
            return tol;
        }
    }
}
