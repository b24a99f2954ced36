using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;

// JournalCohort partial file "decisions": the active-cohort blocker, the pure
// decision predicates (NamesJournal, the restore/finalize decisions) plus the
// fail-closed refusal prose they share.
namespace ElveVel.Executor.Core
{
    public static partial class JournalCohort
    {
        /// <summary>The blocker while cohort.json's owner or any recorded row's
        /// process is live or cannot be proven dead; null when none blocks.
        /// Unknown is treated as running.</summary>
        public static string ActiveCohortBlocker(
            CohortBaseline baseline, IReadOnlyList<CohortMemberRow> rows,
            Func<CohortIdentity, CohortLiveness> probe)
        {
            // The owner is probed first and the first blocker found is returned, so the message
            // names one process only.
            string blocker = LivenessBlocker("owner", baseline.Owner, probe);
            if (blocker != null)
            {
                return blocker;
            }

            foreach (CohortMemberRow row in rows)
            {
                // With an empty row list, the owner is the only process checked.
                blocker = LivenessBlocker(row.Kind == "sw" ? "SolidWorks" : "member", row.Identity, probe);
                if (blocker != null)
                {
                    return blocker;
                }
            }

            return null;
        }

        private static string LivenessBlocker(
            string role, CohortIdentity identity, Func<CohortIdentity, CohortLiveness> probe)
        {
            CohortLiveness liveness;
            try
            {
                // A probe that throws becomes a blocker, so a failed probe blocks rather than
                // letting a reset through.
                liveness = probe(identity);
            }
            catch (Exception error)
            {
                return "the " + role + " identity (" + identity.Describe() + ") could not be probed: " +
                    error.Message;
            }

            // Only AliveExitCode and Unknown block. Every other liveness value is taken as proof
            // that the process is gone.
            if (liveness == CohortLiveness.AliveExitCode)
            {
                return "the cohort's " + role + " process (" + identity.Describe() + ") is still running";
            }

            if (liveness == CohortLiveness.Unknown)
            {
                return "the cohort's " + role + " process (" + identity.Describe() +
                    ") could not be proven dead (access denied counts as alive)";
            }

            return null;
        }

        /// <summary>True when the trimmed setting ends with the journal leaf,
        /// ignoring case.</summary>
        public static bool NamesJournal(string current, string journalLeaf)
        {
            return current != null && journalLeaf != null &&
                current.Trim().EndsWith(journalLeaf, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A single member's decision: restore its own journal,
        /// leave another member's in place, or refuse an unrecognized
        /// value.</summary>
        public static RestoreAction RestoreDecision(
            string current, string original, string myJournalLeaf,
            IReadOnlyList<string> memberJournalLeafs)
        {
            // Checked first, so a value equal to the original is never classed as a journal, even
            // if it ends with a leaf. This comparison is ordinal, unlike the case-insensitive leaf
            // match.
            if (string.Equals(current ?? "", original ?? "", StringComparison.Ordinal))
            {
                return RestoreAction.AlreadyOriginal;
            }

            // This member's own leaf is tried before the other members' leaves.
            if (myJournalLeaf != null && NamesJournal(current, myJournalLeaf))
            {
                return RestoreAction.RestoreOriginal;
            }

            foreach (string leaf in memberJournalLeafs)
            {
                if (NamesJournal(current, leaf))
                {
                    return RestoreAction.LeaveForMember;
                }
            }

            // Anything else counts as an outside edit, and the setting is left untouched.
            return RestoreAction.RefuseUnrecognized;
        }

        /// <param name="blocker">The blocker from ActiveCohortBlocker;
        /// a non-null blocker forces Refuse.</param>
        public static FinalizeAction FinalizeDecision(
            string current, string currentKind, string original, string originalKind,
            IReadOnlyList<string> memberJournalLeafs, string blocker)
        {
            // Checked before the value, so a live or unprovable cohort process always refuses,
            // even when the setting is already the original.
            if (blocker != null)
            {
                return FinalizeAction.Refuse;
            }

            if (string.Equals(current ?? "", original ?? "", StringComparison.Ordinal))
            {
                // Getting the SAME path back only verifies when the REGISTRY
                // KIND also survived; otherwise the value lives in the wrong
                // scope.
                if (!string.Equals(currentKind ?? "", originalKind ?? "", StringComparison.Ordinal))
                {
                    return FinalizeAction.Refuse;
                }

                return FinalizeAction.VerifyThenFinalize;
            }

            foreach (string leaf in memberJournalLeafs)
            {
                // The setting still names a member's private journal: restore
                // the original, then finalize.
                if (NamesJournal(current, leaf))
                {
                    return FinalizeAction.RestoreThenFinalize;
                }
            }

            return FinalizeAction.Refuse;
        }

        /// <summary>The diagnostic for a refusing finalization: the
        /// active-cohort blocker when one exists, otherwise the outside-edit
        /// refusal.</summary>
        public static string FinalizeRefusal(
            string current, string currentKind, string original, string originalKind, string blocker)
        {
            if (blocker == null)
            {
                // Null kinds print as "?". The current and original values are quoted exactly as
                // given.
                return "the SolidWorks journal setting is \"" + current + "\" (kind " + (currentKind ?? "?") +
                    "), which is neither the cohort's original (\"" + original + "\", kind " +
                    (originalKind ?? "?") +
                    ") nor any recorded member's private journal; refusing so the evidence is retained";
            }

            return blocker;
        }

        /// <summary>
        /// The refusal reported when an outstanding preference snapshot exists
        /// under the capture-only policy.
        /// </summary>
        public static string CaptureOnlySnapshotRefusal(string snapshotPath)
        {
            return "an outstanding SolidWorks preference snapshot from an interrupted serial session " +
                "exists at " + snapshotPath + "; the capture-only policy performs no preference writes " +
                "and must not inherit unattended settings, so run one normal serial operation first and " +
                "retry the pilot after it restores the operator's options";
        }
    }
}
