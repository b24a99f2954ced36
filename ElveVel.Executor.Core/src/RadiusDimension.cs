namespace ElveVel.Executor.Core
{
    using System;

    // Measured radius-versus-diameter disambiguation, host-independent: the
    // measured value is accepted when it matches the expected radius, or,
    // for full circles, twice the expected radius (a diameter report).
    public static class RadiusDimension
    {
        private const double Relative = 1e-4;

        public sealed class MatchResult
        {
            public bool Accepted;

            // True when the accepted candidate is the whole-circle diameter.
            public bool IsDiameter;
        }

        public static MatchResult Match(double expectedMeters, double measuredMeters, bool targetIsFullCircle)
        {
            MatchResult result = new MatchResult();
            // The radius is tested first, so a value matching both reads as a radius.
            if (Within(measuredMeters, expectedMeters))
            {
                result.Accepted = true;
                return result;
            }
            if (targetIsFullCircle && Within(measuredMeters, 2.0 * expectedMeters))
            {
                result.Accepted = true;
                result.IsDiameter = true;
                return result;
            }
            return result;
        }

        // The diameter equation doubling the radius equation text.
        public static string DiameterEquation(string radiusEquationText)
        {
            // Null in gives null out; the parentheses keep operator precedence of the radius text
            // intact.
            return radiusEquationText == null ? null
                : "((" + radiusEquationText + ") * 2.0)";
        }

        // Relative match with an absolute floor of 1e-7.
        private static bool Within(double measured, double expected)
        {
            // Example: expected 0.005 m allows 5e-7. Below 1 mm expected, the 1e-7 floor
            // dominates.
            return Math.Abs(measured - expected) <= Math.Max(1e-7, Relative * Math.Abs(expected));
        }
    }
}
