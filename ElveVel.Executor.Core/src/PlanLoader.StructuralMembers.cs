/*
 * Turns the JSON objects of a plan into body references, structural member definitions, trim
 * boundaries and member trims, and checks them across steps. Each loader reads an object, rejects
 * unknown keys through CheckKeys, and reports every fault as a PlanSchemaError whose path (such as
 * "x.groups[2].segments[0]") names the failing spot. The per-object loaders check only what one
 * object shows, while CheckMemberBodyRefs and CheckPlanBodyRefs run over the whole step array to
 * confirm that each step index points back to a fitting earlier step. Segments are compared
 * everywhere through the same SegmentKey string, so member bodies, planar cuts and trims agree on
 * identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// One feature body reference: the earlier step whose produced solid this names, and the probe that picks that solid.
    /// </summary>
    public sealed class PlanBodyRef
    {
        /// <summary>
        /// Loaded in 0..4095 by LoadExtrudeBodies; CheckPlanBodyRef then requires it to be lower
        /// than the referring step's index.
        /// </summary>
        public int SourceStep;
        public BodyProbe Probe;
    }

    /// <summary>
    /// One trim boundary's loaded coordinates. Kind names the branch it carries; the fields of the other branches stay null.
    /// </summary>
    public sealed class TrimBoundary
    {
        /// <summary>
        /// "body", "plane" or "face".
        /// </summary>
        public string Kind;

        /// <summary>
        /// Present exactly when Kind is "body": the reference to trim with.
        /// </summary>
        public MemberBodyRef Body;

        /// <summary>
        /// Present exactly when Kind is "plane": the tool plane's frame in the host's native units.
        /// </summary>
        public Frame? Frame;

        /// <summary>
        /// An optional plane-kind binding: the datum tree node that produced the tool plane, naming the plane to use rather than the probe's tolerance search.
        /// </summary>
        public string DatumNodeId;

        /// <summary>
        /// Present exactly when Kind is "face": the face-resolution fields the extrude probe carries.
        /// </summary>
        public FaceProbe FaceProbe;
    }

    public static partial class PlanLoader
    {
        /// <summary>
        /// Loads a "bodies" array of at most maximum entries, then enforces that member_step is
        /// present on every entry when needsStep is true and absent on every entry when it is
        /// false. The member's own body list passes false, because those bodies come from the
        /// member itself, and trims pass true, because they consume bodies made by an earlier
        /// member step.
        /// </summary>
        private static MemberBodyRef[] LoadMemberBodies(JsonValue.Object o, string where, int maximum, bool needsStep)
        {
            MemberBodyRef[] bodies = WeldArray(o, "bodies", where, maximum)
                .Select((v, i) => LoadMemberBody(v, where + ".bodies[" + i.ToString() + "]"))
                .ToArray();
            // A single mismatched entry fails the whole list, so a list can never mix stepped and
            // unstepped references.
            if (bodies.Any(b => b.MemberStep.HasValue != needsStep))
            {
                throw new PlanSchemaError(where + ".bodies: " + (needsStep ? "a consuming body names its member step" : "the member's own bodies carry no member_step"));
            }
            return bodies;
        }

        /// <summary>
        /// Splits an optional extrude or revolve "bodies" scope into feature-body references and
        /// member-body references. An absent or null key means no scope and leaves both outputs
        /// empty, but a present empty array is rejected, so "no scope" can only be written one way.
        /// </summary>
        private static void LoadExtrudeBodies(JsonValue.Object o, string where, out PlanBodyRef[] featureBodies, out MemberBodyRef[] memberBodies)
        {
            // Both outputs are set before any early return, so callers always get non-null arrays.
            featureBodies = new PlanBodyRef[0];
            memberBodies = new MemberBodyRef[0];
            JsonValue value;
            if (!o.TryGet("bodies", out value) || value.IsNull())
            {
                return;
            }
            JsonValue.Array array = value as JsonValue.Array;
            if (array == null)
            {
                throw new PlanSchemaError(where + ".bodies must be an array");
            }
            if (array.Items.Count == 0)
            {
                throw new PlanSchemaError(where + ".bodies must hold 1.." + 4096.ToString() + " body references (absent means no scope)");
            }
            if (array.Items.Count > 4096)
            {
                throw new PlanSchemaError(where + ".bodies exceeds " + 4096.ToString() + " body references");
            }
            List<PlanBodyRef> features = new List<PlanBodyRef>();
            List<MemberBodyRef> members = new List<MemberBodyRef>();
            for (int index = 0; index < array.Items.Count; index++)
            {
                string at = where + ".bodies[" + index.ToString() + "]";
                JsonValue.Object item = Obj(array.Items[index], at);
                JsonValue segment;
                // Routing depends only on whether the "segment" key is present. Any such item
                // loads as a member body, and anything else must be a source_step plus probe pair.
                // Member bodies here are not checked for member_step; CheckMemberBodyRefs does
                // that once all steps are known.
                if (item.TryGet("segment", out segment))
                {
                    members.Add(LoadMemberBody(array.Items[index], at));
                }
                else
                {
                    CheckKeys(item, new HashSet<string> { "source_step", "probe" }, at);
                    features.Add(new PlanBodyRef
                    {
                        SourceStep = (int)LoadInt(item, "source_step", at, 0L, 4095L),
                        Probe = LoadBodyProbe(Get(item, "probe", at), at + ".probe")
                    });
                }
            }
            featureBodies = features.ToArray();
            memberBodies = members.ToArray();
        }

        /// <summary>
        /// Loads a structural_member step: a profile sketch and its file name, an optional locate
        /// offset, up to 64 segment groups, the member's own bodies and optional planar cuts, then
        /// runs CheckMemberPlanarCuts on the result. Groups are loaded before the member object is
        /// built, but all cross-checks against other steps wait for CheckMemberBodyRefs.
        /// </summary>
        private static StructuralMemberDefinition LoadStructuralMember(JsonValue.Object o, string where)
        {
            CheckKeys(o, new HashSet<string> { "profile", "profile_file", "locate", "groups", "bodies", "planar_cuts" }, where);
            string profileFile = LoadStr(o, "profile_file", where, 105);
            // The anchored pattern accepts only a stem of 1 to 96 letters, digits, underscores or
            // hyphens followed by ".sldlfp". A name such as "a/b.sldlfp" or "a.b.sldlfp" fails
            // because the stem may hold no slash or dot.
            if (!Regex.IsMatch(profileFile, "\\A[A-Za-z0-9_-]{1,96}\\.sldlfp\\z"))
            {
                throw new PlanSchemaError(where + ".profile_file is not a safe profile filename");
            }
            double[] locate = null;
            if (HasValue(o, "locate"))
            {
                JsonValue.Array locateArray = Get(o, "locate", where) as JsonValue.Array;
                // Locate is a two-element [u, v] pair. Any other length, or a non-array value, is
                // rejected before the elements are read.
                if (locateArray == null || locateArray.Items.Count != 2)
                {
                    throw new PlanSchemaError(where + ".locate must be [u, v]");
                }
                locate = locateArray.Items.Select((v, i) =>
                {
                    JsonValue.Number number = v as JsonValue.Number;
                    if (number == null)
                    {
                        throw new PlanSchemaError(where + ".locate must contain numbers");
                    }
                    return number.Value;
                }).ToArray();
                // NaN and infinities are rejected after the numbers are read, so a valid pair like
                // [0, 1.5] passes and [0, NaN] fails here.
                if (locate.Any(n => double.IsNaN(n) || double.IsInfinity(n)))
                {
                    throw new PlanSchemaError(where + ".locate must contain finite numbers");
                }
            }
            MemberGroupDefinition[] groups = WeldArray(o, "groups", where, 64).Select((v, i) =>
            {
                string at = where + ".groups[" + i.ToString() + "]";
                JsonValue.Object group = Obj(v, at);
                CheckKeys(group, new HashSet<string> { "segments", "corner", "rotation_deg", "mirror", "merge_arcs", "merge_miters", "profile_frame" }, at);
                return new MemberGroupDefinition
                {
                    Segments = WeldArray(group, "segments", at, 256)
                        .Select((s, j) => LoadMemberSegment(s, at + ".segments[" + j.ToString() + "]"))
                        .ToArray(),
                    Corner = LoadEnum(group, "corner", new HashSet<string> { "miter", "butt1", "butt2", "none" }, at),
                    RotationDeg = LoadFloat(group, "rotation_deg", at),
                    Mirror = HasValue(group, "mirror") ? LoadEnum(group, "mirror", new HashSet<string> { "horizontal", "vertical" }, at) : null,
                    MergeArcs = LoadBool(group, "merge_arcs", at),
                    MergeMiters = LoadBool(group, "merge_miters", at),
                    ProfileFrame = LoadFrame(group, "profile_frame", at)
                };
            }).ToArray();
            StructuralMemberDefinition member = new StructuralMemberDefinition
            {
                Profile = LoadSketchDefinition(Obj(Get(o, "profile", where), where + ".profile"), where + ".profile"),
                ProfileFile = profileFile,
                Locate = locate,
                Groups = groups,
                Bodies = LoadMemberBodies(o, where, 4096, false)
            };
            JsonValue planarCuts;
            // The planar_cuts key is only read when present. Without it, PlanarCuts keeps whatever
            // value the definition starts with.
            if (o.TryGet("planar_cuts", out planarCuts))
            {
                member.PlanarCuts = WeldArray(o, "planar_cuts", where, 8192).Select((v, i) =>
                {
                    string at = where + ".planar_cuts[" + i.ToString() + "]";
                    JsonValue.Object cut = Obj(v, at);
                    CheckKeys(cut, new HashSet<string> { "segment", "end", "frame", "offset", "radius_dimension_id" }, at);
                    return new MemberPlanarCut
                    {
                        Segment = LoadMemberSegment(Get(cut, "segment", at), at + ".segment"),
                        End = LoadEnum(cut, "end", new HashSet<string> { "start", "end" }, at),
                        Frame = LoadFrame(cut, "frame", at),
                        Offset = LoadDriver(Get(cut, "offset", at), at + ".offset"),
                        RadiusDimensionId = LoadStr(cut, "radius_dimension_id", at, 200)
                    };
                }).ToArray();
            }
            // This runs last because it reads the profile, groups, locate and planar cuts
            // together.
            CheckMemberPlanarCuts(member, where);
            return member;
        }

        /// <summary>
        /// Allows planar cuts only on a narrow member shape: zero locate, a profile of exactly two
        /// centered circles with distinct positive radii, cuts only on segment ends of
        /// butt-cornered groups, and an offset equal to the signed outer radius. Each cut's radius
        /// dimension and offset must also carry the same equation as the outer circle. With no
        /// cuts, the method returns before any of these checks.
        /// </summary>
        private static void CheckMemberPlanarCuts(StructuralMemberDefinition member, string where)
        {
            if (member.PlanarCuts.Length == 0)
            {
                return;
            }
            // A null locate counts as zero, and so does [0, 0]; [0, 2] fails.
            if (member.Locate != null && member.Locate.Any(v => v != 0d))
            {
                throw new PlanSchemaError(where + ".planar_cuts require zero locate offset");
            }
            if (member.Profile.Entities.GroupBy(e => e.Id, StringComparer.Ordinal).Any(g => g.Count() > 1)
                || member.Profile.Dimensions.GroupBy(d => d.Id, StringComparer.Ordinal).Any(g => g.Count() > 1))
            {
                throw new PlanSchemaError(where + ".planar_cuts require unique profile entity and dimension ids");
            }
            SketchEntity[] circles = member.Profile.Entities.Where(e => !e.Construction && e.Type == "circle").ToArray();
            // The second count admits no other non-point geometry. For example, two circles plus
            // one line gives three and fails, even though exactly two circles exist.
            if (circles.Length != 2 || member.Profile.Entities.Count(e => !e.Construction && e.Type != "point") != 2)
            {
                throw new PlanSchemaError(where + ".planar_cuts require a centered two-circle profile");
            }
            foreach (SketchEntity circle in circles)
            {
                if (circle.Radius == null)
                {
                    throw new PlanSchemaError(where + ".planar_cuts require sized profile circles");
                }
                // An equation-driven radius must be live. A radius that is a plain number without
                // an equation passes.
                if (circle.Radius.Equation != null && !circle.Radius.IsLive)
                {
                    throw new PlanSchemaError(where + ".planar_cuts require bound profile radius equations");
                }
                SketchEntity center = member.Profile.Entities.FirstOrDefault(e => e.Type == "point" && e.Id == circle.CenterId);
                // Each center must be a point entity whose X and Y are both literal zeros. An
                // equation on either coordinate fails even if it evaluates to zero.
                if (center == null || new[] { center.X, center.Y }.Any(v => v == null || v.Equation != null || v.Value != 0d))
                {
                    throw new PlanSchemaError(where + ".planar_cuts require literal zero circle centers");
                }
            }
            // Outer is the circle with the larger radius. With radii 10 and 8, outer is the
            // radius-10 circle and innerRadius is 8. Equal radii of 10 and 10 fail below because
            // 10 < 10 is false.
            SketchEntity outer = circles.OrderByDescending(e => e.Radius.Value).First();
            double innerRadius = circles.Min(e => e.Radius.Value);
            if (!(innerRadius > 0d) || !(innerRadius < outer.Radius.Value))
            {
                throw new PlanSchemaError(where + ".planar_cuts require distinct positive circle radii");
            }
            // Only segments whose group corner is butt1 or butt2 may be cut; miter and none groups
            // contribute nothing to this set.
            HashSet<string> buttSegments = new HashSet<string>(member.Groups
                .Where(g => g.Corner == "butt1" || g.Corner == "butt2")
                .SelectMany(g => g.Segments)
                .Select(SegmentKey));
            HashSet<string> seenEnds = new HashSet<string>(StringComparer.Ordinal);
            foreach (MemberPlanarCut cut in member.PlanarCuts)
            {
                // The key joins the segment and the end, so one segment may take one "start" cut
                // and one "end" cut, but a second "end" cut on the same segment fails.
                if (!buttSegments.Contains(SegmentKey(cut.Segment)) || !seenEnds.Add(SegmentKey(cut.Segment) + ":" + cut.End))
                {
                    throw new PlanSchemaError(where + ".planar_cuts require unique segment ends in butt groups");
                }
                SketchDimension dimension = member.Profile.Dimensions.FirstOrDefault(d => d.Id == cut.RadiusDimensionId);
                if (dimension == null || dimension.Type != "radius" || dimension.TargetId != outer.Id)
                {
                    throw new PlanSchemaError(where + ".planar_cuts radius_dimension_id must name the outer circle radius dimension");
                }
                // Both values are compared within 1e-6 of the outer radius. For an outer radius of
                // 10, a dimension of 10 and an offset of either 10 or -10 pass, while an offset of
                // 9.5 fails.
                if (Math.Abs(dimension.Value.Value - outer.Radius.Value) > 1e-06 || Math.Abs(Math.Abs(cut.Offset.Value) - outer.Radius.Value) > 1e-06)
                {
                    throw new PlanSchemaError(where + ".planar_cuts offset must equal signed outer radius");
                }
                if (!SameMemberEquation(dimension.Value.Equation, outer.Radius.Equation))
                {
                    throw new PlanSchemaError(where + ".planar_cuts radius dimension must share the outer circle driver");
                }
                // A negative offset wraps the outer equation text as "-(" + text + ")". An outer
                // text of r therefore requires the offset equation to read -(r), while a positive
                // offset must read r unchanged.
                string signedText = outer.Radius.Equation == null
                    ? null
                    : cut.Offset.Value < 0d ? "-(" + outer.Radius.Equation.Text + ")" : outer.Radius.Equation.Text;
                if (!SameMemberEquation(cut.Offset.Equation, outer.Radius.Equation, signedText))
                {
                    throw new PlanSchemaError(where + ".planar_cuts offset equation must be the signed outer radius driver");
                }
                // An equation-driven offset must be live; a plain numeric offset passes.
                if (cut.Offset.Equation != null && !cut.Offset.IsLive)
                {
                    throw new PlanSchemaError(where + ".planar_cuts offset must be literal or bound");
                }
            }
        }

        /// <summary>
        /// Two equations match when both are null, or when both exist and agree on text, binding,
        /// reason and the ordered variable list. When expectedText is given, the actual text is
        /// compared against it instead of the radius text, which lets the caller demand a
        /// sign-wrapped form.
        /// </summary>
        private static bool SameMemberEquation(Equation actual, Equation radius, string expectedText = null)
        {
            if (actual == null || radius == null)
            {
                return actual == null && radius == null;
            }
            return actual.Text == (expectedText ?? radius.Text)
                && actual.Binding == radius.Binding
                && actual.Reason == radius.Reason
                && actual.Variables.SequenceEqual(radius.Variables);
        }

        /// <summary>
        /// Loads one trim boundary and enforces that only the fields of its kind are present. A
        /// body boundary must carry member_step, a plane boundary loads its frame and an optional
        /// datum_node_id, and a face boundary loads its face probe.
        /// </summary>
        private static TrimBoundary LoadTrimBoundary(JsonValue value, string where)
        {
            JsonValue.Object o = Obj(value, where);
            CheckKeys(o, new HashSet<string> { "kind", "body", "frame", "datum_node_id", "face_probe" }, where);
            string kind = LoadEnum(o, "kind", new HashSet<string> { "body", "plane", "face" }, where);
            TrimBoundary boundary = new TrimBoundary { Kind = kind };
            if (kind == "body")
            {
                if (HasValue(o, "frame") || HasValue(o, "datum_node_id") || HasValue(o, "face_probe"))
                {
                    throw new PlanSchemaError(where + ": a body boundary carries body only");
                }
                boundary.Body = LoadMemberBody(Get(o, "body", where), where + ".body");
                if (!boundary.Body.MemberStep.HasValue)
                {
                    throw new PlanSchemaError(where + ".body names its member step");
                }
            }
            else if (kind == "plane")
            {
                if (HasValue(o, "body") || HasValue(o, "face_probe"))
                {
                    throw new PlanSchemaError(where + ": a plane boundary carries frame and datum_node_id only");
                }
                boundary.Frame = LoadFrame(o, "frame", where);
                boundary.DatumNodeId = LoadOptStr(o, "datum_node_id", where, 200);
            }
            else
            {
                if (HasValue(o, "body") || HasValue(o, "frame") || HasValue(o, "datum_node_id"))
                {
                    throw new PlanSchemaError(where + ": a face boundary carries face_probe only");
                }
                boundary.FaceProbe = LoadFaceProbe(Get(o, "face_probe", where), where + ".face_probe");
            }
            return boundary;
        }

        /// <summary>
        /// Loads a member_trim step. The gap may not be negative and must be zero when keep is
        /// "all"; for example, a gap of 2 is accepted with "trim_end" and rejected with "all".
        /// Trimmed bodies are capped at 64 and must each name their member step.
        /// </summary>
        private static MemberTrimDefinition LoadMemberTrim(JsonValue.Object o, string where)
        {
            CheckKeys(o, new HashSet<string> { "bodies", "boundary", "gap_mm", "keep", "expected" }, where);
            double gapMm = LoadFloat(o, "gap_mm", where);
            string keep = LoadEnum(o, "keep", new HashSet<string> { "trim_end", "all" }, where);
            if (gapMm < 0d || (keep == "all" && gapMm > 0d))
            {
                throw new PlanSchemaError(where + ": invalid weld gap for keep mode");
            }
            TrimBoundary[] boundaries = WeldArray(o, "boundary", where, 4096)
                .Select((v, i) => LoadTrimBoundary(v, where + ".boundary[" + i.ToString() + "]"))
                .ToArray();
            // The distinct set of "is body" flags must hold exactly one value. A mix of body and
            // plane boundaries gives two and fails, and an empty boundary list gives zero and also
            // fails.
            if (boundaries.Select(b => b.Kind == "body").Distinct().Count() != 1)
            {
                throw new PlanSchemaError(where + ".boundary is all bodies or all planes and faces");
            }
            return new MemberTrimDefinition
            {
                Bodies = LoadMemberBodies(o, where, 64, true),
                Boundary = boundaries,
                GapMm = gapMm,
                Keep = keep,
                Expected = WeldArray(o, "expected", where, 4096)
                    .Select((v, i) => LoadBodyProbe(v, where + ".expected[" + i.ToString() + "]"))
                    .ToArray()
            };
        }

        /// <summary>
        /// The sketch node id length is prefixed so that keys cannot collide. Node "ab" with entity
        /// "c" gives "2:abc", while node "a" with entity "bc" gives "1:abc".
        /// </summary>
        private static string SegmentKey(MemberSegmentRef s)
        {
            return s.SketchNodeId.Length.ToString() + ":" + s.SketchNodeId + s.EntityId;
        }

        /// <summary>
        /// Runs over all loaded steps and checks two things. A structural member's own bodies must
        /// cover its segments exactly once, and its planar cuts must sit on straight lines of an
        /// earlier path sketch. Every body that a trim, hide, extrude or revolve step consumes must
        /// name an earlier structural member step that actually owns the named segment.
        /// </summary>
        private static void CheckMemberBodyRefs(PlanStep[] steps, string where)
        {
            foreach (PlanStep step in steps)
            {
                StructuralMemberDefinition member = step.Definition as StructuralMemberDefinition;
                if (member != null)
                {
                    HashSet<string> segmentKeys = new HashSet<string>(member.Groups.SelectMany(g => g.Segments).Select(SegmentKey));
                    string[] bodyKeys = member.Bodies.Select(b => SegmentKey(b.Segment)).ToArray();
                    // Duplicate body keys fail first. The set comparison then requires that every
                    // group segment has a body and every body names a group segment.
                    if (bodyKeys.Distinct().Count() != bodyKeys.Length || !segmentKeys.SetEquals(bodyKeys))
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index.ToString() + "].definition.bodies must name each of the member's segments once");
                    }
                    foreach (MemberPlanarCut cut in member.PlanarCuts)
                    {
                        // The path sketch is the earlier step whose node id matches the cut
                        // segment's sketch node. If no such step exists, or it is neither a 2D nor
                        // a 3D sketch, straight stays false and the cut fails.
                        PlanStep pathStep = steps.FirstOrDefault(s => s.NodeId == cut.Segment.SketchNodeId && s.Index < step.Index);
                        object pathDefinition = pathStep != null ? pathStep.Definition : null;
                        bool straight;
                        SketchDefinition sketch = pathDefinition as SketchDefinition;
                        if (sketch != null)
                        {
                            straight = sketch.Entities.Any(e => e.Id == cut.Segment.EntityId && e.Type == "line");
                        }
                        else
                        {
                            Sketch3DDefinition sketch3D = pathDefinition as Sketch3DDefinition;
                            straight = sketch3D != null && sketch3D.Entities.Any(e => e.Id == cut.Segment.EntityId && e.Type == "line");
                        }
                        if (!straight)
                        {
                            throw new PlanSchemaError(where + ".steps[" + step.Index.ToString() + "].planar_cuts require straight path segments");
                        }
                    }
                }

                IEnumerable<MemberBodyRef> consumed;
                MemberTrimDefinition trim = step.Definition as MemberTrimDefinition;
                HideBodiesDefinition hide = step.Definition as HideBodiesDefinition;
                ExtrudeDefinition extrude = step.Definition as ExtrudeDefinition;
                RevolveDefinition revolve = step.Definition as RevolveDefinition;
                if (trim != null)
                {
                    // A trim consumes both the bodies it trims and the bodies used as body
                    // boundaries; plane and face boundaries have no Body and are skipped.
                    consumed = trim.Bodies.Concat(trim.Boundary.Where(b => b.Body != null).Select(b => b.Body));
                }
                else if (hide != null)
                {
                    consumed = hide.Bodies;
                }
                else if (extrude != null)
                {
                    consumed = extrude.MemberBodies;
                }
                else if (revolve != null)
                {
                    consumed = revolve.MemberBodies;
                }
                else
                {
                    consumed = Enumerable.Empty<MemberBodyRef>();
                }

                foreach (MemberBodyRef body in consumed)
                {
                    // A missing member_step, or one that is not lower than the current step's
                    // index, yields a null source. The source is also null when the indexed step
                    // is not a structural member, and each of these cases fails with the same
                    // error.
                    StructuralMemberDefinition source = body.MemberStep.HasValue && body.MemberStep.Value < step.Index
                        ? steps[body.MemberStep.Value].Definition as StructuralMemberDefinition
                        : null;
                    if (source == null)
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index.ToString() + "]: member_step must index an earlier structural_member step");
                    }
                    if (!source.Groups.SelectMany(g => g.Segments).Any(s => SegmentKey(s) == SegmentKey(body.Segment)))
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index.ToString() + "]: segment is not a segment of its member step");
                    }
                }
            }
        }

        /// <summary>
        /// Checks every feature-body reference held by extrude, revolve and body-motion steps.
        /// Steps of any other kind are skipped, a motion step always supplies its single Body, and
        /// null feature lists count as empty.
        /// </summary>
        private static void CheckPlanBodyRefs(PlanStep[] steps, string where)
        {
            foreach (PlanStep step in steps)
            {
                ExtrudeDefinition extrude = step.Definition as ExtrudeDefinition;
                RevolveDefinition revolve = step.Definition as RevolveDefinition;
                BodyMotionDefinition motion = step.Definition as BodyMotionDefinition;
                if (extrude == null && revolve == null && motion == null)
                {
                    continue;
                }
                PlanBodyRef[] bodies;
                if (motion != null)
                {
                    bodies = new[] { motion.Body };
                }
                else
                {
                    bodies = (extrude != null ? extrude.FeatureBodies : revolve.FeatureBodies) ?? new PlanBodyRef[0];
                }
                foreach (PlanBodyRef body in bodies)
                {
                    CheckPlanBodyRef(body, step, steps, where);
                }
            }
        }

        /// <summary>
        /// Accepts a source only when it is an earlier step whose op is extrude, revolve,
        /// insert_part or copy_body. The source must also own a body: copy_body sources and
        /// InsertPartDefinition sources pass directly, while extrude and revolve sources must have
        /// feature op "add".
        /// </summary>
        private static void CheckPlanBodyRef(PlanBodyRef body, PlanStep step, PlanStep[] steps, string where)
        {
            // A source step that is not earlier leaves sourceOp null, which matches none of the
            // four ops and fails.
            string sourceOp = body.SourceStep < step.Index ? steps[body.SourceStep].Op : null;
            if (sourceOp != "extrude" && sourceOp != "revolve" && sourceOp != "insert_part" && sourceOp != "copy_body")
            {
                throw new PlanSchemaError(where + ".steps[" + step.Index.ToString() + "]: source_step must index an earlier additive extrude, revolve, insert_part or copy_body step");
            }
            object source = steps[body.SourceStep].Definition;
            string featureOp;
            ExtrudeDefinition extrude = source as ExtrudeDefinition;
            if (extrude != null)
            {
                featureOp = extrude.Op;
            }
            else
            {
                RevolveDefinition revolve = source as RevolveDefinition;
                featureOp = revolve != null ? revolve.Op : null;
            }
            // A step with op insert_part whose definition is not an InsertPartDefinition falls
            // through to the feature-op test. Its featureOp is null there, so it fails.
            if (sourceOp != "copy_body" && !(source is InsertPartDefinition) && featureOp != "add")
            {
                throw new PlanSchemaError(where + ".steps[" + step.Index.ToString() + "]: source_step must index an additive extrude or revolve step (only an addition owns a body)");
            }
        }

        /// <summary>
        /// Reports whether a step involves a revolved body. The result is true for a revolve that
        /// does not merge or that has any body scope. It is also true when a motion, extrude,
        /// revolve or wizard-hole step references a feature body whose source step's op is
        /// "revolve". Any other step, or a step with no references, gives false.
        /// </summary>
        internal static bool RevolveBodyConstruct(PlanStep step, PlanStep[] steps)
        {
            RevolveDefinition revolve = step.Definition as RevolveDefinition;
            if (revolve != null && (!revolve.MergeResult || revolve.FeatureBodies.Length != 0 || revolve.MemberBodies.Length != 0))
            {
                return true;
            }
            PlanBodyRef[] bodies;
            BodyMotionDefinition motion = step.Definition as BodyMotionDefinition;
            ExtrudeDefinition extrude = step.Definition as ExtrudeDefinition;
            if (motion != null)
            {
                bodies = new[] { motion.Body };
            }
            else if (extrude != null)
            {
                bodies = extrude.FeatureBodies;
            }
            else if (revolve != null)
            {
                bodies = revolve.FeatureBodies;
            }
            else
            {
                SwWizardHoleDefinition hole = step.Definition as SwWizardHoleDefinition;
                bodies = hole != null ? hole.FeatureBodies : null;
            }
            // Source indexes are bounds-checked here rather than assumed, and null entries are
            // skipped, so a reference to index 4095 in a ten-step plan simply does not count.
            return bodies != null && bodies.Any(body => body != null
                && body.SourceStep >= 0
                && body.SourceStep < steps.Length
                && steps[body.SourceStep].Op == "revolve");
        }
    }
}
