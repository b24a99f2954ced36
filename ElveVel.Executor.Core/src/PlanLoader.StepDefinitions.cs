/*
 * Turns one plan step's JSON definition into a typed definition record, picking the record by the
 * op string, and throws PlanSchemaError for malformed input with a message that starts with a
 * dotted path such as where.body.probe. LoadDefinition first coerces the value to an object. Most
 * branches then restrict the allowed keys with CheckKeys, load each field through shared loaders
 * such as LoadStr, LoadDriver, LoadEnum, LoadFrame and LoadProfileRef, and apply rules that span
 * fields, such as mutually exclusive keys or matching counts. Several ops hand the whole job to a
 * dedicated loader. LoadKFactor and RequirePositive hold range checks that the sheet-metal
 * branches share.
 */
using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
        /// <summary>
        /// Returns the definition as a plain object, so the caller must cast it to the type the op
        /// implies. The where argument is the error path prefix, and each nested load extends it
        /// with "." and a key or with an index. Any op without a case falls to the default branch
        /// and throws.
        /// </summary>
        private static object LoadDefinition(string op, JsonValue v, string where)
        {
        // Every case reads its keys from this object form of v, and the local helpers below
        // capture it.
        var o = Obj(v, where);
        // Returns null when the key is absent or holds JSON null. Otherwise it fetches the value
        // again through Get and loads it as a driver, with an error path of where plus "." plus
        // the key.
        Driver MaybeDriver(string key)
        {
            if (!o.TryGet(key, out var n) || n.IsNull())
            {
                return null;
            }
            return LoadDriver(Get(o, key, where), where + "." + key);
        }
        // Same result as MaybeDriver, but it passes the node already found by TryGet straight to
        // LoadDriver and skips the second Get.
        Driver MaybeDriverLocal(string key)
        {
            if (!o.TryGet(key, out var n) || n.IsNull())
            {
                return null;
            }
            return LoadDriver(n, where + "." + key);
        }
        switch (op)
        {
            case "ref_plane":
                // The set handed to CheckKeys names the keys this op accepts, and each branch
                // below passes its own set.
                CheckKeys(o, new HashSet<string> { "frame", "offset", "origin_drivers" }, where);
                var offset = MaybeDriver("offset");
                var frame = LoadFrame(o, "frame", where);
                Driver[] originDrivers = null;
                // Only presence is tested here, not null. An explicit JSON null for origin_drivers
                // fails the array cast below and throws, unlike offset, which MaybeDriver treats
                // as absent when null.
                if (o.TryGet("origin_drivers", out var driverNode))
                {
                    var driverArray = driverNode as JsonValue.Array;
                    // The shape is checked before exclusivity, so a wrong-length array reports the
                    // shape error even when offset is also set.
                    if (driverArray == null || driverArray.Items.Count != 3)
                    {
                        throw new PlanSchemaError(where + ".origin_drivers must be an array of three drivers");
                    }
                    if (offset != null)
                    {
                        throw new PlanSchemaError(where + ": origin_drivers and offset are mutually exclusive");
                    }
                    originDrivers = new Driver[3];
                    // Each driver's value must equal the matching frame origin component within
                    // 1e-6. For example, with origin.x = 10, a first driver of 10.0000005 passes
                    // and 10.00001 throws.
                    var origin = new[] { frame.Origin.X, frame.Origin.Y, frame.Origin.Z };
                    for (var i = 0; i < 3; i++)
                    {
                        originDrivers[i] = LoadDriver(driverArray.Items[i], where + ".origin_drivers[" + i + "]");
                        if (Math.Abs(originDrivers[i].Value - origin[i]) > 1e-6)
                        {
                            throw new PlanSchemaError(where + ".origin_drivers must match frame.origin");
                        }
                    }
                }
                return new RefPlaneDefinition
                {
                    Frame = frame,
                    Offset = offset,
                    OriginDrivers = originDrivers
                };
            // The two LoadVec3 calls differ only in their final flag: false for origin and true
            // for direction.
            case "ref_axis":
                CheckKeys(o, new HashSet<string> { "origin", "direction" }, where);
                return new RefAxisDefinition
                {
                    Origin = LoadVec3(o, "origin", where, false),
                    Direction = LoadVec3(o, "direction", where, true)
                };
            case "structural_member":
                return LoadStructuralMember(o, where);
            case "weldment":
                // The allowed-key set is empty, so a weldment definition must be an empty object
                // and any key is rejected.
                CheckKeys(o, new HashSet<string>(), where);
                return new WeldmentDefinition();
            case "insert_part":
                CheckKeys(o, new HashSet<string> { "source_bundle", "source_graph_digest", "transform" }, where);
                // The value is limited to 200 characters and must split on '/' into exactly two
                // parts: the literal "sources" and a segment that IsSafePathSegment accepts.
                // "sources/abc" can pass, but "sources/a/b" gives three parts and "assets/abc" has
                // the wrong prefix, so both throw.
                var sourceBundle = LoadStr(o, "source_bundle", where, 200);
                var sourceParts = sourceBundle.Split('/');
                if (sourceParts.Length != 2 || sourceParts[0] != "sources" || !IsSafePathSegment(sourceParts[1]))
                {
                    throw new PlanSchemaError(where + ".source_bundle must be sources/<safe-document-id>");
                }
                return new InsertPartDefinition
                {
                    SourceBundle = sourceBundle,
                    SourceGraphDigest = LoadDigest(o, "source_graph_digest", where),
                    Transform = LoadTransform16(o, "transform", where)
                };
            case "insert_component":
                CheckKeys(o, new HashSet<string> { "definition", "transform", "grounded", "suppressed" }, where);
                return new InsertComponentDefinition
                {
                    Definition = LoadStr(o, "definition", where, 200),
                    Transform = LoadTransform16(o, "transform", where),
                    Grounded = LoadBool(o, "grounded", where),
                    Suppressed = LoadBool(o, "suppressed", where)
                };
            case "component_pattern":
                // These two branches pass the raw value v rather than o, and they run no key check
                // here, so their loaders own the whole validation.
                return LoadComponentPatternDefinition(v, where);
            case "mate":
                return LoadMateDefinition(v, where);
            case "hide_bodies":
                CheckKeys(o, new HashSet<string> { "bodies" }, where);
                // Bodies go through LoadMemberBodies with a cap of 4096 and a true flag.
                return new HideBodiesDefinition
                {
                    Bodies = LoadMemberBodies(o, where, 4096, true)
                };
            case "import_body":
                CheckKeys(o, new HashSet<string> { "asset", "replaces_all_bodies", "bodies" }, where);
                // The bodies key is required and must be an array. An empty array is accepted and
                // yields an empty Bodies array.
                if (!(Get(o, "bodies", where) is JsonValue.Array importArray))
                {
                    throw new PlanSchemaError(where + ".bodies must be an array");
                }
                if (importArray.Items.Count > 4096)
                {
                    throw new PlanSchemaError(where + ".bodies exceeds " + 4096 + " entries");
                }
                var importBodies = new List<BodyProbe>();
                for (var i = 0; i < importArray.Items.Count; i++)
                {
                    // Each entry is loaded as a body probe, with its index in the error path, for
                    // example where.bodies[3].
                    importBodies.Add(LoadBodyProbe(importArray.Items[i], where + ".bodies[" + i + "]"));
                }
                return new ImportBodyDefinition
                {
                    Asset = LoadStr(o, "asset", where, 200),
                    ReplacesAllBodies = LoadBool(o, "replaces_all_bodies", where),
                    Bodies = importBodies.ToArray()
                };
            case "existing_document":
                CheckKeys(o, new HashSet<string>
                {
                    "source_sha256",
                    "source_filename",
                    "configuration",
                    "step_sha256",
                    "body"
                }, where);
                // The file name must be bare. Any forward slash or backslash, or the exact names
                // "." and "..", throws, while a name like "bracket.step" passes. The rejected name
                // is quoted in the message.
                var sourceName = LoadStr(o, "source_filename", where, 255);
                if (sourceName.IndexOf('/') >= 0 || sourceName.IndexOf('\\') >= 0 ||
                    sourceName == "." || sourceName == "..")
                {
                    throw new PlanSchemaError(where +
                        ".source_filename must be a bare file name; got '" + sourceName + "'");
                }
                // Both digests go through LoadDigest, and the body checkpoint is loaded from its
                // own nested path, where.body.
                return new ExistingDocumentDefinition
                {
                    SourceSha256 = LoadDigest(o, "source_sha256", where),
                    SourceFilename = sourceName,
                    Configuration = LoadStr(o, "configuration", where, 255),
                    StepSha256 = LoadDigest(o, "step_sha256", where),
                    Body = LoadCheckpoint(Get(o, "body", where), where + ".body")
                };
            case "coordinate_system":
                CheckKeys(o, new HashSet<string> { "frame" }, where);
                return new CoordinateSystemDefinition { Frame = LoadFrame(o, "frame", where) };
            case "ref_point":
                CheckKeys(o, new HashSet<string> { "point" }, where);
                return new RefPointDefinition { Point = LoadVec3(o, "point", where, false) };

            case "sketch":
                return LoadSketchDefinition(o, where);
            case "sketch3d":
                return LoadSketch3D(o, where);

            // Both ops fall into one branch and build the same BodyMotionDefinition. The record
            // keeps no trace of which op it came from, so the caller's op is what tells a move
            // from a copy.
            case "move_body":
            case "copy_body":
                CheckKeys(o, new HashSet<string> { "body", "transform" }, where);
                // The body reference is a nested object with its own key check, so keys other than
                // source_step and probe throw under where.body.
                var bodyNode = Obj(Get(o, "body", where), where + ".body");
                CheckKeys(bodyNode, new HashSet<string> { "source_step", "probe" }, where + ".body");
                var body = new PlanBodyRef
                {
                    SourceStep = (int)LoadInt(bodyNode, "source_step", where + ".body", 0, 4095),
                    Probe = LoadBodyProbe(Get(bodyNode, "probe", where + ".body"), where + ".body.probe")
                };
                // The probe's Kind must be exactly "solid", so a body probe of any other kind is
                // refused for motion.
                if (body.Probe.Kind != "solid")
                {
                    throw new PlanSchemaError(where + ".body must identify a solid");
                }
                return new BodyMotionDefinition
                {
                    Body = body,
                    Transform = LoadTransform16(o, "transform", where)
                };

            case "extrude":
                CheckKeys(o, new HashSet<string> { "profile", "op", "end", "normal_cut", "merge_result", "bodies", "draft" }, where);
                // LoadExtrudeBodies splits the bodies scope into feature-body and member-body
                // arrays through two out parameters. The checks below read the Length of both.
                LoadExtrudeBodies(o, where,
                    out PlanBodyRef[] extrudeFeatureBodies, out MemberBodyRef[] extrudeMemberBodies);
                // merge_result defaults to true when absent. Unlike normal_cut and draft, where
                // null means absent, an explicit null here throws.
                bool extrudeMerge = true;
                if (o.TryGet("merge_result", out var em))
                {
                    if (em.IsNull())
                    {
                        throw new PlanSchemaError(where + ".merge_result must be true or false when present; got null");
                    }
                    extrudeMerge = LoadBool(o, "merge_result", where);
                }
                // end is loaded before the initializer because its Kind is also handed to
                // LoadExtrudeDraft for the draft.
                var end = LoadExtrudeEnd(Get(o, "end", where), where + ".end", false);
                var extrude = new ExtrudeDefinition
                {
                    Profile = LoadProfileRef(Get(o, "profile", where), where + ".profile"),
                    Op = LoadEnum(o, "op", new HashSet<string> { "add", "cut" }, where),
                    End = end,
                    NormalCut = o.TryGet("normal_cut", out var normalCut) && !normalCut.IsNull()
                        && LoadBool(o, "normal_cut", where),
                    MergeResult = extrudeMerge,
                    FeatureBodies = extrudeFeatureBodies,
                    MemberBodies = extrudeMemberBodies,
                    Draft = o.TryGet("draft", out var draft) && !draft.IsNull()
                        ? LoadExtrudeDraft(draft, where + ".draft", end.Kind)
                        : null
                };
                // This block and the next two keep the flags consistent. normal_cut needs op
                // "cut". merge_result=false needs op "add". Scoped bodies on an add need merging.
                // For example, op "add" with merge_result false and one body passes the second
                // check and throws at the third.
                if (extrude.NormalCut && extrude.Op != "cut")
                {
                    throw new PlanSchemaError(where + ".normal_cut applies to a cut only");
                }
                if (!extrude.MergeResult && extrude.Op != "add")
                {
                    throw new PlanSchemaError(where + ".merge_result applies to an add only (a cut has no merge switch)");
                }
                if ((extrude.FeatureBodies.Length != 0 || extrude.MemberBodies.Length != 0)
                    && extrude.Op == "add" && !extrude.MergeResult)
                {
                    throw new PlanSchemaError(where + ".bodies on an addition requires merge_result=true");
                }
                return extrude;

            case "revolve":
                CheckKeys(o, new HashSet<string>
                {
                    "profile", "axis", "kind", "op", "forward", "backward", "reverse",
                    "abs_wrapped_equation", "merge_result", "bodies"
                }, where);
                LoadExtrudeBodies(o, where,
                    out PlanBodyRef[] revFeatureBodies, out MemberBodyRef[] revMemberBodies);
                // merge_result has the same defaulting and null rule as in extrude.
                bool revolveMerge = true;
                if (o.TryGet("merge_result", out var rm))
                {
                    if (rm.IsNull())
                    {
                        throw new PlanSchemaError(where + ".merge_result must be true or false when present; got null");
                    }
                    revolveMerge = LoadBool(o, "merge_result", where);
                }
                var revolve = new RevolveDefinition
                {
                    Profile = LoadProfileRef(Get(o, "profile", where), where + ".profile"),
                    Axis = LoadAxisRef(Get(o, "axis", where), where + ".axis"),
                    Kind = LoadEnum(o, "kind", RevolveKinds, where),
                    Op = LoadEnum(o, "op", new HashSet<string> { "add", "cut" }, where),
                    Forward = MaybeDriver("forward"),
                    Backward = MaybeDriver("backward"),
                    Reverse = LoadBool(o, "reverse", where),
                    AbsWrappedEquation = LoadBool(o, "abs_wrapped_equation", where),
                    MergeResult = revolveMerge,
                    FeatureBodies = revFeatureBodies,
                    MemberBodies = revMemberBodies
                };
                // Together with the next check, a cut revolve always keeps merge_result true and
                // may scope bodies. An add revolve may set either merge value but must leave
                // bodies empty. This is stricter than extrude, which allows scoped bodies on a
                // merging add.
                if (!revolve.MergeResult && revolve.Op != "add")
                {
                    throw new PlanSchemaError(where + ".merge_result applies to an add only (a cut has no merge switch)");
                }
                if ((revolve.FeatureBodies.Length != 0 || revolve.MemberBodies.Length != 0)
                    && revolve.Op != "cut")
                {
                    throw new PlanSchemaError(where + ".bodies scopes a cut revolve only (the graph has no scoped addition)");
                }
                return revolve;
            case "sweep":
                CheckKeys(o, new HashSet<string> { "profile", "path", "op", "orientation" }, where);
                // path is a nested object with its own allowed keys. entity_id is optional and
                // stays null when absent or null, while sketch_node_id is required.
                var path = Obj(Get(o, "path", where), where + ".path");
                CheckKeys(path, new HashSet<string> { "sketch_node_id", "entity_id" }, where + ".path");
                string pathEntityId = null;
                if (path.TryGet("entity_id", out var pathEntity) && !pathEntity.IsNull())
                {
                    pathEntityId = LoadStr(path, "entity_id", where + ".path", 200);
                }
                return new SweepDefinition
                {
                    Profile = LoadProfileRef(Get(o, "profile", where), where + ".profile"),
                    Path = new PathRef
                    {
                        SketchNodeId = LoadStr(path, "sketch_node_id", where + ".path", 200),
                        EntityId = pathEntityId
                    },
                    Op = LoadEnum(o, "op", new HashSet<string> { "add", "cut" }, where),
                    Orientation = LoadEnum(o, "orientation", new HashSet<string> { "follow_path" }, where)
                };
            case "loft":
                CheckKeys(o, new HashSet<string> { "sections", "op", "meridian" }, where);
                if (!(Get(o, "sections", where) is JsonValue.Array sectionArray))
                {
                    throw new PlanSchemaError(where + ".sections must be an array");
                }
                // A loft needs at least two sections and no more than 4096. An array of one
                // section throws with the 2..4096 range in the message.
                if (sectionArray.Items.Count < 2 || sectionArray.Items.Count > 4096)
                {
                    throw new PlanSchemaError(where + ".sections must hold 2.." +
                        4096 + " profiles");
                }
                var loftSections = new ProfileRef[sectionArray.Items.Count];
                for (var i = 0; i < sectionArray.Items.Count; i++)
                {
                    // Each section is a profile reference with its index in the error path.
                    loftSections[i] = LoadProfileRef(sectionArray.Items[i],
                        where + ".sections[" + i + "]");
                }
                return new LoftDefinition
                {
                    Sections = loftSections,
                    Op = LoadEnum(o, "op", new HashSet<string> { "add", "cut" }, where),
                    Meridian = o.TryGet("meridian", out var loftMeridian) && !loftMeridian.IsNull()
                        ? LoadSketchDefinition(Obj(loftMeridian, where + ".meridian"), where + ".meridian") : null
                };
            case "sheet_tab":
                CheckKeys(o, new HashSet<string> { "profile", "support", "thickness_mm" }, where);
                var tabThickness = LoadFloat(o, "thickness_mm", where);
                // The negated form !(x > 0) rejects zero, negatives and NaN, because any
                // comparison with NaN is false.
                if (!(tabThickness > 0))
                {
                    throw new PlanSchemaError(where + ".thickness_mm must be positive");
                }
                return new SheetTabDefinition
                {
                    Profile = LoadProfileRef(Get(o, "profile", where), where + ".profile"),
                    Support = LoadFaceProbe(Get(o, "support", where), where + ".support"),
                    ThicknessMm = tabThickness
                };
            case "sheet_base_flange":
                CheckKeys(o, new HashSet<string>
                {
                    "profile", "thickness", "bend_radius", "k_factor", "reverse"
                }, where);
                // Every field is loaded first. The positivity checks run on the finished record,
                // so a missing key throws before a range error.
                var baseFlange = new SheetBaseFlangeDefinition
                {
                    Profile = LoadProfileRef(Get(o, "profile", where), where + ".profile"),
                    Thickness = LoadDriver(Get(o, "thickness", where), where + ".thickness"),
                    BendRadius = LoadDriver(Get(o, "bend_radius", where), where + ".bend_radius"),
                    KFactor = LoadKFactor(o, where),
                    Reverse = LoadBool(o, "reverse", where)
                };
                // Thickness and bend radius are both required here, so both checks always apply.
                RequirePositive(baseFlange.Thickness, where + ".thickness");
                RequirePositive(baseFlange.BendRadius, where + ".bend_radius");
                return baseFlange;
            case "sheet_fold":
                CheckKeys(o, new HashSet<string>
                {
                    "sketch_node_id", "fixed_face", "fixed_point", "toward",
                    "angle", "position", "bend_radius", "k_factor"
                }, where);
                // bend_radius and k_factor are optional and stay null when absent or null. The
                // k_factor branch calls LoadKFactor, which reads the key from o again rather than
                // using the node found by TryGet.
                var fold = new SheetFoldDefinition
                {
                    SketchNodeId = LoadStr(o, "sketch_node_id", where, 200),
                    FixedFace = LoadFaceProbe(Get(o, "fixed_face", where), where + ".fixed_face"),
                    FixedPoint = LoadVec3(o, "fixed_point", where, false),
                    Toward = LoadUnitVec3(o, "toward", where),
                    Angle = LoadDriver(Get(o, "angle", where), where + ".angle"),
                    Position = LoadEnum(o, "position", PlanVocabulary.SheetFoldPositions, where),
                    BendRadius = o.TryGet("bend_radius", out var bendRadius) && !bendRadius.IsNull()
                        ? LoadDriver(bendRadius, where + ".bend_radius") : null,
                    KFactor = o.TryGet("k_factor", out var kFactor) && !kFactor.IsNull()
                        ? (double?)LoadKFactor(o, where) : null
                };
                // The angle must be strictly inside (0, 180) degrees. Values of 0, 180 and NaN all
                // throw, while 90 passes.
                if (!(fold.Angle.Value > 0) || !(fold.Angle.Value < 180))
                {
                    throw new PlanSchemaError(where + ".angle must lie strictly between 0 and 180 degrees");
                }
                // RequirePositive does nothing for a null driver, so an omitted bend radius passes
                // and a given one must be above zero.
                RequirePositive(fold.BendRadius, where + ".bend_radius");
                return fold;
            case "fillet":
                CheckKeys(o, new HashSet<string> { "edges", "radius" }, where);
                // Both edges and radius are required, and neither gets a range check in this
                // branch.
                return new FilletDefinition { Edges = LoadEdgeProbeGroup(Get(o, "edges", where), where + ".edges"), Radius = LoadDriver(Get(o, "radius", where), where + ".radius") };
            case "chamfer":
                CheckKeys(o, new HashSet<string> { "edges", "distance", "distance2", "angle", "distance_face_points" }, where);
                // Either key marks the chamfer as asymmetric, and at most one of them may be
                // present.
                var chamDistance2 = MaybeDriverLocal("distance2");
                var chamAngle = MaybeDriverLocal("angle");
                if (chamDistance2 != null && chamAngle != null)
                {
                    throw new PlanSchemaError(where + ": distance2 and angle are mutually exclusive; a chamfer takes one");
                }
                Vec3[] distanceFacePoints = null;
                // An absent or null key leaves distanceFacePoints null. A present key must be an
                // array of at most 4096 points, each loaded with its index in the error path.
                if (o.TryGet("distance_face_points", out var chamFacesNode) && !chamFacesNode.IsNull())
                {
                    if (!(chamFacesNode is JsonValue.Array facesArray))
                    {
                        throw new PlanSchemaError(where + ".distance_face_points must be an array of 3D points");
                    }
                    if (facesArray.Items.Count > 4096)
                    {
                        throw new PlanSchemaError(where + ".distance_face_points exceeds " +
                            4096 + " entries");
                    }
                    var facePoints = new List<Vec3>();
                    for (var i = 0; i < facesArray.Items.Count; i++)
                    {
                        facePoints.Add(LoadVec3Value(facesArray.Items[i],
                            where + ".distance_face_points[" + i + "]"));
                    }
                    distanceFacePoints = facePoints.ToArray();
                }
                // The edges are loaded before the rule checks because the count check below
                // compares against their probe count.
                var chamEdges = LoadEdgeProbeGroup(Get(o, "edges", where), where + ".edges");
                // Face points are required exactly when distance2 or angle is set. A symmetric
                // chamfer, with only distance, must not carry them.
                if (chamDistance2 != null || chamAngle != null)
                {
                    if (distanceFacePoints == null)
                    {
                        throw new PlanSchemaError(where +
                            ": an asymmetric chamfer requires distance_face_points");
                    }
                }
                else if (distanceFacePoints != null)
                {
                    throw new PlanSchemaError(where +
                        ": distance_face_points belong to an asymmetric chamfer");
                }
                // There must be one face point per edge probe. For example, 3 probes and 2 points
                // throws with "holds 2 point(s) for 3 edge probe(s)".
                if (distanceFacePoints != null && distanceFacePoints.Length != chamEdges.Probes.Length)
                {
                    throw new PlanSchemaError(where + ": distance_face_points holds " + distanceFacePoints.Length +
                        " point(s) for " + chamEdges.Probes.Length + " edge probe(s)");
                }
                // distance2 must be above zero, and the negated comparison also rejects NaN.
                if (chamDistance2 != null && !(chamDistance2.Value > 0))
                {
                    throw new PlanSchemaError(where + ".distance2 must be positive; got " + chamDistance2.Value);
                }
                if (chamAngle != null && (!(chamAngle.Value > 0) || !(chamAngle.Value < 90)))
                {
                    // Open interval: an angle chamfer at 0 or 90 degrees is no chamfer.
                    throw new PlanSchemaError(where + ".angle must be greater than 0 and less than 90 degrees; got " +
                        chamAngle.Value);
                }
                // distance is required for every chamfer, symmetric or not, and it is loaded last.
                return new ChamferDefinition
                {
                    Edges = chamEdges,
                    Distance = LoadDriver(Get(o, "distance", where), where + ".distance"),
                    Distance2 = chamDistance2,
                    Angle = chamAngle,
                    DistanceFacePoints = distanceFacePoints
                };
            case "combine":
                CheckKeys(o, new HashSet<string> { "op", "tools" }, where);
                // tools must be an array of at most 4096 entries, and an empty array is accepted.
                // The error path for an entry is where.tool with no index.
                if (!(Get(o, "tools", where) is JsonValue.Array toolArray))
                {
                    throw new PlanSchemaError(where + ".tools must be an array");
                }
                if (toolArray.Items.Count > 4096)
                {
                    throw new PlanSchemaError(where + ".tools exceeds " + 4096);
                }
                var tools = new List<TargetRef>();
                foreach (var item in toolArray.Items)
                {
                    tools.Add(LoadTargetRef(item, where + ".tool"));
                }
                return new CombineDefinition
                {
                    Op = LoadEnum(o, "op", CombineOps, where),
                    Tools = tools.ToArray()
                };
            // Hole and thread ops hand the coerced object to their own loaders, which do their own
            // key checks.
            case "hole":
                return LoadHoleDefinition(o, where);
            case "sw_simple_hole":
                return LoadSwSimpleHoleDefinition(o, where);
            case "sw_hole_wizard":
                return LoadSwWizardHoleDefinition(o, where);
            case "sw_advanced_hole":
                return LoadSwAdvancedHoleDefinition(o, where);
            case "sw_thread":
                return LoadSwThreadDefinition(o, where);
            case "cosmetic_thread":
                return LoadCosmeticThreadDefinition(o, where);
            case "linear_pattern":
                CheckKeys(o, new HashSet<string> { "target", "direction", "count", "spacing", "skipped_instances" }, where);
                // count is limited to 1..4096 and read before the initializer, because it also
                // serves as the last argument to LoadIndexList for skipped_instances.
                var linearCount = (int)LoadInt(o, "count", where, 1, 4096);
                return new LinearPatternDefinition
                {
                    Target = LoadTargetRef(Get(o, "target", where), where + ".target"),
                    Direction = LoadVec3(o, "direction", where, true),
                    Count = linearCount,
                    Spacing = LoadDriver(Get(o, "spacing", where), where + ".spacing"),
                    SkippedInstances = LoadIndexList(o, "skipped_instances", where,
                        4096, linearCount)
                };
            case "circular_pattern":
                CheckKeys(o, new HashSet<string> { "target", "axis", "count", "angle_total",
                    "angle_step", "full_ring", "skipped_instances" }, where);
                // count is loaded early for the same reason as in linear_pattern. angle_total and
                // angle_step are both required drivers in this branch.
                var circularCount = (int)LoadInt(o, "count", where, 1, 4096);
                return new CircularPatternDefinition
                {
                    Target = LoadTargetRef(Get(o, "target", where), where + ".target"),
                    Axis = LoadAxisRef(Get(o, "axis", where), where + ".axis"),
                    Count = circularCount,
                    AngleTotal = LoadDriver(Get(o, "angle_total", where), where + ".angle_total"),
                    AngleStep = LoadDriver(Get(o, "angle_step", where), where + ".angle_step"),
                    FullRing = LoadBool(o, "full_ring", where),
                    SkippedInstances = LoadIndexList(o, "skipped_instances", where,
                        4096, circularCount)
                };
            case "mirror":
                CheckKeys(o, new HashSet<string> { "target", "plane_frame", "face_probe", "skipped_instances" }, where);
                // The frame stays default(Frame) when the plane comes from a face probe. FaceProbe
                // stays null when it comes from a frame.
                Frame mirrorFrame = default(Frame);
                FaceProbe mirrorFace = null;
                // A plane_frame key holding null counts as no frame, and face_probe gets the same
                // null treatment.
                var hasFrame = o.TryGet("plane_frame", out var mirrorFrameNode) && !mirrorFrameNode.IsNull();
                if (hasFrame)
                {
                    mirrorFrame = LoadFrame(o, "plane_frame", where);
                }
                if (o.TryGet("face_probe", out var mirrorFaceNode) && !mirrorFaceNode.IsNull())
                {
                    mirrorFace = LoadFaceProbe(mirrorFaceNode, where + ".face_probe");
                }
                // Exactly one plane source.
                if (hasFrame == (mirrorFace != null))
                {
                    // hasFrame and a non-null face probe must differ. Both set or both missing
                    // throws.
                    throw new PlanSchemaError(where + ": mirror plane must be exactly one of frame or face probe");
                }
                return new MirrorPatternDefinition
                {
                    Target = LoadTargetRef(Get(o, "target", where), where + ".target"),
                    PlaneFrame = mirrorFrame,
                    FaceProbe = mirrorFace,
                    SkippedInstances = LoadIndexList(o, "skipped_instances", where, 2, 2)
                };
            case "member_trim":
                return LoadMemberTrim(o, where);
            default:
                // The message quotes the unknown op, for example "no definition loader for op
                // 'emboss'".
                throw new PlanSchemaError(where + ": no definition loader for op '" + op + "'");
        }
        }
        /// <summary>
        /// Reads the required k_factor float and accepts only the closed range [0, 1]. Both ends
        /// are allowed, so 0 and 1 pass while 1.2 or -0.1 throw.
        /// </summary>
        private static double LoadKFactor(JsonValue.Object o, string where)
        {
            var kFactor = LoadFloat(o, "k_factor", where);
            if (kFactor < 0 || kFactor > 1)
            {
                throw new PlanSchemaError(where + ".k_factor must lie in [0, 1]; got " + kFactor);
            }
            return kFactor;
        }
        /// <summary>
        /// A null driver passes unchecked, which lets optional drivers skip the rule. A non-null
        /// driver must have a Value above zero, so zero, negatives and NaN throw with the offending
        /// value in the message.
        /// </summary>
        private static void RequirePositive(Driver driver, string where)
        {
            if (driver != null && !(driver.Value > 0))
            {
                throw new PlanSchemaError(where + " must be positive; got " + driver.Value);
            }
        }

    }
}
