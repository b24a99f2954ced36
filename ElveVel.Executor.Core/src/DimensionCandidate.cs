namespace ElveVel.Executor.Core
{
    // A dimension candidate discovered on a feature: its full name and its
    // system-unit value.
    public sealed class DimensionCandidate
    {
        public string FullName;
        /// <summary>
        /// Unset fields stay null and 0; nothing here validates them.
        /// </summary>
        public double SystemValue;
    }
}
