using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Closed vocabulary and bounds of solidworks_drawing_plan.v0. Every value
    /// mirrors drawing_contract.json; the Python lowerer and verifier carry
    /// the same tables. Uncheckable content is a refusal, never an omission.
    /// </summary>
    public static class DrawingVocabulary
    {
        public const string SchemaName = "solidworks_drawing_plan.v0";
        public const int LoweringVersion = 7;
        /// <summary>
        /// The oldest contract revision this choreography still reads. v: 7 adds the weld-symbol
        /// annotation kind while leaving every v: 6 artifact interpretable, so a recorded v: 6
        /// receipt verifies exactly as it was written.
        /// </summary>
        public const int MinLoweringVersion = 6;
        public const string LineworkDir = "linework";
        /// <summary>
        /// Written in millimetres: 1e-4 mm is 0.1 micrometre.
        /// </summary>
        public const double VertexOnEndMm = 1e-4;
        public const int MaxSheets = 32;
        public const int MaxViews = 256;
        public const int MaxAnnotations = 4096;
        public const int MaxAnchors = 64;
        public const int MaxCandidates = 8;
        public const int MaxFrames = 4;
        public const int MaxText = 2000;
        public const int MaxXml = 8000;
        public const int MaxStrokeItems = 200000;
        public const int MaxTexts = 4096;
        public const int MaxFillPoints = 64;
        public const int MaxCurvePoints = 256;
        public const int MaxTableRows = 128;
        public const int MaxTableColumns = 32;
        public const int MaxTableCell = 200;
        /// <summary>
        /// \A and \z anchor the whole string, and $ would be looser because it admits a trailing
        /// newline. The id is "swd-" followed by exactly 16 lowercase hex digits; uppercase hex
        /// fails.
        /// </summary>
        public static readonly Regex PlanIdRe = new Regex(@"\Aswd-[0-9a-f]{16}\z");
        /// <summary>
        /// An id must start with a letter: "v1" and "a-b_2" pass, while "1v" and the empty string
        /// fail.
        /// </summary>
        public static readonly Regex IdRe = new Regex(@"\A[A-Za-z][A-Za-z0-9_-]*\z");
        /// <summary>
        /// One to three uppercase letters: "A" and "ABC" pass, while "ABCD" and "a" fail.
        /// </summary>
        public static readonly Regex DatumLabelRe = new Regex(@"\A[A-Z]{1,3}\z");
        /// <summary>
        /// An optional minus, digits, then an optional fraction with at least one digit: "-2.5" and
        /// "10" pass, while "+2", ".5", "2." and "1e3" fail.
        /// </summary>
        public static readonly Regex OverrideRe = new Regex(@"\A-?[0-9]+(\.[0-9]+)?\z");
        public static readonly HashSet<string> Projections =
            new HashSet<string> { "first_angle", "third_angle" };
        public static readonly HashSet<string> Standards =
            new HashSet<string> { "ANSI", "ISO" };
        public static readonly HashSet<string> ViewKinds =
            new HashSet<string> { "model", "section", "graphics" };
        /// <summary>
        /// This is ViewKinds without "graphics".
        /// </summary>
        public static readonly HashSet<string> NativeViewKinds =
            new HashSet<string> { "model", "section" };
        public static readonly HashSet<string> AnnotationKinds =
            new HashSet<string> { "linear_dimension", "diameter_dimension",
                "radius_dimension", "angular_dimension", "datum_feature",
                "feature_control_frame", "weld_symbol", "note", "table",
                "graphics" };
        /// <summary>Kind -> first contract revision that admits it; weld symbols are the one v: 7
        /// addition, and the choreography gates on the drawing's own version so a bundle older
        /// than the feature is refused by name instead of failing mid-sheet (docs §15.13 rule 8).</summary>
        public static readonly Dictionary<string, int> AnnotationKindSince =
            new Dictionary<string, int> { { "weld_symbol", 7 } };
        /// <summary>A weld size: an optional throat prefix ("a"/"z") and a leg length
        /// (docs §15.13, NativeWeldSymbol.Size).</summary>
        public static readonly Regex WeldSizeRe =
            new Regex(@"\A[za]?[0-9]+(\.[0-9]+)?\z");
        /// <summary>A weld length with an optional intermittent pitch: "len" or "len-pitch",
        /// e.g. "50-100" (docs §15.13, WeldSide.Segment).</summary>
        public static readonly Regex WeldSegmentRe =
            new Regex(@"\A[0-9]+(\.[0-9]+)?(-[0-9]+(\.[0-9]+)?)?\z");
        /// <summary>
        /// These are the first four AnnotationKinds. Notes, tables, datums, frames, weld symbols
        /// and graphics are not dimensions.
        /// </summary>
        public static readonly HashSet<string> DimensionKinds =
            new HashSet<string> { "linear_dimension", "diameter_dimension",
                "radius_dimension", "angular_dimension" };
        public static readonly HashSet<string> LinearOrientations =
            new HashSet<string> { "horizontal", "vertical", "aligned" };
        public static readonly HashSet<string> FrameScopes =
            new HashSet<string> { "all_around", "all_over" };
        public static readonly HashSet<string> ToleranceKinds =
            new HashSet<string> { "none", "basic", "bilateral", "symmetric",
                "limits", "min", "max", "fit" };
        /// <summary>The kinds of painted curve: straight lines, full circles and polylines.</summary>
        public static readonly HashSet<string> PaperCurveKinds =
            new HashSet<string> { "line", "circle", "polyline" };
        public static readonly HashSet<string> StrokeStyles =
            new HashSet<string> { "visible", "hidden", "thin", "center", "section" };
    }
}
