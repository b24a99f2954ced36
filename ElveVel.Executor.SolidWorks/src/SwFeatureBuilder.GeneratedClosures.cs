/*
 * Small helper classes each capture some state, usually the owning SwFeatureBuilder and one or two
 * inputs, and expose one-line SolidWorks calls or predicates; several are wrapped in Func
 * delegates for LINQ filters. The groups cover importing, sewing and closing an asset document;
 * building fillets and chamfers through the feature manager; filtering equation-table rows for
 * hole templates by target name and quoted global; tying each weldment producer feature to exactly
 * one solid body; and checking that an advanced hole edit changed only one property and one
 * dimension. Most members reach the session, document, feature manager and equation manager
 * through owner._ctx, so that context must be populated before any of them run.
 * NativeDatumTemplate describes a library part file by name, hash, role list and minimum major
 * revision.
 */
using System;
using System.Collections.Generic;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        private sealed partial class AssetImportClosure
        {
            internal ModelDoc2 LoadAsset()
            {
                // The "r" option string and a null configuration are passed. Load errors land in
                // the shared owner._loadErrors field by ref, so the caller must read it after this
                // call and before any other load overwrites it.
                return owner._ctx.Sw.LoadFile4(assetPath, "r", (object)null, ref owner._loadErrors);
            }
            internal void CloseAssetByDocTitle()
            {
                // The title is read from importDoc when this runs, unlike CloseAsset, which uses
                // the title stored in importTitle; so this needs importDoc to still be a live
                // document.
                owner._ctx.Sw.CloseDoc((importDoc.GetTitle()));
            }
            internal Feature SewSurfaces()
            {
                // Sews the imported reference surfaces with both tolerances set to 1e-6; the
                // result is null-checked by the caller if the sew can fail.
                return ((IFeatureManager)importDoc.FeatureManager).InsertSewRefSurface((true), (false), (false), (1e-6), (1e-6));
            }
            internal void CloseAsset()
            {
                owner._ctx.Sw.CloseDoc((importTitle));
            }
            internal void ReactivateDocument()
            {
                // Switches back to the document named by the context title without rebuilding it,
                // and leaves the activation error code in the actErr field.
                owner._ctx.Sw.ActivateDoc3(((string)owner._ctx.DocTitle), (false), ((int)swRebuildOnActivation_e.swDontRebuildActiveDoc), ref actErr);
            }
        }

        /// <summary>
        /// Holds the part whose bodies are queried; part must be set before either method runs.
        /// </summary>
        private sealed class PartBodiesClosure
        {
            public IPartDoc part;
            /// <summary>
            /// Passing true restricts GetBodies2 to visible bodies, so hidden solids are left out
            /// of the returned array.
            /// </summary>
            internal object VisibleSolidBodies()
            {
                return (part.GetBodies2(((int)swBodyType_e.swSolidBody), (true)));
            }
            internal object VisibleSheetBodies()
            {
                return (part.GetBodies2(((int)swBodyType_e.swSheetBody), (true)));
            }
            public PartBodiesClosure()
            {
            }
        }

        private sealed class BodyFeatureClosure
        {
            public IBody2 body;
            public AssetImportClosure import;
            internal object CreateBodyFeature()
            {
                // Reaches the target document through the import closure's owner rather than
                // holding its own builder reference, so import must be set along with body.
                return ((IPartDoc)import.owner._ctx.Doc).CreateFeatureFromBody3((object)body, (false), 0);
            }
        }

        private sealed class FilletClosure
        {
            /// <summary>
            /// data must hold the definition object returned by CreateDefinition before
            /// InitializeConstantRadius or CreateFeature is called, since both use it directly.
            /// </summary>
            public SwFeatureBuilder owner;
            public SimpleFilletFeatureData2 data;
            internal object CreateDefinition()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateDefinition(((int)swFeatureNameID_e.swFmFillet));
            }
            internal bool InitializeConstantRadius()
            {
                return ((ISimpleFilletFeatureData2)data).Initialize(((int)swSimpleFilletType_e.swConstRadiusFillet));
            }
            internal Feature CreateFeature()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateFeature(((object)data));
            }
        }

        private sealed class EqualChamferClosure
        {
            public SwFeatureBuilder owner;
            public double distance;
            internal Feature InsertChamfer()
            {
                // The same distance is passed in both distance slots with zero angle. Unlike the
                // asymmetric chamfer, the value is not multiplied by MmToM here, so the caller
                // must supply it already in the units the call expects.
                return ((IFeatureManager)owner._ctx.Fm).InsertFeatureChamfer(0, 18, distance, 0, distance, 0, 0, 0);
            }
        }

        private sealed class AsymmetricChamferClosure
        {
            public SwFeatureBuilder owner;
            public int chamferType;
            public ChamferDefinition def;
            public double angleRad;
            public double secondM;
            internal Feature InsertChamfer()
            {
                // Only def.Distance is multiplied by MmToM; angleRad and secondM are passed
                // unchanged, so callers must convert them first. chamferType chooses which of
                // these slots the API reads.
                return ((IFeatureManager)owner._ctx.Fm).InsertFeatureChamfer(0, ((int)chamferType), ((def.Distance.Value) * SwFeatureBuilder.MmToM), (angleRad), (secondM), 0, 0, 0);
            }
        }

        /// <summary>
        /// Same steps and call order as FilletClosure: create the definition, store it in data,
        /// initialize it as constant radius, then create the feature.
        /// </summary>
        private sealed class ConstantRadiusFilletClosure
        {
            public SwFeatureBuilder owner;
            public SimpleFilletFeatureData2 data;
            internal object CreateDefinition()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateDefinition(((int)swFeatureNameID_e.swFmFillet));
            }
            internal bool InitializeConstantRadius()
            {
                return ((ISimpleFilletFeatureData2)data).Initialize(((int)swSimpleFilletType_e.swConstRadiusFillet));
            }
            internal Feature CreateFeature()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateFeature(((object)data));
            }
        }

        private sealed class HoleTemplateClosure
        {
            public Dictionary<string, Driver> drivers;
            public SwFeatureBuilder owner;
            public HashSet<string> priorTargets;
            /// <summary>
            /// Short-circuit keeps the drivers lookup to angle mappings; for those, a role missing
            /// from drivers makes the indexer throw KeyNotFoundException instead of returning
            /// false.
            /// </summary>
            internal bool IsLiveAngle(NativeHoleTemplateDimension mapping)
            {
                return ((mapping.Quantity == "angle") && (drivers[mapping.Role].IsLive));
            }
            internal bool IsLocal(int i)
            {
                // An equation counts as local when the equation manager does not flag row i as a
                // global variable.
                return (!owner._ctx.Eq.get_GlobalVariable(i));
            }
            internal string TargetOf(int i)
            {
                // Returns the trimmed text before the first '='. For example, "\"D1@Sketch1\" = 5"
                // gives "\"D1@Sketch1\"", and a row with no '=' returns the whole trimmed text.
                return (owner._ctx.Eq.get_Equation(i).Split(new[] { '=' })[0].Trim());
            }
            public HoleTemplateClosure()
            {
            }
        }

        private sealed class SeedEquationClosure
        {
            public NativeHoleTemplateDimension mapping;
            public SwFeatureBuilder.HoleTemplateClosure template;
            /// <summary>
            /// True only for a local row whose target was not recorded in priorTargets and whose
            /// text has exactly one '=' with the right side equal to the quoted seed global. For
            /// example, "\"D2\" = \"Seed\"" with SeedGlobal Seed matches, but "\"D2\" = \"Seed\" +
            /// 1" or a row with two '=' signs does not.
            /// </summary>
            internal bool IsNewCopyOf(int i)
            {
                return ((((!template.owner._ctx.Eq.get_GlobalVariable(i)) && (!template.priorTargets.Contains(template.owner._ctx.Eq.get_Equation(i).Split(new[] { '=' })[0].Trim()))) && (((((template.owner._ctx.Eq.get_Equation(i).Split(new[] { '=' })).Length) == 2) && (((template.owner._ctx.Eq.get_Equation(i).Split(new[] { '=' }))[1].Trim()) == ("\"" + this.mapping.SeedGlobal + "\""))))));
            }
        }

        private sealed class HelperGlobalClosure
        {
            public string @global;
            public SwFeatureBuilder.HoleTemplateClosure template;
            internal bool ReferencesGlobal(int i)
            {
                // Searches the text after the first '=' of local rows for the quoted global name.
                // If a row has no '=', IndexOf gives -1 and the whole text is searched.
                return ((!template.owner._ctx.Eq.get_GlobalVariable(i)) && ((template.owner._ctx.Eq.get_Equation(i)).Substring((((template.owner._ctx.Eq.get_Equation(i)).IndexOf('='))) + 1).Contains("\"" + this.@global + "\"")));
            }
            internal bool DefinesGlobal(int i)
            {
                // Matches the global row whose left side is exactly the quoted name; this ordinal
                // comparison is case-sensitive, unlike Collides below.
                return ((template.owner._ctx.Eq.get_GlobalVariable(i)) && (((template.owner._ctx.Eq.get_Equation(i)).Split(new[] { '=' })[0].Trim()) == ("\"" + this.@global + "\"")));
            }
        }

        private sealed class SeedGlobalCollisionClosure
        {
            public string name;
            public string quoted;
            internal bool Collides(string text)
            {
                // Both tests ignore case: a row collides if it defines the same name or if its
                // right side mentions the quoted name anywhere.
                return ((string.Equals(SwInspector.DefinedName(text), name, StringComparison.OrdinalIgnoreCase)) || ((text.Substring((text.IndexOf('=')) + 1).IndexOf(quoted, StringComparison.OrdinalIgnoreCase)) >= 0));
            }
        }

        private sealed class HoleLibraryClosure
        {
            public SwFeatureBuilder owner;
            public BuiltSketch sourceSketch;
            public Vec3 firstPoint;
            public List<Feature> wizards;
            internal void SelectHost()
            {
                owner.SelectNativeWizardHost((sourceSketch), firstPoint, (false), (false));
            }
            /// <summary>
            /// Walks depth-first through sub-features, adding a HoleWzd feature before any wizards
            /// nested under it, so wizards ends up in tree order. It must be given a non-null
            /// feature.
            /// </summary>
            internal void CollectWizards(Feature feature)
            {
                if ((((IFeature)feature).GetTypeName2()) == "HoleWzd")
                {
                    this.wizards.Add(feature);
                }
                for (Feature sub = ((IFeature)feature).GetFirstSubFeature() as Feature; sub != null; sub = ((IFeature)sub).GetNextSubFeature() as Feature)
                    this.CollectWizards(sub);
            }
        }

        /// <summary>
        /// Auto layout lets the runtime reorder fields, which is fine because these structs only
        /// carry managed references inside this class.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct FeatureTreeRollup
        {
            public List<Feature> wizards;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct MathMatrix
        {
            public double[] A;
        }

        private sealed class WeldScopeClosure
        {
            public SwFeatureBuilder owner;
            public ExtrudeDefinition scope;
            public PlanStep step;
            public PlanTolerances tolerances;
            public List<Feature> producers;
            public List<IBody2> preFeature;
            internal List<IBody2> ResolveScopeBodies()
            {
                return owner.ResolveExtrudeScopeBodies((scope), (step), tolerances);
            }
            /// <summary>
            /// A step absent from _featuresByStep and a step mapped to null both raise the same
            /// failure, naming the missing source step.
            /// </summary>
            internal Feature RequireProducer(PlanBodyRef reference)
            {
                Feature producer;
                owner._featuresByStep.TryGetValue((reference.SourceStep), out producer);
                if (producer == null)
                {
                    throw new SwStepFailure(("sw_hole_weldment_scope_producer_missing: step " + (reference.SourceStep)));
                }
                return producer;
            }
            /// <summary>
            /// For each producer, keeps the member solids whose feature list includes that
            /// producer. Exactly one match is required, so zero or several throw with the producer
            /// name and count. Two producers owning the same body add it once, the result follows
            /// producer order, and an empty producers list gives an empty result.
            /// </summary>
            internal List<IBody2> CurrentWeldBodies()
            {
                List<IBody2> all = this.owner.AllMemberSolids();
                List<IBody2> current = new List<IBody2>();
                foreach (Feature producer in this.producers)
                {
                    SwFeatureBuilder.ProducerMatchClosure producerMatch = new SwFeatureBuilder.ProducerMatchClosure();
                    producerMatch.weldScope = this;
                    producerMatch.producer = producer;
                    SwFeatureBuilder.OwnedBodyMatchClosure ownedMatch = new SwFeatureBuilder.OwnedBodyMatchClosure();
                    ownedMatch.producerMatch = producerMatch;
                    ownedMatch.owned = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(all, new Func<IBody2, bool>(ownedMatch.producerMatch.IsOwnedByProducer)));
                    if ((ownedMatch.owned.Count) != 1)
                    {
                        throw new SwStepFailure(("sw_hole_weldment_scope_body_identity_ambiguous: " + (ownedMatch.producerMatch.producer.Name) + " owns " + (ownedMatch.owned.Count) + " solid bodies"));
                    }
                    if (!(System.Linq.Enumerable.Any(current, new Func<IBody2, bool>(ownedMatch.IsSameAsOwned))))
                    {
                        current.Add(ownedMatch.owned[0]);
                    }
                }
                return current;
            }
            /// <summary>
            /// A body counts as created by the feature when it matches no body captured in
            /// preFeature; with an empty preFeature list every body passes.
            /// </summary>
            internal bool IsCreatedByFeature(IBody2 body)
            {
                SwFeatureBuilder.PreFeatureBodyClosure existingMatch = new SwFeatureBuilder.PreFeatureBodyClosure();
                existingMatch.weldScope = this;
                existingMatch.body = body;
                return !(System.Linq.Enumerable.Any(preFeature, new Func<IBody2, bool>(existingMatch.IsSameBody)));
            }
        }

        private sealed class ProducerMatchClosure
        {
            public Feature producer;
            public SwFeatureBuilder.WeldScopeClosure weldScope;
            internal bool IsOwnedByProducer(IBody2 body)
            {
                // SwCom.Objs turns the body's feature array into objects, and any one of them
                // matching the producer under SameWeldObject is enough.
                return System.Linq.Enumerable.Any(SwCom.Objs(body.GetFeatures()), new Func<object, bool>(IsProducer));
            }
            internal bool IsProducer(object feature)
            {
                return this.weldScope.owner.SameWeldObject((feature), (producer));
            }
            public ProducerMatchClosure()
            {
            }
        }

        private sealed class OwnedBodyMatchClosure
        {
            public List<IBody2> owned;
            public SwFeatureBuilder.ProducerMatchClosure producerMatch;
            internal bool IsSameAsOwned(IBody2 held)
            {
                // Compares against owned[0], which CurrentWeldBodies has already checked is the
                // only owned body.
                return (producerMatch.weldScope.owner.SameWeldObject((held), (owned[0])));
            }
            public OwnedBodyMatchClosure()
            {
            }
        }

        private sealed class PreFeatureBodyClosure
        {
            public IBody2 body;
            public SwFeatureBuilder.WeldScopeClosure weldScope;
            internal bool IsSameBody(IBody2 held)
            {
                return (weldScope.owner.SameWeldObject((held), (body)));
            }
            public PreFeatureBodyClosure()
            {
            }
        }
    }

    internal static class NativeDatumTemplate
    {
        internal const string FileName = "DatumSkeleton.v1.sldlfp";
        /// <summary>
        /// Expected SHA-256 of the template file as lowercase hex; compared as text, so case
        /// matters if the computed hash is formatted differently.
        /// </summary>
        internal const string Sha256 = "bc5260220102976da3c45f9a95d17e0b2a944e237acb69210e440ad6ca01c26c";
        internal static readonly string[] Roles = { "origin_x_positive", "origin_x_negative", "origin_y_positive", "origin_y_negative", "origin_z_positive", "origin_z_negative" };

        /// <summary>
        /// Parses the text before the first '.' as the major number with NumberStyles.None, so
        /// signs, spaces and separators fail. For example, "34.1" and "35" pass, "33.9" fails, and
        /// null or an empty string returns false.
        /// </summary>
        internal static bool SupportsRevision(string revision)
        {
            int major;
            return revision != null &&
                int.TryParse(revision.Split('.')[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out major) &&
                major >= 34;
        }
    }

    public sealed partial class SwFeatureBuilder
    {
        private sealed class AdvancedHoleProofClosure
        {
            public string property;
            public string name;
            public string profile;
            public JsonValue.Object source;
            public JsonValue.Object sourceElements;
            public JsonValue.Object proof;
            public JsonValue.Object sourceDimensions;
            /// <summary>
            /// Every check in this class raises this one failure kind, tagged with the property
            /// under test, so callers cannot tell which condition failed.
            /// </summary>
            internal SwStepFailure Unqualified()
            {
                return new SwStepFailure(("sw_advanced_hole_element_causal_proof_unqualified: " + this.property));
            }
            /// <summary>
            /// These helpers throw on a null row, a missing key, the wrong JSON kind, a NaN or
            /// infinite number, or an empty string, rather than returning a default.
            /// </summary>
            internal JsonValue.Object RequireObject(JsonValue.Object row, string key)
            {
                JsonValue value;
                JsonValue.Object found;
                if ((row != null) && (row.TryGet(key, out value)) && ((found = value as JsonValue.Object) != null))
                    return found;
                throw Unqualified();
            }
            internal double RequireNumber(JsonValue.Object row, string key)
            {
                JsonValue value;
                JsonValue.Number number;
                if ((row != null) && (row.TryGet(key, out value)) && ((number = value as JsonValue.Number) != null) && !double.IsNaN(number.Value) && !double.IsInfinity(number.Value))
                    return number.Value;
                throw Unqualified();
            }
            internal string RequireString(JsonValue.Object row, string key)
            {
                JsonValue value;
                JsonValue.String text;
                if ((row != null) && (row.TryGet(key, out value)) && ((text = value as JsonValue.String) != null) && !string.IsNullOrEmpty(text.Value))
                    return text.Value;
                throw Unqualified();
            }
            internal bool IsNamedDimension(JsonValue.Object row)
            {
                return this.RequireString(row, "dimension_name") == this.name;
            }
            /// <summary>
            /// Rebuilds the expected element from a before-feature contract holding the edited
            /// native properties and the near and far elements, and requires it to equal the given
            /// element. A NotSupportedException from that rebuild becomes the same unqualified
            /// failure.
            /// </summary>
            internal void ValidateEdit(JsonValue.Object element, JsonValue.Object elements, JsonValue.Object dimensions, JsonValue.Object positions, string reference, double value, double field)
            {
                JsonValue.Object contract = new JsonValue.Object();
                JsonValue.Object window = new JsonValue.Object();
                window.Add("state", new JsonValue.String("before_feature"));
                window.Add("access_selections", new JsonValue.Bool(true));
                window.Add("near", elements.Get("near"));
                window.Add("far", elements.Get("far"));
                contract.Add("definition_kind", new JsonValue.String("advanced_hole"));
                contract.Add("native_properties", elements.Get("native_properties"));
                contract.Add("native_elements", window);
                try
                {
                    if (!SwFeatureBuilder.EquivalentJson(NativeAdvancedFlatGeometry.Element(contract), element))
                        throw this.Unqualified();
                }
                catch (NotSupportedException)
                {
                    throw this.Unqualified();
                }
                // The edit qualifies only if the profile matches, field agrees with both the
                // element's property and value, and the named dimension equals value. Every other
                // element key and dimension must be unchanged from the source, with equal key
                // counts. Native properties, far and positions must also match the source; near is
                // checked only through the rebuilt contract above.
                if (((this.profile != reference) || (!SwFeatureBuilder.NumbersClose(this.RequireNumber(element, this.property), field)) || (!SwFeatureBuilder.NumbersClose(field, value)) || (!SwFeatureBuilder.NumbersClose(this.RequireNumber(dimensions, this.name), value)) || (element.Items.Count != this.source.Items.Count) || (System.Linq.Enumerable.Any(element.Items, delegate (System.Collections.Generic.KeyValuePair<string, JsonValue> pair) { JsonValue sourceValue; return pair.Key != this.property && (!this.source.TryGet(pair.Key, out sourceValue) || !SwFeatureBuilder.EquivalentJson(pair.Value, sourceValue)); })) || (!SwFeatureBuilder.EquivalentJson((elements.Get("native_properties")), (this.sourceElements.Get("native_properties")))) || (!SwFeatureBuilder.EquivalentJson((elements.Get("far")), (this.sourceElements.Get("far")))) || (!SwFeatureBuilder.EquivalentJson(positions, proof.Get("source_positions"))) || (dimensions.Items.Count != this.sourceDimensions.Items.Count) || (System.Linq.Enumerable.Any(dimensions.Items, delegate (System.Collections.Generic.KeyValuePair<string, JsonValue> pair) { JsonValue previous; return pair.Key != this.name && (!this.sourceDimensions.TryGet(pair.Key, out previous) || !SwFeatureBuilder.EquivalentJson(pair.Value, previous)); }))))
                    throw Unqualified();
            }
        }

        private sealed class ProofDimensionRowClosure
        {
            public KeyValuePair<string, JsonValue> pair;
            public SwFeatureBuilder.AdvancedHoleProofClosure check;
            internal bool Matches(JsonValue.Object row)
            {
                // A row without a dimension_name throws through RequireString instead of simply
                // not matching.
                return check.RequireString(row, "dimension_name") == pair.Key;
            }
        }
    }
}
