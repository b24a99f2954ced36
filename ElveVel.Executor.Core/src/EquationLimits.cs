using System.Globalization;

namespace ElveVel.Executor.Core
{
    public static class EquationLimits
    {
        public static string RefusalNote(string role, int equationLength)
        {
            string length = equationLength.ToString(CultureInfo.InvariantCulture);
            return equationLength > PlanVocabulary.MaxEquation
                ? "equation binding refused for " + role + ": the equation is " + length + " characters, over the "
                    + PlanVocabulary.MaxEquation.ToString(CultureInfo.InvariantCulture) + "-character limit; recorded numeric_only"
                : "equation binding refused for " + role + " (" + length + "-character equation); recorded numeric_only";
        }
    }
}
