using System;
using System.Text;

namespace ElveVel.Executor.SolidWorks
{
    public static class BlockingDialogPolicy
    {
        /// <summary>How long without a beat before a dialog may be blamed (SwWatchdog checks it too).</summary>
        public const double StaleSeconds = 20;
        /// <summary>A dialog is killed only after it has stayed up across checks this long.</summary>
        public const double MinimumShownSeconds = 2;
        const int MaxQuoteLength = 240;

        /// <summary>
        /// A dialog can block the pending call when it is shown, enabled (no nested modal over
        /// it), waits for an answer, is no progress window, and was not already up when the last
        /// beat arrived: progress made while it was showing proves it is not the blocker.
        /// </summary>
        public static bool CanBlock(DialogSighting sighting, DateTime lastBeatUtc)
        {
            if (sighting == null) return false;
            return sighting.Visible && sighting.Enabled
                && sighting.HasAnswerControl && !sighting.HasProgressBar
                && sighting.FirstSeenUtc >= lastBeatUtc;
        }

        /// <summary>
        /// The same window has to be the candidate on two checks in a row, shown for at least
        /// MinimumShownSeconds, while no call has progressed for StaleSeconds.
        /// </summary>
        public static bool ShouldKill(double staleSeconds, DateTime nowUtc,
            DialogSighting previous, DialogSighting candidate)
        {
            if (previous == null || candidate == null) return false;
            if (previous.Handle != candidate.Handle) return false;
            if (staleSeconds < StaleSeconds) return false;
            return (nowUtc - candidate.FirstSeenUtc).TotalSeconds >= MinimumShownSeconds;
        }

        /// <summary>Title and text on one line, double quotes turned to single ones, cut to a
        /// bounded length, for use inside a quoted log or report string.</summary>
        public static string Quote(string title, string text)
        {
            string t = (title ?? "").Trim();
            string x = (text ?? "").Trim();
            string joined = t.Length == 0 ? x : x.Length == 0 ? t : t + ": " + x;
            var sb = new StringBuilder(joined.Length);
            bool space = false;
            foreach (char c in joined)
            {
                if (char.IsWhiteSpace(c)) { space = true; continue; }
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c == '"' ? '\'' : c);
            }
            string one = sb.ToString();
            return one.Length <= MaxQuoteLength ? one : one.Substring(0, MaxQuoteLength) + "...";
        }
    }
}
