/*
 * Turns parsed JSON plan values into typed drawing-sheet, view, annotation and hole-wizard
 * requests, and rejects bad input by throwing PlanSchemaError with a dotted location path.
 * LoadDrawingSheet is the entry point for a sheet: it loads every view and annotation, then
 * cross-checks each annotation's view reference against the sheet's views. LoadDrawingAnnotation
 * chooses a native request by kind through LoadNativeRequest, which hands off to the dimension,
 * datum, frame, weld, table or note loaders. The SolidWorks hole loaders validate owned point
 * sets, catalog selections and evidence witnesses on their own. CheckSwOwned3DProfileReference
 * runs after a hole definition is loaded and ties its owned 3D points to its inline profile
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
        /// <summary>
        /// Validates one dimension request. The dimension kind arrives from the enclosing
        /// annotation, so the same JSON shape serves every dimension type.
        /// </summary>
        private static DimensionRequest LoadDimensionRequest(JsonValue v, string where, string kind)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "anchors", "text_position",
                "expected_value", "decimals", "tolerance", "orientation",
                "override", "prefix", "suffix", "reference" }, where);
            // At most two edge anchors are read here. The count is then made exact: diameter and
            // radius dimensions take one anchor, and every other dimension kind takes two.
            var anchors = LoadEdgeAnchors(o, where, 2);
            int need = kind == "diameter_dimension" ||
                kind == "radius_dimension" ? 1 : 2;
            if (anchors.Length != need)
                throw new PlanSchemaError(where + ": a " + kind + " needs exactly " +
                    need + " anchor(s)");
            // Orientation stays null for non-linear kinds. A null JSON orientation on those kinds
            // is accepted, but any other value is rejected.
            string orientation = null;
            if (kind == "linear_dimension")
            {
                orientation = LoadEnum(o, "orientation",
                    DrawingVocabulary.LinearOrientations, where);
            }
            else if (o.TryGet("orientation", out var unexpected) &&
                !unexpected.IsNull())
            {
                throw new PlanSchemaError(where +
                    ".orientation applies to linear dimensions only");
            }
            // Tolerance is fetched by hand so that a missing key and an explicit null both fail
            // here, before LoadDimensionTolerance sees the value.
            if (!o.TryGet("tolerance", out var tolValue) || tolValue.IsNull())
                throw new PlanSchemaError(where + ".tolerance is required");
            return new DimensionRequest
            {
                Anchors = anchors,
                TextPosition = DrawingPoint(Get(o, "text_position", where), where + ".text_position"),
                ExpectedValue = Json.R6(LoadFloat(o, "expected_value", where)),
                Decimals = (int)LoadInt(o, "decimals", where, 0, 8),
                Tolerance = LoadDimensionTolerance(tolValue, where + ".tolerance"),
                Orientation = orientation,
                Override = LoadOverride(o, where),
                Prefix = LoadOptStr(o, "prefix", where, 64),
                Suffix = LoadOptStr(o, "suffix", where, 200),
                Reference = LoadBool(o, "reference", where),
            };
        }

        /// <summary>
        /// Optional text override of at most 64 characters. When present it must match OverrideRe,
        /// and a missing override returns null.
        /// </summary>
        private static string LoadOverride(JsonValue.Object o, string where)
        {
            string value = LoadOptStr(o, "override", where, 64);
            if (value != null && !DrawingVocabulary.OverrideRe.IsMatch(value))
                throw new PlanSchemaError(where + ".override must be a decimal number");
            return value;
        }

        /// <summary>
        /// Accepts only a string that literally begins with "&lt;GtolFrame&gt;", with no leading
        /// whitespace, declaration or attributes. It must be at most 8000 characters and contain no
        /// "&lt;!" sequence, which excludes DOCTYPE, comments and CDATA before parsing starts.
        /// </summary>
        private static string LoadFrameXml(JsonValue v, string where)
        {
            if (!(v is JsonValue.String s) ||
                (!s.Value.StartsWith("<GtolFrame>", StringComparison.Ordinal)) ||
                s.Value.Length > 8000 || s.Value.Contains("<!"))
                throw new PlanSchemaError(where + " must be a GtolFrame XML string");
            XElement root;
            try
            {
                // The parse only checks that the text is well-formed. The parsed element is thrown
                // away, and the caller gets the original text unchanged.
                root = XElement.Parse(s.Value);
            }
            catch (XmlException failure)
            {
                // The XmlException message is added to the schema error so the author can see
                // where the XML broke.
                throw new PlanSchemaError(where + " must be a GtolFrame XML string (" +
                    failure.Message + ")");
            }
            if (root.Name.LocalName != "GtolFrame" ||
                root.Name.NamespaceName.Length != 0)
                throw new PlanSchemaError(where + " must be a GtolFrame XML string");
            return s.Value;
        }

        /// <summary>
        /// Sends a native request to its loader according to the annotation kind. Any kind not
        /// matched by a branch below is read as a note, with the note's key set.
        /// </summary>
        private static NativeRequest LoadNativeRequest(JsonValue v, string where, string kind)
        {
            if (DrawingVocabulary.DimensionKinds.Contains(kind))
                return LoadDimensionRequest(v, where, kind);
            var o = Obj(v, where);
            if (kind == "datum_feature")
            {
                // A datum feature has exactly one edge anchor and a label of up to 8 characters.
                CheckKeys(o, new HashSet<string> { "anchor", "label", "text_position" }, where);
                return new DatumRequest
                {
                    Anchor = LoadEdgeAnchor(Get(o, "anchor", where), where + ".anchor"),
                    Label = LoadStr(o, "label", where, 8),
                    TextPosition = DrawingPoint(Get(o, "text_position", where), where + ".text_position"),
                };
            }
            if (kind == "feature_control_frame")
            {
                CheckKeys(o, new HashSet<string> { "anchors", "frames", "below", "text_position", "scope" }, where);
                // A frame may have up to 64 anchors and up to 4 GtolFrame strings, but needs at
                // least one of each.
                var anchors = LoadEdgeAnchors(o, where, 64);
                var frames = DrawingArray(o, "frames", where, 4);
                if (anchors.Length == 0 || frames.Count == 0)
                    throw new PlanSchemaError(where + " needs at least one anchor and one frame");
                var xmls = new List<string>();
                for (int i = 0; i < frames.Count; i++)
                    xmls.Add(LoadFrameXml(frames[i], where + ".frames[" + i + "]"));
                var below = DrawingArray(o, "below", where, 8);
                var belowTexts = new List<string>();
                for (int i = 0; i < below.Count; i++)
                {
                    // Each text below the frame must be a string of 1 to 2000 characters, with up
                    // to 8 entries. An empty string is rejected, unlike table cells.
                    if (!(below[i] is JsonValue.String t) || t.Value.Length == 0 || t.Value.Length > 2000)
                        throw new PlanSchemaError(where + ".below[" + i + "] must be a non-empty string");
                    belowTexts.Add(t.Value);
                }
                string scope = LoadOptStr(o, "scope", where, 64);
                // Scope is optional. When present it must be one of FrameScopes, and the error
                // lists every allowed value along with the value received.
                if (scope != null &&
                    !DrawingVocabulary.FrameScopes.Contains(scope))
                    throw new PlanSchemaError(where + ".scope must be one of " +
                        string.Join(", ", DrawingVocabulary.FrameScopes) +
                        "; got '" + scope + "'");
                return new FrameRequest
                {
                    Anchors = anchors,
                    Frames = xmls.ToArray(),
                    Below = belowTexts.ToArray(),
                    TextPosition = DrawingPoint(Get(o, "text_position", where), where + ".text_position"),
                    Scope = scope,
                };
            }
            if (kind == "weld_symbol")
                return LoadWeldRequest(o, where);
            // The table loader is given the raw value and calls Obj again, because it checks its
            // own key set.
            if (kind == "table")
                return LoadTableRequest(v, where);
            CheckKeys(o, new HashSet<string> { "text", "text_position", "height", "anchors", "entry" }, where);
            EntryNote entry = null;
            // The entry note is optional, and a null entry is treated as absent. When given, it
            // has its own text, position and a single anchor.
            if (o.TryGet("entry", out var ev) && !ev.IsNull())
            {
                var ew = where + ".entry";
                var eo = Obj(ev, ew);
                CheckKeys(eo, new HashSet<string> { "text", "text_position", "anchor" }, ew);
                entry = new EntryNote
                {
                    Text = LoadStr(eo, "text", ew, 2000),
                    TextPosition = DrawingPoint(Get(eo, "text_position", ew), ew + ".text_position"),
                    Anchor = LoadEdgeAnchor(Get(eo, "anchor", ew), ew + ".anchor"),
                };
            }
            // Note anchors may number anywhere from zero to 64. LoadDrawingAnnotation later
            // decides whether a note with anchors or an entry must sit in a view.
            return new NoteRequest
            {
                Text = LoadStr(o, "text", where, 2000),
                TextPosition = DrawingPoint(Get(o, "text_position", where), where + ".text_position"),
                Height = DrawingPositive(o, "height", where),
                Anchors = LoadEdgeAnchors(o, where, 64),
                Entry = entry,
            };
        }

        private static WeldRequest LoadWeldRequest(JsonValue.Object o, string where)
        {
            // Local helper that captures o and where. It returns null when a side key is missing
            // or null, and otherwise validates that side's size and optional segment text against
            // the vocabulary patterns.
            WeldSide Side(string key)
            {
                if (!o.TryGet(key, out var v) || v.IsNull()) return null;
                string wh = where + "." + key;
                var sideObj = Obj(v, wh);
                CheckKeys(sideObj, new HashSet<string> { "size", "segment" }, wh);
                string size = LoadStr(sideObj, "size", wh, 16);
                if (!DrawingVocabulary.WeldSizeRe.IsMatch(size))
                    throw new PlanSchemaError(wh + ".size must be a fillet size such as 6, z6 or a4");
                string segment = LoadOptStr(sideObj, "segment", wh, 32);
                if (segment != null && !DrawingVocabulary.WeldSegmentRe.IsMatch(segment))
                    throw new PlanSchemaError(wh + ".segment must be a length or length-pitch");
                return new WeldSide { Size = size, Segment = segment };
            }
            CheckKeys(o, new HashSet<string> { "anchor", "arrow", "other",
                "all_around", "field", "text_position" }, where);
            // Both sides are read before the anchor, so a bad side is reported before a bad
            // anchor.
            var arrow = Side("arrow");
            var other = Side("other");
            // At least one side is required. A symbol with only an other side is valid.
            if (arrow == null && other == null)
                throw new PlanSchemaError(where + ": a weld symbol needs an arrow side, an other side or both");
            var request = new WeldRequest
            {
                Anchor = LoadEdgeAnchor(Get(o, "anchor", where), where + ".anchor"),
                Arrow = arrow,
                Other = other,
                AllAround = LoadBool(o, "all_around", where),
                Field = LoadBool(o, "field", where),
                TextPosition = DrawingPoint(Get(o, "text_position", where), where + ".text_position"),
            };
            // The leader must end on an edge, so an anchor flagged as a vertex is rejected after
            // loading.
            if (request.Anchor.Vertex)
                throw new PlanSchemaError(where +
                    ": a weld symbol's leader ends on its joint edge, not a vertex");
            // All-around welds forbid a segment on either side. For example, an arrow side with
            // size "6" and no segment passes, but adding segment "50" fails.
            if (request.AllAround &&
                ((arrow != null && arrow.Segment != null) ||
                (other != null && other.Segment != null)))
                throw new PlanSchemaError(where +
                    ": an all-around weld has no segment length");
            return request;
        }

        /// <summary>
        /// Validates a sheet-level table whose rows must fit the declared column widths exactly.
        /// </summary>
        private static TableRequest LoadTableRequest(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "title", "position", "columns",
                "title_height", "row_height", "text_height", "cells" }, where);
            string title = LoadStr(o, "title", where, 2000);
            // A title made only of whitespace is rejected even though LoadStr accepts it.
            if (title.Trim().Length == 0)
                throw new PlanSchemaError(where + ".title must hold text");
            // From 1 to 32 columns. Each width goes through Json.R6 and must be greater than zero;
            // the negated comparison also rejects NaN.
            var cols = DrawingArray(o, "columns", where, 32);
            if (cols.Count == 0)
                throw new PlanSchemaError(where + ".columns must hold at least one column");
            var widths = new List<double>();
            for (int i = 0; i < cols.Count; i++)
            {
                double width = Json.R6(LoadFloatValue(cols[i],
                    where + ".columns[" + i + "]"));
                if (!(width > 0.0))
                    throw new PlanSchemaError(where + ".columns[" + i +
                        "] must be a positive width");
                widths.Add(width);
            }
            // From 1 to 127 data rows. Each row is a JSON array of cell strings.
            var rows = DrawingArray(o, "cells", where, 127);
            if (rows.Count == 0)
                throw new PlanSchemaError(where + ".cells must hold at least one data row");
            var cells = new List<string[]>();
            for (int r = 0; r < rows.Count; r++)
            {
                string rowWhere = where + ".cells[" + r + "]";
                if (!(rows[r] is JsonValue.Array ra))
                    throw new PlanSchemaError(rowWhere + " must be an array of cell texts");
                // The 32-cell limit is checked before the width match, so an oversized row gets a
                // size message. The next check requires the row length to equal the column count:
                // with three widths, a two-cell row fails.
                if (ra.Items.Count > 32)
                    throw new PlanSchemaError(rowWhere + " exceeds " + 32 + " columns");
                if (ra.Items.Count != widths.Count)
                    throw new PlanSchemaError(rowWhere + " must hold exactly " +
                        widths.Count + " cell texts");
                var row = new string[ra.Items.Count];
                for (int c = 0; c < row.Length; c++)
                {
                    // Cells may be empty strings but may not exceed 200 characters. Non-string
                    // cells such as numbers are rejected.
                    if (!(ra.Items[c] is JsonValue.String s) || s.Value.Length > 200)
                        throw new PlanSchemaError(rowWhere + "[" + c +
                            "] must be a string of at most " + 200 + " characters");
                    row[c] = s.Value;
                }
                cells.Add(row);
            }
            return new TableRequest
            {
                Title = title,
                Position = DrawingPoint(Get(o, "position", where), where + ".position"),
                Columns = widths.ToArray(),
                TitleHeight = DrawingPositive(o, "title_height", where),
                RowHeight = DrawingPositive(o, "row_height", where),
                TextHeight = DrawingPositive(o, "text_height", where),
                Cells = cells.ToArray(),
            };
        }

        /// <summary>
        /// Loads one annotation and enforces how its kind relates to native, reason and view. The
        /// view id itself is resolved later by LoadDrawingSheet.
        /// </summary>
        private static DrawingAnnotation LoadDrawingAnnotation(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "id", "pmi", "view", "kind",
                "text_height", "native", "reason", "graphics" }, where);
            string kind = LoadEnum(o, "kind", DrawingVocabulary.AnnotationKinds, where);
            // The TryGet result is ignored. A missing key leaves nv null, which the checks below
            // treat the same as a JSON null.
            o.TryGet("native", out var nv);
            NativeRequest nat = null;
            // Graphics annotations must have no native request, and every other kind must have
            // one.
            if (kind == "graphics")
            {
                if (nv != null && !nv.IsNull())
                    throw new PlanSchemaError(where + ": a graphics annotation carries no native request");
            }
            else
            {
                if (nv == null || nv.IsNull())
                    throw new PlanSchemaError(where + ": a " + kind + " annotation needs its native request");
                nat = LoadNativeRequest(nv, where + ".native", kind);
            }
            string reason = LoadOptStr(o, "reason", where, 2000);
            // A reason is required for graphics annotations and forbidden for all others. The
            // check compares the two booleans for equality.
            if ((kind == "graphics") != (reason != null))
                throw new PlanSchemaError(where + ": exactly the graphics annotations carry a reason");
            string view = LoadOptStr(o, "view", where, 80);
            // Notes, tables and graphics may have no view, while every other kind needs one. A
            // table must have no view at all.
            if (kind != "note" && kind != "table" && kind != "graphics" && view == null)
                throw new PlanSchemaError(where + ": a " + kind + " belongs to a view");
            if (kind == "table" && view != null)
                throw new PlanSchemaError(where + ": a table belongs to the sheet, not a view");
            // A note becomes view-bound as soon as it has any anchor or an entry note, since its
            // leaders point at view geometry.
            if (nat is NoteRequest leadered &&
                (leadered.Anchors.Length != 0 || leadered.Entry != null) &&
                view == null)
                throw new PlanSchemaError(where + ": a note with leaders belongs to a view");
            return new DrawingAnnotation
            {
                Id = LoadStr(o, "id", where, 80),
                Pmi = LoadStr(o, "pmi", where, 200),
                View = view,
                Kind = kind,
                TextHeight = DrawingPositive(o, "text_height", where),
                Graphics = LoadDrawingGraphics(Get(o, "graphics", where), where + ".graphics"),
                Native = nat,
                Reason = reason,
            };
        }

        /// <summary>
        /// Loads one drawing view and checks its orientation frame, bounds, section plane, crop and
        /// center marks.
        /// </summary>
        private static DrawingView LoadDrawingView(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "id", "kind", "model_component",
                "right", "up", "direction", "scale", "origin", "bounds",
                "hidden_lines", "center_marks", "center_lines", "tangent_edges",
                "section_origin", "section_normal", "crop", "reason",
                "linework_path", "linework_sha256" }, where);
            string kind = LoadEnum(o, "kind", DrawingVocabulary.ViewKinds, where);
            string component = LoadOptStr(o, "model_component", where, 200);
            if (component != null &&
                !PlanVocabulary.ComponentNameRe.IsMatch(component))
                throw new PlanSchemaError(where + ".model_component must match the component name pattern");
            var right = LoadUnitVec3(o, "right", where);
            var up = LoadUnitVec3(o, "up", where);
            var dir = LoadUnitVec3(o, "direction", where);
            // Computes up × direction and requires it to match right to within 0.001 per
            // component. For example, up (0,1,0) and direction (0,0,1) give (1,0,0), so right must
            // be (1,0,0).
            var cross = new Vec3(up.Y * dir.Z - up.Z * dir.Y,
                up.Z * dir.X - up.X * dir.Z, up.X * dir.Y - up.Y * dir.X);
            if (Math.Abs(cross.X - right.X) > 0.001 ||
                Math.Abs(cross.Y - right.Y) > 0.001 ||
                Math.Abs(cross.Z - right.Z) > 0.001)
                throw new PlanSchemaError(where + ": right must equal up x direction");

            // Bounds are exactly four numbers. Min equal to max is allowed, so a view with zero
            // width passes here.
            var bounds = DrawingNumbers(Get(o, "bounds", where), where + ".bounds", 4, 4);
            if (bounds[0] > bounds[2] || bounds[1] > bounds[3])
                throw new PlanSchemaError(where + ".bounds must be [xmin, ymin, xmax, ymax]");
            string reason = LoadOptStr(o, "reason", where, 2000);
            if ((kind == "graphics") != (reason != null))
                throw new PlanSchemaError(where + ": exactly the graphics views carry a reason");
            string id = LoadStr(o, "id", where, 80);
            if (!DrawingVocabulary.IdRe.IsMatch(id))
                throw new PlanSchemaError(where + ".id must be identifier-shaped");

            Vec3? sectionOrigin = null;
            Vec3? sectionNormal = null;
            // These flags only record whether a cutting-plane key is present and non-null, so
            // non-section views can be rejected for carrying one.
            bool hasOrigin = o.TryGet("section_origin", out var oValue) && !oValue.IsNull();
            bool hasNormal = o.TryGet("section_normal", out var nValue) && !nValue.IsNull();
            if (kind == "section")
            {
                sectionOrigin = LoadVec3(o, "section_origin", where, false);
                var normal = LoadUnitVec3(o, "section_normal", where);
                sectionNormal = normal;
                // The absolute dot product of the unit normal and the view direction must be 1
                // within 1e-6. Either sign passes, so normal (0,0,-1) with direction (0,0,1) gives
                // |−1| = 1 and is accepted.
                if (Math.Abs(Math.Abs(normal.X * dir.X + normal.Y * dir.Y + normal.Z * dir.Z) - 1.0) >
                    1e-6)
                    throw new PlanSchemaError(where + ": a section view looks along its plane normal");
            }
            else if (hasOrigin || hasNormal)
            {
                throw new PlanSchemaError(where + ": only section views carry a cutting plane");
            }
            double[] crop = null;
            if (o.TryGet("crop", out var cropValue) && !cropValue.IsNull())
            {
                // Unlike bounds, crop needs strictly positive area. The shape is checked before
                // the kind, so a malformed crop on a non-model view reports the shape error first.
                crop = DrawingNumbers(cropValue, where + ".crop", 4, 4);
                if (crop[0] >= crop[2] || crop[1] >= crop[3])
                    throw new PlanSchemaError(where +
                        ".crop must be [xmin, ymin, xmax, ymax] with a positive area");
                if (kind != "model")
                    throw new PlanSchemaError(where + ": only a model view carries a crop");
            }
            // Up to 4096 center marks, each a triple [x, y, arm]. For example, [10, 20, 3] gives
            // center (10,20) with arm 3, while an arm of 0 fails.
            var markItems = DrawingArray(o, "center_marks", where, 4096);
            var marks = new CenterMarkPlan[markItems.Count];
            for (int i = 0; i < markItems.Count; i++)
            {
                var nums = DrawingNumbers(markItems[i], where + ".center_marks[" + i + "]", 3, 3);
                if (!(nums[2] > 0.0))
                    throw new PlanSchemaError(where + ".center_marks[" + i + "] arm must be positive");
                marks[i] = new CenterMarkPlan
                {
                    Center = new Point2(nums[0], nums[1]),
                    Arm = nums[2],
                };
            }
            return new DrawingView
            {
                Id = id,
                Kind = kind,
                ModelComponent = component,
                Right = right,
                Up = up,
                Direction = dir,
                Scale = DrawingPositive(o, "scale", where),
                Origin = DrawingPoint(Get(o, "origin", where), where + ".origin"),
                Bounds = bounds,
                HiddenLines = LoadBool(o, "hidden_lines", where),
                TangentEdges = LoadBool(o, "tangent_edges", where),
                CenterMarks = marks,
                CenterLines = LoadBool(o, "center_lines", where),
                LineworkPath = LoadDrawingLineworkPath(o, where),
                LineworkSha256 = LoadDigest(o, "linework_sha256", where),
                Reason = reason,
                SectionOrigin = sectionOrigin,
                SectionNormal = sectionNormal,
                Crop = crop,
            };
        }

        /// <summary>
        /// Requires exactly "linework/&lt;name&gt;.json" within 100 characters. For example,
        /// "linework/front.json" passes, while "linework/a/b.json" splits into three parts and
        /// fails.
        /// </summary>
        private static string LoadDrawingLineworkPath(JsonValue.Object o, string where)
        {
            string path = LoadStr(o, "linework_path", where, 100);
            var parts = path.Split('/');
            if (parts.Length != 2 || parts[0] != "linework" ||
                !parts[1].EndsWith(".json", StringComparison.Ordinal) ||
                !IsSafePathSegment(parts[1]))
                throw new PlanSchemaError(where +
                    ".linework_path must be 'linework/<safe-name>.json'");
            return path;
        }

        /// <summary>
        /// Loads a whole sheet. Views and annotations are fully loaded first and only then
        /// cross-referenced.
        /// </summary>
        private static DrawingSheet LoadDrawingSheet(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "id", "width_mm", "height_mm",
                "projection", "furniture", "views", "annotations" }, where);
            // The sheet id is limited to 31 characters and must pass IsSafePathSegment.
            string id = LoadStr(o, "id", where, 31);
            if (!IsSafePathSegment(id))
                throw new PlanSchemaError(where + ".id must be a safe sheet name");
            var views = DrawingArray(o, "views", where, 256)
                .Select((x, i) => LoadDrawingView(x, where + ".views[" + i + "]")).ToArray();
            var annotations = DrawingArray(o, "annotations", where, 4096)
                .Select((x, i) => LoadDrawingAnnotation(x, where + ".annotations[" + i + "]")).ToArray();
            // Cross-reference view ids before the sheet is returned.
            var viewIds = new Dictionary<string, string>();
            // Maps each view id to its kind. A repeated id fails even when the kinds differ, so
            // every annotation reference resolves to a single view.
            foreach (var seen in views)
            {
                if (viewIds.ContainsKey(seen.Id))
                    throw new PlanSchemaError(where + ": duplicate view id");
                viewIds[seen.Id] = seen.Kind;
            }
            foreach (var annotation in annotations)
            {
                // A null view is allowed here because LoadDrawingAnnotation has already decided
                // which kinds may omit one.
                if (annotation.View != null && !viewIds.ContainsKey(annotation.View))
                    throw new PlanSchemaError(where + ": annotation " + annotation.Id +
                        " names a view not on this sheet");
                // A native annotation placed in a view needs that view's kind to be in
                // NativeViewKinds. The dictionary lookup is guarded by the existence check just
                // above.
                if (annotation.Native != null && annotation.View != null &&
                    !DrawingVocabulary.NativeViewKinds.Contains(viewIds[annotation.View]))
                    throw new PlanSchemaError(where + ": annotation " + annotation.Id +
                        " is native on a graphics view");
            }
            double width = DrawingPositive(o, "width_mm", where);
            double height = DrawingPositive(o, "height_mm", where);
            // Each side must be positive and at most 2000 mm. Area is not checked, so 2000 by 2000
            // passes.
            if (width > 2000.0 || height > 2000.0)
                throw new PlanSchemaError(where + ": sheet larger than 2 m");
            return new DrawingSheet
            {
                Id = id,
                WidthMm = width,
                HeightMm = height,
                Projection = LoadEnum(o, "projection", DrawingVocabulary.Projections, where),
                Furniture = LoadDrawingGraphics(Get(o, "furniture", where), where + ".furniture"),
                Views = views,
                Annotations = annotations,
            };
        }

        /// <summary>
        /// Loads a set of owned 3D hole points and the coincident relations that place them on
        /// faces. All ids come from one shared namespace.
        /// </summary>
        private static SwOwnedHolePositions3D LoadSwOwnedHolePositions3D(JsonValue value, string where)
        {
            // Local helper that reads a string of up to 200 characters and rejects it when it is
            // empty or whitespace.
            string Text(JsonValue.Object source, string key, string location)
            {
                string text = LoadStr(source, key, location, 200);
                if (string.IsNullOrWhiteSpace(text)) throw new PlanSchemaError(location + "." + key + " must be nonempty");
                return text;
            }
            var source = Obj(value, where);
            CheckKeys(source, new HashSet<string> { "node_id", "name", "points", "relations" }, where);
            string nodeId = Text(source, "node_id", where), name = Text(source, "name", where);
            // There must be between 1 and 10000 points.
            if (!(Get(source, "points", where) is JsonValue.Array rawPoints) || rawPoints.Items.Count == 0 || rawPoints.Items.Count > 10000)
                throw new PlanSchemaError(where + ".points must contain 1..10000 owned3D points");
            // ids starts with the node id, so no point or relation id may equal it. identities
            // holds only point ids, which is what relations may reference.
            var identities = new HashSet<string>(StringComparer.Ordinal); var ids = new HashSet<string>(StringComparer.Ordinal) { nodeId };
            var points = new List<SwOwnedHolePoint3D>();
            foreach (var item in rawPoints.Items)
            {
                var point = Obj(item, where + ".points[]");
                CheckKeys(point, new HashSet<string> { "id", "x", "y", "z" }, where + ".points[]");
                // Adding to ids fails on a repeated id. For example, points "p1", "p1" fail, and
                // so does a point named like the node id.
                string id = Text(point, "id", where + ".points[]"); if (!ids.Add(id)) throw new PlanSchemaError(where + ": owned3D point identities repeat or shadow the locator");
                identities.Add(id); points.Add(new SwOwnedHolePoint3D { Id = id, X = LoadDriver(Get(point, "x", where), where + ".points[].x"), Y = LoadDriver(Get(point, "y", where), where + ".points[].y"), Z = LoadDriver(Get(point, "z", where), where + ".points[].z") });
            }
            // The relations array may be empty, with at most 10000 entries.
            if (!(Get(source, "relations", where) is JsonValue.Array rawRelations) || rawRelations.Items.Count > 10000)
                throw new PlanSchemaError(where + ".relations must contain at most10000 native coincident relations");
            var relations = new List<SwOwnedHoleCoincident3D>();
            foreach (var item in rawRelations.Items)
            {
                var relation = Obj(item, where + ".relations[]");
                CheckKeys(relation, new HashSet<string> { "id", "kind", "point_id", "face", "producer_node_id" }, where + ".relations[]");
                string id = Text(relation, "id", where + ".relations[]");
                // "coincident" is the only kind accepted.
                string kind = LoadEnum(relation, "kind", new HashSet<string> { "coincident" }, where + ".relations[]");
                string point = Text(relation, "point_id", where + ".relations[]");
                // The relation id must be new across points and relations. point_id must name a
                // point loaded above, so relations must follow the points they refer to.
                if (!ids.Add(id) || !identities.Contains(point)) throw new PlanSchemaError(where + ": owned3D relation identity or point reference is invalid");
                relations.Add(new SwOwnedHoleCoincident3D { Id = id, Kind = kind, PointId = point, ProducerNodeId = Text(relation, "producer_node_id", where + ".relations[]"), Face = LoadFaceProbe(Get(relation, "face", where), where + ".relations[].face") });
            }
            return new SwOwnedHolePositions3D { NodeId = nodeId, Name = name, Points = points.ToArray(), Relations = relations.ToArray() };
        }
        /// <summary>
        /// Run after a hole definition is loaded. Owned 3D positions require the definition to have
        /// no owned 2D positions and an inline Positions reference on the same sketch node.
        /// </summary>
        private static void CheckSwOwned3DProfileReference(SwWizardHoleDefinition definition, string where)
        {
            // The entity ids must be distinct and match the point ids as a set, in any order. For
            // example, points a,b with entity ids [b,a] pass, [a,a] fails the distinct count, and
            // [a,c] fails set equality.
            var owned = definition.OwnedPositions3D; if (definition.OwnedPositions != null || definition.Positions == null || definition.Positions.SketchNodeId != owned.NodeId ||
                definition.Positions.EntityIds.Length != owned.Points.Length || definition.Positions.EntityIds.Distinct(StringComparer.Ordinal).Count() != owned.Points.Length ||
                !new HashSet<string>(definition.Positions.EntityIds, StringComparer.Ordinal).SetEquals(owned.Points.Select(point => point.Id)))
                throw new PlanSchemaError(where + ": owned3D positions require their exact complete inline ProfileRef and exclude owned2D positions");
        }
        /// <summary>
        /// Reads a catalog selection: standard and fastener_type are non-negative ints, and size is
        /// a nonblank string of up to 200 characters.
        /// </summary>
        private static SwHoleCatalogSelection LoadSwHoleCatalog(JsonValue value, string where)
        {
            var source = Obj(value, where);
            CheckKeys(source, new HashSet<string> { "standard", "fastener_type", "size" }, where);
            var selection = new SwHoleCatalogSelection { Standard = (int)LoadInt(source, "standard", where, 0, int.MaxValue), FastenerType = (int)LoadInt(source, "fastener_type", where, 0, int.MaxValue), Size = LoadStr(source, "size", where, 200) };
            if (string.IsNullOrWhiteSpace(selection.Size)) throw new PlanSchemaError(where + ".size must be a nonempty native size");
            return selection;
        }
        /// <summary>
        /// Two selections match when all three fields are equal, with ordinal string comparison for
        /// size. A null on either side, including both, never counts as a match.
        /// </summary>
        private static bool SameSwHoleCatalog(SwHoleCatalogSelection a, SwHoleCatalogSelection b) => a != null && b != null && a.Standard == b.Standard && a.FastenerType == b.FastenerType && a.Size == b.Size;
        /// <summary>
        /// Loads a catalog witness: the selection, hole type, resolved native dimensions and the
        /// provenance that records where they came from.
        /// </summary>
        private static SwHoleCatalogWitness LoadSwHoleWitness(JsonValue value, string where)
        {
            var source = Obj(value, where);
            CheckKeys(source, new HashSet<string> { "catalog", "hole_type", "dimensions", "provenance" }, where);
            var provenance = Obj(Get(source, "provenance", where), where + ".provenance"); CheckKeys(provenance, new HashSet<string> { "evidence_ref", "evidence_sha256", "solidworks_revision" }, where + ".provenance");
            string evidence = LoadStr(provenance, "evidence_ref", where + ".provenance", 200), digest = LoadStr(provenance, "evidence_sha256", where + ".provenance", 200), revision = LoadStr(provenance, "solidworks_revision", where + ".provenance", 200);
            // The digest must be exactly 64 lowercase hex characters. The \A and \z anchors reject
            // a trailing newline, which $ would allow.
            if (string.IsNullOrWhiteSpace(evidence) || string.IsNullOrWhiteSpace(revision) || !Regex.IsMatch(digest, "\\A[0-9a-f]{64}\\z")) throw new PlanSchemaError(where + ".provenance needs addressable evidence, a lowercase SHA-256 and native revision");
            // The HoleTypeCode result is discarded, so the call's only role is to handle holeType
            // before the dimensions are read.
            string holeType = LoadStr(source, "hole_type", where, 200); NativeHoleContracts.HoleTypeCode(holeType);
            // A witness needs from 1 to 64 dimensions.
            if (!(Get(source, "dimensions", where) is JsonValue.Array raw) || raw.Items.Count == 0 || raw.Items.Count > 64) throw new PlanSchemaError(where + ".dimensions must have 1..64 native numeric properties");
            var seen = new HashSet<string>(StringComparer.Ordinal); var dimensions = new List<SwHoleResolvedDimension>();
            foreach (var jsonDimension in raw.Items)
            {
                var dimension = Obj(jsonDimension, where + ".dimensions[]"); CheckKeys(dimension, new HashSet<string> { "property", "value_si" }, where + ".dimensions[]");
                // A property counts as known only when GeometryUnit returns non-null for it. Each
                // property may appear once, compared ordinally, so "A" and "a" are distinct.
                string property = LoadStr(dimension, "property", where + ".dimensions[]", 200); if (NativeHoleContracts.GeometryUnit(property) == null || !seen.Add(property)) throw new PlanSchemaError(where + ".dimensions has an unknown or duplicate native geometry property");
                dimensions.Add(new SwHoleResolvedDimension { Property = property, ValueSi = LoadFloat(dimension, "value_si", where + ".dimensions[]") });
            }
            return new SwHoleCatalogWitness { Catalog = LoadSwHoleCatalog(Get(source, "catalog", where), where + ".catalog"), HoleType = holeType, Dimensions = dimensions.ToArray(), Provenance = new SwHoleCatalogProvenance { EvidenceRef = evidence, EvidenceSha256 = digest, SolidWorksRevision = revision } };
        }
        /// <summary>
        /// Loads owned 2D hole positions, which must be a sketch of authored points on a single
        /// face.
        /// </summary>
        private static SwOwnedHolePositions LoadSwOwnedHolePositions(JsonValue value, string where)
        {
            var source = Obj(value, where); CheckKeys(source, new HashSet<string> { "node_id", "name", "definition" }, where);
            var definition = LoadSketchDefinition(Obj(Get(source, "definition", where), where + ".definition"), where + ".definition");
            // The sketch must have a non-fragile face_probe host and must not be generated. It
            // must have no relations or dimensions and hold 1 to 10000 distinct point entities,
            // each non-construction and with both X and Y set.
            if (definition.Host == null || definition.Host.Kind != "face_probe" || definition.Host.Fragile || definition.Host.FaceProbe == null || definition.Generated || definition.Relations.Length != 0 ||
                definition.Dimensions.Length != 0 || definition.Entities.Length == 0 || definition.Entities.Length > 10000 || definition.Entities.Select(entity => entity.Id).Distinct().Count() != definition.Entities.Length ||
                definition.Entities.Any(entity => entity.Type != "point" || entity.Construction || entity.X == null || entity.Y == null))
                throw new PlanSchemaError(where + ": native owned positions require a nonfragile face host and authored points only");
            // The sketch frame is checked against the host face probe only after the shape checks
            // above, so FaceProbe is known to be non-null here.
            ValidateNativeIntrinsicFaceFrame(definition.Frame, definition.Host.FaceProbe, where + ".definition", true);
            return new SwOwnedHolePositions { NodeId = LoadStr(source, "node_id", where, 200), Name = LoadStr(source, "name", where, 200), Definition = definition };
        }
    }
}
