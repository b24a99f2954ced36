using System;
using System.Globalization;

namespace ElveVel.Executor.SolidWorks
{
    public sealed class WatchdogKill
    {
        public const string HungKind = "solidworks_hung";
        public const string DialogKind = "solidworks_dialog";

        /// <summary>The error kind every failure after this kill is reported under.</summary>
        public string ErrorKind { get; private set; }
        /// <summary>What the watchdog saw, in one sentence.</summary>
        public string Detail { get; private set; }
        /// <summary>Window and process evidence for the log, or null.</summary>
        public string Diagnostic { get; private set; }

        WatchdogKill(string errorKind, string detail, string diagnostic)
        {
            ErrorKind = errorKind;
            Detail = detail;
            Diagnostic = diagnostic;
        }

        /// <summary>No call made progress within the stale limit and no dialog explained it.</summary>
        public static WatchdogKill Hung(int staleSeconds, string lastCall)
        {
            return new WatchdogKill(HungKind,
                "SolidWorks made no progress for " + staleSeconds.ToString(CultureInfo.InvariantCulture) +
                " s during \"" + (lastCall ?? "none") + "\"",
                null);
        }

        /// <summary>A dialog that waits for an answer stalled the pending call.</summary>
        public static WatchdogKill Dialog(DialogSighting dialog, double staleSeconds, string lastCall, int pid)
        {
            string quoted = BlockingDialogPolicy.Quote(dialog.Title, dialog.Text);
            return new WatchdogKill(DialogKind,
                "SolidWorks showed the dialog \"" + quoted + "\" while \"" + (lastCall ?? "none") +
                "\" made no progress for " + staleSeconds.ToString("0", CultureInfo.InvariantCulture) + " s",
                "window 0x" + dialog.Handle.ToString("X") + " class " + (dialog.ClassName ?? "") +
                " of pid " + pid.ToString(CultureInfo.InvariantCulture) + " first seen " +
                dialog.FirstSeenUtc.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The detail a failure is reported with once this kill has landed: the kill's own
        /// account, then what the executor itself failed with afterwards, when anything.
        /// </summary>
        public string ReportDetail(string causeDetail)
        {
            string report = Detail + (Diagnostic == null ? "" : " (" + Diagnostic + ")") +
                "; the watchdog killed SolidWorks";
            return string.IsNullOrEmpty(causeDetail) ? report : report + "; the executor then failed with " + causeDetail;
        }
    }
}
