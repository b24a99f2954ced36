using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>A point in paper millimetres.</summary>
    public struct Point2
    {
        public double X, Y;
        public Point2(double x, double y) { X = x; Y = y; }
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator. "0.###" rounds to three places
        /// and drops trailing zeros, so (1.23456, 2) prints as "(1.235, 2)".
        /// </summary>
        public override string ToString()
            => "(" + X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + ", " + Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>One line style's free-form geometry: lines, plain arcs and full circles.</summary>
    public sealed class StrokeGroup
    {
        public string Style;
        public double[][] Lines;     // {x0,y0,x1,y1}
        /// <summary>
        /// Arcs run counter-clockwise from a0 to a1, both in radians.
        /// </summary>
        public double[][] Arcs;      // {cx,cy,r,a0,a1} (radians, ccw)
        public double[][] Circles;   // {cx,cy,r}
    }

    public sealed class GraphicText
    {
        public string Text;
        public Point2 Position;
        public double Height;
        public double AngleDeg;
    }

    /// <summary>drawing_graphics: primitives in paper space, never a view's natural frame.</summary>
    public sealed class DrawingGraphics
    {
        /// <summary>
        /// The outer arrays default to empty, but a group's Lines, Arcs and Circles have no default
        /// and must be non-null before Empty or ItemCount reads them.
        /// </summary>
        public StrokeGroup[] Strokes = new StrokeGroup[0];
        public GraphicText[] Texts = new GraphicText[0];
        /// <summary>
        /// Each inner array is one polygon, so an inner array of 6 numbers is a triangle.
        /// </summary>
        public double[][] Fills = new double[0][];     // {x,y} pairs, counter-clockwise
        public bool Empty
        {
            get
            {
                // A stroke group with no items does not make the graphics non-empty.
                foreach (var g in Strokes)
                    if (g.Lines.Length != 0 || g.Arcs.Length != 0 || g.Circles.Length != 0)
                        return false;
                return Texts.Length == 0 && Fills.Length == 0;
            }
        }
        public int ItemCount
        {
            get
            {
                // Each text, fill polygon, line, arc and circle counts once, whatever its number
                // of points. For example, 2 lines, 1 circle, 1 text and 1 fill give 5.
                var n = Texts.Length + Fills.Length;
                foreach (var g in Strokes)
                    n += g.Lines.Length + g.Arcs.Length + g.Circles.Length;
                return n;
            }
        }
    }

    /// <summary>One painted curve in paper millimetres, lifted from a view's linework artifact.
    /// A line carries four numbers; a circle a centre and a radius; a polyline a flat
    /// even-length list of its vertices.</summary>
    public sealed class PaperCurve
    {
        /// <summary>One of <see cref="DrawingVocabulary.PaperCurveKinds"/>.</summary>
        public string Kind;
        public Point2 Center;   // circle
        public double Radius;   // circle
        /// <summary>polyline: x0,y0,x1,y1,...; in model metres while the bundle is read, in
        /// paper millimetres once a view's affine has been applied.</summary>
        public double[] Points = new double[0];
    }

    /// <summary>
    /// One attachment point named by geometry reference, never by index:
    /// Candidates are the feature's edge probes in gate order; Curve is the chosen curve's
    /// paper geometry, present only once a view's linework has been lowered.
    /// </summary>
    public sealed class EdgeAnchor
    {
        public EdgeProbe[] Candidates;
        public Point2 PaperPoint;
        public PaperCurve Curve;       // null until the view is lowered
        /// <summary>
        /// When false, the point is an edge midpoint rather than a curve end.
        /// </summary>
        public bool Vertex;            // the point is a curve end, not an edge midpoint
    }

    /// <summary>Native SetToleranceInfo2 arguments (docs §15.13).</summary>
    public sealed class DimensionTolerancePlan
    {
        public string Kind;
        public double? Lower;
        public double? Upper;
        /// <summary>
        /// This field is read only for bilateral and symmetric tolerances.
        /// </summary>
        public int? Decimals;          // bilateral and symmetric only
        public string Designation;     // fit only
    }

    /// <summary>
    /// One annotation's native lowering request, carried from the plan
    /// validator into the choreography without a second parse of the plan JSON.
    /// </summary>
    public abstract class NativeRequest { }

    /// <summary>A linear, diameter, radius or angular dimension.</summary>
    public sealed class DimensionRequest : NativeRequest
    {
        public EdgeAnchor[] Anchors;
        public Point2 TextPosition;
        public double ExpectedValue;
        public int Decimals;
        public DimensionTolerancePlan Tolerance;
        public string Orientation;     // linear only: horizontal/vertical/aligned
        /// <summary>
        /// When set, the text replaces the measured value and ExpectedValue is not shown.
        /// </summary>
        public string Override;         // null: the engine measurement is the value
        public string Prefix;
        public string Suffix;
        public bool Reference;
    }

    /// <summary>A datum feature label attached to an edge anchor.</summary>
    public sealed class DatumRequest : NativeRequest
    {
        public EdgeAnchor Anchor;
        public string Label;
        public Point2 TextPosition;
    }

    /// <summary>
    /// One side of the arrow: size is an optional throat prefix ("a"/"z") plus leg length and
    /// segment an intermittent weld's length-pitch such as "50-100".</summary>
    public sealed class WeldSide
    {
        public string Size;
        public string Segment;
    }

    /// <summary>
    /// A weld symbol: arrow and other side, all-around and field flags, placed against an
    /// edge anchor.
    /// </summary>
    public sealed class WeldRequest : NativeRequest
    {
        public EdgeAnchor Anchor;
        public WeldSide Arrow;          // null: no arrow-side weld symbol
        public WeldSide Other;          // null: no other-side weld symbol
        public bool AllAround;
        public bool Field;
        public Point2 TextPosition;     // symbol location in view-paper coordinates
    }

    public sealed class FrameRequest : NativeRequest
    {
        public EdgeAnchor[] Anchors;
        public string[] Frames;        // each frame's cells, e.g. "<FEAT_E><.025><A>"
        public string[] Below;
        public Point2 TextPosition;
        public string Scope;            // all_around / all_over
    }

    /// <summary>A plain note and, when Entry is set, its associated hole-style entry.</summary>
    public sealed class NoteRequest : NativeRequest
    {
        public string Text;
        public Point2 TextPosition;
        public double Height;
        public EdgeAnchor[] Anchors;    // a hole-style entry's one attachment
        public EntryNote Entry;
    }

    public sealed class EntryNote
    {
        public string Text;
        public Point2 TextPosition;
        public EdgeAnchor Anchor;
    }

    /// <summary>A general table with cells as given; the bundle carries no BOM field.</summary>
    public sealed class TableRequest : NativeRequest
    {
        public string Title;
        public Point2 Position;
        public double[] Columns;
        public double TitleHeight;
        public double RowHeight;
        public double TextHeight;
        public string[][] Cells;        // header row first
    }

    /// <summary>One plan annotation, exactly what the verifier reads back.</summary>
    public sealed class DrawingAnnotation
    {
        public string Id;
        public string Pmi;
        /// <summary>
        /// Sheet-level items use the empty string, not null.
        /// </summary>
        public string View;            // owning view id; "" for sheet-level notes and tables
        public string Kind;
        public string Reason;
        public double TextHeight;
        public DrawingGraphics Graphics;
        public NativeRequest Native;    // null for a graphics primitive group
    }

    public sealed class CenterMarkPlan
    {
        public Point2 Center;
        public double Arm;
    }

    public sealed class DrawingView
    {
        public string Id;
        public string Kind;
        public string Reason;
        public string ModelComponent;
        public Vec3 Right, Up, Direction;      // unused for a graphics view (all zero)
        /// <summary>
        /// For example, a scale of 0.5 draws 1 model mm as 0.5 paper mm.
        /// </summary>
        public double Scale;                    // paper mm per model mm
        public Point2 Origin;                   // paper mm holding the view's model origin
        public double[] Bounds;                 // view-aligned box: right + up width + height
        public bool HiddenLines;
        public bool CenterLines;
        public bool TangentEdges;
        public CenterMarkPlan[] CenterMarks;
        public string LineworkPath;
        public string LineworkSha256;
        /// <summary>Painted curves in paper mm with each view affine applied, so the ink
        /// check needs only the standard's scale and the margin rectangle. Sheet and
        /// graphics-view curves are copied across unchanged.</summary>
        public DrawingGraphics Graphics;
        public Vec3? SectionOrigin;             // section views only
        public Vec3? SectionNormal;             // the cut-surface normal (viewer side)
        public double[] Crop;                   // crop view: view-aligned centre + width/height
    }

    public sealed class DrawingSheet
    {
        public string Id;
        public string Projection;               // null lets the standard default apply
        public double WidthMm, HeightMm;
        public DrawingGraphics Furniture;       // null on a plain unflagged sheet
        public DrawingView[] Views;
        public DrawingAnnotation[] Annotations;
    }

    public sealed class DrawingPlanSource
    {
        public string GraphDigest;
        public string PmiDigest;
        public string DocumentSha256;
        public string ModelPlanId;
    }

    public sealed class DrawingPlan
    {
        public string PlanId;
        public string Name;
        public string Standard;
        public string ModelPath;
        public int LoweringVersion;             // DrawingVocabulary.LoweringVersion
        public DrawingPlanSource Source;
        public DrawingSheet[] Sheets;
    }

    /// <summary>One post-verification reread, shuttled back from the STA worker.</summary>
    public sealed class DrawingViewRecord
    {
        public string Id;
        public string Sheet;
        public string Kind;
        public string Outcome;
        public string Reason;
        public string SolidWorksName;
        public string ModelComponent;
        public string ModelPath;
        public double? OriginErrorMm;
        public double? RotationError;
        public int? CenterMarksPlanned;
        public int? CenterMarksNative;
        public int? CenterMarksInk;
        /// <summary>
        /// Only the reference is fixed; names are appended in place.
        /// </summary>
        public readonly List<string> CenterMarkNames = new List<string>();
    }

    public sealed class DrawingAnnotationRecord
    {
        public string Id;
        public string Pmi;
        public string Sheet;
        public string View;             // the owning view id, "" for sheet or drawing scope
        public string PlannedKind;      // what the plan asked for, never the decoded enum name
        public string Outcome;
        public string Reason;
        public string SolidWorksName;
        public string EntrySolidWorksName;  // the hole-style note's linked entry, once opened
        public double? MeasuredValue;
        public int? AttachedEntities;
        public int? ViewGeometryAnchors;
    }

    /// <summary>One resolved linked document, exactly as the worker's BuildLink encodes it in the
    /// receipt, listed with the resolver that opened it.</summary>
    public sealed class DrawingLinkComponentRecord
    {
        public string Name;
        public string Path;
        public string Configuration;
        public string Sha256;
        public string ResolvedBy;
        public bool GeometryGated;
    }

    /// <summary>
    /// The drawing's linked-document capture, mirroring model capture's document fields with the
    /// source's published filename.
    /// </summary>
    public sealed class DrawingLinkRecord
    {
        /// <summary>"drawing".</summary>
        public string Kind;
        public string RootPath;                     // the .slddrw itself
        public string SourceFilename;                // exactly as the captured .slddrw stores it
        public string CapturedSha256;                // the .slddrw's published hash
        public string OpenedSha256;                  // the hash of what actually opened
        public string RequestedConfiguration;        // "" when the document's active configuration is used
        public string Configuration;                 // the configuration that actually opened
        /// <summary>
        /// Only the reference is fixed; components are added in place and written in list order.
        /// </summary>
        public readonly List<DrawingLinkComponentRecord> Components = new List<DrawingLinkComponentRecord>();
        public bool SourcesUnchanged;                // captured-before == captured-after for the root and every referenced document
        /// <summary>The link record as the build record carries it.</summary>
        public JsonValue ToJson()
        {
            var o = new JsonValue.Object();
            // Every key is always written, and a null field becomes an explicit JSON null, so
            // readers see the same key set on every record.
            o.Add("kind", S(Kind));
            o.Add("root_path", S(RootPath));
            o.Add("source_filename", S(SourceFilename));
            o.Add("captured_sha256", S(CapturedSha256));
            o.Add("opened_sha256", S(OpenedSha256));
            // This is null when no captured hash exists. Otherwise it is an ordinal string
            // comparison, so a null opened hash or a hex case difference gives false.
            o.Add("sha256_matches_capture", CapturedSha256 == null
                ? (JsonValue)new JsonValue.Null() : new JsonValue.Bool(CapturedSha256 == OpenedSha256));
            o.Add("requested_configuration", S(RequestedConfiguration));
            o.Add("configuration", S(Configuration));
            var comps = new JsonValue.Array();
            foreach (var c in Components)
            {
                var e = new JsonValue.Object();
                e.Add("name", S(c.Name)); e.Add("path", S(c.Path));
                e.Add("configuration", S(c.Configuration)); e.Add("sha256", S(c.Sha256));
                e.Add("resolved_by", S(c.ResolvedBy));
                e.Add("geometry_gated", new JsonValue.Bool(c.GeometryGated));
                comps.Add(e);
            }
            o.Add("components", comps);
            o.Add("sources_unchanged", new JsonValue.Bool(SourcesUnchanged));
            return o;
        }

        /// <summary>
        /// Null maps to JSON null, but the empty string stays a string, which keeps "" for the
        /// active configuration distinct from an unset value.
        /// </summary>
        private static JsonValue S(string s) { return s == null ? (JsonValue)new JsonValue.Null() : new JsonValue.String(s); }
    }
}
