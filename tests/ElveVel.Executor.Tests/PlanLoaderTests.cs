/*
 * Tests PlanLoader against hand-written JSON plans, and NativeHoleContracts against its embedded
 * table file. Plan tests start from MinimalPart, optionally append TapStep through TapPlan, then
 * change one field with Edit. This shows that a single defect turns a loadable plan into a
 * PlanSchemaError. The second class reads NativeHoleContracts.json from the assembly's resources.
 * It checks that each name one table hands to another resolves through the public lookups.
 */
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using Xunit;

namespace ElveVel.Executor.Tests
{
    public class PlanLoaderTests
    {
        /// <summary>
        /// A JSON string literal, quotes included, in the sha256 digest shape. It is spliced into
        /// every digest field of the plans.
        /// </summary>
        internal const string Digest = "\"sha256:0000000000000000000000000000000000000000000000000000000000000000\"";

        // The smallest part plan the loader accepts: no steps, no assets, every required field.
        internal const string MinimalPart = "{" +
            "\"schema\":\"solidworks_build_plan.v0\",\"plan_id\":\"swp-0123456789abcdef\",\"lowering_version\":13," +
            "\"source\":{\"build_id\":\"b\",\"run_id\":\"r\",\"source_attempt_id\":\"a\",\"graph_digest\":" + Digest +
            ",\"reviewed_geometry_digest\":" + Digest + ",\"parameter_values_digest\":" + Digest +
            ",\"compiler_version\":\"c1\",\"imported_asset_hashes\":{}}," +
            "\"structure_digest\":" + Digest + "," +
            "\"document\":{\"kind\":\"part\",\"name\":\"Block\",\"units\":{\"length\":\"mm\",\"angle\":\"deg\",\"mass\":\"g\"},\"angular_equation_units\":\"degrees\"}," +
            "\"variables\":[],\"steps\":[],\"assets\":[]," +
            "\"final_checkpoint\":{\"volume_mm3\":1000,\"bbox_min\":[0,0,0],\"bbox_max\":[10,10,10],\"centroid\":[5,5,5],\"solid_count\":1,\"surface_body_count\":0,\"surface_area_mm2\":600}," +
            "\"report_hints\":{\"history_status\":\"full\"}," +
            "\"tolerances\":{\"volume_relative\":0.001,\"linear_absolute_mm\":0.01,\"angular_absolute_deg\":0.1,\"linear_relative\":0}}";

        // A blind M6 tap from the Hole Wizard, as plan loading reads it through NativeHoleContracts.json.
        private const string TapStep = "{\"index\":0,\"node_id\":\"hole1\",\"name\":\"Tap1\",\"op\":\"sw_hole_wizard\",\"covered_node_ids\":[]," +
            "\"definition\":{\"positions\":{\"sketch_node_id\":\"sk1\",\"entity_ids\":[\"p1\"]}," +
            "\"general_type\":\"swWzdTap\",\"catalog\":{\"standard\":1,\"fastener_type\":42,\"size\":\"M6\"}," +
            "\"end_condition\":\"swEndCondBlind\",\"expected_hole_type\":\"swTapBlindCosmeticThread\",\"depth\":{\"value\":12}," +
            "\"controls\":[{\"name\":\"CosmeticThreadType\",\"value\":{\"value\":1}},{\"name\":\"ThreadEndCondition\",\"value\":{\"value\":0}}," +
            "{\"name\":\"ThreadDepth\",\"value\":{\"value\":9}}]," +
            "\"thread_class\":\"\",\"reverse_direction\":false,\"feature_scope\":false,\"auto_select\":true," +
            "\"assembly_feature_scope\":false,\"auto_select_components\":true,\"propagate_feature_to_parts\":false}}";

        /// <summary>
        /// Parses anew on every call, so an edit made by one test row never leaks into another.
        /// </summary>
        private static JsonValue.Object TapPlan()
        {
            var plan = (JsonValue.Object)Json.Parse(MinimalPart);
            ((JsonValue.Array)plan["steps"]).Add(Json.Parse(TapStep));
            return plan;
        }

