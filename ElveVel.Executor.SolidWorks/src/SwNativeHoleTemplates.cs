/*
 * Describes by name the hole data of a SolidWorks wizard hole feature and matches simple wizard
 * hole definitions to a small fixed set of seed templates. NativeHoleGeometry reads and writes
 * single properties of IWizardHoleFeatureData2 by name. The seed types tie a template file name
 * and SHA-256 digest to an integer type, a point count and the dimension roles it carries. SeedFor
 * chooses a seed from the definition's type and end condition. TryGetDrivers then refuses any
 * definition using options outside that seed and returns one positive, finite driver per role the
 * seed needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks {
  /// <summary>
  /// Maps a property name to the matching field of the hole data. Names are matched exactly and
  /// case-sensitively, and Read and Write accept the same set. Every role used by the seeds below
  /// (Diameter, Depth, DrillAngle, CounterBoreDiameter, CounterBoreDepth) is one of these names.
  /// Any other name throws SwStepFailure, so a misspelled role fails the step rather than being
  /// skipped.
  /// </summary>
  static class NativeHoleGeometry {
    public static double Read(IWizardHoleFeatureData2 data, string property) {
      switch (property) {
        case "CounterBoreDepth": return data.CounterBoreDepth;
        case "CounterBoreDiameter": return data.CounterBoreDiameter;
        case "CounterDrillAngle": return data.CounterDrillAngle;
        case "CounterDrillDepth": return data.CounterDrillDepth;
        case "CounterDrillDiameter": return data.CounterDrillDiameter;
        case "CounterSinkAngle": return data.CounterSinkAngle;
        case "CounterSinkDiameter": return data.CounterSinkDiameter;
        case "Depth": return data.Depth;
        case "Diameter": return data.Diameter;
        case "DrillAngle": return data.DrillAngle;
        case "FarCounterSinkAngle": return data.FarCounterSinkAngle;
        case "FarCounterSinkDiameter": return data.FarCounterSinkDiameter;
        case "HeadClearance": return data.HeadClearance;
        case "HoleDepth": return data.HoleDepth;
        case "HoleDiameter": return data.HoleDiameter;
        case "Length": return data.Length;
        case "MajorDiameter": return data.MajorDiameter;
        case "MidCounterSinkAngle": return data.MidCounterSinkAngle;
        case "MidCounterSinkDiameter": return data.MidCounterSinkDiameter;
        case "MinorDiameter": return data.MinorDiameter;
        case "NearCounterSinkAngle": return data.NearCounterSinkAngle;
        case "NearCounterSinkDiameter": return data.NearCounterSinkDiameter;
        case "OffsetDistance": return data.OffsetDistance;
        case "TapDrillDepth": return data.TapDrillDepth;
        case "TapDrillDiameter": return data.TapDrillDiameter;
        case "ThreadAngle": return data.ThreadAngle;
        case "ThreadDepth": return data.ThreadDepth;
        case "ThreadDiameter": return data.ThreadDiameter;
        case "ThruHoleDepth": return data.ThruHoleDepth;
        case "ThruHoleDiameter": return data.ThruHoleDiameter;
        case "ThruTapDrillDepth": return data.ThruTapDrillDepth;
        case "ThruTapDrillDiameter": return data.ThruTapDrillDiameter;
        case "UnderHeadCounterSinkAngle": return data.UnderHeadCounterSinkAngle;
        case "UnderHeadCounterSinkDiameter": return data.UnderHeadCounterSinkDiameter;
        default: throw new SwStepFailure("unknown native hole geometry property");
      }
    }

    /// <summary>
    /// Does the same name lookup as Read but assigns the field. The value is passed through
    /// unchecked; range checks are left to TryGetDrivers.
    /// </summary>
    public static void Write(IWizardHoleFeatureData2 data, string property, double value) {
      switch (property) {
        case "CounterBoreDepth": data.CounterBoreDepth = value; return;
        case "CounterBoreDiameter": data.CounterBoreDiameter = value; return;
        case "CounterDrillAngle": data.CounterDrillAngle = value; return;
        case "CounterDrillDepth": data.CounterDrillDepth = value; return;
        case "CounterDrillDiameter": data.CounterDrillDiameter = value; return;
        case "CounterSinkAngle": data.CounterSinkAngle = value; return;
        case "CounterSinkDiameter": data.CounterSinkDiameter = value; return;
        case "Depth": data.Depth = value; return;
        case "Diameter": data.Diameter = value; return;
        case "DrillAngle": data.DrillAngle = value; return;
        case "FarCounterSinkAngle": data.FarCounterSinkAngle = value; return;
        case "FarCounterSinkDiameter": data.FarCounterSinkDiameter = value; return;
        case "HeadClearance": data.HeadClearance = value; return;
        case "HoleDepth": data.HoleDepth = value; return;
        case "HoleDiameter": data.HoleDiameter = value; return;
        case "Length": data.Length = value; return;
        case "MajorDiameter": data.MajorDiameter = value; return;
        case "MidCounterSinkAngle": data.MidCounterSinkAngle = value; return;
        case "MidCounterSinkDiameter": data.MidCounterSinkDiameter = value; return;
        case "MinorDiameter": data.MinorDiameter = value; return;
        case "NearCounterSinkAngle": data.NearCounterSinkAngle = value; return;
        case "NearCounterSinkDiameter": data.NearCounterSinkDiameter = value; return;
        case "OffsetDistance": data.OffsetDistance = value; return;
        case "TapDrillDepth": data.TapDrillDepth = value; return;
        case "TapDrillDiameter": data.TapDrillDiameter = value; return;
        case "ThreadAngle": data.ThreadAngle = value; return;
        case "ThreadDepth": data.ThreadDepth = value; return;
        case "ThreadDiameter": data.ThreadDiameter = value; return;
        case "ThruHoleDepth": data.ThruHoleDepth = value; return;
        case "ThruHoleDiameter": data.ThruHoleDiameter = value; return;
        case "ThruTapDrillDepth": data.ThruTapDrillDepth = value; return;
        case "ThruTapDrillDiameter": data.ThruTapDrillDiameter = value; return;
        case "UnderHeadCounterSinkAngle": data.UnderHeadCounterSinkAngle = value; return;
        case "UnderHeadCounterSinkDiameter": data.UnderHeadCounterSinkDiameter = value; return;
        default: throw new SwStepFailure("unknown native hole geometry property");
      }
    }
  }

  /// <summary>
  /// Role is both a NativeHoleGeometry property name and the key in the driver dictionary.
  /// SeedGlobal is the name string paired with that role. Quantity is "length" unless given; the
  /// drill-angle roles pass "angle".
  /// </summary>
  sealed class NativeHoleTemplateDimension {
    internal readonly string Role, SeedGlobal, Quantity;

    internal NativeHoleTemplateDimension(string role, string seedGlobal, string quantity = "length") {
      Role = role; SeedGlobal = seedGlobal; Quantity = quantity;
    }
  }

  /// <summary>
  /// The params array passed to the constructor is stored as it is, so its order is the order the
  /// roles were listed in.
  /// </summary>
  sealed class NativeHoleTemplateSeed {
    internal readonly string FileName, Sha256;
    internal readonly int ActualType, PointCount;
    internal readonly NativeHoleTemplateDimension[] Dimensions;

    internal NativeHoleTemplateSeed(string fileName, string sha256, int actualType, int pointCount, params NativeHoleTemplateDimension[] dimensions) {
      FileName = fileName; Sha256 = sha256; ActualType = actualType; PointCount = pointCount; Dimensions = dimensions;
    }
  }

  /// <summary>
  /// Holds five fixed seeds. TryGetDrivers requires a driver for every Role listed in the chosen
  /// seed.
  /// </summary>
  static class NativeHoleTemplateContract {
    internal static readonly NativeHoleTemplateSeed PlainThrough = new NativeHoleTemplateSeed(
      "PlainThroughHole.v1.sldlfp",
      "351cb475d3615920c723bc70145ff090ed120d3be6f1a3a9c22f75c8a0706867",
      0, 1,
      new NativeHoleTemplateDimension("Diameter", "seed_hole_diameter"));
    internal static readonly NativeHoleTemplateSeed FlatBlind = new NativeHoleTemplateSeed(
      "PlainBlindHole.v1.sldlfp",
      "60d068e53058dd7ed57f7db20d475c818d5b0408fd9f625ce392eae59b48d380",
      0, 1,
      new NativeHoleTemplateDimension("Diameter", "seed_hole_diameter"),
      new NativeHoleTemplateDimension("Depth", "seed_hole_depth"));
    internal static readonly NativeHoleTemplateSeed DrilledThrough = new NativeHoleTemplateSeed(
      "DrilledThroughHole.v1.sldlfp",
      "4bfca969e376cdc4852bd332012f35871c8fc92279653c6114374dbc6e1beac2",
      5, 1,
      new NativeHoleTemplateDimension("Diameter", "seed_hole_diameter"),
      new NativeHoleTemplateDimension("DrillAngle", "seed_hole_drill_angle", "angle"));
    internal static readonly NativeHoleTemplateSeed DrilledBlind = new NativeHoleTemplateSeed(
      "DrilledBlindHole.v1.sldlfp",
      "f09833e6c69ade0cd6cc9b4779b641afaa778dc658d8c51932bd2d7b932a70a1",
      5, 1,
      new NativeHoleTemplateDimension("Diameter", "seed_hole_diameter"),
      new NativeHoleTemplateDimension("Depth", "seed_hole_depth"),
      new NativeHoleTemplateDimension("DrillAngle", "seed_hole_drill_angle", "angle"));
    internal static readonly NativeHoleTemplateSeed CounterBoreThrough = new NativeHoleTemplateSeed(
      "CounterboredThroughHole.v1.sldlfp",
      "01a9191cae4576c59ba438780f028ef60141eca374149269bb6a6535b3997a7c",
      2, 1,
      new NativeHoleTemplateDimension("Diameter", "seed_hole_diameter"),
      new NativeHoleTemplateDimension("CounterBoreDiameter", "seed_cb_diameter"),
      new NativeHoleTemplateDimension("CounterBoreDepth", "seed_cb_depth"));

    /// <summary>
    /// Only the text before the first '.' counts. NumberStyles.None rejects a sign or spaces. For
    /// example, "34.1" gives 34 and passes, "33.9" fails, and " 34" fails. Null, an empty string or
    /// an overflowing number make TryParse or the null check fail, so the result is false.
    /// </summary>
    internal static bool SupportsRevision(string revision) {
      int major;
      return revision != null &&
        int.TryParse(revision.Split('.')[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out major) &&
        major >= 34;
    }

    internal static bool Applies(SwWizardHoleDefinition definition) {
      return SeedFor(definition) != null;
    }

    /// <summary>
    /// Returns null unless the general type name is "swWzdLegacy" with code 5 and the expected hole
    /// type matches the legacy type in both name and code.
    /// </summary>
    internal static NativeHoleTemplateSeed SeedFor(SwWizardHoleDefinition definition) {
      if (definition == null || definition.GeneralTypeName != "swWzdLegacy" || definition.GeneralType != 5 ||
        definition.ExpectedHoleTypeValue != definition.LegacyType ||
        definition.ExpectedHoleType != definition.LegacyTypeName) return null;
      // Blind and through each need the name and both integer codes to agree. A definition with
      // mixed codes is neither, so no seed is chosen.
      var blind = definition.EndConditionName == "swEndCondBlind" && definition.EndCondition == 0 && definition.CreatorEndCondition == 0;
      var through = definition.EndConditionName == "swEndCondThroughAll" && definition.EndCondition == 1 && definition.CreatorEndCondition == 1;
      // A simple hole maps to FlatBlind or PlainThrough. A drilled hole maps the same way to the
      // drilled seeds. Counterbored holes are only taken when through.
      if (definition.LegacyTypeName == "swSimple" && definition.LegacyType == 0)
        return blind ? FlatBlind : through ? PlainThrough : null;
      if (definition.LegacyTypeName == "swSimpleDrilled" && definition.LegacyType == 5)
        return blind ? DrilledBlind : through ? DrilledThrough : null;
      if (definition.LegacyTypeName == "swCounterBored" && definition.LegacyType == 2 && through) return CounterBoreThrough;
      return null;
    }

    internal static bool TryGetDrivers(SwWizardHoleDefinition definition, out Dictionary<string, Driver> drivers) {
      drivers = null;
      var seed = SeedFor(definition);
      // Only the EndCondition code is checked here. That is enough because a non-null seed already
      // required the name and both codes to agree.
      var blindEnd = definition != null && definition.EndCondition == 0;
      // The seed null check comes first so a null definition stops before any field is read.
      // Catalog, witness, length and end-reference options must be absent. Position entity ids
      // must be non-blank and unique by ordinal comparison. Profile dimensions must be an empty
      // array. No thread class or countersink may be set. At most four feature bodies are allowed
      // for CounterBoreThrough and two for other seeds. FeatureScope must be true exactly when
      // bodies are listed.
      if (seed == null || definition.Catalog != null || definition.Witness != null || definition.Length != null ||
        definition.EndReference != null || definition.Positions == null || string.IsNullOrWhiteSpace(definition.Positions.SketchNodeId) ||
        definition.Positions.EntityIds == null || definition.Positions.EntityIds.Length == 0 ||
        definition.Positions.EntityIds.Any(string.IsNullOrWhiteSpace) ||
        definition.Positions.EntityIds.Distinct(StringComparer.Ordinal).Count() != definition.Positions.EntityIds.Length ||
        definition.OwnedPositions != null || definition.OwnedPositions3D != null || definition.Controls == null || definition.Properties == null ||
        definition.ProfileDimensions == null || definition.ProfileDimensions.Length != 0 ||
        !string.IsNullOrEmpty(definition.ThreadClass) || definition.NearSideCountersink == true || definition.FarSideCountersink == true ||
        definition.UnderHeadCountersink == true || definition.AutoSelect || definition.AssemblyFeatureScope ||
        !definition.AutoSelectComponents || definition.PropagateFeatureToParts ||
        definition.FeatureBodies == null || definition.FeatureBodies.Length > (seed == CounterBoreThrough ? 4 : 2) ||
        definition.FeatureScope != (definition.FeatureBodies.Length != 0) || definition.MemberBodies == null ||
        definition.MemberBodies.Length != 0) return false;
      // Role keys are compared ordinally, matching the exact-name switches in NativeHoleGeometry.
      var result = new Dictionary<string, Driver>(StringComparer.Ordinal);
      // Refuses a null driver or a value that is NaN, infinite or not above zero. It also refuses
      // a role already filled, so a diameter given both directly and as a property fails. A role
      // the seed does not list is refused too. A driver with an equation must be live and have
      // non-blank text and at least one variable.
      Func<string, Driver, bool> put = (role, driver) => {
        if (driver == null || double.IsNaN(driver.Value) || double.IsInfinity(driver.Value) || driver.Value <= 0 ||
          result.ContainsKey(role) || !seed.Dimensions.Any(mapping => mapping.Role == role) ||
          (driver.Equation != null && (!driver.IsLive || string.IsNullOrWhiteSpace(driver.Equation.Text) ||
          driver.Equation.Variables == null || driver.Equation.Variables.Length == 0))) return false;
        result.Add(role, driver);
        return true;
      };
      // A missing Diameter is not refused here; the completeness check below refuses it.
      if (definition.Diameter != null && !put("Diameter", definition.Diameter)) return false;
      // A depth is only allowed on a blind end, so a through hole that carries a Depth fails.
      if (definition.Depth != null && (!blindEnd || !put("Depth", definition.Depth))) return false;
      // Only these three control names are taken. put still needs the seed to list the name, so a
      // CounterBoreDepth control on a drilled seed fails.
      foreach (var control in definition.Controls) {
        if (control == null || (control.Name != "DrillAngle" && control.Name != "CounterBoreDiameter" && control.Name != "CounterBoreDepth") ||
          !put(control.Name, control.Value)) return false;
      }
      // Property names are not limited here; put refuses any name the seed does not list.
      foreach (var property in definition.Properties) {
        if (property == null || property.Name == null || !put(property.Name, property.Value)) return false;
      }
      // Drilled seeds get a default angle of 118 with no equation when none was supplied.
      if (seed.Dimensions.Any(mapping => mapping.Role == "DrillAngle") && !result.ContainsKey("DrillAngle"))
        result.Add("DrillAngle", new Driver { Value = 118 });
      // Every seed role must now have a driver, for example both Diameter and Depth for FlatBlind.
      if (seed.Dimensions.Any(mapping => !result.ContainsKey(mapping.Role))) return false;
      Driver drillAngle;
      // Together with the positive check in put, this keeps the angle between 0 and 180, both
      // excluded. For example, 118 passes and 180 fails.
      if (result.TryGetValue("DrillAngle", out drillAngle) && drillAngle.Value >= 180) return false;
      Driver counterBoreDiameter;
      // Diameter is known to be present here, because every seed lists it and the completeness
      // check passed. A counterbore of 10 over a hole of 6 passes, while 6 over 6 fails.
      if (result.TryGetValue("CounterBoreDiameter", out counterBoreDiameter) && counterBoreDiameter.Value <= result["Diameter"].Value) return false;
      // drivers stays null on every false return and is set only here.
      drivers = result;
      return true;
    }
  }
}
