/*
 * Holds the shared state for the matrix equation evidence: a context with the output folder, the
 * helper global-variable name, the SolidWorks application and a log callback, and a scope that
 * pairs an equation manager and document with saved persistent references, a point identifier and
 * a dimension. The scope sorts equations by index. Helper rows are globals whose left-hand name
 * matches the helper. Consumer rows are non-global equations whose right side is exactly the
 * quoted helper name.
 */
using ElveVel.Executor.Core;
using System;
using System.IO;
using sw = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        private sealed class MatrixEvidenceContext
        {
            public string output;
            public string helperName;
            public sw.ISldWorks sw;
            public Action<string> log;

            internal void Log(string text)
            {
                File.AppendAllText(Path.Combine(output, "executor.log"), text + Environment.NewLine);
            }
        }

        private sealed class MatrixEquationScope
        {
            public sw.IEquationMgr eq;
            public sw.IModelDoc2 doc;
            public byte[] pointReference;
            public byte[] sketchReference;
            public string pointId;
            public sw.IDimension dimension;
            public MatrixEvidenceContext context;

            internal bool IsHelper(int i)
            {
                return eq.get_GlobalVariable(i) && LeftName(eq.get_Equation(i)) == context.helperName;
            }

            internal bool IsConsumer(int i)
            {
                // Takes the trimmed text after the first '=', so with helper name h the row
                // "D1@Sketch1" = "h" matches; a row with no '=' gives IndexOf -1, so the whole
                // text is compared.
                return !eq.get_GlobalVariable(i) && eq.get_Equation(i).Substring(eq.get_Equation(i).IndexOf('=') + 1).Trim() == "\"" + context.helperName + "\"";
            }
        }
    }
}
