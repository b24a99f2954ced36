/*
 * Small helpers for SwFixture: predicates on JSON rows and plan steps, conversions from millimetre
 * JSON numbers to metres, a round-trip number formatter, an untimestamped log appender and a
 * builder for Advanced Hole element data. AdvancedElements turns one named control array into
 * native element objects. Each object goes into the caller's created list as soon as it exists.
 */
using ElveVel.Executor.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        private static bool IsHoleWizard(JsonValue.Object row)
        {
            return row.Get("type").AsString() == "HoleWzd";
        }
        private static bool IsExistingDocument(PlanStep step)
        {
            return step.Op == "existing_document";
        }
        private static double Meters(JsonValue.Number v)
        {
            // Divides by 1000, so 12.5 becomes 0.0125; FromMillimeters and AllowZeroMillimeters
            // compute the same value.
            return v.Value / 1000.0;
        }
        private static string Round(double v)
        {
            // Exact binary round trip; no display rounding or tolerance.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }
        private static double FromMillimeters(JsonValue.Number v)
        {
            return v.Value / 1000.0;
        }
        private static double AllowZero(JsonValue.Number v)
        {
            // Returns the number unchanged, with no check on zero or sign.
            return v.Value;
        }
        private static double AllowZeroMillimeters(JsonValue.Number v)
        {
            return v.Value / 1000.0;
        }
        private static bool IsPoint(ISketchPoint p)
        {
            // True only when all three coordinates are within 1e-12 of zero, that is, when the
            // point sits at its sketch origin.
            return Math.Abs(p.X) < 1e-12 && Math.Abs(p.Y) < 1e-12 && Math.Abs(p.Z) < 1e-12;
        }

        private static string Tag(JsonValue item) { return item.AsString(); }
        private static bool IsNativeFlatPattern(Feature f)
        {
            return ((IFeature)f).GetTypeName2() == "FlatPattern";
        }
        private static void Neutralize(string _) { }
        private static bool Usable(Tuple<string, object> carrier)
        {
            // A carrier passes only if its label is neither Feature nor AccessSelectionsOwner and
            // its object is a non-null COM object.
            return carrier.Item1 != "Feature" &&
                carrier.Item1 != "AccessSelectionsOwner" &&
                carrier.Item2 != null &&
                Marshal.IsComObject(carrier.Item2);
        }

        private static void AppendExecutorLog(string output, string message)
        {
            File.AppendAllText(Path.Combine(output, "executor.log"), message + Environment.NewLine);
        }

        private static object[] AdvancedElements(IModelDoc2 doc, JsonValue.Object controls, List<object> created, string name, int orientation)
        {
            JsonValue value;
            // A missing key, a non-array value or more than 16 rows all fail before any native
            // object is created.
            if (!controls.TryGet(name, out value) || !(value is JsonValue.Array rows) || rows.Items.Count > 16)
            {
                throw new SwExportFailure("precondition", "Advanced Hole requires bounded near/far arrays");
            }
            return rows.Items.Select(rawRow =>
                {
                    if (!(rawRow is JsonValue.Object row)) { throw new SwExportFailure("precondition", "Advanced Hole element requires object"); }
                    int type = AdvancedFixtureInt(row.Get("ElementType"));
                    // Element types 0 through 4 are accepted; anything else throws before the
                    // native call.
                    if (type < 0 || type > 4) { throw new SwExportFailure("precondition", "unknown native Advanced Hole element type"); }
                    object data = doc.Extension.CreateAdvancedHoleElementData(type);
                    if (data == null) { throw new SwExportFailure("native_step", "native Advanced Hole element unavailable"); }
                    // Added to created before its properties are set, so a later throw still
                    // leaves the object in the caller's list.
                    created.Add(data);
                    ((IAdvancedHoleElementData)data).Orientation = orientation;
                    // Keys ending in Override sort first, so those properties are set before the
                    // rest; OrderBy is stable, so the other keys keep their relative order.
                    foreach (var prop in row.Items.OrderBy(x => x.Key.EndsWith("Override") ? 0 : 1))
                    {
                        if (prop.Key != "ElementType") { SetAdvancedFixtureProperty(data, type, prop.Key, prop.Value); }
                    }
                    return data;
                }).ToArray();
        }
    }
}
