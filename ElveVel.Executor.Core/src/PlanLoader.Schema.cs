/*
 * LoadPlan turns a parsed JSON tree into a BuildPlan, checking it as it reads and throwing
 * PlanSchemaError at the first problem, with the offending path in the message. The work runs in
 * this order: the top-level keys and schema tag, the document and its units, variables, steps
 * (each checked against the steps before it), assets and the steps that reference them, then
 * either the assembly occurrence, mate and final-placement checks or the part final checkpoint.
 * After that come the op vocabulary for the plan kind, the source hashes against existing_document
 * steps, and the tolerances. Finally the BuildPlan is built and checked against lowering_version
 * and the helper checks. Sets and dictionaries filled in one pass, such as steps, assetPaths and
 * occurrenceDefinition, are read by later passes, so the order of the passes matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core;

public static partial class PlanLoader
{
    /// <summary>
    /// The where argument is the path prefix for every error message; a caller passing "plan" would
    /// see errors such as "plan.document.units". No partial plan is ever returned: the method
    /// either finishes every check or throws.
    /// </summary>
    public static BuildPlan LoadPlan(JsonValue root, string where)
    {
        var top = Obj(root, where);
        // Optional keys (components, notes, parameter_mode) appear in this allowed list, so they
        // pass the key check, but they are later read with TryGet and are not required.
        CheckKeys(top, [
            "schema", "plan_id", "lowering_version", "source", "structure_digest", "document", "variables",
            "steps", "final_checkpoint", "assets", "report_hints", "tolerances", "components", "notes",
            "parameter_mode",
        ], where);
        // The tag must be a JSON string with exactly this value; a missing key, a non-string value
        // or any other version string all fail with the same message.
        if (!top.TryGet("schema", out var schemaValue) || schemaValue is not JsonValue.String { Value: "solidworks_build_plan.v0" })
        {
            throw new PlanSchemaError(where + ".schema must be 'solidworks_build_plan.v0'");
        }

        // plan_id is limited to 32 characters and must also match PlanIdRe; the pattern itself is
        // written into the message.
        var planId = LoadStr(top, "plan_id", where, 32);
        if (!PlanVocabulary.PlanIdRe.IsMatch(planId))
        {
            throw new PlanSchemaError(where + ".plan_id must match " + PlanVocabulary.PlanIdRe);
        }

        var documentObject = Obj(Get(top, "document", where), where + ".document");
        CheckKeys(documentObject, ["kind", "name", "units", "angular_equation_units"], where + ".document");
        var unitsObject = Obj(Get(documentObject, "units", where + ".document"), where + ".document.units");
        CheckKeys(unitsObject, ["length", "angle", "mass"], where + ".document.units");
        var document = new PlanDocument
        {
            Kind = LoadEnum(documentObject, "kind", PlanVocabulary.DocumentKinds, where + ".document"),
            Name = LoadStr(documentObject, "name", where + ".document", 200),
            Units = new PlanUnits
            {
                // Each unit admits a single value, so plans in other units are rejected rather
                // than converted; later code can rely on mm, deg, g and degree equations.
                Length = LoadEnum(unitsObject, "length", new HashSet<string> { "mm" }, where + ".document.units"),
                Angle = LoadEnum(unitsObject, "angle", new HashSet<string> { "deg" }, where + ".document.units"),
                Mass = LoadEnum(unitsObject, "mass", new HashSet<string> { "g" }, where + ".document.units"),
            },
            AngularEquationUnits = LoadEnum(
                documentObject,
                "angular_equation_units",
                new HashSet<string> { "degrees" },
                where + ".document"),
        };
        // This one flag later chooses the assembly or part branch, the allowed op set, and is also
        // passed to ValidateAssetPath.
        var assembly = document.Kind == "assembly";

        // The pattern match fetches and type-checks together; an object, a string or a JSON null
        // all fail here.
        if (Get(top, "variables", where) is not JsonValue.Array variablesJson)
        {
            throw new PlanSchemaError(where + ".variables must be an array");
        }
        // The 512-entry cap is checked before any element is parsed, so an oversized array is
        // rejected without further work.
        if (variablesJson.Items.Count > 512)
        {
            throw new PlanSchemaError(where + ".variables exceeds " + 512 + " entries");
        }
        var variables = new List<PlanVariable>();
        // Node ids and names are each kept unique across variables; the default string comparer is
        // ordinal and case-sensitive, so "Width" and "width" are distinct names.
        var nodeIds = new HashSet<string>();
        var names = new HashSet<string>();
        foreach (var variableValue in variablesJson.Items)
        {
            // Variable errors use ".variable" without an index, unlike steps, so the message does
            // not say which entry failed.
            var variableObject = Obj(variableValue, where + ".variable");
            CheckKeys(variableObject, ["node_id", "name", "value", "unit", "equation"], where + ".variable");
            var variable = new PlanVariable
            {
                NodeId = LoadStr(variableObject, "node_id", where + ".variable", 200),
                Name = LoadStr(variableObject, "name", where + ".variable", 200),
                Value = LoadFloat(variableObject, "value", where + ".variable"),
                Unit = LoadEnum(variableObject, "unit", new HashSet<string> { "mm", "deg", "number" }, where + ".variable"),
                Equation = LoadOptStr(variableObject, "equation", where + ".variable", 2000),
            };
            // HashSet.Add returns false on a repeat, so the second variable with a given node id
            // throws here.
            if (!nodeIds.Add(variable.NodeId))
            {
                throw new PlanSchemaError(where + ".variables has duplicate node ids");
            }
            if (!names.Add(variable.Name))
            {
                throw new PlanSchemaError(where + ".variables has duplicate names");
            }
            variables.Add(variable);
        }

        if (Get(top, "steps", where) is not JsonValue.Array stepsJson)
        {
            throw new PlanSchemaError(where + ".steps must be an array");
        }
        if (stepsJson.Items.Count > 4096)
        {
            throw new PlanSchemaError(where + ".steps exceeds " + 4096 + " entries");
        }
        var steps = new List<PlanStep>();
        var stepNodeIds = new HashSet<string>();
        for (var i = 0; i < stepsJson.Items.Count; i++)
        {
            // The per-step prefix carries the position, for example "plan.steps[3]", for every
            // message about this entry.
            var stepObject = Obj(stepsJson.Items[i], where + ".steps[" + i + "]");
            CheckKeys(stepObject, ["index", "node_id", "name", "op", "definition", "checkpoint", "fallback", "covered_node_ids"], where + ".steps[" + i + "]");
            // op is read first because LoadDefinition below is given it to decide how to read the
            // definition.
            var op = LoadEnum(stepObject, "op", PlanVocabulary.Ops, where + ".steps[" + i + "]");
            Checkpoint? checkpoint = null;
            // A missing checkpoint key and an explicit JSON null both leave the checkpoint unset.
            if (stepObject.TryGet("checkpoint", out var checkpointValue) && !checkpointValue.IsNull())
            {
                checkpoint = LoadCheckpoint(checkpointValue, where + ".steps[" + i + "].checkpoint");
            }
            PlanFallback? fallback = null;
            // The fallback follows the same absent-or-null rule; when present it must name an
            // asset and say whether it replaces all bodies.
            if (stepObject.TryGet("fallback", out var fallbackValue) && !fallbackValue.IsNull())
            {
                var fallbackObject = Obj(fallbackValue, where + ".steps[" + i + "].fallback");
                CheckKeys(fallbackObject, ["asset", "replaces_all_bodies"], where + ".steps[" + i + "].fallback");
                fallback = new PlanFallback
                {
                    Asset = LoadStr(fallbackObject, "asset", where + ".steps[" + i + "].fallback", 200),
                    ReplacesAllBodies = LoadBool(fallbackObject, "replaces_all_bodies", where + ".steps[" + i + "].fallback"),
                };
            }
            // covered_node_ids is read with a cap of 4096 entries.
            var covered = LoadStrList(stepObject, "covered_node_ids", where + ".steps[" + i + "]", 4096);
            var step = new PlanStep
            {
                Index = (int)LoadInt(stepObject, "index", where + ".steps[" + i + "]", 0, (1 << 12) - 1),
                NodeId = LoadStr(stepObject, "node_id", where + ".steps[" + i + "]", 200),
                Name = LoadStr(stepObject, "name", where + ".steps[" + i + "]", 200),
                Op = op,
                Definition = LoadDefinition(op, Get(stepObject, "definition", where + ".steps[" + i + "]"), where + ".steps[" + i + "].definition"),
                Checkpoint = checkpoint,
                Fallback = fallback,
                CoveredNodeIds = covered,
            };
            // Index must equal position: the third entry (i = 2) must say 2. Because of this,
            // steps[n] in the checks below is the step whose index is n.
            if (step.Index != i)
            {
                throw new PlanSchemaError(where + ".steps[" + i + "].index must equal its position; got " + step.Index);
            }
            if (!stepNodeIds.Add(step.NodeId))
            {
                throw new PlanSchemaError(where + ".steps has duplicate node ids");
            }
            // A sketch datum must point back to an earlier reference plane or coordinate system.
            // The datumStep >= i test runs first, so the indexer is not reached for self or
            // forward references. For example, at i = 5 a datum of 2 is accepted only if steps[2]
            // is ref_plane or coordinate_system.
            if (step.Definition is SketchDefinition sketch && sketch.Host.DatumStep is int datumStep
                && (datumStep >= i || steps[datumStep].Op is not ("ref_plane" or "coordinate_system")))
            {
                throw new PlanSchemaError(where + ": sketch datum must reference an earlier ref_plane or coordinate_system");
            }
            // A cosmetic thread start plane follows the same backward rule, but it accepts only
            // ref_plane.
            if (step.Definition is CosmeticThreadDefinition { StartPlaneStep: int threadPlaneStep }
                && (threadPlaneStep >= i || steps[threadPlaneStep].Op != "ref_plane"))
            {
                throw new PlanSchemaError(where + ": thread start must reference an earlier ref_plane");
            }
            // The is pattern binds tighter than &&, so this reads as: an import or
            // existing-document step with an empty covered_node_ids list fails.
            if (step.Op is "import_body" or "existing_document" && step.CoveredNodeIds.Length == 0)
            {
                throw new PlanSchemaError(where + ".steps[" + i + "]: " + step.Op + " steps must declare covered_node_ids");
            }
            steps.Add(step);
        }

        if (Get(top, "assets", where) is not JsonValue.Array assetsJson)
        {
            throw new PlanSchemaError(where + ".assets must be an array");
        }
        if (assetsJson.Items.Count > 256)
        {
            throw new PlanSchemaError(where + ".assets exceeds " + 256 + " entries");
        }
        var assets = new List<PlanAsset>();
        // Asset paths are compared without regard to case, so "Bolt.step" and "bolt.step" count as
        // duplicates, and the unknown-asset check below uses the same rule.
        var assetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var assetValue in assetsJson.Items)
        {
            var assetObject = Obj(assetValue, where + ".asset");
            CheckKeys(assetObject, ["path", "sha256", "bytes"], where + ".asset");
            var path = LoadStr(assetObject, "path", where + ".asset", 200);
            // ValidateAssetPath also receives the assembly flag, so the plan kind is part of the
            // path check.
            ValidateAssetPath(path, where + ".asset", assembly);
            if (!assetPaths.Add(path))
            {
                throw new PlanSchemaError(where + ".assets has duplicate paths");
            }
            assets.Add(new PlanAsset
            {
                Path = path,
                Sha256 = LoadDigest(assetObject, "sha256", where + ".asset"),
                Bytes = LoadInt(assetObject, "bytes", where + ".asset", 0, null),
            });
        }

        // Every referenced asset must be declared, and an imported body or fallback asset must be STEP.
        var referenced = new HashSet<string>();
        // Assets must be fully loaded before this loop, because the thread check looks up listed
        // assets and their hashes.
        foreach (var step in steps)
        {
            if (step.Op == "import_body")
            {
                // The cast relies on LoadDefinition having produced an ImportBodyDefinition for an
                // import_body op.
                var asset = ((ImportBodyDefinition)step.Definition).Asset;
                // EndsWith here is case-sensitive, so a path ending ".STEP" or ".stp" is rejected.
                if (!asset.EndsWith(".step"))
                {
                    throw new PlanSchemaError(where + ": imported bodies require a STEP asset");
                }
                referenced.Add(asset);
            }
            if (step.Fallback is PlanFallback planFallback)
            {
                if (!planFallback.Asset.EndsWith(".step"))
                {
                    throw new PlanSchemaError(where + ": geometry fallbacks require a STEP asset");
                }
                referenced.Add(planFallback.Asset);
            }
            // A native thread whose profile names a source artifact needs three things: the
            // artifact must end in .sldlfp, it must be listed in assets under the exact same path,
            // and the listed hash must equal "sha256:" followed by the profile's evidence hash.
            if (step.Definition is SwThreadDefinition thread && thread.Profile.Source is { Artifact: var source })
            {
                // SingleOrDefault finds at most one match, because paths equal by ordinal
                // comparison are also equal without case and were already rejected as duplicates.
                var asset = assets.SingleOrDefault(item => item.Path == source);
                if (!source.EndsWith(".sldlfp") || asset is null || asset.Sha256 != "sha256:" + thread.Profile.Source.EvidenceSha256)
                {
                    throw new PlanSchemaError(where + ": native Thread profile must name its exact listed library asset hash");
                }
                referenced.Add(source);
            }
        }
        // The first referenced path missing from assets throws; the lookup ignores case because
        // assetPaths does.
        foreach (var path in referenced)
        {
            if (!assetPaths.Contains(path))
            {
                throw new PlanSchemaError(where + ": steps reference unknown assets: " + path);
            }
        }

        var components = new List<AssemblyComponent>();
        // hasComponents is true when the key holds any non-null value, even an empty array, and is
        // reused later to reject components on part plans.
        var hasComponents = top.TryGet("components", out var componentsValue) && !componentsValue.IsNull();
        if (hasComponents)
        {
            if (componentsValue is not JsonValue.Array componentsJson)
            {
                throw new PlanSchemaError(where + ".components must be an array");
            }
            if (componentsJson.Items.Count > 512)
            {
                throw new PlanSchemaError(where + ".components exceeds " + 512 + " entries");
            }
            var componentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Components without a path skip the path uniqueness check; names must always be
            // unique without regard to case.
            var componentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < componentsJson.Items.Count; i++)
            {
                var component = LoadAssemblyComponent(componentsJson.Items[i], where + ".components[" + i + "]");
                if (!componentNames.Add(component.Name))
                {
                    throw new PlanSchemaError(where + ".components has duplicate names");
                }
                if (component.Path is not null && !componentPaths.Add(component.Path))
                {
                    throw new PlanSchemaError(where + ".components has duplicate paths");
                }
                components.Add(component);
            }
        }

        // When notes are absent or null the plan gets an empty array, never null; when present, at
        // most 64 entries are allowed.
        var notes = Array.Empty<string>();
        if (top.TryGet("notes", out var notesValue) && !notesValue.IsNull())
        {
            notes = LoadStrList(top, "notes", where, 64);
        }

        // Exactly one of these two is set: the placement checkpoint for assemblies, or the
        // geometry checkpoint for parts.
        Checkpoint? finalCheckpoint = null;
        PlacementCheckpoint? finalPlacement = null;
        if (assembly)
        {
            // An assembly with no steps fails here early; one with steps but no insert_component
            // fails the insertCount check below.
            if (steps.Count == 0)
            {
                throw new PlanSchemaError(where + ": assembly plans insert at least one component");
            }
            if (!hasComponents || components.Count == 0)
            {
                throw new PlanSchemaError(where + ": assembly plans require components");
            }
            // An assembly requires final_checkpoint, and it is read as a placement checkpoint
            // rather than a geometry checkpoint.
            finalPlacement = LoadPlacementCheckpoint(Get(top, "final_checkpoint", where), where + ".final_checkpoint");
            // The key joins the component name and the interface name with a newline and ignores
            // case; component "Base" with interface "Top" becomes "Base\nTop".
            var interfaces = new Dictionary<string, AssemblyInterface>(StringComparer.OrdinalIgnoreCase);
            foreach (var component in components)
            {
                foreach (var assemblyInterface in component.Interfaces)
                {
                    var key = component.Name + "\n" + assemblyInterface.Name;
                    if (interfaces.ContainsKey(key))
                    {
                        throw new PlanSchemaError(where + ": duplicate interface '" + assemblyInterface.Name + "' on '" + component.Name + "'");
                    }
                    interfaces[key] = assemblyInterface;
                }
            }
            var occurrenceDefinition = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var inserted = new Dictionary<string, InsertComponentDefinition>(StringComparer.OrdinalIgnoreCase);
            var insertIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var step in steps)
            {
                // Assembly steps must leave checkpoint, fallback and covered_node_ids all empty; a
                // single one set is enough to fail.
                if (step.Checkpoint != null || step.Fallback != null || step.CoveredNodeIds.Length != 0)
                {
                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: assembly steps carry no geometry checkpoint, fallback, or covered-node ids");
                }
                if (step.Op == "insert_component")
                {
                    var insert = (InsertComponentDefinition)step.Definition;
                    // Occurrence names are step names and map to component names. A repeated name
                    // overwrites the earlier entry, and the count comparison below catches that.
                    occurrenceDefinition[step.Name] = insert.Definition;
                    inserted[step.Name] = insert;
                    insertIndex[step.Name] = step.Index;
                    // This lookup compares names exactly, while the occurrence dictionaries ignore
                    // case.
                    if (!components.Exists(c => c.Name == insert.Definition))
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index + "] references unknown component '" + insert.Definition + "'");
                    }
                }
            }
            var insertCount = 0;
            foreach (var step in steps)
            {
                if (step.Op == "insert_component") insertCount++;
            }
            if (insertCount == 0)
            {
                throw new PlanSchemaError(where + ": assembly plans insert at least one component");
            }
            // occurrenceDefinition holds one key per name without regard to case, so inserts named
            // "Bolt" and "bolt" give a count of 1 against 2 inserts and fail.
            if (occurrenceDefinition.Count != insertCount)
            {
                throw new PlanSchemaError(where + ": occurrence names must be unique across insert_component steps");
            }
            // patternPlaced maps each generated instance name to the transform from its pattern
            // row, for the final checkpoint comparison.
            var patternPlaced = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var step in steps)
            {
                if (step.Op != "component_pattern")
                {
                    continue;
                }
                var pattern = (ComponentPatternDefinition)step.Definition;
                foreach (var seed in pattern.Seeds)
                {
                    if (!occurrenceDefinition.ContainsKey(seed))
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index + "]: component pattern seeds unknown occurrence '" + seed + "'");
                    }
                    // insertIndex holds only insert_component occurrences, so a seed that is
                    // itself a pattern instance fails here even though occurrenceDefinition knows
                    // it. Two steps never share an index, so > is the same test as >=.
                    if (!insertIndex.TryGetValue(seed, out var seedIndex) || seedIndex > step.Index)
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index + "]: component pattern seed '" + seed + "' must be inserted by an earlier step");
                    }
                }
                // Instance 0 is the seed itself, so names run from seed__1 to seed__(total-1).
                // With Count 3 and Count2 2, total is 6 and seed "Bolt" yields Bolt__1 through
                // Bolt__5.
                var totalInstances = pattern.Count * (pattern.Count2 ?? 1);
                var instanceTransforms = new Dictionary<string, PatternInstanceRow>(StringComparer.OrdinalIgnoreCase);
                foreach (var instance in pattern.Instances)
                {
                    // Instance rows are keyed without regard to case, so two rows whose names
                    // differ only in case collide.
                    if (instanceTransforms.ContainsKey(instance.Name))
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index + "]: pattern instances collide case-insensitively");
                    }
                    instanceTransforms[instance.Name] = instance;
                }
                foreach (var seed in pattern.Seeds)
                {
                    var seedDefinition = occurrenceDefinition[seed];
                    for (var instance = 1; instance < totalInstances; instance++)
                    {
                        var name = seed + "__" + instance;
                        if (inserted.ContainsKey(name))
                        {
                            throw new PlanSchemaError(where + ".steps[" + step.Index + "]: pattern instance '" + name + "' collides with an inserted occurrence");
                        }
                        // Generated names must not match an inserted occurrence or a name placed
                        // by an earlier pattern; both tests ignore case.
                        if (patternPlaced.ContainsKey(name))
                        {
                            throw new PlanSchemaError(where + ".steps[" + step.Index + "]: pattern instance '" + name + "' is already placed by another pattern");
                        }
                        patternPlaced[name] = instanceTransforms[name].Transform;
                        // Each instance inherits its seed's component, so mates and the final
                        // checkpoint can reference it like an inserted occurrence.
                        occurrenceDefinition[name] = seedDefinition;
                    }
                }
            }
            // Mates are checked only after every pattern has run, so a mate may reference any
            // pattern instance, whatever the step order.
            foreach (var step in steps)
            {
                if (step.Op != "mate")
                {
                    continue;
                }
                var mate = (MateDefinition)step.Definition;
                // The closure is the mate's declared occurrence list; every non-datum entity must
                // use an occurrence from it.
                var closure = new HashSet<string>(mate.Occurrences, StringComparer.OrdinalIgnoreCase);
                foreach (var occurrence in mate.Occurrences)
                {
                    if (!occurrenceDefinition.ContainsKey(occurrence))
                    {
                        throw new PlanSchemaError(where + ".steps[" + step.Index + "]: mate references unknown occurrence '" + occurrence + "'");
                    }
                }
                foreach (var feature in mate.Features)
                {
                    foreach (var entity in feature.Entities())
                    {
                        // Datum entities skip every occurrence and interface check.
                        if (entity.Datum is not null)
                        {
                            continue;
                        }
                        if (!occurrenceDefinition.ContainsKey(entity.Occurrence))
                        {
                            throw new PlanSchemaError(where + ".steps[" + step.Index + "]: mate entity references unknown occurrence '" + entity.Occurrence + "'");
                        }
                        if (!closure.Contains(entity.Occurrence))
                        {
                            throw new PlanSchemaError(where + ".steps[" + step.Index + "]: mate occurrence closure omits entity occurrence '" + entity.Occurrence + "'");
                        }
                        if (entity.NestedOccurrences is not null)
                        {
                            // First finds a component, because every occurrence's component name
                            // was checked with Exists or inherited from a seed that was. An entity
                            // with nested occurrences skips the interface checks.
                            var targetComponent = components.First(component =>
                                component.Name == occurrenceDefinition[entity.Occurrence]);
                            if (targetComponent.Kind != "assembly")
                            {
                                throw new PlanSchemaError(where + ".steps[" + step.Index + "]: nested_occurrences requires an assembly component");
                            }
                            continue;
                        }
                        if (entity.Interface is not null)
                        {
                            // The interface is found through the occurrence's component, so all
                            // occurrences of one component share the same interfaces.
                            if (!interfaces.TryGetValue(occurrenceDefinition[entity.Occurrence] + "\n" + entity.Interface, out var targetInterface))
                            {
                                throw new PlanSchemaError(where + ".steps[" + step.Index + "]: occurrence '" + entity.Occurrence + "' publishes no interface '" + entity.Interface + "'");
                            }
                            // An entity naming a concrete face, edge, vertex or sketch must match
                            // the interface kind. Otherwise it must name a feature on the
                            // interface, and that feature's kind must match.
                            if (entity.Face != null || entity.Edge != null || entity.Vertex != null || entity.Sketch != null)
                            {
                                if (targetInterface.Kind != entity.Entity)
                                {
                                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: face entity on interface '" + entity.Interface + "' is '" + entity.Entity + "', the interface is '" + targetInterface.Kind + "'");
                                }
                            }
                            else
                            {
                                InterfaceFeature? target = null;
                                // Feature names are compared exactly; if several features share a
                                // name, the last one wins.
                                foreach (var candidate in targetInterface.Features)
                                {
                                    if (candidate.Name == entity.Feature)
                                    {
                                        target = candidate;
                                    }
                                }
                                if (target is null)
                                {
                                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: interface '" + entity.Interface + "' publishes no feature '" + entity.Feature + "'");
                                }
                                if (target.Kind != entity.Entity)
                                {
                                    throw new PlanSchemaError(where + ".steps[" + step.Index + "]: feature '" + entity.Feature + "' is '" + target.Kind + "', not '" + entity.Entity + "'");
                                }
                            }
                        }
                    }
                }
            }
            // The final checkpoint must enumerate exactly the inserted occurrences, each with the
            // transform its step placed.
            var checkpointOccurrences = new Dictionary<string, OccurrencePlacement>(StringComparer.OrdinalIgnoreCase);
            // Checkpoint entries are keyed without regard to case; a later entry with the same
            // name overwrites an earlier one.
            foreach (var occurrence in finalPlacement.Occurrences)
            {
                checkpointOccurrences[occurrence.Name] = occurrence;
            }
            var expected = new HashSet<string>(checkpointOccurrences.Keys, StringComparer.OrdinalIgnoreCase);
            // Both sets ignore case. On a mismatch both differences are listed in sorted order,
            // for example missing=[Bolt__2], extra=[Nut].
            if (!expected.SetEquals(occurrenceDefinition.Keys))
            {
                var missing = occurrenceDefinition.Keys.Except(checkpointOccurrences.Keys).OrderBy(name => name).ToList();
                var extra = checkpointOccurrences.Keys.Except(occurrenceDefinition.Keys).OrderBy(name => name).ToList();
                throw new PlanSchemaError(where + ".final_checkpoint must match inserted occurrences; missing=[" + string.Join(", ", missing) + "], extra=[" + string.Join(", ", extra) + "]");
            }
            foreach (var pair in inserted)
            {
                var occurrence = checkpointOccurrences[pair.Key];
                var insert = pair.Value;
                // Transforms must be equal element by element, with no tolerance; suppression must
                // match as well.
                if (occurrence.Suppressed != insert.Suppressed || !occurrence.Transform.SequenceEqual(insert.Transform))
                {
                    throw new PlanSchemaError(where + ".final_checkpoint occurrence '" + occurrence.Name + "' must match its insert_component transform and suppression");
                }
            }
            foreach (var pair in patternPlaced)
            {
                var occurrence = checkpointOccurrences[pair.Key];
                // Pattern instances are compared on transform only, because pattern rows carry no
                // suppression flag here.
                if (!occurrence.Transform.SequenceEqual(pair.Value))
                {
                    throw new PlanSchemaError(where + ".final_checkpoint occurrence '" + occurrence.Name + "' must match its component_pattern instance transform");
                }
            }
        }
        else
        {
            if (hasComponents)
            {
                // Because hasComponents counts any non-null value, even "components": [] is
                // rejected on a part plan.
                throw new PlanSchemaError(where + ": part plans carry no components");
            }
            // A part plan requires final_checkpoint, read as a geometry checkpoint.
            finalCheckpoint = LoadCheckpoint(Get(top, "final_checkpoint", where), where + ".final_checkpoint");
        }

        foreach (var step in steps)
        {
            // Assembly plans may use only AssemblyOps, and part plans may use none of them.
            if (assembly ? !PlanVocabulary.AssemblyOps.Contains(step.Op) : PlanVocabulary.AssemblyOps.Contains(step.Op))
            {
                throw new PlanSchemaError(where + ".steps[" + step.Index + "]: op '" + step.Op + "' is not valid for a " + document.Kind + " plan");
            }
        }

        // Two parts from the same source bundle must agree on its graph digest.
        var knownSourceGraphs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in steps)
        {
            if (step.Definition is not InsertPartDefinition insert)
            {
                continue;
            }
            // Source bundles are matched without regard to case, and digests are compared exactly;
            // the first insert of a bundle sets the digest that later inserts must repeat.
            if (knownSourceGraphs.TryGetValue(insert.SourceBundle, out var existingGraph)
                && existingGraph != insert.SourceGraphDigest)
            {
                throw new PlanSchemaError(where + ": Part source path has conflicting graph digests");
            }
            knownSourceGraphs[insert.SourceBundle] = insert.SourceGraphDigest;
        }

        // --- source ---
        var sourceObject = Obj(Get(top, "source", where), where + ".source");
        CheckKeys(sourceObject, [
            "build_id", "run_id", "source_attempt_id", "graph_digest", "reviewed_geometry_digest",
            "parameter_values_digest", "compiler_version", "imported_asset_hashes",
        ], where + ".source");
        if (Get(sourceObject, "imported_asset_hashes", where + ".source") is not JsonValue.Object hashesObject)
        {
            throw new PlanSchemaError(where + ".source.imported_asset_hashes must be an object");
        }
        var importedHashes = new List<KeyValuePair<string, string>>();
        // Keys are sorted ordinally, so ImportedAssetHashes has the same order whatever the key
        // order in the JSON.
        var hashKeys = new List<string>(hashesObject.Keys);
        hashKeys.Sort(StringComparer.Ordinal);
        foreach (var key in hashKeys)
        {
            // A value must be a string matching DigestRe; a number or null fails with the same
            // message.
            if (hashesObject.Get(key) is not JsonValue.String digest || !PlanVocabulary.DigestRe.IsMatch(digest.Value))
            {
                throw new PlanSchemaError(where + ".source.imported_asset_hashes['" + key + "'] must be 'sha256:<64 hex>'");
            }
            importedHashes.Add(new KeyValuePair<string, string>(key, digest.Value));
        }
        // The lookup map matches node ids exactly, unlike most maps in this method.
        var importedHashMap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in importedHashes)
        {
            importedHashMap[pair.Key] = pair.Value;
        }
        foreach (var step in steps)
        {
            if (step.Op != "existing_document")
            {
                continue;
            }
            var definition = (ExistingDocumentDefinition)step.Definition;
            // Since indices equal positions, requiring index 0 also allows at most one
            // existing_document step.
            if (step.Index != 0)
            {
                throw new PlanSchemaError(where + ".steps[" + step.Index + "]: existing_document is a plan base and must be step 0");
            }
            if (step.Checkpoint is null)
            {
                throw new PlanSchemaError(where + ".steps[" + step.Index + "]: existing_document steps carry the compiled body checkpoint");
            }
            // A node with no recorded hash leaves recorded null, so the comparison then succeeds
            // only if the definition has no hash either.
            importedHashMap.TryGetValue(step.NodeId, out var recorded);
            if (recorded != definition.StepSha256)
            {
                throw new PlanSchemaError(where + ".steps[" + step.Index + "]: step_sha256 does not match the imported asset hash recorded for node '" + step.NodeId + "'");
            }
        }
        var reportObject = Obj(Get(top, "report_hints", where), where + ".report_hints");
        CheckKeys(reportObject, ["history_status"], where + ".report_hints");
        var tolerancesObject = Obj(Get(top, "tolerances", where), where + ".tolerances");
        CheckKeys(tolerancesObject, [
            "volume_relative", "linear_absolute_mm", "angular_absolute_deg", "linear_relative",
        ], where + ".tolerances");
        var tolerances = new PlanTolerances
        {
            VolumeRelative = LoadFloat(tolerancesObject, "volume_relative", where + ".tolerances"),
            LinearAbsoluteMm = LoadFloat(tolerancesObject, "linear_absolute_mm", where + ".tolerances"),
            AngularAbsoluteDeg = LoadFloat(tolerancesObject, "angular_absolute_deg", where + ".tolerances"),
            LinearRelative = LoadFloat(tolerancesObject, "linear_relative", where + ".tolerances"),
        };
        // The three absolute and volume tolerances must be strictly positive; linear_relative may
        // be zero.
        if (tolerances.VolumeRelative <= 0 || tolerances.LinearAbsoluteMm <= 0 || tolerances.AngularAbsoluteDeg <= 0)
        {
            throw new PlanSchemaError(where + ".tolerances: tolerances must be positive");
        }
        if (tolerances.LinearRelative < 0)
        {
            throw new PlanSchemaError(where + ".tolerances: linear_relative must be non-negative");
        }

        // lowering_version (1..22), structure_digest, parameter_mode, history_status and the
        // source fields are read inside this initializer, so errors in them appear only after all
        // the checks above have passed.
        var plan = new BuildPlan
        {
            Schema = "solidworks_build_plan.v0",
            PlanId = planId,
            LoweringVersion = (int)LoadInt(top, "lowering_version", where, 1, 22),
            Source = new PlanSource
            {
                BuildId = LoadStr(sourceObject, "build_id", where + ".source", 200),
                RunId = LoadStr(sourceObject, "run_id", where + ".source", 200),
                SourceAttemptId = LoadStr(sourceObject, "source_attempt_id", where + ".source", 200),
                GraphDigest = LoadDigest(sourceObject, "graph_digest", where + ".source"),
                ReviewedGeometryDigest = LoadDigest(sourceObject, "reviewed_geometry_digest", where + ".source"),
                ParameterValuesDigest = LoadDigest(sourceObject, "parameter_values_digest", where + ".source"),
                CompilerVersion = LoadStr(sourceObject, "compiler_version", where + ".source", 200),
                ImportedAssetHashes = importedHashes.ToArray(),
            },
            StructureDigest = LoadDigest(top, "structure_digest", where),
            Document = document,
            Variables = variables.ToArray(),
            ParameterMode = LoadOptStr(top, "parameter_mode", where, 32) ?? "preserve",
            Steps = steps.ToArray(),
            FinalCheckpoint = finalCheckpoint,
            FinalPlacementCheckpoint = finalPlacement,
            Assets = assets.ToArray(),
            ReportHints = new PlanReportHints
            {
                HistoryStatus = LoadEnum(reportObject, "history_status", HistoryStatuses, where + ".report_hints"),
            },
            Tolerances = tolerances,
            Components = components.ToArray(),
            Notes = notes,
        };
        // A plan's op set must fit the lowering that will execute it: an older
        // executor cannot dispatch a newer op.
        if (plan.LoweringVersion < 16 && plan.Steps.Any(step => step.Definition is SwWizardHoleDefinition { OwnedPositions3D: not null }))
        {
            throw new PlanSchemaError(where + ": native owned3D hole positions need lowering_version >= 16");
        }
        // A plan at version 14 that uses a hole-wizard step with profile dimensions fails here
        // even though version 14 allows the Advanced Hole.
        if (plan.LoweringVersion < 15
            && plan.Steps.Any(step => step.Definition is SwWizardHoleDefinition { ProfileDimensions.Length: > 0 }))
        {
            throw new PlanSchemaError(where + ": native hole profile dimensions need lowering_version >= 15");
        }
        // Each gate names the first lowering version that allows its op or field; every listed op
        // is rejected below its threshold.
        if (plan.LoweringVersion < 14 && plan.Steps.Any(step => step.Op == "sw_advanced_hole"))
        {
            throw new PlanSchemaError(where + ": native Advanced Hole needs lowering_version >= 14");
        }
        if (plan.LoweringVersion < 13
            && plan.Steps.Any(step => step.Op is "sw_hole_wizard" or "sw_thread" or "sw_simple_hole"))
        {
            throw new PlanSchemaError(where + ": native SolidWorks holes/threads need lowering_version >= 13");
        }
        if (plan.LoweringVersion < 11 && plan.Steps.Any(step => step.Op == "sheet_tab"))
        {
            throw new PlanSchemaError(where + ": sheet_tab needs lowering_version >= 11");
        }
        CheckPartWireVersion(plan, where);
        // cosmetic_thread is gated only after CheckPartWireVersion runs, so that check's errors
        // take priority over this one.
        if (plan.LoweringVersion < 18 && plan.Steps.Any(step => step.Op == "cosmetic_thread"))
        {
            throw new PlanSchemaError(where + ": cosmetic_thread needs lowering_version >= 18");
        }
        // An all-bodies replacement after a native SolidWorks hole or thread would erase it.
        var hasNativeHole = false;
        // hasNativeHole stays set once any native hole or thread op is seen, including on the
        // current step. Steps [sw_hole_wizard, all-bodies import] fail, while the reverse order
        // passes.
        foreach (var step in plan.Steps)
        {
            hasNativeHole |= step.Op is "sw_advanced_hole" or "sw_hole_wizard" or "sw_thread" or "sw_simple_hole";
            // Either an all-bodies fallback or an all-bodies import definition counts as a
            // replacement.
            if (!hasNativeHole || (step.Fallback is not { ReplacesAllBodies: true } && step.Definition is not (ImportBodyDefinition { ReplacesAllBodies: true })))
            {
                continue;
            }
            throw new PlanSchemaError(where + ": cumulative replacement would erase a native SolidWorks hole");
        }
        CheckMateWireVersion(plan, where);
        CheckMemberBodyRefs(plan.Steps, where);
        CheckPlanBodyRefs(plan.Steps, where);
        CheckSwWizardHoleReferences(plan.Steps, where);
        CheckSwThreadReferences(plan.Steps, where);
        // The validator gets the built plan and whether parameter_mode was present, because the
        // "preserve" default hides a missing key.
        PlanParameterMode.Validate(plan, top.TryGet("parameter_mode", out var parameterModeValue));
        // Only a plan that has passed every check above is returned.
        return plan;
    }

}
