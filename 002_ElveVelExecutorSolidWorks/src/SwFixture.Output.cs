// The output folder of the 3D Wizard discovery probe (swFixture-m.cs): its executor log and its
// JSON evidence files.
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
