using System;

namespace ElveVel.Executor.Core
{
    /// <summary>One capture progress report: the phase (inspect, part, ...), the position in it
    /// and the document's name when known.</summary>
    public sealed class NativeCaptureProgress
    {
        public string Phase;
        public int Index;
        public int Total;
        public string Name;
    }

    /// <summary>A document and the configuration it is referenced in (null for none).</summary>
    public sealed class NativeCapturePart
    {
        public string DocumentPath;
        public string Configuration;
    }

    /// <summary>One part pair's capture outcome, a row of the capture manifest: its output
    /// directory under the capture, the pair, and on failure the error kind and detail.</summary>
    public sealed class NativeCapturePartResult
    {
        public string Dir;
        public string DocumentPath;
        public string Configuration;
        public bool Ok;
        public string ErrorKind;
        public string ErrorDetail;
    }

    /// <summary>A native capture refusal with its stable error kind.</summary>
    public sealed class NativeCaptureFailure : Exception
    {
        public readonly string ErrorKind;

        public NativeCaptureFailure(string errorKind, string message) : base(message)
        {
            ErrorKind = errorKind;
        }
    }
}
