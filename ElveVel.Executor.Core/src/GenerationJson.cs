/*
 * Defines the vocabulary and in-memory shapes of a build plan. PlanVocabulary fixes the schema
 * name, lowering versions, size caps, allowed op and mate names and identifier regexes. Vec3 and
 * Frame carry geometry and convert points between a local frame and model space. The many plain
 * classes each hold the fields of one kind of step definition, and PlanStep ties a step to its
 * definition, stored as object. Dimensional values travel as Driver, a number paired with an
 * optional Equation that counts as live only when its binding is "bound".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    // Parse + validation authority. An invalid plan FAILS (never quarantines): dialect faults
    // arrive here as PlanSchemaError; semantic/equation faults are raised by the backends.
    public sealed class PlanSchemaError : System.Exception
    {
        /// <summary>
        /// Carries only a message, with no inner exception or fault code, so callers can tell plan
        /// faults apart only by type and text.
        /// </summary>
        public PlanSchemaError(string message) : base(message) { }
    }

    /// <summary>
    /// All members are static, so every caller shares one instance of each set, dictionary and
    /// regex.
    /// </summary>
    public static class PlanVocabulary
    {
        public const string SchemaName = "solidworks_build_plan.v0";
        public const string AssemblyDatumOccurrence = "@assembly";
        /// <summary>
        /// The newest lowering version named here. It is one above DefaultLoweringVersion, which is
        /// the version assumed when the field is absent.
        /// </summary>
        public const int LoweringVersion = 22;
        // A plan without the compiler's loweringVersion field is version 21.
        public const int DefaultLoweringVersion = 21;
        /// <summary>
        /// Because these are const, their values are copied into every assembly that reads them at
        /// compile time. A change here only takes effect in other assemblies once they are rebuilt.
        /// </summary>
        public const int MaxSteps = 4096, MaxVariables = 512, MaxAssets = 256;
        public const int MaxEntities = 4096, MaxRelations = 4096, MaxDimensions = 4096;
        public const int MaxProbePoints = 8, MaxBoundarySamples = 24;
        public const int MaxCoveredNodeIds = 4096, MaxPatternCount = 4096, MaxCombineTools = 4096;
        public const int MaxBodyRefs = 4096, MaxImportBodies = 4096;
        public const int MaxComponents = 512, MaxNestedOccurrences = 5;
        public const int MaxInterfacesPerComponent = 256, MaxInterfaceFeatures = 32;
        public const int MaxMateFeatures = 16, MaxNotes = 64;
        /// <summary>
        /// A fixed count rather than an upper bound, unlike the Max caps around it.
        /// </summary>
        public const int MirrorInstances = 2;
        public const int MaxString = 200, MaxEquation = 2000;
        /// <summary>Geometric tolerance, in millimetres, for support points and normals.</summary>
        public const double Epsilon = 1e-6;

        /// <summary>
        /// Static readonly fields initialize in textual order, so this runs only after PartOps and
        /// AssemblyOps are filled. If Ops were moved above them, PartOps would still be null here
        /// and the HashSet constructor would throw during type initialization.
        /// </summary>
        static System.Collections.Generic.HashSet<string> UnionOps()
        {
            // Copies the elements, so Ops is a separate set. Later changes to PartOps or
            // AssemblyOps do not show up in Ops.
            var s = new System.Collections.Generic.HashSet<string>(PartOps);
            foreach (var op in AssemblyOps) s.Add(op);
            return s;
        }

        /// <summary>
        /// Holds 34 names, compared case-sensitively by the default string comparer. "combine" is
        /// listed here and also in SchemaOnlyOps, so membership in PartOps alone does not exclude
        /// an op from that set.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> PartOps =
            new System.Collections.Generic.HashSet<string>
            {
                "ref_plane", "ref_axis", "ref_point", "coordinate_system", "sketch", "extrude",
                "revolve", "hole", "cosmetic_thread", "sw_hole_wizard", "sw_thread",
                "sw_simple_hole", "sw_advanced_hole", "fillet", "chamfer",
                "linear_pattern", "circular_pattern", "mirror", "sweep", "loft",
                "sheet_base_flange", "sheet_fold", "sheet_tab",
                "sketch3d", "weldment", "structural_member", "member_trim", "hide_bodies",
                "import_body", "existing_document", "combine",
                "insert_part", "move_body", "copy_body",
            };
        /// <summary>
        /// No name here repeats one in PartOps, so Ops ends up with 37 entries.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> AssemblyOps =
            new System.Collections.Generic.HashSet<string> { "insert_component", "mate", "component_pattern" };
        public static readonly System.Collections.Generic.HashSet<string> Ops = UnionOps();
        /// <summary>
        /// The same three values listed beside SheetFoldDefinition.Position.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> SheetFoldPositions =
            new System.Collections.Generic.HashSet<string> { "bend_centerline", "bend_outside", "material_outside" };
        public static readonly System.Collections.Generic.HashSet<string> SchemaOnlyOps =
            new System.Collections.Generic.HashSet<string> { "combine" };
        /// <summary>
        /// Seven kinds: the origin, the three axes and the three principal planes.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> SubrefKinds =
            new System.Collections.Generic.HashSet<string>
            { "origin", "x_axis", "y_axis", "z_axis", "xy_plane", "xz_plane", "yz_plane" };
        /// <summary>
        /// Holds exactly the same twelve names as the keys of MateFeaturePairs.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> MateFeatureTypes =
            new System.Collections.Generic.HashSet<string>
            { "coincident", "concentric", "perpendicular", "parallel", "distance", "angle",
              "gear", "rack_pinion", "lock", "width", "symmetric", "tangent" };
        /// <summary>
        /// Keys are written as kind/kind. Every mixed pair is listed in both orders, so a lookup
        /// gives the same answer whichever side is A. For example, coincident lists both point/axis
        /// and axis/point. "lock" alone uses component/component, a kind that appears in no other
        /// set here. Tangent omits plane/plane, and distance admits no axis pair at all.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>
            MateFeaturePairs = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>
            {
                { "lock", new System.Collections.Generic.HashSet<string> { "component/component" } },
                { "coincident", new System.Collections.Generic.HashSet<string>
                    { "point/point", "plane/plane", "axis/axis", "point/plane", "plane/point",
                      "point/axis", "axis/point", "axis/plane", "plane/axis" } },
                { "concentric", new System.Collections.Generic.HashSet<string> { "axis/axis" } },
                { "parallel", new System.Collections.Generic.HashSet<string> { "axis/axis", "plane/plane", "axis/plane", "plane/axis" } },
                { "perpendicular", new System.Collections.Generic.HashSet<string> { "axis/axis", "plane/plane", "axis/plane", "plane/axis" } },
                { "width", new System.Collections.Generic.HashSet<string> { "plane/plane" } },
                { "angle", new System.Collections.Generic.HashSet<string> { "axis/axis", "plane/plane" } },
                { "distance", new System.Collections.Generic.HashSet<string>
                    { "point/point", "point/plane", "plane/point", "plane/plane" } },
                { "gear", new System.Collections.Generic.HashSet<string> { "axis/axis" } },
                { "rack_pinion", new System.Collections.Generic.HashSet<string> { "axis/axis" } },
                { "symmetric", new System.Collections.Generic.HashSet<string>
                    { "point/point", "axis/axis", "plane/plane" } },
                { "tangent", new System.Collections.Generic.HashSet<string>
                    { "plane/axis", "axis/plane", "axis/axis" } },
            };
        /// <summary>
        /// The same three surfaces named on MateFaceProbe.Surface.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> MateFaceSurfaces =
            new System.Collections.Generic.HashSet<string> { "plane", "cylinder", "cone" };
        /// <summary>
        /// Differs from InterfaceFeatureKinds only in using "frame" where that set uses "csys".
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> InterfaceKinds =
            new System.Collections.Generic.HashSet<string> { "frame", "plane", "axis", "point" };
        public static readonly System.Collections.Generic.HashSet<string> InterfaceFeatureKinds =
            new System.Collections.Generic.HashSet<string> { "csys", "plane", "axis", "point" };
        public static readonly System.Collections.Generic.HashSet<string> DocumentKinds =
            new System.Collections.Generic.HashSet<string> { "part", "assembly" };

        /// <summary>
        /// \A and \z anchor the whole string, and \z, unlike $, rejects a trailing newline. Only
        /// lowercase hex matches, so "sha256:" followed by 64 uppercase hex digits fails.
        /// </summary>
        public static readonly Regex DigestRe = new Regex(@"\Asha256:[0-9a-f]{64}\z", RegexOptions.Compiled);
        /// <summary>
        /// Matches "swp-" followed by exactly 16 lowercase letters or digits. For example,
        /// "swp-0a1b2c3d4e5f6g7h" matches, and any uppercase letter fails.
        /// </summary>
        public static readonly Regex PlanIdRe = new Regex(@"\Aswp-[0-9a-z]{16}\z", RegexOptions.Compiled);
        /// <summary>
        /// The first character must be a letter, digit or underscore, so "bracket-2.left" matches
        /// while ".hidden" and "-x" do not. Later characters may also include dot and hyphen.
        /// </summary>
        public static readonly Regex ComponentNameRe = new Regex(@"\A[A-Za-z0-9_][A-Za-z0-9_.-]*\z", RegexOptions.Compiled);
    }

    /// <summary>
    /// A mutable value type, so assigning or passing it copies all three fields.
    /// </summary>
    public struct Vec3
    {
        public double X, Y, Z;
        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Only 0 and 1 are tested. Any other index, including negative ones and 5, returns Z
        /// without a range check.
        /// </summary>
        public double this[int i] { get { return i == 0 ? X : i == 1 ? Y : Z; } }
        public double Dot(Vec3 o) { return X * o.X + Y * o.Y + Z * o.Z; }
        /// <summary>
        /// Computed as the square root of the vector's dot product with itself.
        /// </summary>
        public double Length { get { return Math.Sqrt(Dot(this)); } }
        /// <summary>
        /// Computed as the length of the difference vector, so it is symmetric and never negative.
        /// </summary>
        public double DistanceTo(Vec3 o) { return (this - o).Length; }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        /// <summary>
        /// Only scalar-on-the-left is defined, so 2 * v compiles and v * 2 does not.
        /// </summary>
        public static Vec3 operator *(double s, Vec3 a) { return new Vec3(s * a.X, s * a.Y, s * a.Z); }
    }

    /// <summary>
    /// An origin plus three axis vectors. Nothing here requires the axes to be unit length or
    /// mutually perpendicular.
    /// </summary>
    public struct Frame
    {
        public Vec3 Origin, X, Y, Z;
        /// <summary>
        /// Builds the model point as Origin plus each frame coordinate times its axis. For example,
        /// Origin (10,0,0), X (0,1,0) and p (2,0,0) give (10,2,0).
        /// </summary>
        public Vec3 ToModel(Vec3 p) { return Origin + p.X * X + p.Y * Y + p.Z * Z; }
        /// <summary>
        /// Projects the offset from Origin onto each axis by dot product. This inverts ToModel only
        /// when X, Y and Z are orthonormal. With the frame from the ToModel example and Y and Z
        /// taken as (1,0,0) and (0,0,1), the point (10,2,0) maps back to (2,0,0).
        /// </summary>
        public Vec3 ToFrame(Vec3 p)
        {
            var d = p - Origin;
            return new Vec3(d.Dot(X), d.Dot(Y), d.Dot(Z));
        }
    }

    public sealed class Equation
    {
        public string Text;
        public string[] Variables;
        public string Binding;
        public string Reason;
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Bound" or a null Binding counts as not
        /// live.
        /// </summary>
        public bool IsLive { get { return Binding == "bound"; } }
    }

    /// <summary>
    /// Value is always present. Equation is optional, and Value is a plain double even when an
    /// equation exists.
    /// </summary>
    public sealed class Driver
    {
        public double Value;
        public Equation Equation;
        /// <summary>
        /// False when Equation is null, so a bare number is never treated as live.
        /// </summary>
        public bool IsLive { get { return Equation != null && Equation.IsLive; } }
    }

    public sealed class EdgeProbe
    {
        public Vec3[] Points;
        public string CurveKind;
        public double LengthMm;
        public bool Seam;
        public bool LikelyMergeSplit;
        public string SourceNodeId;
    }

    public sealed class EdgeProbeGroup
    {
        /// <summary>
        /// Pairs the edge probes with the count and tolerance they are to be checked against.
        /// </summary>
        public int ExpectedCount;
        public double ToleranceMm;
        public EdgeProbe[] Probes;
    }

    public sealed class FaceProbe
    {
        public Vec3[] Points;
        public Vec3[] Normals;
        public string SurfaceKind;
        public double AreaMm2;
        public Vec3[] BoundarySamples;
        public string SourceNodeId;
    }

    public sealed class BodyProbe
    {
        // "solid" | "surface" | null
        public string Kind;
        /// <summary>
        /// The nullable fields separate an absent measurement from a zero one.
        /// </summary>
        public Vec3? InteriorPoint;
        public Vec3? BboxMin;
        public Vec3? BboxMax;
        public double? VolumeMm3;
        public double? AreaMm2;
        public Vec3[] Samples;
    }

    public sealed class Sketch3DEntity
    {
        public string Id;
        public string Type; // point|line|arc|spline
        public bool Construction;
        public Vec3 Start;
        public Vec3 End;
        public Vec3? Center;
        public Vec3? Normal;
    }

    public sealed class Sketch3DDefinition
    {
        public Sketch3DEntity[] Entities;
    }

    /// <summary>
    /// Has no fields, so every instance carries the same content.
    /// </summary>
    public sealed class WeldmentDefinition
    {
    }

    public sealed class MemberSegmentRef
    {
        public string SketchNodeId;
        public string EntityId;
    }

    public sealed class MemberBodyRef
    {
        /// <summary>
        /// Nullable, so a reference may name a segment without a member step number.
        /// </summary>
        public int? MemberStep;
        public MemberSegmentRef Segment;
        public BodyProbe Probe;
    }

    public sealed class MemberGroupDefinition
    {
        public MemberSegmentRef[] Segments;
        public string Corner;     // Miter|NotchV|NotchW
        public string Mirror;     // None|Horizontal|Vertical
        public double RotationDeg;
        public bool MergeArcs, MergeMiters;
        public Frame ProfileFrame; // one native member-profile orientation source for the group
    }

    public sealed class StructuralMemberDefinition
    {
        public SketchDefinition Profile;  // null => profileFile library profile
        public string ProfileFile;
        public double[] Locate;            // null => {0,0,0}
        public MemberGroupDefinition[] Groups;
        public MemberBodyRef[] Bodies;
        /// <summary>
        /// Defaults to an empty array, so an unset value reads as no cuts, while Groups and Bodies
        /// stay null when unset.
        /// </summary>
        public MemberPlanarCut[] PlanarCuts = new MemberPlanarCut[0];
    }

    public sealed class MemberPlanarCut
    {
        public MemberSegmentRef Segment;
        public string End; // Start|End
        public string RadiusDimensionId;
        public Frame Frame;
        public Driver Offset;
    }

    public sealed class MemberTrimDefinition
    {
        public MemberBodyRef[] Bodies;
        public TrimBoundary[] Boundary;
        public double GapMm;
        // "All"|"ClosestBody"|object ids{bodies:[...],refs:[faceProbe...]}
        public string Keep;
        public BodyProbe[] Expected;
    }

    public sealed class HideBodiesDefinition
    {
        public MemberBodyRef[] Bodies;
    }

    public sealed class Checkpoint
    {
        public double VolumeMm3, SurfaceAreaMm2;
        public Vec3 BboxMin, BboxMax, Centroid;
        public int SolidCount, SurfaceBodyCount;
    }

    public sealed class RefPlaneDefinition
    {
        public Frame Frame;        // x=normal, z=transverse; y=cross(z,x)
        public Driver Offset;
        public Driver[] OriginDrivers; // [x?, y?, z?] for three-plane construction; null elsewhere
    }

    public sealed class RefAxisDefinition
    {
        public Vec3 Origin, Direction;
    }

    public sealed class RefPointDefinition
    {
        public Vec3 Point;
    }

    public sealed class CoordinateSystemDefinition
    {
        public Frame Frame;
    }

    public sealed class SketchEntity
    {
        public string Id;
        public string Type; // point|line|arc|circle|ellipse|spline
        public bool Construction;
        public Driver X, Y;              // point
        public string StartId, EndId;
        public string CenterId;
        public Driver Radius;
        public Driver StartAngleDeg, EndAngleDeg;
        public bool? Clockwise;
        public bool? Closed;
        public int? Degree;
        /// <summary>
        /// Every entity that never sets ThroughIds shares the one zero-length array, so the field
        /// reads empty rather than null.
        /// </summary>
        public string[] ThroughIds = EmptyStrings;
        static readonly string[] EmptyStrings = new string[0];
    }

    public sealed class SketchRelation
    {
        public string Type;    // coincident|equal|horizontal|vertical|offset
        public string AId, BId;
        public string AboutId; // offset
    }

    public sealed class SketchDimension
    {
        public string Id;
        public string Type; // distance|angle|radius|diameter|ellipse_major|ellipse_minor
        public Driver Value;
        public string AId;     // distance/angle
        public string BId;     // distance optional (line length)
        public string TargetId; // radius|diameter|ellipse_*
    }

    public sealed class SketchHost
    {
        public string Kind; // face|plane|explicit_plane|spline
        public FaceProbe FaceProbe;
        public bool Fragile;
        public int? DatumStep;
    }

    public sealed class SketchDefinition
    {
        public Frame Frame;       // sketch-to-model; z = plane normal
        public SketchHost Host;
        public SketchEntity[] Entities;
        public SketchRelation[] Relations;
        public SketchDimension[] Dimensions;
        public bool Generated;
    }

    public sealed class ProfileRef
    {
        public string SketchNodeId;
        public string[] EntityIds;
    }

    public sealed class ExtrudeEnd
    {
        // blind|through_all|up_to_next|up_to_vertex|up_to_surface|offset_from_surface|up_to_body|mid_plane
        public string Kind;
        public Driver Depth, Forward, Backward;
        public string Direction; // auto|positive|negative
    }

    public sealed class ExtrudeDraft
    {
        public Driver ForwardAngle, BackwardAngle;
        public bool ForwardOutward, BackwardOutward;
    }

    public sealed class ExtrudeDefinition
    {
        public ProfileRef Profile;
        public string Op;    // boss|cut|surface
        public ExtrudeEnd End;
        public bool NormalCut;
        public PlanBodyRef[] FeatureBodies;
        public MemberBodyRef[] MemberBodies;
        /// <summary>
        /// Defaults to true, so an extrude that never sets MergeResult merges. FeatureBodies and
        /// MemberBodies here still default to null.
        /// </summary>
        public bool MergeResult = true;
        public ExtrudeDraft Draft;
    }

    public sealed class AxisRef
    {
        public Vec3? Origin, Direction;
        public EdgeProbeGroup EdgeProbes; // circular edges => [probe] single; linear circular-pattern => [origin, origin+d]
    }

    public sealed class RevolveDefinition
    {
        public ProfileRef Profile;
        public AxisRef Axis;
        public string Kind;    // blind|through_all|surface
        public string Op;      // boss|cut
        public Driver Forward, Backward;
        public bool Reverse;
        public bool AbsWrappedEquation;
        /// <summary>
        /// Unlike ExtrudeDefinition, both body arrays start empty rather than null.
        /// </summary>
        public PlanBodyRef[] FeatureBodies = new PlanBodyRef[0];
        public MemberBodyRef[] MemberBodies = new MemberBodyRef[0];
        public bool MergeResult = true;
    }

    public sealed class ThreadSpec
    {
        public string Designation;
        public string Fit;         // Standard|Close
        public string ThreadClass; // 2B|3B
        public string Hand;        // Right|Left
        public Driver Depth;
        public bool Modelled;
        public string Profile;     // official source bundle key (metric_iso, unified, ...)
        public double? MajorDiameterMm;
        public double? PitchMm;
        public double? Tpi;        // unified-inch threads per inch
    }

    public sealed class HoleDefinition
    {
        public ProfileRef Positions;
        public string Variant; // simple|counterbore|countersink|tapped|combination|clearance
        public Driver Diameter;
        public ExtrudeEnd End;
        public string BottomShape; // v_point|flat
        public Driver BottomAngle;
        public Driver CounterboreDiameter, CounterboreDepth;
        public Driver CountersinkDiameter, CountersinkAngle;
        public ThreadSpec Thread;
        // clearance only: the fastener nominal size the diameter is derived from; the
        // compiled `diameter` stays the authority.
        public string ClearanceFor;
        public string ClearanceFit;  // close|normal|loose fit class; null => close
    }

    public sealed class CosmeticThreadDefinition
    {
        public EdgeProbeGroup Edges;
        public int Standard;      // swThreadStandard_e (deprecated API's; frozen)
        public int EndCondition;  // swEndConditions_e
        public int DiameterType;  // swCosmeticThreadDiameterTypes_e (minor for tapped holes)
        public string StandardType; // ISOStandardType_e name (UNC/UNF/...); null uses CustomThreadStandard
        public string Size;       // size key, must equal the hole's service thread designation
        public string Callout;    // machine callout text, must equal the executor's formation
        public Driver BlindDepth; // required exactly for BlindInProperty
        public Driver Diameter;   // required exactly for CustomValue
        public int? StartPlaneStep; // required exactly for FromSelection (fastener formation op)
    }

    public sealed class FilletDefinition
    {
        public EdgeProbeGroup Edges;
        public Driver Radius;
    }

    public sealed class ChamferDefinition
    {
        public EdgeProbeGroup Edges;
        // "distance"|"distance_distance"|"distance_angle"
        public Driver Distance, Distance2, Angle;
        public Vec3[] DistanceFacePoints; // distance_distance only (2)
    }

    public sealed class TargetRef
    {
        public string NodeId;
        public int StepIndex;
    }

    public sealed class LinearPatternDefinition
    {
        public TargetRef Target;
        public Vec3 Direction;
        public int Count;
        /// <summary>
        /// For example, a count of 4 with a spacing of magnitude 10 spans (4-1)*10 = 30.
        /// </summary>
        public Driver Spacing; // exact in-plane delta; total is (count-1)*magnitude
        public int[] SkippedInstances; // 0-based indices the part app skips
    }

    public sealed class CircularPatternDefinition
    {
        public TargetRef Target;
        public AxisRef Axis;
        public int Count;
        public Driver AngleTotal; // null for full ring
        public Driver AngleStep;  // non-null only for explicit full ring
        /// <summary>
        /// Kept alongside AngleTotal and AngleStep; by their comments, AngleTotal is null for a
        /// full ring and AngleStep is set only for an explicit one.
        /// </summary>
        public bool FullRing;
        public int[] SkippedInstances;
    }

    public sealed class MirrorPatternDefinition
    {
        public TargetRef Target;
        public Frame PlaneFrame;
        public FaceProbe FaceProbe;
        public int[] SkippedInstances;
    }

    public sealed class PathRef
    {
        public string SketchNodeId;
        public string EntityId;
    }

    public sealed class SweepDefinition
    {
        public ProfileRef Profile;
        public PathRef Path;
        public string Op; // boss|cut|surface
        public string Orientation; // FollowPath|KeepNormalConstant
    }

    public sealed class LoftDefinition
    {
        public ProfileRef[] Sections;
        public string Op; // boss|cut|surface
        public SketchDefinition Meridian;
    }

    public sealed class SheetBaseFlangeDefinition
    {
        public ProfileRef Profile;
        public Driver Thickness;
        public Driver BendRadius;
        public double KFactor;
        public bool Reverse;
    }

    // Add-Tab flange on the existing sheet-metal body
    public sealed class SheetTabDefinition
    {
        public ProfileRef Profile;
        public FaceProbe Support;
        public double ThicknessMm;
    }

    public sealed class SheetFoldDefinition
    {
        public string SketchNodeId;
        public FaceProbe FixedFace;
        public Vec3 FixedPoint;     // >=1 point from the consumed profile
        public Vec3 Toward;         // point on the kept side; model-space strictly +Z of bend
        public Driver Angle;
        public string Position;     // bend_centerline|bend_outside|material_outside (required)
        public Driver BendRadius;       // positive model scale; both-or-neither with KFactor
        public double? KFactor;
    }

    public sealed class ImportBodyDefinition
    {
        public string Asset;
        /// <summary>
        /// Mirrors PlanFallback.ReplacesAllBodies for the import op's own asset.
        /// </summary>
        public bool ReplacesAllBodies;
        public BodyProbe[] Bodies;
    }

    public sealed class ExistingDocumentDefinition
    {
        public string SourceSha256;
        public string SourceFilename;
        public string Configuration;
        public string StepSha256;
        public Checkpoint Body;
    }

    public sealed class CombineDefinition
    {
        public string Op; // add|subtract|intersect
        public TargetRef[] Tools;
    }

    public sealed class MateEntityRef
    {
        public string[] NestedOccurrences;
        public string Occurrence;
        public string Interface;
        public string Subref;
        public string Entity;
        public string Feature;
        public MateFaceProbe Face;
        public MateEdgeProbe Edge;
        public MateDatumRef Datum;
        public MateVertexProbe Vertex;
        public MateSketchProbe Sketch;
    }

    public sealed class MateDatumRef
    {
        public double[] Frame;
    }

    public sealed class MateEdgeProbe
    {
        public string Curve; // "line"|"circle"
        public double[] PointMm;
        public double? RadiusMm;
    }

    public sealed class MateVertexProbe
    {
        public double[] PointMm;
    }

    public sealed class MateSketchProbe
    {
        public string StepNodeId;
        public string Kind; // "segment" (normalized endpoint order) | "point"
        public double[] PointMm;
        public double[] EndMm;
    }

    public sealed class MateFaceProbe
    {
        public string Surface; // "plane"|"cylinder"|"cone"
        public double[] PointMm;
        public double? RadiusMm;
    }

    public sealed class AssemblyMateFeature
    {
        public string Type;
        /// <summary>
        /// A and B are the primary pair. C, D and Reference are optional extras, and all five are
        /// visited by Entities.
        /// </summary>
        public MateEntityRef A, B;
        public string Align;          // circle/circle coincident: aligned|antialigned|closest
        public bool? LockRotation;
        public bool? Reverse;
        public double? DistanceMm;
        public double? AngleDeg;
        public double? RatioN, RatioD;
        public double? DiameterMm;
        public MateEntityRef C, D;
        public string WidthConstraint; // Centered|Flip|WidthDistance
        public bool? Flip;
        public MateEntityRef Reference;
        public double? DistanceMinMm, DistanceMaxMm, AngleMinDeg, AngleMaxDeg;
        public double? WidthDistanceMm, WidthPercent;
        public double? TravelMm;
        public bool? PlannedReverse;

        // circle/plane coincident: a circular axis edge on one side, a plane on the other
        public bool IsCirclePlaneCoincident()
        {
            // Accepts either order: the circular axis edge may be on A or on B. The
            // null-conditional ?. makes an axis with no Edge give false instead of throwing.
            return Type == "coincident" && A != null && B != null &&
                ((A.Entity == "axis" && A.Edge?.Curve == "circle" && B.Entity == "plane") ||
                 (B.Entity == "axis" && B.Edge?.Curve == "circle" && A.Entity == "plane"));
        }

        // circle/circle coincident: circular axis edges on both sides
        public bool IsCircleCircleCoincident()
        {
            // This and IsCirclePlaneCoincident never both hold, since this needs axes on both
            // sides and that needs a plane on one side.
            return Type == "coincident" && A != null && B != null && A.Entity == "axis" &&
                A.Edge?.Curve == "circle" && B.Entity == "axis" && B.Edge?.Curve == "circle";
        }

        /// <summary>
        /// The iterator body runs on first enumeration, so it reads A through Reference as they are
        /// then, not when Entities() was called. Nulls are skipped and the order is A, B, C, D,
        /// Reference.
        /// </summary>
        public System.Collections.Generic.IEnumerable<MateEntityRef> Entities()
        {
            foreach (var r in new MateEntityRef[] { A, B, C, D, Reference })
            {
                if (r != null) yield return r;
            }
        }
    }

    public sealed class InsertComponentDefinition
    {
        public string Definition;
        public double[] Transform;
        public bool Grounded, Suppressed;
    }

    public sealed class PatternInstanceRow
    {
        public string Name;
        public double[] Transform;
    }

    public sealed class ComponentPatternDefinition
    {
        public string Kind;
        public int Count;
        public Vec3? Direction;
        public Vec3? Direction2;
        public double? SpacingMm;
        public double? Spacing2Mm;
        public int? Count2;
        public Vec3? AxisPointMm;
        public Vec3? AxisDir;
        /// <summary>
        /// Defaults to an empty array behind a read-only interface, so an unset pattern reads as
        /// having no seeds.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Seeds = new string[0];
        public PatternInstanceRow[] Instances = new PatternInstanceRow[0];
        public double? StepAngleDeg;
    }

    public sealed class MateDefinition
    {
        // coincident|concentric|distance|angle|gear|parallel|perpendicular|width|symmetric|tangent|
        // rack_pinion|lock
        public string Kind;
        public int Group;
        public bool Native;
        public string Reason;
        public AssemblyMateFeature[] Features;
        public int DofLeft;
        public double[] Limits; // distance [min,max] mm; angle [min,max] deg (planar family)
        public string LimitCoordinate;
        public string[] Lost;
        public string[] Occurrences; // full-path ids
    }

    public sealed class PlanSource
    {
        public string BuildId, RunId, SourceAttemptId;
        public string CompilerVersion;
        public string GraphDigest;
        public string ReviewedGeometryDigest;
        public string ParameterValuesDigest;
        /// <summary>
        /// An array of pairs rather than a dictionary, so order is kept and nothing here stops a
        /// key from repeating.
        /// </summary>
        public System.Collections.Generic.KeyValuePair<string, string>[] ImportedAssetHashes;
    }

    public sealed class PlanUnits
    {
        public string Length, Angle, Mass;
    }

    public sealed class PlanDocument
    {
        public string Kind;
        public string Name;
        public PlanUnits Units;
        public string AngularEquationUnits;
    }

    public sealed class InterfaceFeature
    {
        public string Name;
        public string Kind;   // csys|plane|axis|point
        public double[] Frame;
    }

    public sealed class AssemblyInterface
    {
        public string Name;
        public string Kind;   // frame|plane|axis|point
        public double[] Frame;
        public InterfaceFeature[] Features;
    }

    public sealed class AssemblyComponent
    {
        public string Name;
        public string Kind;   // referenced_part|subassembly|imported_part|existing_part
        public string Path;
        public string Asset;
        public AssemblyInterface[] Interfaces;
    }

    public sealed class OccurrencePlacement
    {
        public string Name;
        public double[] Transform;
        public bool Suppressed;
    }

    public sealed class PlacementCheckpoint
    {
        public OccurrencePlacement[] Occurrences;
    }

    public sealed class PlanVariable
    {
        public string NodeId;
        public string Name;
        public double Value;
        public string Unit;
        public string Equation;
    }

    public sealed class PlanFallback
    {
        public string Asset;
        public bool ReplacesAllBodies;
    }

    public sealed class PlanStep
    {
        public int Index;
        public string NodeId;
        public string Name;
        public string Op;
        /// <summary>
        /// Typed as object, so consumers must cast it to a definition class. Nothing in this type
        /// links the runtime type to Op.
        /// </summary>
        public object Definition;
        public Checkpoint Checkpoint;
        public PlanFallback Fallback;
        public string[] CoveredNodeIds;
    }

    public sealed class PlanAsset
    {
        public string Path;   // materialization-relative, no traversal
        public string Sha256;
        /// <summary>
        /// A long, so asset sizes above 2 GiB fit.
        /// </summary>
        public long Bytes;
    }

    public sealed class PlanReportHints
    {
        public string HistoryStatus;
    }

    public sealed class PlanTolerances
    {
        /// <summary>
        /// Absolute and relative bounds kept side by side. The names give the unit of each absolute
        /// bound.
        /// </summary>
        public double VolumeRelative, LinearAbsoluteMm, AngularAbsoluteDeg, LinearRelative;
    }

    public sealed class InsertPartDefinition
    {
        public string SourceBundle;
        public string SourceGraphDigest;
        public double[] Transform;
    }
}
