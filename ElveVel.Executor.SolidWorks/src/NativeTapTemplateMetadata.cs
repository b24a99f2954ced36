/*
 * Checks, after a rebuild, that each native Tap wizard hole in a model still carries the metadata
 * its build plan asked for, and serializes part of that metadata for later inspection. Verify
 * finds the one stamped HoleWzd feature for each applicable plan step, checks the custom-fastener
 * major diameter and catalog, then calls VerifyFeature. VerifyFeature checks the wizard parent's
 * fields, matches its sketch-point count to its CosmeticThread children, and checks the profile
 * and thread-depth dimensions against their drivers and equations. It then compares every child's
 * catalog, diameter, extent, configuration, callout and selections. Children are keyed by base64
 * persist reference in ordinal order, so the "first" child is reproducible, and COM definition
 * objects are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks {
/// <summary>Validates the generated SolidWorks metadata of a native Tap parent and its cosmetic child.</summary>
internal static class NativeTapTemplateMetadata {
    /// <summary>
    /// Codes compared against wizard and cosmetic-thread fields. The same number can carry
    /// different meanings on different properties: WizardThroughAllEnd and CosmeticThreadEachHole
    /// are both 1, while the cosmetic through-all end is 2, so always use the constant that matches
    /// the property being read.
    /// </summary>
    private const int CustomFastenerType = 43;
    private const int MetricTapFastenerType = 42;
    private const int NoFastenerType = -1;
    private const int NoThreadStandard = -2;
    private const int AnsiMetricStandard = 1;
    private const int CounterboreHoleType = 48;
    private const int TapHoleType = 46;
    private const int WizardBlindEnd = 0;
    private const int WizardThroughAllEnd = 1;
    private const int CosmeticThreadEachHole = 1;
    private const int CosmeticBlindEnd = 0;
    private const int CosmeticThroughAllEnd = 2;
    private const int ApplyThreadBlind = 0;
    private const int ApplyThreadThroughAll = 2;
    private const int MajorDiameterType = 2;
    private const int LinearDimensionParam = 0;
    private const int AngularDimensionParam = 1;
    private const int LinearDisplayDimension = 2;
    private const int AngularDisplayDimension = 3;
    private const int PersistReferenceOk = 0;
    private const int SamePersistentId = 1;
    /// <summary>
    /// Expected thread class when the definition gives none and its fastener is not the custom
    /// type.
    /// </summary>
    private const string DefaultThreadClass = "1B";
    /// <summary>
    /// Fallback drill angle when the drivers have no DrillAngle entry; it is compared in radians,
    /// 118 * π / 180 ≈ 2.0595.
    /// </summary>
    private const double StandardTapDrillAngleDegrees = 118.0;
    /// <summary>
    /// Keys of the driver dictionary that NativeTapTemplateContract.TryGetDrivers fills.
    /// </summary>
    private const string ThruTapDrillDiameterDriver = "ThruTapDrillDiameter";
    private const string ThreadDepthDriver = "ThreadDepth";
    private const string TapDrillDepthDriver = "TapDrillDepth";
    private const string TapDrillDiameterDriver = "TapDrillDiameter";
    private const string DrillAngleDriver = "DrillAngle";

    /// <summary>
    /// Both overloads share one failure code; the detail, when given, follows a colon so callers
    /// can match on the prefix.
    /// </summary>
    private static SwStepFailure Invalid() => new SwStepFailure("sw_hole_template_metadata_mismatch");
    private static SwStepFailure Invalid(string detail) => new SwStepFailure("sw_hole_template_metadata_mismatch: " + detail);
    /// <summary>
    /// Round-trip "R" formatting with the invariant culture keeps values such as 0.0125 identical
    /// in the message whatever the machine locale.
    /// </summary>
    private static SwStepFailure RoleValueInvalid(string role, string site, double actual, double expected) => new SwStepFailure("sw_hole_template_" + role + "_equation_mismatch: site=" + site + "; actual_si=" + actual.ToString("R", CultureInfo.InvariantCulture) + "; expected_si=" + expected.ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// Absolute tolerance of 1e-9 in SI units (metres or radians): 0.0125 against 0.0125000005
    /// passes. A NaN or infinite value on either side always fails, so Near(x, x) works as a
    /// finiteness test.
    /// </summary>
    private static bool Near(double actual, double expected) =>
        !double.IsNaN(actual) && !double.IsInfinity(actual) && !double.IsNaN(expected) && !double.IsInfinity(expected) && Math.Abs(actual - expected) <= 0.000000001d;
    /// <summary>
    /// Worked cases: an empty class with the custom fastener type expects "", an empty class with
    /// any other type expects "1B", and a non-empty class is expected verbatim.
    /// </summary>
    private static string ExpectedThreadClass(SwWizardHoleDefinition definition) =>
        string.IsNullOrEmpty(definition.ThreadClass) ? (definition.Catalog.FastenerType == CustomFastenerType ? "" : DefaultThreadClass) : definition.ThreadClass;
    /// <summary>
    /// Custom-fastener children must carry NoThreadStandard and empty type and size. Other children
    /// must mirror the catalog standard and size and the parent wizard's FastenerType string.
    /// </summary>
    private static bool ChildCatalogMatches(ICosmeticThreadFeatureData data, SwWizardHoleDefinition definition, string parentType) =>
        definition.Catalog.FastenerType == CustomFastenerType
            ? data.Standard == NoThreadStandard && data.StandardType == "" && data.Size == ""
            : data.Standard == definition.Catalog.Standard && data.StandardType == parentType && data.Size == definition.Catalog.Size;
    /// <summary>
    /// Through threads need the through-all end and apply codes and ignore depth. Blind threads
    /// need a depth driver whose millimetre value over 1000 matches BlindDepth, so 12 mm must read
    /// 0.012.
    /// </summary>
    private static bool ChildExtentMatches(ICosmeticThreadFeatureData data, bool throughThread, Driver depth) =>
        data.EndCondition == (throughThread ? CosmeticThroughAllEnd : CosmeticBlindEnd)
        && data.ApplyThread == (throughThread ? ApplyThreadThroughAll : ApplyThreadBlind)
        && (throughThread || depth != null && Near(data.BlindDepth, depth.Value / 1000.0));
    /// <summary>
    /// The base64 persist reference is the string identity used for dictionary keys and owner
    /// comparisons; a missing or empty reference fails the whole check instead of producing an
    /// ambiguous key.
    /// </summary>
    private static string Reference(IModelDoc2 doc, object entity) {
        byte[] raw = doc.Extension.GetPersistReference3(entity) as byte[];
        if (raw == null || raw.Length == 0) throw Invalid();
        return Convert.ToBase64String(raw);
    }
    /// <summary>Enumerates child references and returns only direct cosmetic children.</summary>
    private static SortedDictionary<string, IFeature> Children(IModelDoc2 doc, IFeature parent) {
        // Ordinal sorting makes iteration order, and so children.First(), independent of the order
        // the sub-features were visited in.
        SortedDictionary<string, IFeature> result = new SortedDictionary<string, IFeature>(StringComparer.Ordinal);
        HashSet<string> enumerated = new HashSet<string>(StringComparer.Ordinal);
        for (IFeature child = parent.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature) {
            string key = Reference(doc, child);
            // Every direct sub-feature, cosmetic or not, must have a distinct reference. A repeat
            // means the sibling chain revisited a feature, and the count cap stops the walk after
            // 10000 entries.
            if (!enumerated.Add(key) || enumerated.Count > 10000) throw Invalid();
            if (child.GetTypeName2() != "CosmeticThread") continue;
            result.Add(key, child);
        }
        return result;
    }
    /// <summary>Proves the active thread depth controller as an equation, not an editable dimension.</summary>
    private static IDimension Controller(IModelDoc2 doc, IDictionary<string, IFeature> children) {
        // Requires exactly one enabled, non-global equation whose target dimension belongs to a
        // cosmetic child; that dimension is the live thread-depth controller.
        IEquationMgr equations = doc.GetEquationMgr();
        bool[] states;
        // The disabled flags are indexed like the equation manager; if they cannot be read, this
        // is reported as a thread_depth mismatch.
        try { states = SwEquationStates.ReadDisabled(equations); }
        catch (NotSupportedException) { throw RoleInvalid("thread_depth"); }
        List<IDimension> controllers = new List<IDimension>();
        HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < equations.GetCount(); i++) {
            if (equations.GlobalVariable[i]) continue;
            string target = SwDefinitionHash.EquationTarget(equations.Equation[i]); if (target == null) continue;
            IDimension dimension = doc.Parameter(target) as IDimension;
            IFeature owner = dimension == null ? null : dimension.GetFeatureOwner();
            // Equations on dimensions of other features are ignored; only those owned by one of
            // this parent's cosmetic children count.
            if (owner == null || !children.ContainsKey(Reference(doc, owner))) continue;
            // A disabled equation, a non-linear target or a second equation on the same target
            // name (case-insensitive) is rejected outright.
            if (states[i] || dimension.GetType() != LinearDimensionParam || !targets.Add(target))
                throw RoleInvalid("thread_depth");
            // The driven dimension must be that child's single linear depth dimension, not some
            // other linear dimension it owns.
            if (!SameDimension(DepthDimension(doc, owner, null, "thread_depth"), dimension)) throw RoleInvalid("thread_depth");
            controllers.Add(dimension);
        }
        // Example: if two children each have their own depth equation, the count is 2 and the
        // check fails.
        if (controllers.Count != 1) throw RoleInvalid("thread_depth");
        return controllers[0];
    }
    /// <summary>Rejects any equation that drives the inactive depth of a cosmetic child.</summary>
    private static void VerifyNoInactiveThreadDepthEquations(IModelDoc2 doc, IDictionary<string, IFeature> children) {
        // Used for through-all threads, where child blind depth is not in effect. Any non-global
        // equation on any dimension owned by a child fails, whether or not it is disabled.
        IEquationMgr equations = doc.GetEquationMgr();
        for (int equation = 0; equation < equations.GetCount(); equation++) {
            if (equations.GlobalVariable[equation]) continue;
            string target = SwDefinitionHash.EquationTarget(equations.Equation[equation]);
            if (target == null) continue;
            IFeature owner = (doc.Parameter(target) as IDimension)?.GetFeatureOwner();
            if (owner != null && children.ContainsKey(Reference(doc, owner))) throw Invalid("inactive Through All cosmetic depth has an equation");
        }
    }
    private static SwStepFailure RoleInvalid(string role) => new SwStepFailure("sw_hole_template_" + role + "_equation_mismatch");
    /// <summary>
    /// Full names are compared case-insensitively after TrimDocumentTitle; a null or blank name
    /// never matches.
    /// </summary>
    private static bool SameDimension(IDimension first, IDimension second) =>
        first != null && second != null && !string.IsNullOrWhiteSpace(first.FullName) && !string.IsNullOrWhiteSpace(second.FullName)
        && string.Equals(SwDefinitionHash.TrimDocumentTitle(first.FullName), SwDefinitionHash.TrimDocumentTitle(second.FullName), StringComparison.OrdinalIgnoreCase);
    /// <summary>Finds the single linear (or, for the drill angle, angular) dimension owned by the feature, optionally matching its short name.</summary>
    private static IDimension DepthDimension(IModelDoc2 doc, IFeature owner, string trustedShortName, string role, bool allowMissing = false) {
        // Any display dimension with a null, blank or duplicate full name aborts the search, even
        // if it would not have matched the requested type.
        List<IDimension> result = new List<IDimension>();
        // Angular mode is chosen only for the "Drill Angle" short name; every other call looks for
        // linear dimensions.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); bool angle = trustedShortName == "Drill Angle";
        for (IDisplayDimension display = owner.GetFirstDisplayDimension() as IDisplayDimension; display != null; display = owner.GetNextDisplayDimension(display) as IDisplayDimension) {
            IDimension dimension = display.GetDimension2(0);
            if (dimension == null || string.IsNullOrWhiteSpace(dimension.FullName) || !names.Add(dimension.FullName)) throw RoleInvalid(role);
            // Both the display type and the parameter type must agree; a dimension that fails
            // either is skipped, not rejected.
            if (display.Type2 != (angle ? AngularDisplayDimension : LinearDisplayDimension)
                || dimension.GetType() != (angle ? AngularDimensionParam : LinearDimensionParam)) continue;
            // The short name is the text before the first '@' of the full name, so "Tap Drill
            // Depth@X@Y" matches "Tap Drill Depth".
            if (trustedShortName != null && dimension.FullName.Split('@')[0] != trustedShortName) continue;
            IFeature dimensionOwner = dimension.GetFeatureOwner();
            // A matching dimension whose owner is not this same feature by persist reference is
            // treated as a failure.
            if (dimensionOwner == null || Reference(doc, dimensionOwner) != Reference(doc, owner)) throw RoleInvalid(role);
            result.Add(dimension);
        }
        // allowMissing lets KnownProfileDimension probe several profile sub-features; without it,
        // finding none fails just as finding two does.
        if (result.Count == 0 && allowMissing) return null;
        if (result.Count != 1) throw RoleInvalid(role);
        return result[0];
    }
    /// <summary>Selects the regenerated hole-tool dimension without relying on its localized profile name.</summary>
    internal static IDimension KnownProfileDimension(IModelDoc2 doc, IFeature parent, string trustedShortName) {
        // Maps the short name to the role used in failure codes; any other name fails with the
        // generic mismatch.
        string role = trustedShortName == "Tap Drill Depth" ? "drill_depth"
            : (trustedShortName == "Tap Drill Dia." || trustedShortName == "Thru Tap Drill Dia.") ? "drill_diameter"
            : trustedShortName == "Drill Angle" ? "drill_angle" : null;
        if (role == null) throw Invalid();
        List<IDimension> result = new List<IDimension>();
        HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
        // Looks across all ProfileFeature sub-features; across them, exactly one must carry the
        // named dimension.
        for (IFeature child = parent.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature) {
            // Uses the same reference uniqueness and 10000 cap as Children, but reports under the
            // role.
            if (!identities.Add(Reference(doc, child)) || identities.Count > 10000) throw RoleInvalid(role);
            if (child.GetTypeName2() != "ProfileFeature") continue;
            IDimension dimension = DepthDimension(doc, child, trustedShortName, role, allowMissing: true);
            if (dimension != null) result.Add(dimension);
        }
        if (result.Count != 1) throw RoleInvalid(role);
        return result[0];
    }
    /// <summary>Checks the depth dimension of every cosmetic thread child and returns the first one.</summary>
    internal static IDimension RegeneratedThreadDepthDimension(IModelDoc2 doc, IFeature parent) {
        // Each child must have exactly one linear depth dimension, or DepthDimension throws. The
        // result comes from the child with the smallest persist-reference key.
        SortedDictionary<string, IFeature> children = Children(doc, parent);
        if (children.Count == 0) throw RoleInvalid("thread_depth");
        IDimension first = null;
        foreach (KeyValuePair<string, IFeature> child in children) {
            IDimension current = DepthDimension(doc, child.Value, null, "thread_depth");
            if (first == null) first = current;
        }
        return first;
    }
    /// <summary>
    /// Checks the dimension's value and owner, then its equations. A live driver needs exactly one
    /// enabled equation on this dimension whose right side equals the driver text, after renames
    /// and in parentheses. A static driver must have no equation aimed at the dimension.
    /// </summary>
    private static void VerifyRoleEquation(IModelDoc2 doc, IDimension dimension, IFeature expectedOwner, Driver driver, string role, IDictionary<string, string> variableRenames) {
        bool angle = role == "drill_angle";
        if (dimension == null || expectedOwner == null || driver == null || dimension.GetType() != (angle ? AngularDimensionParam : LinearDimensionParam)) throw RoleInvalid(role);
        // Drivers are in millimetres or degrees, while SystemValue is in metres or radians: 5 mm
        // becomes 0.005 and 118° becomes about 2.0595.
        double actual = dimension.SystemValue, expected = angle ? driver.Value * Math.PI / 180.0 : driver.Value / 1000.0;
        if (!Near(actual, expected)) throw RoleValueInvalid(role, "dimension.SystemValue", actual, expected);
        string expectedReference = Reference(doc, expectedOwner); IFeature owner = dimension.GetFeatureOwner();
        if (owner == null || Reference(doc, owner) != expectedReference) throw RoleInvalid(role);
        string expectedEquation = driver.IsLive ? driver.Equation.Text : (angle ? EquationText.Degrees(driver.Value) : EquationText.Millimetres(driver.Value));
        // Renames replace quoted variable names, so a key Depth mapped to Depth_2 turns "Depth"
        // into "Depth_2" inside the expected text.
        if (driver.IsLive && variableRenames != null) foreach (KeyValuePair<string,string> rename in variableRenames) expectedEquation = expectedEquation.Replace("\"" + rename.Key + "\"", "\"" + rename.Value + "\"");
        // The right-hand side is compared with parentheses around it, so a driver text of 10 must
        // appear as (10).
        expectedEquation = "(" + expectedEquation + ")";
        // Disabled flags are read only for live drivers, because only the live path indexes
        // states.
        IEquationMgr equations = doc.GetEquationMgr(); bool[] states = null; try { if (driver.IsLive) states = SwEquationStates.ReadDisabled(equations); } catch (NotSupportedException) { throw RoleInvalid(role); }
        int owners = 0;
        for (int i = 0; i < equations.GetCount(); i++) {
            if (equations.GlobalVariable[i]) continue;
            string equation = equations.Equation[i]; string target = SwDefinitionHash.EquationTarget(equation); if (target == null) continue;
            IDimension candidate = doc.Parameter(target) as IDimension;
            // For static drivers, any equation that resolves to this dimension, or whose trimmed
            // target name equals its full name, is rejected.
            if (!driver.IsLive) { if (SameDimension(dimension, candidate) || string.Equals(SwDefinitionHash.TrimDocumentTitle(target), SwDefinitionHash.TrimDocumentTitle(dimension.FullName), StringComparison.OrdinalIgnoreCase)) throw RoleInvalid(role); continue; }
            if (!SameDimension(dimension, candidate)) continue;
            IFeature candidateOwner = candidate.GetFeatureOwner();
            // The right side is everything after the first '=', trimmed. The candidate must have
            // the expected owner and must not be disabled.
            if (candidateOwner == null || Reference(doc, candidateOwner) != expectedReference || states[i] || equation.Substring(equation.IndexOf('=') + 1).Trim() != expectedEquation) throw RoleInvalid(role);
            owners++;
        }
        if (driver.IsLive && owners != 1) throw RoleInvalid(role);
    }
    private static void VerifyProfileDriver(IModelDoc2 doc, IFeature parent, string trustedShortName, Driver driver, string role, IDictionary<string, string> variableRenames) {
        IDimension dimension = KnownProfileDimension(doc, parent, trustedShortName);
        // This first value check fails without the detailed values; VerifyRoleEquation repeats it
        // with the full message.
        double expected = role == "drill_angle" ? driver.Value * Math.PI / 180.0 : driver.Value / 1000.0;
        if (!Near(dimension.SystemValue, expected)) throw RoleInvalid(role);
        VerifyRoleEquation(doc, dimension, dimension.GetFeatureOwner(), driver, role, variableRenames);
    }
    private static void VerifyCanonicalCatalog(JsonValue.Object identity, SwWizardHoleDefinition definition) {
        JsonValue raw;
        // The inspector's identity must contain a catalog object with a numeric standard, a
        // numeric fastener_type and a string size, each equal to the definition's catalog; any
        // missing key or wrong JSON type fails.
        if (identity != null && identity.TryGet("catalog", out raw) && raw is JsonValue.Object catalog && catalog.TryGet("standard", out JsonValue standardRaw) && standardRaw is JsonValue.Number standard && catalog.TryGet("fastener_type", out JsonValue fastenerRaw) && fastenerRaw is JsonValue.Number fastener && catalog.TryGet("size", out JsonValue sizeRaw) && sizeRaw is JsonValue.String size && standard.Value == definition.Catalog.Standard && fastener.Value == definition.Catalog.FastenerType && size.Value == definition.Catalog.Size) return;
        throw Invalid("canonical parent catalog");
    }
    /// <summary>Checks family-specific Wizard-managed fields without inferring either family from the other.</summary>
    private static void VerifyParentFields(IWizardHoleFeatureData2 wizard, SwWizardHoleDefinition definition, IDictionary<string, Driver> drivers) {
        // The family is decided only by the expected hole type value, never from the wizard's own
        // type.
        bool counterbore = definition.ExpectedHoleTypeValue == CounterboreHoleType;
        bool throughThread = NativeTapTemplateContract.UsesThroughAllThread(definition);
        bool catalog = wizard.Standard2 == definition.Catalog.Standard && wizard.FastenerType2 == definition.Catalog.FastenerType;
        // For the counterbore family, the generic catalog test is replaced: both sides must be
        // ANSI Metric custom tapped holes, and the wizard may report its fastener as
        // NoFastenerType or custom.
        if (counterbore) { catalog = definition.Catalog.Standard == AnsiMetricStandard
            && definition.Catalog.FastenerType == CustomFastenerType
            && wizard.Standard2 == AnsiMetricStandard
            && (wizard.FastenerType2 == NoFastenerType || wizard.FastenerType2 == CustomFastenerType)
            && wizard.Standard == "ANSI Metric" && wizard.FastenerType == "Tapped hole";
            // The counterbore hole itself must be through-all, with the wizard thread end matching
            // whether the thread runs through.
            if (definition.ExpectedHoleType != "swTapThruCosmeticThread" || definition.EndCondition != WizardThroughAllEnd
                || wizard.EndCondition != WizardThroughAllEnd || wizard.ThreadEndCondition != (throughThread ? WizardThroughAllEnd : WizardBlindEnd)
                || wizard.CosmeticThreadType != CosmeticThreadEachHole)
                throw Invalid("through parent end/thread mode");
            // Only ThruTapDrillDiameter, plus ThreadDepth when the thread is blind, may be
            // present; for example, a TapDrillDepth driver on a counterbore fails.
            if (drivers.Keys.Any(name => name != ThruTapDrillDiameterDriver && (throughThread || name != ThreadDepthDriver)))
                throw Invalid("inactive through parent driver");
        }
        if (wizard.Type != (counterbore ? CounterboreHoleType : TapHoleType) || !catalog || wizard.FastenerSize != definition.Catalog.Size) throw Invalid("parent catalog");
        if (string.IsNullOrWhiteSpace(wizard.FastenerType) || wizard.ThreadClass != ExpectedThreadClass(definition)) throw Invalid("parent class");
        if (counterbore) {
            if (drivers.TryGetValue(ThruTapDrillDiameterDriver, out Driver through) && !Near(wizard.ThruTapDrillDiameter, through.Value / 1000.0)) throw RoleInvalid("drill_diameter");
        } else {
            // The tap family reads the TapDrillDepth driver unconditionally, while its diameter
            // and angle drivers are optional.
            double parentDepth = wizard.TapDrillDepth, expectedDepth = drivers[TapDrillDepthDriver].Value / 1000.0;
            if (!Near(parentDepth, expectedDepth)) throw RoleValueInvalid("drill_depth", "parent.TapDrillDepth", parentDepth, expectedDepth);
            if (drivers.TryGetValue(TapDrillDiameterDriver, out Driver diameter) && !Near(wizard.TapDrillDiameter, diameter.Value / 1000.0)) throw RoleInvalid("drill_diameter");
            // With no angle driver, the parent must hold the 118° fallback.
            double expectedAngle = drivers.TryGetValue(DrillAngleDriver, out Driver angle) ? angle.Value : StandardTapDrillAngleDegrees;
            if (!Near(wizard.DrillAngle, expectedAngle * Math.PI / 180.0)) throw RoleInvalid("drill_angle");
        }
    }
    /// <summary>Serializes the trusted child subset consumed by native Tap rebuild inspection.</summary>
    internal static string StaticChildMetadata(IModelDoc2 doc, IFeature parent) {
        // Returns null when the parent is in neither accepted family; otherwise it returns JSON
        // with catalog, thread class, optional body scope and one entry per cosmetic child.
        IWizardHoleFeatureData2 wizard = parent.GetDefinition() as IWizardHoleFeatureData2;
        if (wizard == null) throw Invalid();
        int standard, fastener; string standardName = null, fastenerName = null, threadClass, size; bool counterbore; string[] bodies = null;
        try {
            // The wizard fields are read inside try, so the COM object is released even on the
            // early null return.
            standard = wizard.Standard2; fastener = wizard.FastenerType2; counterbore = wizard.Type == CounterboreHoleType;
            bool tap = wizard.Type == TapHoleType
                && standard == AnsiMetricStandard
                && (fastener == MetricTapFastenerType || fastener == CustomFastenerType);
            bool counterborePrimitive = counterbore && standard == AnsiMetricStandard
                && (fastener == NoFastenerType || fastener == CustomFastenerType)
                && wizard.Standard == "ANSI Metric" && wizard.FastenerType == "Tapped hole";
            if (!tap && !counterborePrimitive) return null;
            if (counterbore) { standardName = wizard.Standard; fastenerName = wizard.FastenerType; }
            threadClass = wizard.ThreadClass; size = wizard.FastenerSize;
            // Scope bodies are read while the wizard object is still alive, before the finally
            // releases it.
            if (wizard.FeatureScope) bodies = NativeTapTemplateScope.ReadSelectedReferences(doc, wizard);
        } finally { Marshal.ReleaseComObject(wizard); }
        JsonValue.Array children = new JsonValue.Array();
        foreach (KeyValuePair<string, IFeature> child in Children(doc, parent)) {
            ICosmeticThreadFeatureData data = child.Value.GetDefinition() as ICosmeticThreadFeatureData;
            if (data == null) throw Invalid();
            bool access = false;
            try { JsonValue.Object entry = new JsonValue.Object();
                entry.Add("child_reference", new JsonValue.String(child.Key)); entry.Add("standard", new JsonValue.Number(data.Standard, true, true));
                entry.Add("standard_type", new JsonValue.String(data.StandardType ?? "")); entry.Add("size", new JsonValue.String(data.Size ?? ""));
                entry.Add("diameter_type", new JsonValue.Number(data.DiameterType, true, true));
                entry.Add("end_condition", new JsonValue.Number(data.EndCondition, true, true));
                entry.Add("apply_thread", new JsonValue.Number(data.ApplyThread, true, true));
                entry.Add("configuration_option", new JsonValue.Number(data.ConfigurationOption, true, true));
                entry.Add("callout", new JsonValue.String(data.ThreadCallout ?? ""));
                object[] names = SwCom.Objs(data.ConfigurationNames);
                // Configuration names must all be strings; they are sorted ordinally so the JSON
                // does not depend on API order.
                if (names.Any(name => !(name is string))) throw Invalid();
                JsonValue.Array normalized = new JsonValue.Array();
                foreach (string name in names.Cast<string>().OrderBy(name => name, StringComparer.Ordinal)) normalized.Add(new JsonValue.String(name));
                entry.Add("configuration_names", normalized);
                // Selection access must be granted before StartFromFacePlane is read, and it is
                // released only if it was granted.
                if (!(access = data.AccessSelections(doc, null))) throw Invalid();
                // A missing start reference is written as an empty string rather than omitted.
                object start = data.StartFromFacePlane; entry.Add("start_reference", new JsonValue.String(start == null ? "" : Reference(doc, start)));
                children.Add(entry);
            } finally { if (access) data.ReleaseSelectionAccess(); Marshal.ReleaseComObject(data); }
        }
        JsonValue.Object metadata = new JsonValue.Object(); metadata.Add("catalog_standard", new JsonValue.Number(standard, true, true));
        metadata.Add("catalog_fastener_type", new JsonValue.Number(fastener, true, true)); metadata.Add("catalog_size", new JsonValue.String(size ?? ""));
        // Standard and fastener names are recorded only for the counterbore family, which the
        // accepted-family test limits to ANSI Metric tapped holes.
        if (counterbore) { metadata.Add("catalog_standard_name", new JsonValue.String(standardName)); metadata.Add("catalog_fastener_name", new JsonValue.String(fastenerName)); }
        metadata.Add("thread_class", new JsonValue.String(threadClass ?? ""));
        if (bodies != null) { JsonValue.Array selected = new JsonValue.Array(); foreach (string body in bodies) selected.Add(new JsonValue.String(body)); metadata.Add("selected_bodies", selected); }
        metadata.Add("children", children); return Json.Write(metadata);
    }
    internal static void Verify(ISldWorks sw, IModelDoc2 doc, BuildPlan plan) {
        // Only wizard-hole steps that the template contract applies to are checked; a plan without
        // them returns at once.
        PlanStep[] steps = plan.Steps.Where(step => step.Definition is SwWizardHoleDefinition definition && NativeTapTemplateContract.Applies(definition)).ToArray();
        if (steps.Length == 0) return;
        ProvenanceStamp stamp = ProvenanceStamp.ParseText(SwExporter.ReadStampOf(doc));
        foreach (PlanStep step in steps) {
            List<IFeature> owners = new List<IFeature>();
            // Candidate bindings must carry this step's op as role, include its node id and have a
            // persist reference.
            foreach (StampBinding binding in stamp.Bindings.Where(binding => binding.Role == step.Op && binding.NodeIds.Contains(step.NodeId) && binding.PersistRef != null)) {
                int errors;
                IFeature owner = doc.Extension.GetObjectByPersistReference3(binding.PersistRef, out errors) as IFeature;
                // A binding counts only if it resolves without error to a HoleWzd feature whose
                // own persist reference is the same persistent ID.
                if (errors == PersistReferenceOk && owner != null && owner.GetTypeName2() == "HoleWzd"
                    && doc.Extension.IsSamePersistentID(binding.PersistRef, doc.Extension.GetPersistReference3(owner)) == SamePersistentId)
                    owners.Add(owner);
            }
            // Zero or several resolved owners for one step fail.
            if (owners.Count != 1) throw Invalid();
            SwWizardHoleDefinition tap = (SwWizardHoleDefinition)step.Definition;
            if (tap.Catalog.FastenerType == CustomFastenerType) {
                // Custom fasteners take their expected major diameter from the catalog and compare
                // it with the parent's ThreadDiameter.
                double expectedMajor = NativeTapTemplateCatalog.MajorDiameterMeters(sw, tap);
                IWizardHoleFeatureData2 parentData = owners[0].GetDefinition() as IWizardHoleFeatureData2;
                if (parentData == null) throw Invalid();
                try {
                    // The counterbore family also has its canonical catalog identity read through
                    // an inspector with a no-op callback.
                    if (tap.ExpectedHoleTypeValue == CounterboreHoleType) VerifyCanonicalCatalog(new SwInspector(sw, _ => { }).WizardCatalogIdentity(parentData), tap);
                    if (!Near(parentData.ThreadDiameter, expectedMajor)) throw Invalid();
                } finally { Marshal.ReleaseComObject(parentData); }
            }
            VerifyFeature(doc, owners[0], tap, stamp.VariableRenames);
        }
    }
    /// <summary>Verifies the parent wizard fields, the driving equations and every cosmetic thread child.</summary>
    internal static void VerifyFeature(IModelDoc2 doc, IFeature parent, SwWizardHoleDefinition definition, IDictionary<string, string> variableRenames = null) {
        Dictionary<string, Driver> drivers;
        if (!NativeTapTemplateContract.TryGetDrivers(definition, out drivers)) throw Invalid("driver contract");
        bool counterbore = definition.ExpectedHoleTypeValue == CounterboreHoleType;
        bool throughThread = NativeTapTemplateContract.UsesThroughAllThread(definition);
        IWizardHoleFeatureData2 wizard = parent.GetDefinition() as IWizardHoleFeatureData2;
        if (wizard == null) throw Invalid("parent definition");
        int points; double majorDiameter;
        string familyType;
        try {
            VerifyParentFields(wizard, definition, drivers);
            familyType = wizard.FastenerType;
            majorDiameter = wizard.ThreadDiameter;
            // The major diameter must be positive and finite, since every child diameter is
            // compared with it.
            if (majorDiameter <= 0 || !Near(majorDiameter, majorDiameter)) throw Invalid("parent major diameter");
            bool access = false;
            try { if (!(access = wizard.AccessSelections(doc, null))) throw Invalid("parent selection access"); points = SwCom.Objs(wizard.GetSketchPoints()).Length;
                // When the definition scopes to bodies, the wizard must use manual scope with the
                // same body count.
                if (definition.FeatureScope && (!wizard.FeatureScope || wizard.AutoSelect || wizard.GetFeatureScopeBodiesCount() != definition.FeatureBodies.Length)) throw Invalid("parent selected-body scope");
            } finally { if (access) wizard.ReleaseSelectionAccess(); }
        } finally { Marshal.ReleaseComObject(wizard); }
        SortedDictionary<string, IFeature> children = Children(doc, parent);
        // There must be one cosmetic child per sketch point, and the position entity count must
        // agree when given: 4 points with 3 children fails and reports both counts.
        if (points == 0 || points > 10000 || children.Count != points || (definition.Positions != null && definition.Positions.EntityIds != null && definition.Positions.EntityIds.Length != points)) throw Invalid("cosmetic child census: positions=" + points + "; children=" + children.Count);
        if (counterbore) {
            if (drivers.TryGetValue(ThruTapDrillDiameterDriver, out Driver through)) VerifyProfileDriver(doc, parent, "Thru Tap Drill Dia.", through, "drill_diameter", variableRenames);
        } else {
            // The tap family checks the drill depth equation, the optional drill diameter and the
            // drill angle, using the 118° fallback driver when none is given.
            IDimension depthProfile = KnownProfileDimension(doc, parent, "Tap Drill Depth");
            VerifyRoleEquation(doc, depthProfile, depthProfile.GetFeatureOwner(), drivers[TapDrillDepthDriver], "drill_depth", variableRenames);
            if (drivers.TryGetValue(TapDrillDiameterDriver, out Driver diameter)) VerifyProfileDriver(doc, parent, "Tap Drill Dia.", diameter, "drill_diameter", variableRenames);
            VerifyProfileDriver(doc, parent, "Drill Angle", drivers.TryGetValue(DrillAngleDriver, out Driver angle) ? angle : new Driver { Value = StandardTapDrillAngleDegrees }, "drill_angle", variableRenames);
        }
        IFeature expectedOwner;
        // For through threads, there must be no child depth equations, and the lowest-keyed child
        // supplies the reference callout.
        if (throughThread) { VerifyNoInactiveThreadDepthEquations(doc, children); expectedOwner = children.First().Value; }
        else if (drivers[ThreadDepthDriver].IsLive) { IDimension driver = Controller(doc, children); expectedOwner = driver.GetFeatureOwner(); VerifyRoleEquation(doc, driver, expectedOwner, drivers[ThreadDepthDriver], "thread_depth", variableRenames); }
        else { foreach (KeyValuePair<string, IFeature> child in children) { IDimension dimension = DepthDimension(doc, child.Value, null, "thread_depth"); VerifyRoleEquation(doc, dimension, child.Value, drivers[ThreadDepthDriver], "thread_depth", variableRenames); } expectedOwner = children.First().Value; }
        // Every child's callout must equal this owner's callout.
        ICosmeticThreadFeatureData primitive = expectedOwner.GetDefinition() as ICosmeticThreadFeatureData; if (primitive == null) throw Invalid("controller definition"); string callout; try { callout = primitive.ThreadCallout; } finally { Marshal.ReleaseComObject(primitive); }
        // The active configuration name and all document configuration names feed the per-child
        // configuration check.
        if (string.IsNullOrWhiteSpace(callout)) throw Invalid("controller callout"); string active = doc.ConfigurationManager?.ActiveConfiguration?.Name; if (string.IsNullOrWhiteSpace(active)) throw Invalid("active configuration"); object[] configurations = SwCom.Objs(doc.GetConfigurationNames());
        foreach (KeyValuePair<string, IFeature> entry in children) {
            // A suppressed child, or one that reports an error code or flag, fails before its data
            // is read.
            IFeature child = entry.Value; bool error; if (child.IsSuppressed() || child.GetErrorCode2(out error) != 0 || error) throw Invalid("child health: " + child.Name);
            ICosmeticThreadFeatureData data = child.GetDefinition() as ICosmeticThreadFeatureData; if (data == null) throw Invalid("child definition: " + child.Name); bool access = false;
            try { object[] names = SwCom.Objs(data.ConfigurationNames);
                // Catalog, major-diameter type and value, extent, configuration and callout are
                // all checked together; the message lists the child's actual values.
                if (!ChildCatalogMatches(data, definition, familyType) || data.DiameterType != MajorDiameterType || !Near(data.Diameter, majorDiameter) || !ChildExtentMatches(data, throughThread, throughThread ? null : drivers[ThreadDepthDriver]) || !NativeTapTemplateConfiguration.Matches(data.ConfigurationOption, active, names, configurations) || data.ThreadCallout != callout) throw Invalid("child " + child.Name + "; catalog=" + data.Standard + "/" + data.StandardType + "/" + data.Size + "; diameter_type=" + data.DiameterType + "; diameter=" + data.Diameter + "; expected_major=" + majorDiameter + "; depth=" + (throughThread ? "inactive" : data.BlindDepth.ToString("R", CultureInfo.InvariantCulture)) + "; end=" + data.EndCondition + "; apply=" + data.ApplyThread + "; configuration=" + data.ConfigurationOption + "/" + string.Join(",", names) + "; callout=" + data.ThreadCallout);
                if (!(access = data.AccessSelections(doc, null))) throw Invalid("child selection access: " + child.Name);
                // Children must have no start face or plane, only an entry edge.
                if (data.StartFromFacePlane != null) throw Invalid("child start reference: " + child.Name);
                if (data.Edge == null) { object edge = data.Edge; throw Invalid("child entry edge: " + child.Name + " (" + (edge == null ? "null" : edge is IFace2 ? "face" : edge is ISketchSegment ? "sketch segment" : edge is IVertex ? "vertex" : "other " + edge.GetType().Name) + ")"); }
            } finally { if (access) data.ReleaseSelectionAccess(); Marshal.ReleaseComObject(data); }
        }
    }
}
}
