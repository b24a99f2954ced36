using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        // The quoted name on the left of an equation: "\"Len\" = 0.02" gives Len.
        static string LeftName(string equation) => ExactNameFromEquation(equation);

        // The dimension a direct consumer equation drives, as IModelDoc2.Parameter takes it:
        // "\"D1@Sketch1\" = \"helper\"" gives D1@Sketch1.
        static string LengthExpression(string equation) => ExactNameFromEquation(equation);

        static JsonValue.Number Num(int value) => new JsonValue.Number(value, true);
        static JsonValue.Number NumberOf(int value) => new JsonValue.Number(value, true);
        static JsonValue.Number NumberOf(double value) => new JsonValue.Number(value, false, true);
        static JsonValue.Number JsonNumber(int value) => new JsonValue.Number(value, true);
        static JsonValue.Number JsonNumber(double value) => new JsonValue.Number(value, false, true);
        static JsonValue.Number JsonMetric(long value) => new JsonValue.Number(value, true);
        static JsonValue.Number JsonMetric(double value) => new JsonValue.Number(value, false, true);
        static JsonValue.Number JsonSi(double value) => new JsonValue.Number(value, false, true);
        // Elapsed milliseconds of a carrier stage.
        static JsonValue ElapsedMilliseconds(double milliseconds) => new JsonValue.Number(milliseconds, false, true);

        // An optional text as JSON: null stays JSON null.
        static JsonValue Snapshot(string text) => text == null ? (JsonValue)new JsonValue.Null() : new JsonValue.String(text);

        /// <summary>
        /// Reads a named property through late binding and returns it as text, or null when the
        /// object has no such readable property.
        /// </summary>
        static string TryPropertyString(object value, string name) =>
            SwLateBound.TryGet(value, name, out object read, out _) && read != null ? Convert.ToString(read, CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// The live identity and state of the coordinate-matrix variant: the owned locating point
        /// and its sketch, the driven dimension, the equations and, when asked, the bodies.
        /// </summary>
        static JsonValue.Object MinimalState(ISldWorks sw, IModelDoc2 doc, IEquationMgr eq, int[] consumers,
            IDimension dimension, byte[] pointReference, byte[] sketchReference, string pointId, bool includeMeasure)
        {
            var context = new MatrixEvidenceContext { sw = sw, log = Console.Error.WriteLine };
            var scope = new MatrixEquationScope
            {
                eq = eq, doc = doc, pointReference = pointReference, sketchReference = sketchReference,
                pointId = pointId, dimension = dimension, context = context,
            };
            return new MatrixLiveIdentity { consumers = consumers, scope = scope }.Capture(includeMeasure);
        }

        /// <summary>
        /// Records every equation of the document as the evaluator left it: text, value (also as
        /// round-trip text), global flag and disabled flag. The manager is fetched again from the
        /// document, so a record after a reopen reads the reopened equations.
        /// </summary>
        static void ProbeEquationRecord(IModelDoc2 doc, IEquationMgr manager, JsonValue.Object result, string label)
        {
            IEquationMgr current = doc.GetEquationMgr() ?? manager;
            bool[] disabled = SwEquationStates.ReadDisabled(current);
            var rows = new JsonValue.Array();
            for (int i = 0; i < current.GetCount(); i++)
            {
                var row = new JsonValue.Object();
                rows.Add(row);
                row.Add("index", Num(i));
                row.Add("equation", new JsonValue.String(current.get_Equation(i)));
                try
                {
                    double value = current.get_Value(i);
                    row.Add("value", NumberOf(value));
                    row.Add("value_roundtrip", new JsonValue.String(Round(value)));
                    row.Add("global", new JsonValue.Bool(current.get_GlobalVariable(i)));
                    row.Add("disabled", new JsonValue.Bool(disabled[i]));
                }
                catch (COMException error)
                {
                    row.Add("hresult", new JsonValue.String(error.ErrorCode.ToString("X8", CultureInfo.InvariantCulture)));
                }
            }
            var record = new JsonValue.Object();
            record.Add("equations", rows);
            record.Add("whats_wrong_count", Num(doc.Extension.GetWhatsWrongCount()));
            result.Add(label, record);
        }

        // Removes a probe's output tree, owned copies included; a missing tree is left alone.
        static void DeleteProbeTree(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }
}
