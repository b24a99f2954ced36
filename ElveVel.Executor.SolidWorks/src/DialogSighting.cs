using System;

namespace ElveVel.Executor.SolidWorks
{
    public sealed class DialogSighting
    {
        public long Handle;
        public string ClassName;
        public bool Visible;
        public bool Enabled;
        /// <summary>The first watchdog poll that saw this window handle.</summary>
        public DateTime FirstSeenUtc;
        /// <summary>A progress bar marks SolidWorks at work, not waiting for an answer.</summary>
        public bool HasProgressBar;
        /// <summary>A visible push button or a DirectUI surface the user could answer with.</summary>
        public bool HasAnswerControl;
        public string Title;
        public string Text;
    }
}
