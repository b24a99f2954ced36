/*
 * Wraps one output destination so log lines and named JSON values go to the shared executor log
 * and probe writers keyed by it.
 */
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        sealed class Output
        {
            public string output;

            internal void Log(string text)
            {
                AppendExecutorLog(output, text);
            }

            internal void Write(string name, JsonValue value)
            {
                SimpleProbeWrite(output, name, value);
            }
        }
    }
}