        /// <summary>Sets (or, with a null json, removes) the value at a dotted path like "steps[0].definition.x".</summary>
        private static void Edit(JsonValue.Object root, string path, string json)
        {
            // Example: "steps[0].definition.x" splits into steps[0], definition and x. The first
            // two are walked, and x is set on the object they reach. Only the last part is taken
            // as a plain key, so a path cannot end in an index.
            var parts = path.Split('.');
            JsonValue node = root;
            for (int i = 0; i < parts.Length - 1; i++) node = Step(node, parts[i]);
            var parent = (JsonValue.Object)node;
            string key = parts[parts.Length - 1];
            // For a one-part path such as "components" the loop never runs, and the key is set on
            // the root itself.
            if (json != null) { parent.Set(key, Json.Parse(json)); return; }
            // Removal drops every item with that key. This is how the "plan_id" row makes a
            // required field go missing.
            parent.Items.RemoveAll(item => item.Key == key);
        }

        private static JsonValue Step(JsonValue node, string part)
        {
            // Example: "controls[0]" has its bracket at 8. The member is "controls", and the index
            // text is the 1 character starting at 9, which is 0.
            int bracket = part.IndexOf('[');
            if (bracket < 0) return ((JsonValue.Object)node)[part];
            var array = (JsonValue.Array)((JsonValue.Object)node)[part.Substring(0, bracket)];
            return array.Items[int.Parse(part.Substring(bracket + 1, part.Length - bracket - 2))];
        }

        [Fact]
        public void MinimalPartPlanLoads()
        {
            BuildPlan plan = PlanLoader.LoadDocument(MinimalPart);
            Assert.Equal("swp-0123456789abcdef", plan.PlanId);
            Assert.Equal(13, plan.LoweringVersion);
            Assert.Equal("part", plan.Document.Kind);
            // parameter_mode is absent from MinimalPart, so "preserve" is the loader's default.
            Assert.Equal("preserve", plan.ParameterMode);
            Assert.Empty(plan.Steps);
            Assert.Equal(1000, plan.FinalCheckpoint.VolumeMm3);
            // A part plan carries no placement checkpoint.
            Assert.Null(plan.FinalPlacementCheckpoint);
            Assert.Equal("full", plan.ReportHints.HistoryStatus);
        }

        [Fact]
        public void WizardTapStepResolvesItsNativeContract()
        {
            // LoadPlan takes an object that is already parsed, plus a name. LoadDocument, used
            // above, starts from text.
            BuildPlan plan = PlanLoader.LoadPlan(TapPlan(), "plan");
            var hole = Assert.IsType<SwWizardHoleDefinition>(Assert.Single(plan.Steps).Definition);
            // Codes the SolidWorks side compares as literals: blind end 0, blind cosmetic tap 46.
            Assert.Equal(0, hole.EndCondition);
            Assert.Equal(0, hole.CreatorEndCondition);
            Assert.Equal(46, hole.ExpectedHoleTypeValue);
            Assert.Equal(NativeHoleContracts.GeneralTypeCode("swWzdTap"), hole.GeneralType);
            // Controls keep their plan order, and each lands in a slot of its own.
            Assert.Equal(new[] { "CosmeticThreadType", "ThreadEndCondition", "ThreadDepth" }, hole.Controls.Select(c => c.Name));
            Assert.Equal(3, hole.Controls.Select(c => c.Slot).Distinct().Count());
            // ThreadDepth is a length with no enum domain, while CosmeticThreadType is a choice
            // that carries one.
            Assert.Equal("length", hole.Controls[2].Quantity);
            Assert.Null(hole.Controls[2].EnumDomain);
            Assert.NotNull(hole.Controls[0].EnumDomain);
            // These lookups go beyond the step itself: a through cosmetic tap belongs to the same
            // swWzdTap family, and code 56 names the blind remove-thread tap.
            Assert.Equal("swWzdTap", NativeHoleContracts.FamilyForHole("swTapThruCosmeticThread"));
            Assert.Equal("swTapBlindRemoveThread", NativeHoleContracts.HoleTypeName(56));
        }

