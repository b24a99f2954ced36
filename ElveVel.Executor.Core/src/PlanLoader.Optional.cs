using System;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
        /// <summary>Absent or null yields null; otherwise a non-empty string of at most MaxString characters.</summary>
        private static string LoadStr(JsonValue.Object o, string key, string where) => LoadOptStr(o, key, where, PlanVocabulary.MaxString);

        private static string LoadOptStr(JsonValue.Object o, string key, string where) => LoadOptStr(o, key, where, PlanVocabulary.MaxString);

        /// <summary>Absent or null yields null, so an unset flag stays distinct from false.</summary>
        private static bool? LoadOptBool(JsonValue.Object o, string key, string where) =>
            o.TryGet(key, out var v) && !v.IsNull() ? LoadBool(o, key, where) : (bool?)null;

        /// <summary>Absent or null yields null; otherwise the key is loaded as a driver.</summary>
        private static Driver LoadOptVal(JsonValue.Object o, string key, string where) =>
            o.TryGet(key, out var v) && !v.IsNull() ? LoadDriver(v, where + "." + key) : null;

        private static bool NativeFinite(Vec3 v) =>
            !double.IsNaN(v.X) && !double.IsInfinity(v.X) && !double.IsNaN(v.Y) && !double.IsInfinity(v.Y) && !double.IsNaN(v.Z) && !double.IsInfinity(v.Z);

        /// <summary>Whether two vectors lie within tolerance of each other.</summary>
        private static bool NativeSame(Vec3 a, Vec3 b, double tolerance) => (a - b).Length <= tolerance;

        /// <summary>The unit vector along v; a zero vector has no direction and is refused.</summary>
        private static Vec3 NativeUnit(Vec3 v)
        {
            double length = v.Length;
            if (!(length > 0)) throw new PlanSchemaError("native frame axis has no direction");
            return (1.0 / length) * v;
        }
    }
}
