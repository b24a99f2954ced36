namespace ElveVel.Executor.SolidWorks
{
    public enum SwSessionPolicy
    {
        /// <summary>A build session: the process journal is isolated for startup, the unattended
        /// preferences are installed and restored, and a startup crash is relaunched once.</summary>
        FullExport,
        /// <summary>A cohort member that only captures: it joins the journal cohort, leaves the
        /// preferences alone and admits the application's STEP options before any work.</summary>
        CaptureOnly,
        /// <summary>The capture-parallel pilot member, started as a capture-only cohort member.</summary>
        CohortPilot = CaptureOnly,
    }
}
