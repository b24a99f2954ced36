/*
 * Decides whether a hole-wizard tap definition fits one narrow accepted shape and, if so, collects
 * its numeric drivers into a dictionary keyed by role name. TryGetDrivers first rejects any
 * definition with an unsupported option. It then feeds Depth, Diameter, each control and each
 * property through AddDriver, which refuses bad values, duplicate roles and equations that are not
 * live. Applies wraps that check, and UsesThroughAllThread inspects a single control.
 * SupportsRevision reads a major version number from a dotted revision string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks;

internal static class NativeTapTemplateContract {
    internal static bool Applies(SwWizardHoleDefinition definition) =>
        TryGetDrivers(definition, out _);

    /// <summary>
    /// Checks only the hole type value and one control, not the full TryGetDrivers contract: true
    /// when a ThreadEndCondition control holds a plain 1 with no equation.
    /// </summary>
    internal static bool UsesThroughAllThread(SwWizardHoleDefinition definition) {
        if (definition?.ExpectedHoleTypeValue != 48 || definition.Controls == null) return false;
        foreach (SwWizardControl control in definition.Controls) {
            if (control?.Name == "ThreadEndCondition"
                && control.Value != null
                && control.Value.Equation == null
                && control.Value.Value == 1)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the text before the first dot is parsed, and NumberStyles.None rejects signs and
    /// spaces, so "34.1" gives 34 and passes, while "33", "" and " 35" fail.
    /// </summary>
    internal static bool SupportsRevision(string? revision) =>
        revision != null
            && int.TryParse(revision.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture,
                out int major)
            && major >= 34;

    internal static bool TryGetDrivers(
        SwWizardHoleDefinition? definition,
        out Dictionary<string, Driver>? drivers) {
        // drivers stays null on every false return.
        drivers = null;
        // Both the numeric hole type and its name must agree: 46 with the blind name, or 48 with
        // the through name.
        bool blind = definition?.ExpectedHoleTypeValue == 46
            && definition.ExpectedHoleType == "swTapBlindCosmeticThread";
        bool thru = definition?.ExpectedHoleTypeValue == 48
            && definition.ExpectedHoleType == "swTapThruCosmeticThread";
        // A through definition must use fastener type 43 and have no Depth. A thread class is
        // allowed only when empty, or "1B" with fastener type 42. FeatureScope must be true
        // exactly when FeatureBodies is non-empty.
        if (definition?.GeneralTypeName != "swWzdTap"
            || (!blind && !thru)
            || definition.Catalog == null
            || definition.Catalog.Standard != 1
            || definition.Catalog.FastenerType is not (42 or 43)
            || (thru && definition.Catalog.FastenerType != 43)
            || string.IsNullOrWhiteSpace(definition.Catalog.Size)
            || definition.EndConditionName != (thru ? "swEndCondThroughAll" : "swEndCondBlind")
            || definition.EndCondition != (thru ? 1 : 0)
            || definition.CreatorEndCondition != (thru ? 1 : 0)
            || definition.EndReference != null
            || (thru && definition.Depth != null)
            || definition.LegacyType != null
            || definition.LegacyTypeName != null
            || definition.Positions == null
            || string.IsNullOrWhiteSpace(definition.Positions.SketchNodeId)
            || definition.Positions.EntityIds == null
            || definition.Positions.EntityIds.Length == 0
            || definition.OwnedPositions != null
            || definition.OwnedPositions3D != null
            || definition.Length != null
            || definition.ReverseDirection
            || definition.AutoSelect
            || definition.AssemblyFeatureScope
            || definition.AutoSelectComponents == false
            || definition.PropagateFeatureToParts
            || definition.NearSideCountersink == true
            || definition.FarSideCountersink == true
            || definition.UnderHeadCountersink == true
            || (!string.IsNullOrEmpty(definition.ThreadClass)
                && (definition.Catalog.FastenerType == 43
                    || definition.ThreadClass != "1B"))
            || definition.Controls == null
            || definition.Properties == null
            || definition.ProfileDimensions == null
            || definition.ProfileDimensions.Length != 0
            || definition.FeatureBodies == null
            || definition.FeatureScope != (definition.FeatureBodies.Length != 0)
            || definition.MemberBodies == null
            || definition.MemberBodies.Length != 0)
            return false;

        // The ordinal comparer makes role lookups case-sensitive.
        Dictionary<string, Driver> result =
            new Dictionary<string, Driver>(StringComparer.Ordinal);
        // Depth and Diameter are added before controls and properties. A later entry with the same
        // role then fails as a duplicate inside AddDriver and rejects the whole definition.
        if (definition.Depth != null
            && !AddDriver("TapDrillDepth", definition.Depth, true, result))
            return false;
        if (definition.Diameter != null
            && !AddDriver(
                thru ? "ThruTapDrillDiameter" : "TapDrillDiameter",
                definition.Diameter, true, result))
            return false;

        bool cosmeticTypeCapability = false;
        // -1 marks that no ThreadEndCondition control was seen; the check after the loops rejects
        // that case.
        int endCondition = -1;
        var acceptedRoles = new HashSet<string>(StringComparer.Ordinal);
        foreach (SwWizardControl control in definition.Controls) {
            // acceptedRoles.Add returns false on a repeated name, so each control name may appear
            // at most once.
            if (control == null || control.Name == null || !acceptedRoles.Add(control.Name)
                || control.Value == null)
                return false;
            switch (control.Name) {
                case "ThreadDepth":
                    if (!AddDriver("ThreadDepth", control.Value, true, result)) return false;
                    break;
                case "DrillAngle":
                    // DrillAngle is allowed only for blind holes. It must also pass AddDriver and
                    // be under 180, so 118 passes and 180 fails.
                    if (thru || !AddDriver("DrillAngle", control.Value, true, result)
                        || control.Value.Value >= 180d)
                        return false;
                    break;
                case "CosmeticThreadType":
                    if (control.Value.Equation != null || control.Value.Value != 1d) return false;
                    cosmeticTypeCapability = true;
                    break;
                case "ThreadEndCondition":
                    // A blind hole accepts only 0, while a through hole accepts 0 or 1. Because
                    // only these pass, the int cast below is exact.
                    if (control.Value.Equation != null
                        || !(control.Value.Value == 0d
                            || (thru && control.Value.Value == 1d)))
                        return false;
                    endCondition = (int)control.Value.Value;
                    break;
                default:
                    return false;
            }
        }

        // Unlike controls, properties are not checked for repeated names here, but a repeated role
        // still fails inside AddDriver.
        foreach (SwWizardControl property in definition.Properties) {
            if (property == null) return false;
            switch (property.Name) {
                case "TapDrillDepth":
                    if (thru || !AddDriver("TapDrillDepth", property.Value, true, result))
                        return false;
                    break;
                case "ThreadDepth":
                    if (!AddDriver("ThreadDepth", property.Value!, true, result))
                        return false;
                    break;
                case "TapDrillDiameter":
                    if (thru || !AddDriver("TapDrillDiameter", property.Value, true, result))
                        return false;
                    break;
                case "ThruTapDrillDiameter":
                    if (!thru || !AddDriver("ThruTapDrillDiameter", property.Value, true, result))
                        return false;
                    break;
                case "DrillAngle":
                    // property.Value is only read after AddDriver succeeded, so it is non-null at
                    // that point.
                    if (thru
                        || !AddDriver("DrillAngle", property.Value, true, result)
                        || property.Value!.Value >= 180d)
                        return false;
                    break;
                default:
                    return false;
            }
        }
        // Requires a CosmeticThreadType control and a thread end condition. Blind holes also need
        // a TapDrillDepth, and end condition 0 needs a ThreadDepth. For example, a through hole
        // with end condition 1 needs neither depth.
        if (!cosmeticTypeCapability || endCondition < 0
            || !thru && !result.ContainsKey("TapDrillDepth")
            || endCondition == 0 && !result.ContainsKey("ThreadDepth")) return false;
        // With end condition 1, the case UsesThroughAllThread detects, any collected ThreadDepth
        // is dropped from the returned drivers.
        if (endCondition == 1) result.Remove("ThreadDepth");
        drivers = result;
        return true;
    }

    /// <summary>
    /// Every driver must be finite and positive, even when it has an equation, so 0, -2 or NaN are
    /// refused. Every call here passes mayBeLive as true.
    /// </summary>
    private static bool AddDriver(
        string role, Driver? driver, bool mayBeLive, Dictionary<string, Driver> result) {
        if (driver == null || double.IsNaN(driver.Value) || double.IsInfinity(driver.Value)
            || driver.Value <= 0d || result.ContainsKey(role))
            return false;
        // An equation-backed driver also needs IsLive set, non-blank text and at least one
        // variable.
        if (driver.Equation != null) {
            if (!mayBeLive
                || !driver.IsLive
                || string.IsNullOrWhiteSpace(driver.Equation.Text)
                || driver.Equation.Variables == null
                || driver.Equation.Variables.Length == 0)
                return false;
        }
        // Add cannot throw on a duplicate key, because the ContainsKey check above already
        // returned false for that case.
        result.Add(role, driver);
        return true;
    }
}
