namespace ElveVel.Executor.Core
{
    /// <summary>Pure skip-set arithmetic for pattern instance exclusion.</summary>
    public static class PatternSkipPolicy
    {
        /// <summary>The AddInstanceToSkipList call sequence for captured skipped
        /// indices: one entry per index, in captured order.</summary>
        public static int[] SolidWorksInstanceNumbers(int[] planSkipped0Based)
        {
            // A fresh array, so the result never aliases the captured one. Values pass through
            // unchanged and in order.
            int[] numbers = new int[planSkipped0Based.Length];
            for (int i = 0; i < numbers.Length; i++)
                numbers[i] = planSkipped0Based[i];
            return numbers;
        }
    }
}