        [Theory]
        [InlineData("notes_extra", "1")]                                      // unknown top-level key
        [InlineData("schema", "\"solidworks_build_plan.v1\"")]                // wrong schema name
        [InlineData("plan_id", null)]                                         // missing required field
        [InlineData("structure_digest", "\"sha256:ABC\"")]                    // malformed digest
        [InlineData("document.units.length", "\"in\"")]                       // unit outside the fixed set
        [InlineData("steps[0].index", "1")]                                   // index differs from position
        [InlineData("steps[0].fallback", "{\"asset\":\"assets/gone.step\",\"replaces_all_bodies\":false}")] // undeclared asset
        [InlineData("lowering_version", "12")]                                // native hole before v13
        [InlineData("parameter_mode", "\"evaluated\"")]                        // evaluated mode without v22
        [InlineData("components", "[]")]                                      // part plans carry no components
        [InlineData("steps[0].definition.general_type", "\"swWzdNothing\"")]  // unknown native creator family
        [InlineData("steps[0].definition.controls", "[{\"name\":\"ThreadEndCondition\",\"value\":{\"value\":0}}]")] // tap without cosmetic-thread choice
        [InlineData("steps[0].definition.controls[0].value", "{\"value\":7}")] // choice outside its domain
        [InlineData("steps[0].definition.expected_hole_type", "\"swHoleThru\"")] // type of another family
        [InlineData("steps[0].definition.end_condition", "\"swEndCondUpToVertex\"")] // selected end without reference
        public void BadPlansAreRefused(string path, string json)
        {
            // Every row starts from the loadable tap plan and changes a single field, so the
            // PlanSchemaError comes from that change alone.
            var plan = TapPlan();
            Edit(plan, path, json);
            Assert.Throws<PlanSchemaError>(() => PlanLoader.LoadPlan(plan, "plan"));
        }

        /// <summary>
        /// The 16 numbers of a 4x4 identity matrix, used as every transform below.
        /// </summary>
        private const string Identity = "[1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1]";

        /// <summary>
        /// Builds a linear component_pattern step at the given index. Its single seed is seed, and
        /// its one extra instance is named seed + "__1".
        /// </summary>
        private static string PatternStep(int index, string seed) => "{\"index\":" + index + ",\"node_id\":\"p" + index + "\",\"name\":\"Row" + index +
            "\",\"op\":\"component_pattern\",\"covered_node_ids\":[],\"definition\":{\"kind\":\"linear\",\"seeds\":[\"" + seed +
            "\"],\"count\":2,\"direction\":[1,0,0],\"spacing_mm\":10,\"instances\":[{\"name\":\"" + seed + "__1\",\"transform\":" + Identity + "}]}}";

        [Fact]
        public void PatternSeedsMustBeInsertedNotPatterned()
        {
            // Assembly plan: component m6, an insert step that makes occurrence bolt, and a
            // pattern of bolt that yields bolt__1. This matches the two occurrences in the final
            // checkpoint.
            var plan = (JsonValue.Object)Json.Parse(MinimalPart);
            Edit(plan, "document.kind", "\"assembly\"");
            Edit(plan, "components", "[{\"name\":\"m6\",\"kind\":\"part\",\"path\":\"parts/m6\",\"interfaces\":[]}]");
            Edit(plan, "final_checkpoint", "{\"occurrences\":[{\"name\":\"bolt\",\"transform\":" + Identity + ",\"suppressed\":false},{\"name\":\"bolt__1\",\"transform\":" + Identity + ",\"suppressed\":false}]}");
            Edit(plan, "steps", "[{\"index\":0,\"node_id\":\"i0\",\"name\":\"bolt\",\"op\":\"insert_component\",\"covered_node_ids\":[]," +
                "\"definition\":{\"definition\":\"m6\",\"transform\":" + Identity + ",\"grounded\":true,\"suppressed\":false}}," + PatternStep(1, "bolt") + "]");
            // A pattern seeded on bolt, which step 0 inserted, loads.
            Assert.Equal(2, PlanLoader.LoadPlan(plan, "plan").Steps.Length);
            ((JsonValue.Array)plan["steps"]).Add(Json.Parse(PatternStep(2, "bolt__1")));
            // bolt__1 exists only as a pattern instance, so a second pattern seeded on it is
            // refused.
            Assert.Contains("must be inserted by an earlier step", Assert.Throws<PlanSchemaError>(() => PlanLoader.LoadPlan(plan, "plan")).Message);
        }

        [Fact]
        public void MalformedDocumentTextIsASchemaError()
        {
            // Truncated JSON surfaces as PlanSchemaError rather than as a separate parse
            // exception.
            Assert.Throws<PlanSchemaError>(() => PlanLoader.LoadDocument("{\"schema\":"));
        }
    }

    public class NativeHoleContractsTests
    {
        private static JsonValue.Object Document()
        {
            var assembly = typeof(NativeHoleContracts).Assembly;
            // Single fails the test if the resource is missing or matches more than one name.
            string name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(".NativeHoleContracts.json"));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                return (JsonValue.Object)Json.Parse(reader.ReadToEnd());
        }

