namespace ElveVel.Executor.Core
{
    /// <summary>
    /// What a coupling's measured motion says about its built mate: the planned law holds, the
    /// opposite direction holds (the planned reverse must be toggled), the inverted ratio holds
    /// (numerator and denominator must be swapped), or none of them.
    /// </summary>
    public enum CouplingLawOutcome
    {
        Keep,
        TogglePlannedReverse,
        SwapRatio,
        Mismatch,
    }
}
