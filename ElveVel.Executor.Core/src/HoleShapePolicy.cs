namespace ElveVel.Executor.Core
{
    using System;
    using System.Globalization;

    // Hole-shape policy decisions pinned independently of SolidWorks.
    public static class HoleShapePolicy
    {
        // A blind counterbore whose counterbore depth covers the entire hole
        // depth leaves no bore below it: such a hole is built as a plain
        // flat-bottomed clearance hole of the counterbore diameter, and the
        // note records why. Returns the definition unchanged when no
        // normalization applies.
        public static HoleDefinition Normalize(HoleDefinition def, out string note)
        {
            note = null;
            // Anything that is not a fully specified blind counterbore is passed through
            // untouched, with a null note.
            if (def == null || def.Variant != "counterbore"
                || def.End == null || def.End.Kind != "blind"
                || def.End.Depth == null || def.CounterboreDepth == null
                || def.CounterboreDiameter == null)
            {
                return def;
            }
            double depth = def.End.Depth.Value;
            double reliefDepth = def.CounterboreDepth.Value;
            // Within eps, an equal depth counts as covering. Example: depth 10 with counterbore
            // depth 9.9999995 is normalized.
            if (reliefDepth < depth - eps)
            {
                return def; // genuine stepped counterbore
            }
            note = "counterbore depth " + Fmt(reliefDepth)
                + " mm covers the whole hole depth " + Fmt(depth)
                + " mm, so no bore lies below it: built as a plain flat-bottomed"
                + " hole of the counterbore diameter "
                + Fmt(def.CounterboreDiameter.Value)
                + " mm (the bore diameter " + Fmt(def.Diameter.Value)
                + " mm shapes nothing, and its driver is not represented)";
            // A new definition is built from positions, diameter and end only; thread, countersink
            // and every other field of the original are not carried over. The depth becomes the
            // counterbore depth, which may exceed the declared hole depth.
            return new HoleDefinition
            {
                Positions = def.Positions,
                Variant = "clearance",
                Diameter = def.CounterboreDiameter,
                End = new ExtrudeEnd { Kind = "blind", Depth = def.CounterboreDepth },
                BottomShape = "flat",
            };
        }

        private const double eps = 1e-6;

        // True when the definition is a blind 90-degree countersink wider
        // than its bore whose mouth band — half the diameter difference over
        // the tangent of half the angle — reaches at least the declared
        // depth; setbackMm is then that half diameter difference.
        public static bool IsMouthChamfer(HoleDefinition def, out double setbackMm)
        {
            setbackMm = 0.0;
            if (def == null || def.Variant != "countersink"
                || def.End == null || def.End.Kind != "blind"
                || def.End.Depth == null || def.CountersinkDiameter == null
                || def.CountersinkAngle == null || def.Diameter == null)
            {
                return false;
            }
            double bore = def.Diameter.Value;
            double rim = def.CountersinkDiameter.Value;
            double angle = def.CountersinkAngle.Value;
            // Only 90-degree countersinks qualify, within eps.
            if (Math.Abs(angle - 90.0) > eps)
            {
                return false;
            }
            if (!(rim > bore))
            {
                return false;
            }
            // Example: bore 6 and rim 10 give a setback of 2. With tan 45° = 1 the band is 2, so
            // any depth up to 2 counts as a mouth chamfer.
            double setback = (rim - bore) / 2.0;
            double tangent = Math.Tan(angle * Math.PI / (2.0 * 180.0));
            if (setback / tangent < def.End.Depth.Value - eps)
            {
                return false;
            }
            setbackMm = setback;
            return true;
        }

        private static string Fmt(double v)
        {
            // Up to six decimals, trailing zeros dropped, invariant culture, so notes never use a
            // locale decimal comma.
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
