/*
 * Turns the mate steps of a build plan into linear constraint rows on the motions of assembly
 * occurrences, and answers span queries over those rows. Build maps pattern instances to their
 * seeds, picks a centre and a scale from the occurrence transforms, then has AddFeatureRows
 * linearise each feature of each native mate into rows, folding instance terms onto seeds.
 * Implies, ImpliesValue and Determines build a SpanBasis from the rows of the chosen active mates,
 * restricted to occurrences not held, and test whether target rows fall inside it. Any failure
 * recorded during Build makes every query answer false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// The constraint rows of a compiled assembly, one group per mate, for
    /// constraint-implication trimming.
    ///
    /// Each mate contributes linearised rows over the six motion components
    /// (three angular, three linear) of the occurrences it touches, taken about
    /// the centre of the mated occurrences; terms on @assembly are dropped.
    public sealed class MateConstraintSystem
    {
        /// Dependence tolerance of a restricted row, after dividing its angular
        /// part by the assembly scale.
        public const double DependenceTolerance = 1e-5;

        /// <summary>
        /// Rows keyed by mate step name. Only native mates get an entry, so Implies and
        /// ImpliesValue find no rows for any other mate and answer false.
        /// </summary>
        private readonly Dictionary<string, List<Row>> _rows = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per mate, the distinct movers of its listed occurrences and of its non-datum feature
        /// entities, with pattern instances replaced by their seeds.
        /// </summary>
        private readonly Dictionary<string, string[]> _occurrences = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by pattern-instance name. ModelPatterns fills it before any row is built, so
        /// FoldPatternInstances and Mover can map instances to seeds.
        /// </summary>
        private readonly Dictionary<string, PatternMotion> _patterns = new Dictionary<string, PatternMotion>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Optional replacement for MateFrames.PartFrame, read by Resolve.
        /// </summary>
        private Func<MateEntityRef, double[]> _partFrameOf;
        /// <summary>
        /// The point about which every angular coefficient is taken. It stays at the origin when no
        /// mate occurrence has a 16-element transform.
        /// </summary>
        private double[] _center = new double[3];
        /// <summary>
        /// Divides components 0 to 2 in Restrict. It is the largest distance from the centre of any
        /// resolved entity point, but never less than 1.
        /// </summary>
        private double _scale = 1;

        /// <summary>
        /// Null while the system can answer queries; otherwise the first failure, prefixed with the
        /// mate step name.
        /// </summary>
        public string Unavailable { get; private set; }
        public bool Available { get { return Unavailable == null; } }
        /// <summary>
        /// Lists only native mates, because those are the only ones given rows.
        /// </summary>
        public IEnumerable<string> Mates { get { return _rows.Keys; } }

        /// <summary>
        /// Order matters here. Pattern motions are modelled first, the centre is fixed next, and
        /// rows are built last, because row coefficients and folding both read _center and
        /// _patterns. Rows are still built after a failure, but Unavailable keeps the first error.
        /// </summary>
        public static MateConstraintSystem Build(
            BuildPlan plan,
            IEnumerable<PlanStep> mateSteps,
            IDictionary<string, double[]> worldTransforms,
            ICollection<string> patternOwned,
            Func<MateEntityRef, double[]> partFrameOf = null)
        {
            var system = new MateConstraintSystem();
            system._partFrameOf = partFrameOf;
            // Only steps whose Op is exactly "mate" take part; the casts to MateDefinition below
            // rely on that filter.
            var steps = mateSteps.Where(step => step.Op == "mate").ToList();
            // A pattern failure is stored first, so a later feature error never replaces it.
            system.Unavailable = system.ModelPatterns(plan, steps, worldTransforms, patternOwned ?? new string[0]);
            var spread = new List<double[]>();
            foreach (var step in steps)
                foreach (var name in ((MateDefinition)step.Definition).Occurrences ?? new string[0])
                {
                    double[] transform;
                    // A 16-element transform is read row-major, with its translation at indices 3,
                    // 7 and 11. A name listed by several mates counts once per listing in the
                    // average.
                    if (worldTransforms.TryGetValue(name, out transform) && transform != null && transform.Length == 16)
                        spread.Add(new[] { transform[3], transform[7], transform[11] });
                }
            // Example: occurrences at (0,0,0) and (100,20,0) give a centre of (50,10,0).
            if (spread.Count > 0)
                system._center = new[] { spread.Average(p => p[0]), spread.Average(p => p[1]), spread.Average(p => p[2]) };
            // Starts at 1 and grows inside AddFeatureRows to the farthest entity point from the
            // centre, in the units of the transforms.
            double extent = 1;
            foreach (var step in steps)
            {
                var def = (MateDefinition)step.Definition;
                // Non-native mates get neither rows nor an occurrence list.
                if (!def.Native)
                    continue;
                var occurrences = new HashSet<string>(def.Occurrences ?? new string[0], StringComparer.OrdinalIgnoreCase);
                var rows = new List<Row>();
                foreach (var feature in def.Features ?? new AssemblyMateFeature[0])
                {
                    // Feature entities that are not datums add their occurrences, so the list can
                    // name occurrences that def.Occurrences does not.
                    foreach (var entity in feature.Entities())
                        if (entity.Datum == null)
                            occurrences.Add(entity.Occurrence);
                    // The loop continues past a failing feature, so later features still add their
                    // rows.
                    var error = system.AddFeatureRows(plan, feature, worldTransforms, rows, ref extent);
                    if (error != null && system.Unavailable == null)
                        system.Unavailable = step.Name + ": " + error;
                }
                // Folding runs after all features, replacing every instance term in the mate's
                // rows with an equivalent term on the instance's seed.
                foreach (var row in rows)
                    system.FoldPatternInstances(row);
                system._rows[step.Name] = rows;
                // Mapping through Mover before Distinct means an instance listed together with its
                // seed appears only once, as the seed.
                system._occurrences[step.Name] = occurrences.Select(system.Mover).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            // The scale is fixed only after every feature has had its chance to raise extent.
            system._scale = Math.Max(1, extent);
            return system;
        }

        public IReadOnlyList<string> OccurrencesOf(string mate)
        {
            string[] names;
            // An unknown or non-native mate yields an empty array, never null.
            return _occurrences.TryGetValue(mate, out names) ? names : new string[0];
        }

        /// The occurrence whose motion moves the given one: a pattern instance's
        /// seed, otherwise the occurrence itself.
        public string Mover(string occurrence)
        {
            PatternMotion motion;
            // Null passes through unchanged, and names that are not modelled instances come back
            // as given.
            return occurrence != null && _patterns.TryGetValue(occurrence, out motion) ? motion.Seed : occurrence;
        }

        /// Records the rigid motion from each pattern instance the mate steps
        /// reach to its seed, or returns why a pattern cannot be modelled.
        private string ModelPatterns(BuildPlan plan, List<PlanStep> steps, IDictionary<string, double[]> worldTransforms, ICollection<string> patternOwned)
        {
            // With nothing pattern-owned there is no motion to model, and this step records no
            // failure.
            if (patternOwned.Count == 0)
                return null;
            // Maps a pattern-owned name to its seed when the plan knows one, and otherwise leaves
            // it as is. It is used only to key the elsewhere map.
            Func<string, string> seedOf = name => patternOwned.Contains(name) ? MateFrames.PatternSeedOf(plan, name) ?? name : name;
            var groups = new HashSet<string>(steps.Select(step => step.Name), StringComparer.OrdinalIgnoreCase);
            var elsewhere = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // For each seed, records the first mate outside this group that touches the seed or
            // one of its instances; PatternMotionOf refuses such seeds.
            foreach (var op in plan.Steps)
            {
                if (op.Op != "mate" || groups.Contains(op.Name))
                    continue;
                foreach (var name in OccurrenceNames((MateDefinition)op.Definition))
                {
                    var seed = seedOf(name);
                    if (!elsewhere.ContainsKey(seed))
                        elsewhere[seed] = op.Name;
                }
            }
            // Only pattern-owned names reached by this group's steps are modelled, each one once.
            // The first error ends the scan.
            foreach (var step in steps)
                foreach (var name in OccurrenceNames((MateDefinition)step.Definition))
                {
                    if (!patternOwned.Contains(name) || _patterns.ContainsKey(name))
                        continue;
                    var error = PatternMotionOf(plan, name, worldTransforms, patternOwned, elsewhere);
                    if (error != null)
                        return step.Name + ": " + error;
                }
            return null;
        }

        private string PatternMotionOf(BuildPlan plan, string instance, IDictionary<string, double[]> worldTransforms, ICollection<string> patternOwned, Dictionary<string, string> elsewhere)
        {
            // Three refusal rules come before any arithmetic: the seed must be known, must not
            // itself be pattern-owned, and must not be moved by a mate of another group.
            var seed = MateFrames.PatternSeedOf(plan, instance);
            if (seed == null)
                return "occurrence " + instance + " is placed by a native component pattern the plan does not describe";
            if (patternOwned.Contains(seed))
                return "pattern seed " + seed + " of " + instance + " is itself a pattern instance";
            string other;
            if (elsewhere.TryGetValue(seed, out other))
                return "pattern seed " + seed + " of " + instance + " is also moved by mate " + other + " of another constraint group";
            double[] own, rep;
            // Both the instance and the seed need 16-element row-major transforms.
            if (!worldTransforms.TryGetValue(instance, out own) || own == null || own.Length != 16)
                return "occurrence " + instance + " has no transform";
            if (!worldTransforms.TryGetValue(seed, out rep) || rep == null || rep.Length != 16)
                return "pattern seed " + seed + " of " + instance + " has no transform";
            // own = R*rep + t, with R taken from the rotation blocks as own * rep^T.
            var r = new double[9];
            // Example: with a seed at identity rotation and an instance turned 90 degrees about z,
            // r is that 90-degree rotation, and T becomes the instance origin minus r applied to
            // the seed origin.
            for (var i = 0; i < 3; i++)
                for (var j = 0; j < 3; j++)
                {
                    var value = 0.0;
                    for (var k = 0; k < 3; k++)
                        value += own[i * 4 + k] * rep[j * 4 + k];
                    r[i * 3 + j] = value;
                }
            var repOrigin = Rotate(r, new[] { rep[3], rep[7], rep[11] });
            _patterns[instance] = new PatternMotion
            {
                Seed = seed,
                R = r,
                T = Sub(new[] { own[3], own[7], own[11] }, repOrigin),
            };
            return null;
        }

        /// Moves a row's terms on pattern instances onto their seeds through
        /// each instance's rigid motion, taken about the centre.
        private void FoldPatternInstances(Row row)
        {
            // Without modelled patterns the row is left untouched.
            if (_patterns.Count == 0)
                return;
            // Iterates over a snapshot because the loop body removes and adds coefficient entries.
            foreach (var term in row.Coefficients.ToList())
            {
                PatternMotion motion;
                if (!_patterns.TryGetValue(term.Key, out motion))
                    continue;
                // The instance term is removed, and its mapped form is accumulated onto the seed,
                // summing with any term the seed already had.
                row.Coefficients.Remove(term.Key);
                var linear = new[] { term.Value[0], term.Value[1], term.Value[2] };
                var angular = new[] { term.Value[3], term.Value[4], term.Value[5] };
                // Components 0 to 2 are shifted by the cross product of (centre − R·centre − T)
                // with components 3 to 5, which accounts for the instance motion moving the
                // centre. Both halves are then turned back by R transposed.
                var pushedTorque = Cross(Sub(Sub(_center, Rotate(motion.R, _center)), motion.T), angular);
                var pushedForce = new[] { linear[0] + pushedTorque[0], linear[1] + pushedTorque[1], linear[2] + pushedTorque[2] };
                AddVector(row, motion.Seed, 0, RotateBack(motion.R, pushedForce));
                AddVector(row, motion.Seed, 3, RotateBack(motion.R, angular));
            }
        }

        /// <summary>
        /// Yields the listed occurrences first, then the occurrences of non-datum feature entities,
        /// without removing duplicates.
        /// </summary>
        private static IEnumerable<string> OccurrenceNames(MateDefinition def)
        {
            foreach (var name in def.Occurrences ?? new string[0])
                yield return name;
            foreach (var feature in def.Features ?? new AssemblyMateFeature[0])
                foreach (var entity in feature.Entities())
                    if (entity.Datum == null && entity.Occurrence != null)
                        yield return entity.Occurrence;
        }

        /// Whether the mate's value-carrying rows lie in the span of its peers'
        /// rows together with its own rows that carry no value. A mate without
        /// value-carrying rows, or an unavailable system, implies nothing.
        public bool ImpliesValue(IEnumerable<string> active, ICollection<string> held, string mate)
        {
            List<Row> rows;
            // Returns false unless the system is available, the mate has rows, and at least one of
            // those rows carries a value.
            if (!Available || !_rows.TryGetValue(mate, out rows) || !rows.Any(row => row.Value))
                return false;
            // The basis holds every other active mate's rows plus this mate's own rows without
            // values, so only the value rows are tested. Names are compared ignoring case.
            var basis = Basis(active.Where(name => !string.Equals(name, mate, StringComparison.OrdinalIgnoreCase)), held, rows.Where(row => !row.Value));
            // Each value row must shrink below DependenceTolerance, over the unheld occurrences,
            // once the basis is projected out.
            return rows.Where(row => row.Value).All(row => basis.Contains(row, held));
        }

        /// Whether the mate's rows lie in the span of its peers', over the
        /// motions an action leaves free. Unavailable is false: no fact implies.
        public bool Implies(IEnumerable<string> active, ICollection<string> held, string mate)
        {
            List<Row> rows;
            // A mate with an empty row list implies nothing, even though an empty set of rows
            // would lie in any span.
            if (!Available || !_rows.TryGetValue(mate, out rows) || rows.Count == 0)
                return false;
            // The mate is left out of its own basis; with it included, every mate would imply
            // itself.
            var basis = Basis(active.Where(name => !string.Equals(name, mate, StringComparison.OrdinalIgnoreCase)), held, null);
            return rows.All(row => basis.Contains(row, held));
        }

        /// Whether the active mates fix one occurrence's motion: a held
        /// occurrence is fixed outright, otherwise the active rows must span
        /// all six components of that occurrence's motion.
        public bool Determines(IEnumerable<string> active, ICollection<string> held, string occurrence)
        {
            if (!Available)
                return false;
            // Pattern instances are judged through their seed, matching the way the rows were
            // folded.
            occurrence = Mover(occurrence);
            // A held occurrence counts as fixed whatever the rows say.
            if (held.Contains(occurrence))
                return true;
            var basis = Basis(active, held, null);
            // Each unit probe asks whether one motion component of the occurrence follows from the
            // active rows, and all six must pass. Example: a lock between this occurrence and a
            // held one gives six rows whose restrictions are exactly these probes.
            for (var i = 0; i < 6; i++)
            {
                var probe = new Row();
                var coefficients = new double[6];
                coefficients[i] = 1;
                probe.Coefficients[occurrence] = coefficients;
                if (!basis.Contains(probe, held))
                    return false;
            }
            return true;
        }

        private string AddFeatureRows(BuildPlan plan, AssemblyMateFeature feature, IDictionary<string, double[]> worldTransforms, List<Row> rows, ref double extent)
        {
            // A and B are required for every type. C, D and Reference are resolved only by the
            // types that use them.
            if (feature == null || feature.A == null || feature.B == null)
                return "mate feature has no entities";
            // Checked up front for the entities Entities() yields, so that Resolve can index
            // worldTransforms for them.
            foreach (var entity in feature.Entities())
                if (entity.Datum == null && !worldTransforms.ContainsKey(entity.Occurrence))
                    return "occurrence " + entity.Occurrence + " has no transform";
            var a = feature.A.Occurrence;
            var b = feature.B.Occurrence;
            // A lock needs no frames: its six rows equate each motion component of A and B, so it
            // also accepts component entities, which Resolve refuses.
            if (feature.Type == "lock")
            {
                for (var i = 0; i < 6; i++)
                {
                    var row = new Row();
                    Add(row, a, i, -1);
                    Add(row, b, i, 1);
                    rows.Add(row);
                }
                return null;
            }
            // Gear and rack-and-pinion rows are built only when PlannedReverse is set, because it
            // fixes the sign of the coupling.
            if (feature.Type == "gear" || feature.Type == "rack_pinion")
            {
                if (feature.PlannedReverse == null)
                    return feature.Type + " couplings have no modeled residual";
                return AddCouplingRows(plan, feature, worldTransforms, rows, ref extent);
            }
            Entity ea, eb;
            var error = Resolve(plan, feature.A, worldTransforms, out ea);
            if (error != null)
                return error;
            error = Resolve(plan, feature.B, worldTransforms, out eb);
            if (error != null)
                return error;
            // Entity points widen extent, which later becomes the scale used by Restrict.
            extent = Math.Max(extent, Math.Max(Norm(Sub(ea.Point, _center)), Norm(Sub(eb.Point, _center))));
            // kinds names the entity types in order, such as "axis/plane", and selects among the
            // branches below. The pair order decides which entity plays which role.
            var kinds = feature.A.Entity + "/" + feature.B.Entity;
            if (feature.Type == "symmetric")
                return AddSymmetricRows(plan, feature, worldTransforms, rows, ea, eb);
            if (feature.Type == "tangent")
                return AddTangentRows(feature, rows, ea, eb, kinds);
            if (feature.Type == "width")
            {
                Entity ec, ed;
                error = Resolve(plan, feature.C, worldTransforms, out ec);
                if (error != null)
                    return error;
                error = Resolve(plan, feature.D, worldTransforms, out ed);
                if (error != null)
                    return error;
                extent = Math.Max(extent, Math.Max(Norm(Sub(ec.Point, _center)), Norm(Sub(ed.Point, _center))));
                AddParallel(rows, ea, ec);
                // A free width keeps only the parallel rows between A and C.
                if (feature.WidthConstraint == "free")
                    return null;
                // flow points from A toward B along A's direction, and near and far below are
                // ordered along it. Example: if A's direction is +x and B's point lies at smaller
                // x, flow is −x.
                var orient = Dot(Sub(eb.Point, ea.Point), ea.Direction) >= 0 ? 1.0 : -1.0;
                var flow = new Entity { Occurrence = ea.Occurrence, Point = ea.Point, Direction = Scale(ea.Direction, orient) };
                var first = Dot(Sub(ec.Point, ea.Point), flow.Direction);
                var second = Dot(Sub(ed.Point, ea.Point), flow.Direction);
                // near is whichever of C and D projects lower on flow; a tie picks C.
                var near = first <= second ? ec : ed;
                var far = first <= second ? ed : ec;
                // Each entity's point enters the row with its weight, projected
                // onto the flow direction.
                var terms = new List<KeyValuePair<Entity, double>>();
                void Term(Entity entity, double weight) => terms.Add(new KeyValuePair<Entity, double>(entity, weight));
                // In every branch the weights sum to zero, so the weighted point in
                // WeightedProjectionRow is a difference of points. Centered compares the midpoint
                // of C and D with the midpoint of A and B.
                if (feature.WidthConstraint == "centered")
                {
                    Term(ec, 0.5); Term(ed, 0.5); Term(ea, -0.5); Term(eb, -0.5);
                }
                else if (feature.WidthConstraint == "dimension")
                {
                    // Dimension holds B against the far side when flipped, and otherwise holds the
                    // near side against A.
                    if (feature.Flip == true) { Term(eb, 1); Term(far, -1); }
                    else { Term(near, 1); Term(ea, -1); }
                }
                else // percentage offset of the tab width
                {
                    // With a fraction f of 0.25 and no flip, the row measures 0.75·near + 0.25·far
                    // − 0.25·B − 0.75·A along flow. A missing percent gives f = 0, leaving near
                    // minus A.
                    var fraction = (feature.WidthPercent ?? 0) / 100;
                    if (feature.Flip == true)
                    {
                        Term(eb, 1 - fraction); Term(far, -(1 - fraction));
                        Term(near, -fraction); Term(ea, fraction);
                    }
                    else
                    {
                        Term(near, 1 - fraction); Term(far, fraction);
                        Term(eb, -fraction); Term(ea, -(1 - fraction));
                    }
                }
                // The row carries no value flag, so ImpliesValue never tests it.
                rows.Add(WeightedProjectionRow(terms, flow));
                return null;
            }
            if (kinds == "point/plane" || kinds == "plane/point")
            {
                // Only coincident and distance are modelled for a point against a plane. A
                // distance with a minimum is a range and adds no rows.
                if (feature.Type != "coincident" && feature.Type != "distance")
                    return feature.Type + " " + kinds + " has no modeled residual";
                if (feature.Type == "distance" && feature.DistanceMinMm != null)
                    return null;
                var plane = kinds == "plane/point" ? ea : eb;
                var point = kinds == "plane/point" ? eb : ea;
                // Offset tracks the point along the plane normal, and marks the row as a value row
                // only for distance.
                rows.Add(Offset(plane, point.Point, point.Occurrence, feature.Type == "distance"));
                return null;
            }
            if (kinds == "point/axis" || kinds == "axis/point")
            {
                if (feature.Type != "coincident")
                    return feature.Type + " " + kinds + " has no modeled residual";
                var axis = kinds == "axis/point" ? ea : eb;
                var point = kinds == "axis/point" ? eb : ea;
                // Two offsets across the axis, along its complement directions, keep the point on
                // the line while leaving travel along it free.
                foreach (var normal in Complement(axis.Direction))
                    rows.Add(Offset(new Entity { Occurrence = axis.Occurrence, Point = axis.Point, Direction = normal }, point.Point, point.Occurrence, false));
                return null;
            }
            if (kinds == "axis/plane" || kinds == "plane/axis")
            {
                var axis = kinds == "plane/axis" ? ea : eb;
                var plane = kinds == "plane/axis" ? eb : ea;
                // Perpendicular keeps the plane normal parallel to the axis direction.
                if (feature.Type == "perpendicular")
                {
                    AddParallel(rows, axis, plane);
                    return null;
                }
                if (feature.Type != "coincident" && feature.Type != "parallel")
                    return feature.Type + " " + kinds + " has no modeled residual";
                // A circle-to-plane coincidence aligns the axis with the normal and adds one
                // offset along the axis direction, measured at the plane's point.
                if (feature.IsCirclePlaneCoincident())
                {
                    AddParallel(rows, axis, plane);
                    rows.Add(Offset(axis, plane.Point, plane.Occurrence, false));
                    return null;
                }
                // Otherwise a single row holds the first-order change of the dot product of the
                // plane normal and the axis direction.
                var row = new Row();
                AddVector(row, plane.Occurrence, 0, Cross(plane.Direction, axis.Direction));
                AddVector(row, axis.Occurrence, 0, Cross(axis.Direction, plane.Direction));
                rows.Add(row);
                // Coincident adds an offset along the axis direction at the plane's point;
                // parallel stops at the orientation row.
                if (feature.Type == "coincident")
                    rows.Add(Offset(axis, plane.Point, plane.Occurrence, false));
                return null;
            }
            // Coincident planes are kept parallel and held at zero offset along A's normal,
            // measured at B's point.
            if ((feature.Type == "coincident" || feature.Type == "concentric") && kinds == "plane/plane" && feature.Type == "coincident")
            {
                AddParallel(rows, ea, eb);
                rows.Add(Offset(ea, eb.Point, eb.Occurrence, false));
                return null;
            }
            // Parallel is modelled only between planes or between axes.
            if (feature.Type == "parallel" && kinds != "plane/plane" && kinds != "axis/axis")
                return "parallel " + kinds + " has no modeled residual";
            if (feature.Type == "parallel")
            {
                AddParallel(rows, ea, eb);
                return null;
            }
            // An angle with a minimum is a range and contributes no rows.
            if (feature.Type == "angle" && feature.AngleMinDeg != null)
                return null;
            if (feature.Type == "perpendicular" || feature.Type == "angle")
            {
                if (feature.Type == "angle" && feature.Reference != null)
                    return AddSignedAngleRow(plan, feature, worldTransforms, rows, ea, eb);
                if (kinds == "plane/plane" || kinds == "axis/axis")
                {
                    // When the directions are nearly parallel, the dot product's first-order
                    // change vanishes, so a row here would carry no information.
                    if (Norm(Cross(ea.Direction, eb.Direction)) < 1e-6)
                        return feature.Type + " between parallel directions has no first-order residual";
                    // The row is the first-order change of the dot product of A's and B's
                    // directions. It carries a value only for angle; perpendicular has a fixed
                    // target.
                    var perpRow = new Row { Value = feature.Type == "angle" };
                    AddVector(perpRow, a, 0, Cross(ea.Direction, eb.Direction));
                    AddVector(perpRow, b, 0, Cross(eb.Direction, ea.Direction));
                    rows.Add(perpRow);
                    return null;
                }
                return feature.Type + " " + kinds + " has no modeled residual";
            }
            if (kinds == "point/point" && feature.Type == "coincident")
            {
                // Three rows compare the two points' motions along the x, y and z axes.
                for (var i = 0; i < 3; i++)
                {
                    var offset = new double[3];
                    offset[i] = 1;
                    rows.Add(PointAlong(ea, eb, offset, false));
                }
                return null;
            }
            if (feature.Type == "coincident" || feature.Type == "concentric")
            {
                if (kinds == "axis/axis")
                {
                    AddParallel(rows, ea, eb);
                    // Two offsets across A's axis keep B's point on it, and together with the
                    // parallel rows this makes the axes coincide.
                    foreach (var normal in Complement(ea.Direction))
                        rows.Add(Offset(new Entity { Occurrence = ea.Occurrence, Point = ea.Point, Direction = normal }, eb.Point, eb.Occurrence, false));
                    // A circle-to-circle coincidence also fixes travel along the axis.
                    if (feature.IsCircleCircleCoincident())
                        rows.Add(Offset(ea, eb.Point, eb.Occurrence, false));
                    // Locked rotation adds one row on the relative spin of A and B about A's axis.
                    if (feature.Type == "concentric" && feature.LockRotation == true)
                    {
                        var twist = new Row();
                        AddVector(twist, a, 0, Scale(ea.Direction, -1));
                        AddVector(twist, b, 0, ea.Direction);
                        rows.Add(twist);
                    }
                    return null;
                }
                return feature.Type + " " + kinds + " has no modeled residual";
            }
            if (feature.Type == "distance")
            {
                // A ranged distance keeps only the parallel rows, and only for planes; other kinds
                // get nothing.
                if (feature.DistanceMinMm != null)
                {
                    if (kinds == "plane/plane")
                        AddParallel(rows, ea, eb);
                    return null;
                }
                if (kinds == "plane/plane")
                {
                    AddParallel(rows, ea, eb);
                    rows.Add(Offset(ea, eb.Point, eb.Occurrence, true));
                    return null;
                }
                if (kinds == "point/point")
                {
                    // The single row measures the points' relative motion along their unit gap.
                    // Coincident points give no direction, hence the refusal below 1e-6.
                    var gap = Sub(eb.Point, ea.Point);
                    var magnitude = Norm(gap);
                    if (magnitude < 1e-6)
                        return "a zero point distance has no first-order residual";
                    rows.Add(PointAlong(ea, eb, Scale(gap, 1 / magnitude), true));
                    return null;
                }
                return "distance " + kinds + " has no modeled residual";
            }
            // Any type that reaches this point is unsupported, and its error makes the system
            // unavailable.
            return feature.Type + " has no modeled residual";
        }

        /// <summary>
        /// Builds one coupling row, without a value flag, between the rotation of one entity and
        /// the motion of the other.
        /// </summary>
        private string AddCouplingRows(BuildPlan plan, AssemblyMateFeature feature, IDictionary<string, double[]> worldTransforms, List<Row> rows, ref double extent)
        {
            Entity ea, eb;
            var error = Resolve(plan, feature.A, worldTransforms, out ea);
            if (error != null)
                return error;
            error = Resolve(plan, feature.B, worldTransforms, out eb);
            if (error != null)
                return error;
            extent = Math.Max(extent, Math.Max(Norm(Sub(ea.Point, _center)), Norm(Sub(eb.Point, _center))));
            var row = new Row();
            if (feature.Type == "gear")
            {
                // rotation of B about its axis against the signed ratio times the rotation of A
                var ratio = (feature.PlannedReverse == true ? 1.0 : -1.0) * ((double)feature.RatioN / (double)feature.RatioD);
                AddVector(row, feature.B.Occurrence, 0, eb.Direction);
                AddVector(row, feature.A.Occurrence, 0, Scale(ea.Direction, -ratio));
            }
            else
            {
                // travel per turn, from the pitch diameter when not given
                var sign = feature.PlannedReverse == true ? -1.0 : 1.0;
                // Without TravelMm, one turn travels the circumference π·DiameterMm (62.83 for a
                // diameter of 20), so DiameterMm must then have a value.
                var travel = feature.TravelMm ?? Math.PI * feature.DiameterMm.Value;
                // A's coefficients give its point's velocity along its direction. B's give its
                // spin about its axis times the travel per radian; for example, 10 per turn weighs
                // the spin by about 1.59.
                AddVector(row, feature.A.Occurrence, 0, Cross(Sub(ea.Point, _center), ea.Direction));
                AddVector(row, feature.A.Occurrence, 3, ea.Direction);
                AddVector(row, feature.B.Occurrence, 0, Scale(eb.Direction, -sign * travel / (2 * Math.PI)));
            }
            rows.Add(row);
            return null;
        }

        private string AddSymmetricRows(BuildPlan plan, AssemblyMateFeature feature, IDictionary<string, double[]> worldTransforms, List<Row> rows, Entity ea, Entity eb)
        {
            Entity er;
            var error = Resolve(plan, feature.Reference, worldTransforms, out er);
            if (error != null)
                return error;
            // The reference entity supplies the mirror plane: normal n through point rp.
            var n = er.Direction;
            var rp = er.Point;
            // Ref reflects a point across that plane; Refd reflects a direction and ignores rp.
            double[] Ref(double[] x) => Sub(x, Scale(n, 2 * Dot(Sub(x, rp), n)));
            double[] Refd(double[] v) => Sub(v, Scale(n, 2 * Dot(v, n)));
            // one row over both entities, the reference taking the negated sum
            void AddRow(
                double[] aW, double[] aV, double[] bW, double[] bV)
            {
                var row = new Row();
                AddVector(row, ea.Occurrence, 0, aW);
                AddVector(row, ea.Occurrence, 3, aV);
                AddVector(row, eb.Occurrence, 0, bW);
                AddVector(row, eb.Occurrence, 3, bV);
                // Because the reference takes the negated sum, a motion shared by A, B and the
                // reference leaves every row unchanged.
                AddVector(row, er.Occurrence, 0, Scale(Add3(aW, bW), -1));
                AddVector(row, er.Occurrence, 3, Scale(Add3(aV, bV), -1));
                rows.Add(row);
            }
            // anti_aligned negates the mirrored direction in the orientation rows.
            var flip = feature.Align == "anti_aligned" ? -1.0 : 1.0;
            var zero = new[] { 0.0, 0.0, 0.0 };
            var ao = Sub(ea.Point, _center);
            var bo = Sub(eb.Point, _center);
            // For points, three rows compare each axis component of B's point velocity with the
            // mirrored velocity of A's point.
            if (feature.A.Entity == "point")
            {
                for (var i = 0; i < 3; i++)
                {
                    var member = new double[3];
                    member[i] = 1;
                    var reflected = Refd(member);
                    AddRow(
                        Scale(Cross(ao, reflected), -1), Scale(reflected, -1),
                        Cross(bo, member), member);
                }
                return null;
            }
            // Two rows across B's direction, using orientation terms only, keep it aligned with
            // A's mirrored direction.
            var basis = Complement(eb.Direction).ToList();
            foreach (var l in basis)
                AddRow(Scale(Cross(ea.Direction, Refd(l)), -flip), zero, Cross(eb.Direction, l), zero);
            // opposite is A's point mirrored, which is where B's entity should sit, and B's
            // position rows are measured about it.
            var opposite = Ref(ea.Point);
            var anchorOffset = Sub(_center, opposite);
            // A plane gets one row along B's normal; an axis gets two rows across B's direction.
            if (feature.A.Entity == "plane")
            {
                var mirrored = Refd(eb.Direction);
                AddRow(
                    Scale(Cross(ao, mirrored), -1), Scale(mirrored, -1),
                    Cross(eb.Direction, anchorOffset), eb.Direction);
            }
            else
            {
                foreach (var l in basis)
                {
                    var mirrored = Refd(l);
                    AddRow(
                        Scale(Cross(ao, mirrored), -1), Scale(mirrored, -1),
                        Cross(l, anchorOffset), l);
                }
            }
            return null;
        }

        /// The angle between two directions measured about a reference
        /// direction m: each direction is projected into the plane normal to m,
        /// giving one value-carrying row over both entities and the reference.
        private string AddSignedAngleRow(BuildPlan plan, AssemblyMateFeature feature, IDictionary<string, double[]> worldTransforms, List<Row> rows, Entity ea, Entity eb)
        {
            Entity er;
            var error = Resolve(plan, feature.Reference, worldTransforms, out er);
            if (error != null)
                return error;
            var n = er.Direction;
            var flip = feature.Align == "anti_aligned" ? -1.0 : 1.0;
            var a = ea.Direction;
            var b = Scale(eb.Direction, flip);
            // pa and pb are the two directions projected into the plane normal to the reference.
            var pa = Sub(a, Scale(n, Dot(a, n)));
            var pb = Sub(b, Scale(n, Dot(b, n)));
            var da = Dot(pa, pa);
            var db = Dot(pb, pb);
            // A direction lying along the reference has no angle about it.
            if (da < 1e-12 || db < 1e-12)
                return "angle with a reference: a direction lies along the reference direction, so the angle about it has no first-order residual";
            var ma = Sub(n, Scale(pa, Dot(n, a) / da));
            var mb = Sub(n, Scale(pb, Dot(n, b) / db));
            // The coefficients on B, A and the reference sum to zero, so a rotation shared by all
            // three leaves the angle unchanged.
            var row = new Row { Value = true };
            AddVector(row, eb.Occurrence, 0, mb);
            AddVector(row, ea.Occurrence, 0, Scale(ma, -1));
            AddVector(row, er.Occurrence, 0, Sub(ma, mb));
            rows.Add(row);
            return null;
        }

        /// Tangent mates: plane/axis pairs keep the axis in the plane, and
        /// axis/axis pairs keep the axes parallel at their current separation.
        /// Other pairs have no modeled residual.
        private string AddTangentRows(AssemblyMateFeature feature, List<Row> rows, Entity ea, Entity eb, string kinds)
        {
            // Plane/axis tangency reuses the orientation row and the axis-direction offset of the
            // non-circle axis/plane coincidence.
            if (kinds == "plane/axis" || kinds == "axis/plane")
            {
                var edge = kinds == "plane/axis" ? ea : eb;
                var surface = kinds == "plane/axis" ? eb : ea;
                var row = new Row();
                AddVector(row, surface.Occurrence, 0, Cross(surface.Direction, edge.Direction));
                AddVector(row, edge.Occurrence, 0, Cross(edge.Direction, surface.Direction));
                rows.Add(row);
                rows.Add(Offset(edge, surface.Point, surface.Occurrence, false));
                return null;
            }
            if (kinds != "axis/axis")
                return "tangent " + kinds + " has no modeled residual";
            // intersection is the part of the vector from A's point to B's point that is
            // perpendicular to A's axis; its length is the current gap.
            var delta = Sub(eb.Point, ea.Point);
            var intersection = Sub(delta, Scale(ea.Direction, Dot(delta, ea.Direction)));
            var gap = Norm(intersection);
            if (gap < 1e-6)
                return "tangent revolved faces on one axis have no first-order residual";
            // One offset along that unit normal, together with the parallel rows, holds the gap to
            // first order.
            var normal = Scale(intersection, 1 / gap);
            AddParallel(rows, ea, eb);
            rows.Add(Offset(new Entity { Occurrence = ea.Occurrence, Point = ea.Point, Direction = normal }, eb.Point, eb.Occurrence, false));
            return null;
        }

        /// The weighted sum of the listed entities' points projected onto the
        /// anchor direction, expanded into per-entity coefficients.
        private Row WeightedProjectionRow(List<KeyValuePair<Entity, double>> terms, Entity anchor)
        {
            // The weighted point is summed first because the anchor's rotation term needs the
            // whole sum.
            var row = new Row();
            var point = new double[3];
            foreach (var term in terms)
                for (var axis = 0; axis < 3; axis++)
                    point[axis] += term.Value * term.Key.Point[axis];
            foreach (var term in terms)
            {
                // Each entity contributes its weight times its point's velocity along the anchor
                // direction.
                AddVector(row, term.Key.Occurrence, 0, Scale(Cross(Sub(term.Key.Point, _center), anchor.Direction), term.Value));
                AddVector(row, term.Key.Occurrence, 3, Scale(anchor.Direction, term.Value));
            }
            // Rotating the anchor tilts the direction under the weighted point. With weights
            // summing to zero, this term does not depend on the origin.
            AddVector(row, anchor.Occurrence, 0, Cross(anchor.Direction, point));
            return row;
        }

        /// The entity's interface frame in assembly coordinates: its part frame
        /// multiplied by the occurrence's transform. Datums skip the occurrence
        /// transform.
        private string Resolve(BuildPlan plan, MateEntityRef entity, IDictionary<string, double[]> worldTransforms, out Entity result)
        {
            result = null;
            // Component entities carry no frame; only lock handles them, and lock returns before
            // Resolve is called.
            if (entity.Entity == "component")
                return "component entities only lock";
            // A caller may supply its own part-frame lookup.
            double[] local = _partFrameOf != null ? _partFrameOf(entity) : MateFrames.PartFrame(plan, entity);
            if (local == null)
                return "interface " + entity.Interface + "@" + entity.Occurrence + " has no part frame";
            // A datum's part frame is used without any occurrence transform, so its Occurrence
            // needs no entry in worldTransforms.
            var world = entity.Datum != null ? local : MateFrames.Multiply4x4(worldTransforms[entity.Occurrence], local);
            var direction = MateFrames.AxisColumn(world, entity);
            var magnitude = Norm(direction);
            // A near-zero axis cannot be normalised, so it is refused.
            if (magnitude < 1e-9)
                return "interface " + entity.Interface + "@" + entity.Occurrence + " has a zero direction";
            // The point is the frame's translation column; the direction is the chosen axis scaled
            // to unit length.
            result = new Entity
            {
                Occurrence = entity.Occurrence,
                Point = new[] { world[3], world[7], world[11] },
                Direction = Scale(direction, 1 / magnitude),
            };
            return null;
        }

        /// <summary>
        /// For each of the two unit normals perpendicular to A's direction, a row gives the
        /// first-order change of that normal's dot product with B's direction. Holding both at zero
        /// keeps B parallel or anti-parallel to A.
        /// </summary>
        private void AddParallel(List<Row> rows, Entity a, Entity b)
        {
            foreach (var normal in Complement(a.Direction))
            {
                var row = new Row();
                AddVector(row, a.Occurrence, 0, Cross(normal, b.Direction));
                AddVector(row, b.Occurrence, 0, Cross(b.Direction, normal));
                rows.Add(row);
            }
        }

        /// <summary>
        /// The row is the plane normal dotted with the velocity of the point as carried by
        /// pointOwner, minus the velocity of the same point as carried by the plane's occurrence.
        /// Angular weights go at offset 0 as (point − centre) × normal, linear weights at offset 3.
        /// </summary>
        private Row Offset(Entity plane, double[] point, string pointOwner, bool value)
        {
            var row = new Row { Value = value };
            var lever = Cross(Sub(point, _center), plane.Direction);
            AddVector(row, plane.Occurrence, 0, Scale(lever, -1));
            AddVector(row, plane.Occurrence, 3, Scale(plane.Direction, -1));
            AddVector(row, pointOwner, 0, lever);
            AddVector(row, pointOwner, 3, plane.Direction);
            return row;
        }

        /// <summary>
        /// Works like Offset but between two points: the row is direction · (velocity of B's point
        /// − velocity of A's point), each taken about the centre.
        /// </summary>
        private Row PointAlong(Entity a, Entity b, double[] direction, bool value)
        {
            var row = new Row { Value = value };
            AddVector(row, a.Occurrence, 0, Scale(Cross(Sub(a.Point, _center), direction), -1));
            AddVector(row, a.Occurrence, 3, Scale(direction, -1));
            AddVector(row, b.Occurrence, 0, Cross(Sub(b.Point, _center), direction));
            AddVector(row, b.Occurrence, 3, direction);
            return row;
        }

        /// <summary>
        /// Seeds the cross product with the x axis unless |d[0]| ≥ 0.6, and then with y, so the
        /// product never comes out near zero. For d = (0,0,1) it yields u = (0,1,0) and v =
        /// (−1,0,0).
        /// </summary>
        private static IEnumerable<double[]> Complement(double[] d)
        {
            var basis = Math.Abs(d[0]) < 0.6 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 1, 0 };
            var u = Cross(d, basis);
            u = Scale(u, 1 / Norm(u));
            var v = Cross(d, u);
            v = Scale(v, 1 / Norm(v));
            return new[] { u, v };
        }

        private static void Add(Row row, string occurrence, int index, double value)
        {
            if (occurrence == "@assembly")
                return;
            double[] coefficients;
            if (!row.Coefficients.TryGetValue(occurrence, out coefficients))
            {
                coefficients = new double[6];
                row.Coefficients[occurrence] = coefficients;
            }
            coefficients[index] += value;
        }

        /// <summary>
        /// Offset 0 fills components 0 to 2; offset 3 fills components 3 to 5.
        /// </summary>
        private static void AddVector(Row row, string occurrence, int offset, double[] vector)
        {
            for (var i = 0; i < 3; i++)
                Add(row, occurrence, offset + i, vector[i]);
        }

        /// <summary>
        /// Active names without rows are skipped, and the extra rows are added after the active
        /// ones.
        /// </summary>
        private SpanBasis Basis(IEnumerable<string> active, ICollection<string> held, IEnumerable<Row> extra)
        {
            var basis = new SpanBasis(this);
            foreach (var name in active)
            {
                List<Row> rows;
                if (_rows.TryGetValue(name, out rows))
                    foreach (var row in rows)
                        basis.Add(row, held);
            }
            if (extra != null)
                foreach (var row in extra)
                    basis.Add(row, held);
            return basis;
        }

        /// A row restricted to the unheld occurrences, as motion vectors, or
        /// null when the row touches no unheld occurrence. The first three
        /// components of each motion are divided by the scale so the tolerance
        /// is dimensionless, and the whole row is normalised.
        private Dictionary<string, double[]> Restrict(Row row, ICollection<string> held)
        {
            var motions = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var length = 0.0;
            foreach (var term in row.Coefficients)
            {
                // Held occurrences are fixed, so their terms drop out.
                if (held != null && held.Contains(term.Key))
                    continue;
                var motion = new double[6];
                // Dividing by the scale shrinks components 0 to 2: with a scale of 200, a
                // coefficient of 200 becomes 1.
                for (var i = 0; i < 3; i++)
                    motion[i] = term.Value[i] / _scale;
                for (var i = 3; i < 6; i++)
                    motion[i] = term.Value[i];
                foreach (var v in motion)
                    length += v * v;
                motions[term.Key] = motion;
            }
            var norm = Math.Sqrt(length);
            // A row with nothing left on unheld occurrences returns null. Contains treats that as
            // implied, and Add ignores it.
            if (norm < 1e-12)
                return null;
            foreach (var motion in motions.Values)
                for (var i = 0; i < 6; i++)
                    motion[i] /= norm;
            return motions;
        }

        private static double[] Cross(double[] a, double[] b)
        {
            return new[]
            {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0],
            };
        }

        /// <summary>
        /// Applies a row-major 3x3 matrix to v.
        /// </summary>
        private static double[] Rotate(double[] r, double[] v)
        {
            return new[]
            {
                r[0] * v[0] + r[1] * v[1] + r[2] * v[2],
                r[3] * v[0] + r[4] * v[1] + r[5] * v[2],
                r[6] * v[0] + r[7] * v[1] + r[8] * v[2],
            };
        }

        // R^T v, the inverse of Rotate
        private static double[] RotateBack(double[] r, double[] v)
        {
            return new[]
            {
                r[0] * v[0] + r[3] * v[1] + r[6] * v[2],
                r[1] * v[0] + r[4] * v[1] + r[7] * v[2],
                r[2] * v[0] + r[5] * v[1] + r[8] * v[2],
            };
        }

        private static double[] Sub(double[] a, double[] b) { return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
        private static double[] Add3(double[] a, double[] b) { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
        private static double[] Scale(double[] a, double s) { return new[] { a[0] * s, a[1] * s, a[2] * s }; }
        private static double Norm(double[] a) { return Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]); }
        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

        /// <summary>
        /// Coefficients map an occurrence to six motion weights, components 0 to 2 angular and 3 to
        /// 5 linear, as the builders above fill them.
        /// </summary>
        private sealed class Row
        {
            public readonly Dictionary<string, double[]> Coefficients = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Marks rows whose target is a dimension value (distances and angles); ImpliesValue
            /// tests only these.
            /// </summary>
            public bool Value;
        }

        /// <summary>
        /// A seed name with the row-major rotation R and the translation T that PatternMotionOf
        /// computes for one instance.
        /// </summary>
        private sealed class PatternMotion
        {
            public string Seed;
            public double[] R;
            public double[] T;
        }

        /// <summary>
        /// A resolved interface: its point and unit direction in assembly space, with the
        /// occurrence that carries it.
        /// </summary>
        private sealed class Entity
        {
            public string Occurrence;
            public double[] Point;
            public double[] Direction;
        }

        /// <summary>
        /// An orthonormal set of restricted rows built by Gram-Schmidt. A row belongs to the span
        /// when its residual after projection is under DependenceTolerance.
        /// </summary>
        private sealed class SpanBasis
        {
            private readonly MateConstraintSystem _system;
            private readonly List<Dictionary<string, double[]>> _vectors = new List<Dictionary<string, double[]>>();

            public SpanBasis(MateConstraintSystem system)
            {
                _system = system;
            }

            public void Add(Row row, ICollection<string> held)
            {
                var vector = _system.Restrict(row, held);
                if (vector == null)
                    return;
                // The new row is reduced against the existing vectors. A residual under the
                // tolerance means it was already spanned, and it is dropped.
                Reduce(vector);
                var magnitude = Math.Sqrt(Dot(vector, vector));
                if (magnitude < DependenceTolerance)
                    return;
                foreach (var motion in vector.Values)
                    for (var i = 0; i < 6; i++)
                        motion[i] /= magnitude;
                _vectors.Add(vector);
            }

            public bool Contains(Row row, ICollection<string> held)
            {
                var vector = _system.Restrict(row, held);
                // A row that touches only held occurrences counts as implied.
                if (vector == null)
                    return true;
                Reduce(vector);
                return Math.Sqrt(Dot(vector, vector)) < DependenceTolerance;
            }

            /// <summary>
            /// Reduce changes v in place, adding keys for occurrences it did not have.
            /// </summary>
            private void Reduce(Dictionary<string, double[]> v)
            {
                // The second pass subtracts what rounding left behind from the first.
                for (var pass = 0; pass < 2; pass++)
                    foreach (var u in _vectors)
                    {
                        var d = Dot(u, v);
                        // An exact zero skips vectors that share no occurrence with v.
                        if (d == 0)
                            continue;
                        foreach (var motion in u)
                        {
                            double[] target;
                            if (!v.TryGetValue(motion.Key, out target))
                            {
                                target = new double[6];
                                v[motion.Key] = target;
                            }
                            for (var i = 0; i < 6; i++)
                                target[i] -= d * motion.Value[i];
                        }
                    }
            }

            /// <summary>
            /// Only occurrences present in both maps contribute to the sum.
            /// </summary>
            private static double Dot(Dictionary<string, double[]> a, Dictionary<string, double[]> b)
            {
                var s = 0.0;
                foreach (var term in a)
                {
                    double[] other;
                    if (!b.TryGetValue(term.Key, out other))
                        continue;
                    for (var i = 0; i < 6; i++)
                        s += term.Value[i] * other[i];
                }
                return s;
            }
        }
    }
}
