/*
 * Validates the assembly-composition nodes of a build plan's parsed JSON and turns each one into a
 * typed model object, throwing PlanSchemaError at the first rule a node breaks. Each loader takes
 * a JsonValue and a location string, checks the node against its allowed keys, and reads fields
 * through the shared Load* helpers. It then enforces the rules that tie fields to each other and
 * returns the model object. Nested loaders extend the location with ".key" or "[i]" so that errors
 * point at the exact node. LoadDocument is the public entry: it parses the text and hands the root
 * to LoadPlan under the location "plan". The shown methods keep no state between calls; they use
 * only locals and their return values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Validate a build plan against the schema and carry it into the typed
    /// model: strict keys and closed vocabularies.
    /// </summary>
    public static partial class PlanLoader
    {
        // ---- composition tagged nodes ---------------------------------

        private static AssemblyMateFeature LoadAssemblyMateFeature(JsonValue v, string where)
        {
            // The checks run in a fixed order: the key set, then the type and its reference, then
            // which keys each type may carry, then the entity refs and their pairing, then numeric
            // ranges and limits, and finally construction. Because of this order, the first error
            // reported for a malformed node is always the earliest rule it breaks in that
            // sequence. Later range checks can read values such as distanceMm.Value without a null
            // test, because the earlier presence rules already require those values for the types
            // that reach them.
            var o = Obj(v, where);
            // An explicit JSON null counts as absent here, so "key": null passes every rule that
            // forbids the key and fails every rule that requires it.
            bool Has(string key) { JsonValue x; return o.TryGet(key, out x) && !x.IsNull(); }
            double? MaybeFloat(string key) { return Has(key) ? (double?)LoadFloat(o, key, where) : null; }
            bool? MaybeBool(string key) { return Has(key) ? (bool?)LoadBool(o, key, where) : null; }
            // Every key any mate type may use is allowed at this stage; which keys a given type
            // may actually carry is decided by the checks that follow.
            CheckKeys(o, new HashSet<string> {
                "type", "a", "b", "align", "lock_rotation", "distance_mm", "angle_deg", "ratio_n",
                "ratio_d", "reverse", "diameter_mm", "c", "d", "width_constraint", "flip", "reference",
                "distance_min_mm", "distance_max_mm", "angle_min_deg", "angle_max_deg",
                "width_distance_mm", "width_percent", "travel_mm", "planned_reverse" }, where);
            string type = LoadEnum(o, "type", PlanVocabulary.MateFeatureTypes, where);
            // Only symmetric and angle features may carry a reference. A symmetric feature must
            // have one and it must be a plane; an angle feature may have one, and it must be an
            // axis or a plane.
            if (Has("reference") && type != "symmetric" && type != "angle")
                throw new PlanSchemaError(where + ": " + type + " mate features carry no reference");
            MateEntityRef reference = null;
            if (Has("reference"))
            {
                reference = LoadMateEntityRef(Get(o, "reference", where), where + ".reference");
                if (type == "symmetric" && reference.Entity != "plane")
                    throw new PlanSchemaError(where + ": a symmetric reference is the symmetry plane");
                if (type == "angle" && reference.Entity != "axis" && reference.Entity != "plane")
                    throw new PlanSchemaError(where + ": an angle reference is an axis or a plane");
            }
            else if (type == "symmetric")
            {
                throw new PlanSchemaError(where + ": a symmetric mate feature needs its symmetry plane reference");
            }
            // Width features need both c and d, and other types need not carry both. For example,
            // a width feature with only c gives true != false and fails, and a distance feature
            // with both c and d gives false != true and also fails.
            if ((type == "width") != (Has("c") && Has("d")))
                throw new PlanSchemaError(
                    where + ": width mate features (only) carry the tab entities c and d");
            if ((type == "width") != Has("width_constraint"))
                throw new PlanSchemaError(
                    where + ": width mate features (only) carry width_constraint");
            string widthConstraint = type == "width"
                ? LoadEnum(o, "width_constraint", WidthConstraintKinds, where) : null;
            // Flip is allowed only on distance features and on width features whose constraint is
            // dimension or percent; a width feature with any other constraint kind rejects flip.
            bool usesFlip = type == "distance" || (type == "width" &&
                (widthConstraint == "dimension" || widthConstraint == "percent"));
            if (Has("flip") && !usesFlip)
                throw new PlanSchemaError(where + ": " + type + " mate features carry no flip");
            if (type == "distance" && !Has("distance_mm"))
                throw new PlanSchemaError(
                    where + ": a distance mate feature needs its value");
            if (type == "angle" && !Has("angle_deg"))
                throw new PlanSchemaError(
                    where + ": an angle mate feature needs its value");
            if (type == "gear" && (!Has("ratio_n") || !Has("ratio_d")))
                throw new PlanSchemaError(
                    where + ": a gear mate feature needs ratio_n and ratio_d");
            // The check fails when both keys are present and when neither is, so exactly one of
            // them survives.
            if (type == "rack_pinion" && Has("diameter_mm") == Has("travel_mm"))
                throw new PlanSchemaError(
                    where + ": a rack_pinion mate feature needs exactly one of diameter_mm or travel_mm");
            // Types outside ValueMateTypes may carry none of the value keys. The per-type presence
            // checks above have already required the values that distance, angle, gear and
            // rack_pinion need.
            if (!ValueMateTypes.Contains(type))
                foreach (var key in new[] {
                    "distance_mm", "angle_deg", "ratio_n", "ratio_d", "diameter_mm", "travel_mm" })
                    if (Has(key))
                        throw new PlanSchemaError(where + ": " + type + " mate features carry no " + key);
            if (type != "width" && (Has("width_distance_mm") || Has("width_percent")))
                throw new PlanSchemaError(where + ": " + type + " mate features carry no width value");
            if (type != "rack_pinion" && Has("travel_mm"))
                throw new PlanSchemaError(where + ": " + type + " mate features carry no travel_mm");
            if (type != "gear" && type != "rack_pinion" && Has("planned_reverse"))
                throw new PlanSchemaError(where + ": " + type + " mate features carry no planned_reverse");
            if (Has("planned_reverse") && Has("reverse"))
                throw new PlanSchemaError(where + ": planned_reverse and reverse are exclusive");
            // The a and b refs are loaded only after all key-presence rules pass, so a key misuse
            // is reported before any problem inside an entity ref.
            var a = LoadMateEntityRef(Get(o, "a", where), where + ".a");
            var b = LoadMateEntityRef(Get(o, "b", where), where + ".b");
            // The pair is built as a plain string in a-then-b order, for example "axis/plane", and
            // looked up in the table for this type. "plane/axis" is a different string, so it is
            // accepted only if the table lists it too. A type missing from the table rejects every
            // pair.
            var pair = a.Entity + "/" + b.Entity;
            HashSet<string> accepted;
            if (!PlanVocabulary.MateFeaturePairs.TryGetValue(type, out accepted)
                || !accepted.Contains(pair))
                throw new PlanSchemaError(where + ": " + type + " does not accept " + pair + " entities");
            MateEntityRef tabA = null; MateEntityRef tabB = null;
            if (type == "width")
            {
                tabA = LoadMateEntityRef(Get(o, "c", where), where + ".c");
                tabB = LoadMateEntityRef(Get(o, "d", where), where + ".d");
                if (tabA.Entity != "plane" || tabB.Entity != "plane")
                    throw new PlanSchemaError(where + ": width tab entities must be planes");
            }
            // For tangent features, an axis entity is accepted only when its Face is set; a bare
            // axis on either side fails.
            if (type == "tangent" && ((a.Entity == "axis" && a.Face == null)
                || (b.Entity == "axis" && b.Face == null)))
                throw new PlanSchemaError(where + ": a tangent axis entity must be a face probe (a cylindrical or conical face)");
            if (Has("align") && !AlignMateTypes.Contains(type))
                throw new PlanSchemaError(where + ": " + type + " mate features carry no align");
            if (Has("lock_rotation") && type != "concentric")
                throw new PlanSchemaError(where + ": " + type + " mate features carry no lock_rotation");
            if (Has("reverse") && type != "gear" && type != "rack_pinion")
                throw new PlanSchemaError(where + ": " + type + " mate features carry no reverse");
            // These values are read only after every presence and exclusivity rule has passed; the
            // range checks below work on the nullable results.
            var distanceMm = MaybeFloat("distance_mm");
            var angleDeg = MaybeFloat("angle_deg");
            var ratioN = MaybeFloat("ratio_n");
            var ratioD = MaybeFloat("ratio_d");
            var diameterMm = MaybeFloat("diameter_mm");
            var travelMm = MaybeFloat("travel_mm");
            var distanceMin = MaybeFloat("distance_min_mm");
            var distanceMax = MaybeFloat("distance_max_mm");
            var angleMin = MaybeFloat("angle_min_deg");
            var angleMax = MaybeFloat("angle_max_deg");
            var widthDistanceMm = MaybeFloat("width_distance_mm");
            var widthPercent = MaybeFloat("width_percent");
            if (distanceMm.HasValue && distanceMm.Value < 0)
                throw new PlanSchemaError(where + ".distance_mm must be non-negative");
            // The allowed angle range depends on the reference. With a reference the range is [0,
            // 360), so 270 passes and 360 fails. Without one the range is [0, 180] inclusive, so
            // 180 passes and 270 fails.
            if (angleDeg.HasValue
                && (reference != null
                    ? angleDeg.Value < 0 || angleDeg.Value >= 360d
                    : angleDeg.Value < 0 || angleDeg.Value > 180d))
                throw new PlanSchemaError(where + ".angle_deg must be between 0 and "
                    + (reference != null ? "360 (exclusive)" : "180"));
            if ((ratioN.HasValue && ratioN.Value <= 0) || (ratioD.HasValue && ratioD.Value <= 0))
                throw new PlanSchemaError(where + ": gear ratios must be positive");
            if (diameterMm.HasValue && diameterMm.Value <= 0)
                throw new PlanSchemaError(where + ".diameter_mm must be positive");
            if (travelMm.HasValue && travelMm.Value <= 0)
                throw new PlanSchemaError(where + ".travel_mm must be positive");
            if ((distanceMin.HasValue || distanceMax.HasValue) && type != "distance")
                throw new PlanSchemaError(where + ": " + type + " mate features carry no distance limits");
            // Distance limits must arrive as a pair, be non-negative, and bracket distance_mm.
            // With min 5, max 20 and distance 10 the check passes; with distance 25, or with only
            // min given, it fails. distanceMm.Value is safe here because limits are already
            // confined to distance features, which must carry distance_mm.
            if (distanceMin.HasValue != distanceMax.HasValue
                || (distanceMin.HasValue && (distanceMin.Value < 0 || distanceMax.Value < 0
                    || distanceMin.Value > distanceMm.Value || distanceMm.Value > distanceMax.Value)))
                throw new PlanSchemaError(
                    where + ": distance limits arrive together, are non-negative, and bound distance_mm");
            if ((angleMin.HasValue || angleMax.HasValue) && type != "angle")
                throw new PlanSchemaError(where + ": " + type + " mate features carry no angle limits");
            // Limits are refused on referenced angles, which keeps every limited angle in the
            // unreferenced [0, 180] range that the next check enforces.
            if ((angleMin.HasValue || angleMax.HasValue) && reference != null)
                throw new PlanSchemaError(where + ": an angle limit carries no reference");
            // Angle limits must arrive as a pair, stay within [0, 180] with min <= max, and
            // bracket angle_deg. For example, min 10, max 90 and angle 45 pass; min 90, max 10
            // fail; and min 10, max 90 with angle 120 fail. angleDeg.Value is present because
            // angle features must carry angle_deg.
            if (angleMin.HasValue != angleMax.HasValue
                || (angleMin.HasValue && (angleMin.Value < 0 || angleMax.Value > 180
                    || angleMin.Value > angleMax.Value
                    || angleMin.Value > angleDeg.Value || angleDeg.Value > angleMax.Value)))
                throw new PlanSchemaError(
                    where + ": angle limits arrive together, stay in [0, 180], and bound angle_deg");
            // Width values follow the constraint kind exactly. Dimension requires
            // width_distance_mm >= 0, and percent requires width_percent in [0, 100]. Any other
            // kind, or a missing width_constraint, allows neither value. The two equality checks
            // also forbid a dimension width from carrying only a percent, and the reverse.
            if ((widthDistanceMm.HasValue || widthPercent.HasValue)
                && widthConstraint != "dimension" && widthConstraint != "percent")
                throw new PlanSchemaError(
                    where + ": width values need width_constraint dimension or percent");
            if ((widthConstraint == "dimension") != widthDistanceMm.HasValue)
                throw new PlanSchemaError(
                    where + ": a dimension width needs width_distance_mm");
            if (widthDistanceMm.HasValue && widthDistanceMm.Value < 0)
                throw new PlanSchemaError(where + ".width_distance_mm must be non-negative");
            if ((widthConstraint == "percent") != widthPercent.HasValue)
                throw new PlanSchemaError(where + ": a percent width needs width_percent");
            if (widthPercent.HasValue && (widthPercent.Value < 0 || widthPercent.Value > 100))
                throw new PlanSchemaError(where + ".width_percent must be between 0 and 100");
            // Optional booleans come back as null when they are absent. Align is read through
            // AlignKinds only when it is present and stays null otherwise.
            return new AssemblyMateFeature {
                Type = type, A = a, B = b,
                Align = Has("align") ? LoadEnum(o, "align", AlignKinds, where) : null,
                LockRotation = MaybeBool("lock_rotation"),
                DistanceMm = distanceMm, AngleDeg = angleDeg, RatioN = ratioN, RatioD = ratioD,
                Reverse = MaybeBool("reverse"), DiameterMm = diameterMm,
                C = tabA, D = tabB, WidthConstraint = widthConstraint,
                Flip = MaybeBool("flip"), Reference = reference, DistanceMinMm = distanceMin,
                DistanceMaxMm = distanceMax, AngleMinDeg = angleMin, AngleMaxDeg = angleMax,
                WidthDistanceMm = widthDistanceMm, WidthPercent = widthPercent,
                TravelMm = travelMm, PlannedReverse = MaybeBool("planned_reverse")
            };
        }

        /// <summary>
        /// Loads one mate. A native mate lists 1 to 16 features and no reason, while a baked mate
        /// has a reason and no features. limits and limit_coordinate appear together or not at all,
        /// and the occurrence names must be non-empty and unique.
        /// </summary>
        private static MateDefinition LoadMateDefinition(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> {
                "kind", "group", "native", "reason", "features", "dof_left", "limits",
                "limit_coordinate", "lost", "occurrences" }, where);
            var featureItems = Get(o, "features", where) as JsonValue.Array;
            if (featureItems == null) throw new PlanSchemaError(where + ".features must be an array");
            if (featureItems.Items.Count > 16)
                throw new PlanSchemaError(where + ".features exceeds " + 16 + " entries");
            var native = LoadBool(o, "native", where);
            var features = new List<AssemblyMateFeature>();
            // Each feature is fully loaded before the native/baked rules run, so a malformed
            // feature reports its own indexed error, such as ".features[2]", before any mate-level
            // rule.
            for (int i = 0; i < featureItems.Items.Count; i++)
                features.Add(LoadAssemblyMateFeature(featureItems.Items[i], where + ".features[" + i + "]"));
            if (native && features.Count == 0)
                throw new PlanSchemaError(where + ": a native mate declares features");
            if (!native && features.Count > 0)
                throw new PlanSchemaError(where + ": a baked mate carries no features");
            var reason = LoadOptStr(o, "reason", where, 200);
            // Reason must be set exactly when the mate is not native. A native mate with a reason
            // gives true == true and fails; a baked mate without one gives false == false and also
            // fails.
            if (native == (reason != null))
                throw new PlanSchemaError(where + ": exactly one of native/reason must be set");
            double[] limits = null;
            {
                JsonValue raw;
                // Limits are optional; when present they must be an array of exactly two numbers
                // with lower <= upper. Equal bounds such as [5, 5] pass.
                if (o.TryGet("limits", out raw) && !raw.IsNull())
                {
                    var ary = raw as JsonValue.Array;
                    if (ary == null || ary.Items.Count != 2)
                        throw new PlanSchemaError(where + ".limits must be a 2-element array");
                    limits = new[] { LoadFloatValue(ary.Items[0], where + ".limits[0]"),
                                     LoadFloatValue(ary.Items[1], where + ".limits[1]") };
                    if (limits[0] > limits[1])
                        throw new PlanSchemaError(where + ".limits lower bound exceeds upper bound");
                }
            }
            string limitCoordinate = null;
            {
                JsonValue raw;
                // The coordinate is one of "length" or "angle"; a null value counts as absent,
                // just as it does for limits.
                if (o.TryGet("limit_coordinate", out raw) && !raw.IsNull())
                    limitCoordinate = LoadEnum(o, "limit_coordinate", new HashSet<string> { "length", "angle" }, where);
            }
            if ((limits == null) != (limitCoordinate == null))
                throw new PlanSchemaError(where + ": limits and limit_coordinate must be present together");
            var occurrences = LoadStrList(o, "occurrences", where, 512);
            if (occurrences.Length == 0)
                throw new PlanSchemaError(where + ".occurrences must not be empty");
            // Names are compared case-insensitively, so "Bolt" and "bolt" count as duplicates and
            // the mate is rejected.
            if (new HashSet<string>(occurrences, StringComparer.OrdinalIgnoreCase).Count != occurrences.Length)
                throw new PlanSchemaError(where + ".occurrences has duplicate names");
            // Kind, group, dof_left and lost are read only here, after all the other rules, so
            // their errors come last. The bounds passed for group are 0 with no upper value, and
            // for dof_left they are 0 and 6.
            return new MateDefinition {
                Kind = LoadStr(o, "kind", where, 200),
                Group = (int)LoadInt(o, "group", where, 0, null),
                Native = native,
                Reason = reason,
                Features = features.ToArray(),
                DofLeft = (int)LoadInt(o, "dof_left", where, 0, 6),
                Limits = limits,
                LimitCoordinate = limitCoordinate,
                Lost = LoadStrList(o, "lost", where, 32),
                Occurrences = occurrences
            };
        }

        /// <summary>
        /// Reads the name, the kind from the closed InterfaceFeatureKinds vocabulary, and a frame
        /// through LoadTransform16; there are no cross-field rules.
        /// </summary>
        private static InterfaceFeature LoadInterfaceFeature(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "name", "kind", "frame" }, where);
            return new InterfaceFeature {
                Name = LoadStr(o, "name", where, 200),
                Kind = LoadEnum(o, "kind", PlanVocabulary.InterfaceFeatureKinds, where),
                Frame = LoadTransform16(o, "frame", where)
            };
        }

        /// <summary>
        /// Loads an interface with at most 32 features. The features are read before the
        /// interface's own name, kind and frame, so a bad feature reports first.
        /// </summary>
        private static AssemblyInterface LoadAssemblyInterface(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "name", "kind", "frame", "features" }, where);
            var items = Get(o, "features", where) as JsonValue.Array;
            if (items == null) throw new PlanSchemaError(where + ".features must be an array");
            if (items.Items.Count > 32)
                throw new PlanSchemaError(where + ".features exceeds " + 32 + " entries");
            var features = new List<InterfaceFeature>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < items.Items.Count; i++)
            {
                var f = LoadInterfaceFeature(items.Items[i], where + ".features[" + i + "]");
                // HashSet.Add returns false on a repeat, and with OrdinalIgnoreCase a name
                // differing only in letter case also counts as a repeat.
                if (!names.Add(f.Name))
                    throw new PlanSchemaError(where + ".features has duplicate names");
                features.Add(f);
            }
            return new AssemblyInterface {
                Name = LoadStr(o, "name", where, 200),
                Kind = LoadEnum(o, "kind", PlanVocabulary.InterfaceKinds, where),
                Frame = LoadTransform16(o, "frame", where),
                Features = features.ToArray()
            };
        }

        /// <summary>
        /// A component is either a sub-bundle, given by path, or a baked asset, never both and
        /// never neither. Baked assets are allowed only on components that are not assemblies.
        /// Interfaces are loaded last, up to 256 of them.
        /// </summary>
        private static AssemblyComponent LoadAssemblyComponent(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "name", "kind", "path", "asset", "interfaces" }, where);
            var name = LoadStr(o, "name", where, 200);
            if (!PlanVocabulary.ComponentNameRe.IsMatch(name))
                throw new PlanSchemaError(where + ".name must match the component name pattern; got '"
                    + name + "'");
            var kind = LoadEnum(o, "kind", ComponentKinds, where);
            var path = LoadOptStr(o, "path", where, 200);
            if (path != null)
            {
                // Backslashes are rejected outright, so only '/' can act as a separator in the
                // split below.
                if (path.IndexOf('\\') >= 0)
                    throw new PlanSchemaError(where + ".path uses '/' separators; got '" + path + "'");
                // The path must have exactly two segments, and the first must match the kind. A
                // part needs "parts/x" and every other kind needs "subassemblies/x", with x
                // passing IsSafePathSegment. "parts/a/b" has three segments and fails;
                // "subassemblies/x" on a part fails on the prefix.
                var segments = path.Split(new[] { '/' });
                var prefix = kind == "part" ? "parts" : "subassemblies";
                if (segments.Length != 2 || segments[0] != prefix || !IsSafePathSegment(segments[1]))
                    throw new PlanSchemaError(where + ".path must be exactly " + prefix
                        + "/<safe-name>; got '" + path + "'");
            }
            var asset = LoadOptStr(o, "asset", where, 200);
            if (asset != null)
                ValidateAssetPath(asset, where + ".asset", true);
            // These three checks together make path and asset mutually exclusive and required, and
            // keep baked assets off assembly components.
            if (path == null && asset == null)
                throw new PlanSchemaError(where + ": a component needs a sub-bundle path or a baked asset");
            if (path != null && asset != null)
                throw new PlanSchemaError(where + ": a component is either a sub-bundle or a baked asset, not both");
            if (kind == "assembly" && asset != null)
                throw new PlanSchemaError(where + ": baked components are parts");
            var items = Get(o, "interfaces", where) as JsonValue.Array;
            if (items == null) throw new PlanSchemaError(where + ".interfaces must be an array");
            if (items.Items.Count > 256)
                throw new PlanSchemaError(where + ".interfaces exceeds " + 256 + " entries");
            var interfaces = new List<AssemblyInterface>();
            for (int i = 0; i < items.Items.Count; i++)
                interfaces.Add(LoadAssemblyInterface(items.Items[i], where + ".interfaces[" + i + "]"));
            return new AssemblyComponent {
                Name = name, Kind = kind, Path = path, Asset = asset, Interfaces = interfaces.ToArray()
            };
        }

        /// <summary>
        /// Reads one occurrence's name, 16-value transform and suppressed flag; each key is
        /// required by the helpers it goes through.
        /// </summary>
        private static OccurrencePlacement LoadOccurrencePlacement(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "name", "transform", "suppressed" }, where);
            return new OccurrencePlacement {
                Name = LoadStr(o, "name", where, 200),
                Transform = LoadTransform16(o, "transform", where),
                Suppressed = LoadBool(o, "suppressed", where)
            };
        }

        /// <summary>
        /// Validates a component pattern. Seeds come first, then the counts and their product. The
        /// geometry fields are checked against the kind, linear or otherwise. Finally the instance
        /// rows must match, one for one, the names derived from the seeds and the total count.
        /// </summary>
        private static ComponentPatternDefinition LoadComponentPatternDefinition(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> {
                "kind", "seeds", "count", "direction", "spacing_mm",
                "direction2", "count2", "spacing2_mm",
                "axis_point_mm", "axis_dir", "step_angle_deg", "instances" }, where);
            var kind = LoadEnum(o, "kind", ComponentPatternKinds, where);
            var seedItems = Get(o, "seeds", where) as JsonValue.Array;
            if (seedItems == null)
                throw new PlanSchemaError(where + ".seeds must be an array of strings");
            if (seedItems.Items.Count > 512)
                throw new PlanSchemaError(where + ".seeds exceeds "
                    + 512 + " entries");
            var seeds = new List<string>();
            foreach (var item in seedItems.Items)
            {
                var s = item as JsonValue.String;
                // Every seed must be a JSON string of at least one character; a number or an empty
                // string stops the load.
                if (s == null || s.Value.Length == 0)
                    throw new PlanSchemaError(where + ".seeds entries must be non-empty strings");
                seeds.Add(s.Value);
            }
            if (seeds.Count == 0)
                throw new PlanSchemaError(where + ".seeds must not be empty");
            // Seeds that differ only in letter case count as duplicates.
            if (new HashSet<string>(seeds, StringComparer.OrdinalIgnoreCase).Count != seeds.Count)
                throw new PlanSchemaError(where + ".seeds has duplicate names");
            var count = (int)LoadInt(o, "count", where, 1, 4096);
            int? count2 = null;
            { JsonValue c; if (o.TryGet("count2", out c) && !c.IsNull())
                count2 = (int)LoadInt(o, "count2", where, 1, 4096); }
            // Total is the number of positions per seed, with the seed itself in position 0. For
            // example, count 3 with count2 4 gives 12. Both factors are at most 4096, so the
            // product cannot overflow an int before the 4096 cap rejects it.
            var total = count * (count2 ?? 1);
            if (total > 4096)
                throw new PlanSchemaError(where + ": count*count2 is " + total + "; a seed patterns at most "
                    + 4096 + " instances");
            Vec3 LoadUnit(string key) { return LoadUnitVec3(o, key, where); }
            // Each of these local readers returns null for an absent or null key and goes through
            // the matching helper otherwise.
            Vec3? MaybeUnit(string key) { JsonValue r; return o.TryGet(key, out r) && !r.IsNull() ? (Vec3?)LoadUnit(key) : null; }
            Vec3? MaybeVec(string key) { JsonValue r; return o.TryGet(key, out r) && !r.IsNull() ? (Vec3?)LoadVec3(o, key, where, false) : null; }
            double? MaybeFloat(string key) { JsonValue r; return o.TryGet(key, out r) && !r.IsNull() ? (double?)LoadFloat(o, key, where) : null; }
            var direction = MaybeUnit("direction");
            var direction2 = MaybeUnit("direction2");
            var spacing = MaybeFloat("spacing_mm");
            var spacing2 = MaybeFloat("spacing2_mm");
            var axisPoint = MaybeVec("axis_point_mm");
            var axisDir = MaybeUnit("axis_dir");
            var step = MaybeFloat("step_angle_deg");
            // A linear pattern needs a direction and a spacing. Its optional second direction
            // brings direction2, count2 and spacing2_mm as a group, and axis and step fields are
            // forbidden.
            if (kind == "linear")
            {
                if (direction == null || spacing == null)
                    throw new PlanSchemaError(where + ": linear patterns require direction and spacing_mm");
                if ((direction2 == null) != (count2 == null) || (direction2 == null) != (spacing2 == null))
                    throw new PlanSchemaError(where + ": linear grids carry direction2, count2 and spacing2_mm together");
                if (axisPoint != null || axisDir != null || step != null)
                    throw new PlanSchemaError(where + ": linear patterns carry no axis or step angle");
            }
            else
            {
                // Every non-linear kind needs an axis point, an axis direction and a step angle,
                // and it may carry no first or second linear direction.
                if (axisPoint == null || axisDir == null || step == null)
                    throw new PlanSchemaError(where + ": " + kind + " patterns require axis_point_mm, axis_dir and step_angle_deg");
                // Writing !(step > 0) instead of step <= 0 also rejects NaN, because every
                // comparison with NaN is false.
                if (!(step.Value > 0) || step.Value > 360)
                    throw new PlanSchemaError(where + ".step_angle_deg must be in (0, 360]; got " + step.Value);
                if (direction != null || spacing != null || direction2 != null)
                    throw new PlanSchemaError(where + ": " + kind + " patterns carry no linear direction fields");
                // Only circular patterns are barred from count2 and spacing2_mm; other non-linear
                // kinds may still carry them.
                if (kind == "circular" && (count2 != null || spacing2 != null))
                    throw new PlanSchemaError(where + ": circular patterns carry no second direction");
            }
            if (spacing != null && spacing.Value <= 0)
                throw new PlanSchemaError(where + ".spacing_mm must be positive");
            if (spacing2 != null && spacing2.Value <= 0)
                throw new PlanSchemaError(where + ".spacing2_mm must be positive");
            // At most 4096 rows are accepted. Each row carries only a name and a transform.
            var instanceItems = Get(o, "instances", where) as JsonValue.Array;
            if (instanceItems == null)
                throw new PlanSchemaError(where + ".instances must be an array");
            if (instanceItems.Items.Count > 4096)
                throw new PlanSchemaError(where + ".instances exceeds "
                    + 4096 + " entries");
            var instances = new List<PatternInstanceRow>();
            for (int i = 0; i < instanceItems.Items.Count; i++)
            {
                var row = Obj(instanceItems.Items[i], where + ".instances[" + i + "]");
                CheckKeys(row, new HashSet<string> { "name", "transform" }, where + ".instances[" + i + "]");
                instances.Add(new PatternInstanceRow {
                    Name = LoadStr(row, "name", where + ".instances[" + i + "]", 200),
                    Transform = LoadTransform16(row, "transform", where + ".instances[" + i + "]")
                });
            }
            // The rows are exactly (seeds x 1..count*count2-1), with the
            // seeds as the first instances rather than regenerated.
            var expected = new HashSet<string>(StringComparer.Ordinal);
            // Position 0 is the seed itself, so the expected names run from 1 to total-1. For
            // example, seeds A and B with total 3 expect A__1, A__2, B__1 and B__2, four rows in
            // all.
            foreach (var seed in seeds)
                for (int i = 1; i < total; i++) expected.Add(seed + "__" + i);
            // Duplicate row names collapse in the set, so a row count larger than the set size
            // reveals a repeat even when the names themselves match. Names are compared with case
            // intact here.
            var got = new HashSet<string>(instances.Select(row => row.Name), StringComparer.Ordinal);
            if (instances.Count != got.Count || !got.SetEquals(expected))
            {
                // The message lists up to four missing names and four extra names, sorted, so a
                // large mismatch still gives a short error.
                var missing = expected.Except(got).OrderBy(name => name).Take(4).ToList();
                var extra = got.Except(expected).OrderBy(name => name).Take(4).ToList();
                throw new PlanSchemaError(where + ".instances must hold exactly " + expected.Count
                    + " distinct derived rows (<seed>__1..<seed>__" + (total - 1) + " for each seed); missing=["
                    + string.Join(", ", missing) + "] extra=[" + string.Join(", ", extra) + "]");
            }
            return new ComponentPatternDefinition {
                Kind = kind, Seeds = seeds.ToArray(), Count = count, Direction = direction,
                SpacingMm = spacing, Direction2 = direction2, Count2 = count2, Spacing2Mm = spacing2,
                AxisPointMm = axisPoint, AxisDir = axisDir, StepAngleDeg = step,
                Instances = instances.ToArray()
            };
        }

        /// <summary>
        /// Loads 1 to 4096 occurrence placements. The names must be unique, compared without regard
        /// to letter case.
        /// </summary>
        private static PlacementCheckpoint LoadPlacementCheckpoint(JsonValue v, string where)
        {
            var o = Obj(v, where);
            CheckKeys(o, new HashSet<string> { "occurrences" }, where);
            var items = Get(o, "occurrences", where) as JsonValue.Array;
            if (items == null) throw new PlanSchemaError(where + ".occurrences must be an array");
            if (items.Items.Count == 0)
                throw new PlanSchemaError(where + ".occurrences must not be empty");
            if (items.Items.Count > 4096)
                throw new PlanSchemaError(where + ".occurrences exceeds " + 4096 + " entries");
            var occurrences = new List<OccurrencePlacement>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < items.Items.Count; i++)
            {
                var placement = LoadOccurrencePlacement(items.Items[i], where + ".occurrences[" + i + "]");
                if (!names.Add(placement.Name))
                    throw new PlanSchemaError(where + ".occurrences has duplicate names");
                occurrences.Add(placement);
            }
            return new PlacementCheckpoint { Occurrences = occurrences.ToArray() };
        }

        /// <summary>A cosmetic thread declaration body, keys checked and numeric enum domains validated.</summary>
        private static CosmeticThreadDefinition LoadCosmeticThreadDefinition(JsonValue.Object o, string where)
        {
            // Each integer is first held to the range -2 to 8 by LoadInt, then to the set given
            // for its key, so a value inside the range but outside the set still fails.
            int Enum(string key, HashSet<int> allowed)
            {
                var value = (int)LoadInt(o, key, where, -2, 8);
                if (!allowed.Contains(value))
                    throw new PlanSchemaError(where + "." + key + ": invalid native enum");
                return value;
            }
            // Text accepts any JSON string of up to 4096 characters, including an empty one.
            // Whether an empty string is allowed is settled by the standard rules further down.
            string Text(string key)
            {
                var s = Get(o, key, where) as JsonValue.String;
                if (s == null || s.Value.Length > 4096)
                    throw new PlanSchemaError(where + "." + key + ": expected string of at most 4096 characters");
                return s.Value;
            }
            // An explicit null gives no driver; any other value is parsed through LoadDriver with
            // a location such as ".blind_depth".
            Driver Dimension(string key)
            {
                var value = Get(o, key, where);
                return value.IsNull() ? null : LoadDriver(value, where + "." + key);
            }
            CheckKeys(o, new HashSet<string> { "edges", "standard", "standard_type", "size",
                "end_condition", "blind_depth", "diameter", "diameter_type",
                "start_plane_step", "callout" }, where);
            var definition = new CosmeticThreadDefinition
            {
                Edges = LoadEdgeProbeGroup(Get(o, "edges", where), where + ".edges"),
                Standard = Enum("standard", new HashSet<int> { -2, 0, 1, 8 }),
                StandardType = Text("standard_type"),
                Size = Text("size"),
                Callout = Text("callout"),
                EndCondition = Enum("end_condition", new HashSet<int> { 0, 1, 2 }),
                DiameterType = Enum("diameter_type", new HashSet<int> { 1, 3 }),
                BlindDepth = Dimension("blind_depth"),
                Diameter = Dimension("diameter"),
                StartPlaneStep = Get(o, "start_plane_step", where).IsNull()
                    ? (int?)null : (int)LoadInt(o, "start_plane_step", where, 0, null)
            };
            // The edge group must expect exactly one edge.
            if (definition.Edges.ExpectedCount != 1)
                throw new PlanSchemaError(where + ": expected exactly one thread edge");
            // A blind depth is present exactly when end_condition is 0. Any other end condition
            // must leave blind_depth null, and 0 must supply one.
            if ((definition.BlindDepth != null) != (definition.EndCondition == 0))
                throw new PlanSchemaError(where + ": blind depth/end mismatch");
            if ((definition.BlindDepth != null && definition.BlindDepth.Value <= 0) ||
                (definition.Diameter != null && definition.Diameter.Value <= 0))
                throw new PlanSchemaError(where + ": thread dimensions must be positive");
            // A standard of -2 takes the custom branch: the type and size must be empty and a
            // diameter must be given. Every other standard is a catalog thread: it needs a
            // non-empty type and size, and may have no diameter and only an empty callout. The
            // custom branch puts no rule on the callout.
            if (definition.Standard == -2)
            {
                if (definition.StandardType != "" || definition.Size != "" || definition.Diameter == null)
                    throw new PlanSchemaError(where + ": custom thread requires diameter and empty catalog identity");
            }
            else if (definition.StandardType == "" || definition.Size == "" ||
                     definition.Diameter != null || definition.Callout != "")
                throw new PlanSchemaError(where + ": catalog thread requires type/size and no custom fields");
            return definition;
        }

        /// <summary>Load and validate a plan document (raw JSON text).</summary>
        public static BuildPlan LoadDocument(string text)
        {
            // A JsonError from parsing is rethrown as PlanSchemaError, so callers catch one
            // exception type for both malformed JSON and schema violations. The root then goes to
            // LoadPlan with "plan" as the start of every error location.
            JsonValue root;
            try { root = Json.Parse(text); }
            catch (JsonError e) { throw new PlanSchemaError("plan document is not valid JSON: " + e.Message); }
            return LoadPlan(root, "plan");
        }
    }
}
