namespace ElveVel.Executor.Core
{
    // Shared coordination state for several processes that flip the one
    // SolidWorks journal-directory preference. The baseline record holds the
    // original value and its registry kind together with the owner identity.
    // The intent record binds a runner to a cohort key digest and a job. Member
    // rows name each member's private journal directory.
    //
    // Identities are (pid, creation filetime) pairs, so a recycled pid never
    // matches an older record. The decision predicates here are pure: they take
    // the parsed records and a liveness probe and never touch the preference
    // themselves.
    //
    // Split across the partial files: record shapes and JSON conversions in
    // JournalCohort.Records.cs, decisions and refusal prose in
    // JournalCohort.Decisions.cs.
    public static partial class JournalCohort
    {
        /// <summary>What a finalization does with the current journal setting.</summary>
        public enum FinalizeAction
        {
            /// <summary>
            /// Restore the baseline's original value, then finalize. Chosen only when the setting
            /// still names a recorded member's private journal.
            /// </summary>
            RestoreThenFinalize,
            VerifyThenFinalize,
            /// <summary>
            /// Leave the setting as found. This covers a live or unprovable cohort process, an
            /// unrecognized value, or a matching value whose registry kind differs.
            /// </summary>
            Refuse,
            Restore = RestoreThenFinalize
        }

        /// <summary>What a single member does with the current journal setting.</summary>
        public enum RestoreAction
        {
            RestoreOriginal,
            AlreadyOriginal,
            /// <summary>
            /// Another member's private journal is still in place, and that member restores it.
            /// </summary>
            LeaveForMember,
            RefuseUnrecognized,
            Restore = RestoreOriginal,
            NoChange = AlreadyOriginal,
            LeaveBehind = LeaveForMember
        }
    }
}
