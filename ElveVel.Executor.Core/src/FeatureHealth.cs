namespace ElveVel.Executor.Core
{
    // Feature health classification from a feature error-status code and the
    // companion warning flag: a code flagged as a warning is not fatal.
    public static class FeatureHealth
    {
        // True for a fatal error code: nonzero and not purely a warning.
        public static bool IsFatal(int err, bool isWarn)
        {
            // Zero means no error. Example: IsFatal(5, true) is false, IsFatal(5, false) is true.
            return err != 0 && !isWarn;
        }
    }
}