        private static JsonValue.Object Table(JsonValue.Object o, string key) => (JsonValue.Object)o[key];

        /// <summary>Every name one table hands to another resolves there, as the loader and the
        /// SolidWorks side assume.</summary>
        [Fact]
        public void TablesReferToEachOther()
        {
            var doc = Document();
            var choices = Table(doc, "choices");
            var ends = Table(doc, "ends");
            // swWzdLegacy is skipped here because its creators are looked up by legacy hole name
            // in the next loop.
            foreach (var general in Table(doc, "general_types").Keys.Where(k => k != "swWzdLegacy"))
                CheckCreator(NativeHoleContracts.GetCreator(general), choices, ends);
            foreach (var legacy in Table(doc, "legacy_creators").Keys)
            {
                CheckCreator(NativeHoleContracts.GetCreator("swWzdLegacy", legacy), choices, ends);
                Assert.Equal("swWzdLegacy", NativeHoleContracts.FamilyForHole(legacy));
                // Each legacy hole name must round-trip: from name to code and back to the same
                // name.
                Assert.Equal(legacy, NativeHoleContracts.HoleTypeName(NativeHoleContracts.HoleTypeCode(legacy)));
            }
            foreach (var item in Table(doc, "general_type_by_hole").Items)
            {
                // The results are discarded. These lines pass only if each lookup returns without
                // throwing.
                NativeHoleContracts.HoleTypeCode(item.Key);
                NativeHoleContracts.GeneralTypeCode(item.Value.AsString());
            }
            foreach (var item in Table(doc, "valid_properties").Items)
                Assert.All((JsonValue.Array)item.Value, property => Assert.NotNull(NativeHoleContracts.GeometryUnit(property)));
            foreach (var name in Table(doc, "wizard_ends").Keys) NativeHoleContracts.EndConditionCode(name);
            var advanced = Table(doc, "advanced");
            var domains = Table(advanced, "domains");
            foreach (var element in Table(advanced, "elements").Keys)
            {
                var contract = NativeHoleContracts.AdvancedElementContract(element);
                // Every field named by the contract's other lists must appear among its keys, and
                // element_type must always be one of them.
                var keys = ((JsonValue.Array)contract["keys"]).ToList();
                Assert.Contains("element_type", keys);
                foreach (var list in new[] { "required", "bool_fields", "optional_bool_fields", "length_driver_fields", "angle_driver_fields" })
                    Assert.All((JsonValue.Array)contract[list], field => Assert.Contains(field, keys));
                foreach (var choice in Table(contract, "choice_domains").Items)
                {
                    Assert.Contains(choice.Key, keys);
                    // A choice field's domain must be declared in advanced.domains. The domain
                    // name doubles as the failure message.
                    Assert.True(domains.ContainsKey(choice.Value.AsString()), choice.Value.AsString());
                }
                // The element name must also have a code in element_types.
                NativeHoleContracts.AdvancedCode("element_types", element);
            }
            // The thread domains the loader and the SolidWorks side name must exist, even when empty.
            foreach (var domain in new[] { "thread_ends", "thread_methods", "thread_mirror_types" })
                Assert.Throws<PlanSchemaError>(() => NativeThreadContracts.Code(domain, "swNoSuchName"));
            // All three of these end names must resolve to a code.
            foreach (var end in new[] { "swThreadEndCondition_Blind", "swThreadEndCondition_Revolutions", "swThreadEndCondition_UpToSelection" })
                NativeThreadContracts.Code("thread_ends", end);
        }

        private static void CheckCreator(NativeHoleCreator creator, JsonValue.Object choices, JsonValue.Object ends)
        {
            // Slot numbers are unique within a creator: the count of distinct slots equals the
            // parameter count.
            Assert.Equal(creator.Parameters.Count, creator.Parameters.Select(p => p.Slot).Distinct().Count());
            foreach (var parameter in creator.Parameters)
            {
                // Slots run from 1 to 12 inclusive.
                Assert.InRange(parameter.Slot, 1, 12);
                // A parameter either names a domain present in choices or must not be a choice
                // quantity. So no choice parameter goes without a domain.
                if (parameter.EnumDomain != null) Assert.True(choices.ContainsKey(parameter.EnumDomain), parameter.EnumDomain);
                else Assert.True(parameter.Quantity != "choice", parameter.Name);
            }
        }
    }
}
