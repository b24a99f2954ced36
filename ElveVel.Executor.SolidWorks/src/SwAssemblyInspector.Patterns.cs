using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SldWorks = SolidWorks.Interop.sldworks;
using J = ElveVel.Executor.Core.JsonValue;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyInspector
    {
        /// <summary>
        /// One component pattern: name, type, suppression, the features it depends on and, for
        /// local linear and circular patterns, the definition (counts, spacing, direction axes,
        /// seed components and instance transforms). The axes, seeds and transforms are
        /// selections, read while the definition's selections are accessed. Each part is read
        /// through ReadInspectionField, so one unreadable value is recorded on the row while the
        /// rest are still read.
        /// </summary>
        static J.Object ComponentPatternJson(SldWorks.Feature feature, SldWorks.IModelDoc2 doc)
        {
            var o = new J.Object();
            o.Add("name", new J.String(feature.Name));
            o.Add("type", new J.String(feature.GetTypeName2()));
            ReadInspectionField(o, "suppressed", () => new J.Bool(feature.IsSuppressed()));
            ReadInspectionField(o, "parent_features", () => FeatureNames(feature.GetParents()));
            ReadInspectionField(o, "definition", () =>
            {
                object data = feature.GetDefinition();
                var definition = new J.Object();
                if (data is SldWorks.ILocalLinearPatternFeatureData linear)
                {
                    linear.AccessSelections(doc, null);
                    try
                    {
                        definition.Add("kind", new J.String("linear"));
                        definition.Add("d1_total_instances", new J.Number(linear.D1TotalInstances, isInteger: true));
                        // The definition holds metres; the row gives millimetres (0.025 becomes 25).
                        definition.Add("d1_spacing_mm", new J.Number(linear.D1Spacing * 1000.0, isInteger: false, preservePrecision: true));
                        definition.Add("d1_reverse_direction", new J.Bool(linear.D1ReverseDirection));
                        ReadInspectionField(definition, "d1_axis", () => PatternAxisJson(linear.D1Axis));
                        definition.Add("d2_total_instances", new J.Number(linear.D2TotalInstances, isInteger: true));
                        definition.Add("d2_spacing_mm", new J.Number(linear.D2Spacing * 1000.0, isInteger: false, preservePrecision: true));
                        definition.Add("d2_reverse_direction", new J.Bool(linear.D2ReverseDirection));
                        ReadInspectionField(definition, "d2_axis", () => PatternAxisJson(linear.D2Axis));
                        ReadInspectionField(definition, "seed_components", () => SeedComponentNames(linear.SeedComponentArray));
                        // Instances run from 0 to one less than the count of both directions.
                        ReadInspectionField(definition, "transforms", () => PatternTransforms(linear.GetTransform, linear.D1TotalInstances * linear.D2TotalInstances - 1));
                    }
                    finally { linear.ReleaseSelectionAccess(); }
                }
                else if (data is SldWorks.ILocalCircularPatternFeatureData circular)
                {
                    circular.AccessSelections(doc, null);
                    try
                    {
                        definition.Add("kind", new J.String("circular"));
                        definition.Add("total_instances", new J.Number(circular.TotalInstances, isInteger: true));
                        // Circular spacing is an angle and stays in radians.
                        definition.Add("spacing_rad", new J.Number(circular.Spacing, isInteger: false, preservePrecision: true));
                        definition.Add("equal_spacing", new J.Bool(circular.EqualSpacing));
                        definition.Add("reverse_direction", new J.Bool(circular.ReverseDirection));
                        ReadInspectionField(definition, "axis", () => PatternAxisJson(circular.Axis));
                        ReadInspectionField(definition, "seed_components", () => SeedComponentNames(circular.SeedComponentArray));
                        ReadInspectionField(definition, "transforms", () => PatternTransforms(circular.GetTransform, circular.TotalInstances - 1));
                    }
                    finally { circular.ReleaseSelectionAccess(); }
                }
                else
                    throw new NotSupportedException("component pattern definition is not a local linear or circular pattern");
                return definition;
            });
            return o;
        }

        /// <summary>The seed components' names; an entry that is not a component is refused.</summary>
        static J.Array SeedComponentNames(object seeds)
        {
            var names = new J.Array();
            foreach (object seed in SwCom.Objs(seeds))
            {
                if (!(seed is SldWorks.IComponent2 component))
                    throw new InvalidCastException("component pattern seed is not a component");
                names.Add(new J.String(component.Name2));
            }
            return names;
        }
    }
}
