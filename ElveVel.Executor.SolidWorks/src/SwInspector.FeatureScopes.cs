/*
 * Exposes SolidWorks feature parameters as JSON values for sheet-metal, hole-wizard, sweep,
 * pattern and mirror features, using small scope classes that each wrap a feature-data object.
 * Scopes are built with empty constructors and public fields, so callers must assign the fields a
 * method touches before calling it. Scopes that need the document, feature, row or inspector walk
 * a link chain that ends at some baseFlange.outer.root. Lengths are multiplied by MToMm, while
 * angles, counts, ratios and enum codes pass through unscaled. Selection-based reads sit between
 * AccessSelections and a ReleaseSelectionAccess in a finally block, and a false AccessSelections
 * throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using ElveVel.Executor.Core;
using static ElveVel.Executor.SolidWorks.SwInspector;
using sw = SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks {
    public sealed partial class SwInspector
    {
        sealed partial class ThreadScope
        {
            /// <summary>
            /// Reads the geometry of the thread's edge into a fresh JSON object that
            /// ReadEdgeGeometry fills in place. The document and inspector come through the
            /// seven-level outer chain and then
            /// edgeFlange.oneBend.sketchedBend.baseFlange.outer.root, so every link in that path
            /// must be set.
            /// </summary>
            internal JsonValue ThreadEdge()
            {
                // The check sits before the try, so a false result throws without calling
                // ReleaseSelectionAccess for an access that never opened.
                if (!thread.AccessSelections((object)outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    JsonValue.Object body = new JsonValue.Object();
                    outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.ReadEdgeGeometry(body, outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, thread.Edge);
                    return body;
                }
                finally
                {
                    // Runs whether ReadEdgeGeometry returns or throws, so the thread's selection
                    // access is always closed once it has been opened.
                    thread.ReleaseSelectionAccess();
                }
            }
        }
        /// <summary>
        /// Reads base-flange parameters from flange. Its outer.root holds the inspector, document
        /// and feature, and the other scopes that need these reach the same root through a
        /// baseFlange link.
        /// </summary>
        sealed class BaseFlangeScope
        {
            public IBaseFlangeFeatureData flange;
            /// <summary>
            /// Supplies root for CustomBendAllowance and SheetTab; the plain getters use only
            /// flange.
            /// </summary>
            public FeatureDefinitionOuterScope outer;

            public BaseFlangeScope()
            {
            }

            /// <summary>
            /// Thickness and BendRadius are multiplied by MToMm, while KFactor below is a ratio and
            /// is returned unscaled.
            /// </summary>
            internal JsonValue Thickness()
            {
                return SwInspector.N(flange.Thickness * MToMm);
            }

            internal JsonValue BendRadius()
            {
                return SwInspector.N(flange.BendRadius * MToMm);
            }

            internal JsonValue ReverseThickness()
            {
                return new JsonValue.Bool(flange.ReverseThickness);
            }

            internal JsonValue KFactor()
            {
                return SwInspector.N(flange.KFactor);
            }

            internal JsonValue UseGaugeTable()
            {
                return new JsonValue.Bool(flange.UseGaugeTable);
            }

            /// <summary>
            /// Casts the GetCustomBendAllowance result to ICustomBendAllowance before the inspector
            /// builds its geometry; a null result passes through the cast as null.
            /// </summary>
            internal JsonValue CustomBendAllowance()
            {
                return outer.root.inspector.BendAllowanceGeometry((ICustomBendAllowance)flange.GetCustomBendAllowance());
            }

            /// <summary>
            /// Hands the document, the feature and the flange data together to the inspector, which
            /// builds the sheet-tab value from all three.
            /// </summary>
            internal JsonValue SheetTab()
            {
                return outer.root.inspector.SheetTabContext(outer.root.doc, outer.root.feature, flange);
            }

        }
        /// <summary>
        /// Reads hole-wizard parameters from hole. CatalogIdentity, AccessSelections and
        /// HolePositions reach root through cosmeticThread and its whole outer chain, so those
        /// links must be set for these three methods. The plain getters need only hole.
        /// </summary>
        sealed class WizardHoleScope
        {
            public IWizardHoleFeatureData2 hole;
            public ThreadScope cosmeticThread;
            /// <summary>
            /// Delegate caches for the StackSize calls. The constructor leaves them null, and the
            /// ?? assignment in the counter-sink and tap-drill methods fills each one from a method
            /// group on first use and reuses it afterwards. A delegate assigned before the first
            /// call is used as given instead of the default reader.
            /// </summary>
            public Func<bool> nearSinkForDiameter;
            public Func<double> nearSinkDiameter;
            public Func<bool> nearSinkForAngle;
            public Func<double> nearSinkAngle;
            public Func<bool> tappedForDiameter;
            public Func<double> thruTapDiameter;
            public Func<bool> tappedForDepth;
            public Func<double> thruTapDepth;

            public WizardHoleScope()
            {
            }

            /// <summary>
            /// Passes only hole to the inspector. The root is needed here just to reach the
            /// inspector.
            /// </summary>
            internal JsonValue CatalogIdentity()
            {
                return cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.WizardCatalogIdentity(hole);
            }

            internal JsonValue HoleType()
            {
                // Returns the raw numeric hole type; HoleTypeName gives the matching enum name.
                return SwInspector.N(hole.Type);
            }

            internal JsonValue Diameter()
            {
                return SwInspector.N(hole.Diameter * MToMm);
            }

            internal JsonValue Depth()
            {
                return SwInspector.N(hole.Depth * MToMm);
            }

            internal JsonValue EndCondition()
            {
                return SwInspector.N(hole.EndCondition);
            }

            internal JsonValue ReverseDirection()
            {
                return new JsonValue.Bool(hole.ReverseDirection);
            }

            internal JsonValue FeatureScope()
            {
                return new JsonValue.Bool(hole.FeatureScope);
            }

            internal JsonValue AutoSelect()
            {
                return new JsonValue.Bool(hole.AutoSelect);
            }

            /// <summary>
            /// Returns the AccessSelections result rather than throwing on false, and releases
            /// nothing itself, so the caller owns the matching ReleaseSelectionAccess on hole.
            /// </summary>
            internal bool AccessSelections()
            {
                return hole.AccessSelections((object)cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null);
            }

            /// <summary>
            /// Returns the COM value as a plain object with no JSON conversion, and opens no
            /// selection access of its own.
            /// </summary>
            internal object FeatureScopeBodies()
            {
                return hole.FeatureScopeBodies;
            }

            internal JsonValue CounterBoreDiameter()
            {
                return SwInspector.N(hole.CounterBoreDiameter * MToMm);
            }

            internal JsonValue CounterBoreDepth()
            {
                return SwInspector.N(hole.CounterBoreDepth * MToMm);
            }

            /// <summary>
            /// Passes the main counter-sink diameter and two cached delegates to StackSize, then
            /// scales the StackSize result by MToMm. The delegates read NearSideCounterSink and
            /// NearCounterSinkDiameter from hole only when StackSize invokes them.
            /// </summary>
            internal JsonValue CounterSinkDiameter()
            {
                return SwInspector.N(SwInspector.StackSize(hole.CounterSinkDiameter,
                    nearSinkForDiameter ?? (nearSinkForDiameter = IsNearSideCounterSink),
                    nearSinkDiameter ?? (nearSinkDiameter = NearCounterSinkDiameter)) * MToMm);
            }

            /// <summary>
            /// Default reader cached in nearSinkForDiameter.
            /// </summary>
            internal bool IsNearSideCounterSink()
            {
                return hole.NearSideCounterSink;
            }

            internal double NearCounterSinkDiameter()
            {
                return hole.NearCounterSinkDiameter;
            }

            /// <summary>
            /// Follows the same StackSize pattern as CounterSinkDiameter, but the result gets no
            /// MToMm factor, just like DrillAngle.
            /// </summary>
            internal JsonValue CounterSinkAngle()
            {
                return SwInspector.N(SwInspector.StackSize(hole.CounterSinkAngle,
                    nearSinkForAngle ?? (nearSinkForAngle = IsNearSideCounterSinkForAngle),
                    nearSinkAngle ?? (nearSinkAngle = NearCounterSinkAngle)));
            }

            /// <summary>
            /// Reads the same flag as IsNearSideCounterSink. The angle path caches it separately in
            /// nearSinkForAngle, so the angle and diameter delegates can differ.
            /// </summary>
            internal bool IsNearSideCounterSinkForAngle()
            {
                return hole.NearSideCounterSink;
            }

            internal double NearCounterSinkAngle()
            {
                return hole.NearCounterSinkAngle;
            }

            /// <summary>
            /// Casts the numeric Type to swWzdHoleTypes_e and takes its name. A code with no
            /// matching enum member comes out as its number in text form, as Enum.ToString does.
            /// </summary>
            internal JsonValue HoleTypeName()
            {
                return SwInspector.S(((sw.swWzdHoleTypes_e)hole.Type).ToString());
            }

            /// <summary>
            /// A null Standard becomes an empty string, so this value is always a JSON string.
            /// FastenerType, FastenerSize and ThreadClass handle null the same way.
            /// </summary>
            internal JsonValue Standard()
            {
                return SwInspector.S(hole.Standard ?? "");
            }

            internal JsonValue FastenerType()
            {
                return SwInspector.S(hole.FastenerType ?? "");
            }

            internal JsonValue FastenerSize()
            {
                return SwInspector.S(hole.FastenerSize ?? "");
            }

            /// <summary>
            /// HoleDepth and HoleDiameter are separate properties from Depth and Diameter above,
            /// and both are also scaled by MToMm.
            /// </summary>
            internal JsonValue HoleDepth()
            {
                return SwInspector.N(hole.HoleDepth * MToMm);
            }

            internal JsonValue HoleDiameter()
            {
                return SwInspector.N(hole.HoleDiameter * MToMm);
            }

            /// <summary>
            /// The drill angle is returned without MToMm.
            /// </summary>
            internal JsonValue DrillAngle()
            {
                return SwInspector.N(hole.DrillAngle);
            }

            internal JsonValue HeadClearance()
            {
                return SwInspector.N(hole.HeadClearance * MToMm);
            }

            /// <summary>
            /// HeadClearanceType is an enum code and is not scaled, unlike HeadClearance above it.
            /// </summary>
            internal JsonValue HeadClearanceType()
            {
                return SwInspector.N(hole.HeadClearanceType);
            }

            internal JsonValue NearSideCounterSink()
            {
                return new JsonValue.Bool(hole.NearSideCounterSink);
            }

            internal JsonValue FarSideCounterSink()
            {
                return new JsonValue.Bool(hole.FarSideCounterSink);
            }

            internal JsonValue UnderHeadCounterSink()
            {
                return new JsonValue.Bool(hole.UnderHeadCounterSink);
            }

            /// <summary>
            /// Uses the counter-sink pattern with different inputs. The flag delegate asks whether
            /// hole.Type is in TappedWizardTypes, and the alternative value is
            /// ThruTapDrillDiameter. The StackSize result is then scaled by MToMm.
            /// </summary>
            internal JsonValue TapDrillDiameter()
            {
                return SwInspector.N(SwInspector.StackSize(hole.TapDrillDiameter,
                    tappedForDiameter ?? (tappedForDiameter = IsTappedForDiameter),
                    thruTapDiameter ?? (thruTapDiameter = ThruTapDrillDiameter)) * MToMm);
            }

            /// <summary>
            /// Makes the same test as IsTappedForDepth, but the two are cached in separate fields,
            /// tappedForDiameter and tappedForDepth.
            /// </summary>
            internal bool IsTappedForDiameter()
            {
                return SwInspector.TappedWizardTypes.Contains(hole.Type);
            }

            internal double ThruTapDrillDiameter()
            {
                return hole.ThruTapDrillDiameter;
            }

            /// <summary>
            /// Same as TapDrillDiameter, using TapDrillDepth, ThruTapDrillDepth and the
            /// tappedForDepth and thruTapDepth caches.
            /// </summary>
            internal JsonValue TapDrillDepth()
            {
                return SwInspector.N(SwInspector.StackSize(hole.TapDrillDepth,
                    tappedForDepth ?? (tappedForDepth = IsTappedForDepth),
                    thruTapDepth ?? (thruTapDepth = ThruTapDrillDepth)) * MToMm);
            }

            internal bool IsTappedForDepth()
            {
                return SwInspector.TappedWizardTypes.Contains(hole.Type);
            }

            internal double ThruTapDrillDepth()
            {
                return hole.ThruTapDrillDepth;
            }

            internal JsonValue ThreadDiameter()
            {
                return SwInspector.N(hole.ThreadDiameter * MToMm);
            }

            internal JsonValue ThreadDepth()
            {
                return SwInspector.N(hole.ThreadDepth * MToMm);
            }

            /// <summary>
            /// ThreadEndCondition and CosmeticThreadType are enum codes returned as plain numbers.
            /// </summary>
            internal JsonValue ThreadEndCondition()
            {
                return SwInspector.N(hole.ThreadEndCondition);
            }

            internal JsonValue CosmeticThreadType()
            {
                return SwInspector.N(hole.CosmeticThreadType);
            }

            internal JsonValue ThreadClass()
            {
                return SwInspector.S(hole.ThreadClass ?? "");
            }

            /// <summary>
            /// Hands the document, the feature, hole and root.row to the inspector, all taken from
            /// the one root reached through cosmeticThread.
            /// </summary>
            internal JsonValue HolePositions()
            {
                return cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.WizardHolePositions(cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.feature, hole, cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.row);
            }
        }
        /// <summary>
        /// Reads sweep parameters from sweep and reaches root through wizardHole.cosmeticThread and
        /// its chain. profileGetter and pathGetter cache delegates to Profile and Path. SweepSketch
        /// receives a reader for the profile or path rather than the value itself.
        /// </summary>
        sealed class SweepScope
        {
            public ISweepFeatureData sweep;
            public WizardHoleScope wizardHole;
            public Func<object> profileGetter;
            public Func<object> pathGetter;

            public SweepScope()
            {
            }

            /// <summary>
            /// ProfileSketch and PathSketch send the same document and sweep and differ only in the
            /// getter they pass, each cached on first call.
            /// </summary>
            internal JsonValue ProfileSketch()
            {
                return wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.SweepSketch(wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, sweep, profileGetter ?? (profileGetter = Profile));
            }

            internal object Profile()
            {
                return sweep.Profile;
            }

            internal JsonValue PathSketch()
            {
                return wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.SweepSketch(wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, sweep, pathGetter ?? (pathGetter = Path));
            }

            internal object Path()
            {
                return sweep.Path;
            }

            /// <summary>
            /// Takes the path type from the GetPathType method rather than a property.
            /// </summary>
            internal JsonValue PathType()
            {
                return SwInspector.N(sweep.GetPathType());
            }

            internal JsonValue CircularProfile()
            {
                return new JsonValue.Bool(sweep.CircularProfile);
            }

            internal JsonValue TangentPropagation()
            {
                return new JsonValue.Bool(sweep.TangentPropagation);
            }

            internal JsonValue MergeSmoothFaces()
            {
                return new JsonValue.Bool(sweep.MergeSmoothFaces);
            }

            /// <summary>
            /// IsThinFeature is a method call on the sweep data.
            /// </summary>
            internal JsonValue IsThinFeature()
            {
                return new JsonValue.Bool(sweep.IsThinFeature());
            }

            internal JsonValue TwistControlType()
            {
                return SwInspector.N(sweep.TwistControlType);
            }

            /// <summary>
            /// Returns the twist angle without MToMm.
            /// </summary>
            internal JsonValue TwistAngle()
            {
                return SwInspector.N(sweep.GetTwistAngle());
            }

            internal JsonValue ReverseTwistDirection()
            {
                return new JsonValue.Bool(sweep.D1ReverseTwistDir);
            }

            internal JsonValue Direction()
            {
                return SwInspector.N(sweep.Direction);
            }

            internal JsonValue PathAlignmentType()
            {
                return SwInspector.N(sweep.PathAlignmentType);
            }

            internal JsonValue StartTangencyType()
            {
                return SwInspector.N(sweep.StartTangencyType);
            }

            internal JsonValue EndTangencyType()
            {
                return SwInspector.N(sweep.EndTangencyType);
            }

            internal JsonValue AlignWithEndFaces()
            {
                return new JsonValue.Bool(sweep.AlignWithEndFaces);
            }

            internal JsonValue FeatureScope()
            {
                return new JsonValue.Bool(sweep.FeatureScope);
            }

            internal JsonValue AutoSelect()
            {
                return new JsonValue.Bool(sweep.AutoSelect);
            }

            /// <summary>
            /// Returns the result instead of throwing and does not release, so the caller owns the
            /// ReleaseSelectionAccess on sweep.
            /// </summary>
            internal bool AccessSelections()
            {
                return sweep.AccessSelections((object)wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null);
            }

            internal object FeatureScopeBodies()
            {
                return sweep.FeatureScopeBodies;
            }

            internal JsonValue Merge()
            {
                return new JsonValue.Bool(sweep.Merge);
            }

            /// <summary>
            /// Counts guide curves while selection access is open. SwCom.Objs turns the GuideCurves
            /// COM value into an array, and its Length is the count. The finally block releases
            /// access even if the conversion throws.
            /// </summary>
            internal JsonValue GuideCurveCount()
            {
                if (!sweep.AccessSelections((object)wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    return SwInspector.N(SwCom.Objs(sweep.GuideCurves).Length);
                }
                finally
                {
                    sweep.ReleaseSelectionAccess();
                }
            }

        }
        /// <summary>
        /// Reads circular-pattern parameters from circ. Axis and Transforms reach root through
        /// sweepFeature.wizardHole.cosmeticThread and its chain, so every link there must be set
        /// for those two methods.
        /// </summary>
        sealed class CircularPatternScope
        {
            public ICircularPatternFeatureData circ;
            public SweepScope sweepFeature;

            public CircularPatternScope()
            {
            }

            internal JsonValue TotalInstances()
            {
                return SwInspector.N(circ.TotalInstances);
            }

            internal JsonValue EqualSpacing()
            {
                return new JsonValue.Bool(circ.EqualSpacing);
            }

            /// <summary>
            /// Spacing is returned as read, with no MToMm factor.
            /// </summary>
            internal JsonValue Spacing()
            {
                return SwInspector.N(circ.Spacing);
            }

            internal JsonValue ReverseDirection()
            {
                return new JsonValue.Bool(circ.ReverseDirection);
            }

            /// <summary>
            /// The array is passed as object to PatternFeatureNames, which builds the names value
            /// from it.
            /// </summary>
            internal JsonValue PatternFeatures()
            {
                return SwInspector.PatternFeatureNames((object)circ.PatternFeatureArray);
            }

            internal JsonValue SkippedItems()
            {
                return SwInspector.Numbers(Array.ConvertAll<object, double>(((IEnumerable)SwCom.Objs(circ.SkippedItemArray)).Cast<object>().ToArray(),
                    (Converter<object, double>)((object o) => Convert.ToDouble(o))), 1.0);
            }

            /// <summary>
            /// Reads the axis entity's geometry while selection access on circ is open. A false
            /// AccessSelections throws before the try, so no release is attempted.
            /// </summary>
            internal JsonValue Axis()
            {
                if (!circ.AccessSelections((object)sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    return sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.EntityGeometry(sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, circ.Axis);
                }
                finally
                {
                    circ.ReleaseSelectionAccess();
                }
            }

            /// <summary>
            /// Opens selection access on circ, then builds the instance transforms from root.data
            /// with indices 0, 1 and 2. circ itself only brackets that read with access and
            /// release.
            /// </summary>
            internal JsonValue Transforms()
            {
                if (!circ.AccessSelections((object)sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    return SwInspector.InstanceTransforms(sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.data, new int[] { 0, 1, 2 });
                }
                finally
                {
                    circ.ReleaseSelectionAccess();
                }
            }
        }
        /// <summary>
        /// Reads two-direction linear-pattern parameters from lin, using D1 and D2 for the two
        /// directions. D1Axis and Transforms reach root through
        /// circularPattern.sweepFeature.wizardHole.cosmeticThread and its chain.
        /// </summary>
        sealed class LinearPatternScope
        {
            public ILinearPatternFeatureData lin;
            public CircularPatternScope circularPattern;

            public LinearPatternScope()
            {
            }

            internal JsonValue D1TotalInstances()
            {
                return SwInspector.N(lin.D1TotalInstances);
            }

            internal JsonValue D1Spacing()
            {
                // D1Spacing and D2Spacing are returned without MToMm, unlike the scaled lengths of
                // the other scopes.
                return SwInspector.N(lin.D1Spacing);
            }

            internal JsonValue D1ReverseDirection()
            {
                return new JsonValue.Bool(lin.D1ReverseDirection);
            }

            /// <summary>
            /// Reads the axis type through GetD1AxisType, a method rather than a property.
            /// </summary>
            internal JsonValue D1AxisType()
            {
                return SwInspector.N(lin.GetD1AxisType());
            }

            internal JsonValue D2TotalInstances()
            {
                return SwInspector.N(lin.D2TotalInstances);
            }

            internal JsonValue D2Spacing()
            {
                return SwInspector.N(lin.D2Spacing);
            }

            internal JsonValue D2ReverseDirection()
            {
                return new JsonValue.Bool(lin.D2ReverseDirection);
            }

            /// <summary>
            /// Reports whether a second direction is set, via IsDirection2Specified. The D2 getters
            /// read their properties either way.
            /// </summary>
            internal JsonValue Direction2Specified()
            {
                return new JsonValue.Bool(lin.IsDirection2Specified());
            }

            internal JsonValue PatternFeatures()
            {
                return SwInspector.PatternFeatureNames((object)lin.PatternFeatureArray);
            }

            /// <summary>
            /// Same conversion as CircularPatternScope.SkippedItems, applied to
            /// lin.SkippedItemArray with factor 1.0.
            /// </summary>
            internal JsonValue SkippedItems()
            {
                return SwInspector.Numbers(Array.ConvertAll<object, double>(((IEnumerable)SwCom.Objs(lin.SkippedItemArray)).Cast<object>().ToArray(),
                    (Converter<object, double>)((object o) => Convert.ToDouble(o))), 1.0);
            }

            /// <summary>
            /// Reads the first-direction axis geometry between AccessSelections and
            /// ReleaseSelectionAccess on lin.
            /// </summary>
            internal JsonValue D1Axis()
            {
                if (!lin.AccessSelections((object)circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    return circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.EntityGeometry(circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, lin.D1Axis);
                }
                finally
                {
                    lin.ReleaseSelectionAccess();
                }
            }

            /// <summary>
            /// Same as CircularPatternScope.Transforms: root.data with indices 0, 1 and 2,
            /// bracketed by selection access on lin instead of circ.
            /// </summary>
            internal JsonValue Transforms()
            {
                if (!lin.AccessSelections((object)circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    return SwInspector.InstanceTransforms(circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.data, new int[] { 0, 1, 2 });
                }
                finally
                {
                    lin.ReleaseSelectionAccess();
                }
            }

        }
        /// <summary>
        /// Reads mirror-pattern data. MirrorPlane reaches root through linearPattern and the chain
        /// behind it.
        /// </summary>
        sealed class MirrorPatternScope
        {
            public IMirrorPatternFeatureData mirrorPattern;
            public LinearPatternScope linearPattern;

            public MirrorPatternScope()
            {
            }

            internal JsonValue PatternFeatures()
            {
                return SwInspector.PatternFeatureNames((object)mirrorPattern.PatternFeatureArray);
            }

            internal JsonValue GeometryPattern()
            {
                return new JsonValue.Bool(mirrorPattern.GeometryPattern);
            }

            /// <summary>
            /// The mirror plane is a selection-based entity, so it is read only while access on
            /// mirrorPattern is open, and the finally block releases it.
            /// </summary>
            internal JsonValue MirrorPlane()
            {
                if (!mirrorPattern.AccessSelections((object)linearPattern.circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    return linearPattern.circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.EntityGeometry(linearPattern.circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, mirrorPattern.Plane);
                }
                finally
                {
                    mirrorPattern.ReleaseSelectionAccess();
                }
            }

        }
        /// <summary>
        /// Reads mirror-body data. MirrorFace reaches root through mirrorPatternScope and the links
        /// behind it.
        /// </summary>
        sealed class MirrorSolidScope
        {
            public IMirrorSolidFeatureData mirrorSolid;
            public MirrorPatternScope mirrorPatternScope;

            public MirrorSolidScope()
            {
            }

            internal JsonValue Merge()
            {
                return new JsonValue.Bool(mirrorSolid.Merge);
            }

            internal JsonValue KnitSurface()
            {
                return new JsonValue.Bool(mirrorSolid.KnitSurface);
            }

            /// <summary>
            /// Reads the mirror face geometry under selection access on mirrorSolid, releasing it
            /// in finally even when EntityGeometry throws.
            /// </summary>
            internal JsonValue MirrorFace()
            {
                if (!mirrorSolid.AccessSelections((object)mirrorPatternScope.linearPattern.circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    return mirrorPatternScope.linearPattern.circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.inspector.EntityGeometry(mirrorPatternScope.linearPattern.circularPattern.sweepFeature.wizardHole.cosmeticThread.outer.outer.outer.outer.outer.outer.outer.edgeFlange.oneBend.sketchedBend.baseFlange.outer.root.doc, mirrorSolid.Face);
                }
                finally
                {
                    mirrorSolid.ReleaseSelectionAccess();
                }
            }

        }
        /// <summary>
        /// Reads sketched-bend parameters from bend. CustomBendAllowance and FixedFace use
        /// baseFlange.outer.root directly.
        /// </summary>
        sealed class SketchedBendScope
        {
            public ISketchedBendFeatureData bend;
            public BaseFlangeScope baseFlange;

            public SketchedBendScope()
            {
            }

            internal JsonValue BendAngle()
            {
                return SwInspector.N(bend.BendAngle);
            }

            internal JsonValue BendRadius()
            {
                // The bend radius is scaled by MToMm, while BendAngle above is returned unscaled.
                return SwInspector.N(bend.BendRadius * MToMm);
            }

            internal JsonValue PositionType()
            {
                return SwInspector.N(bend.PositionType);
            }

            internal JsonValue ReverseDirection()
            {
                return new JsonValue.Bool(bend.ReverseDirection);
            }

            internal JsonValue UseDefaultBendRadius()
            {
                return new JsonValue.Bool(bend.UseDefaultBendRadius);
            }

            internal JsonValue UseDefaultBendAllowance()
            {
                return new JsonValue.Bool(bend.UseDefaultBendAllowance);
            }

            /// <summary>
            /// Passes the GetCustomBendAllowance result straight to the inspector, without the
            /// ICustomBendAllowance cast that BaseFlangeScope applies.
            /// </summary>
            internal JsonValue CustomBendAllowance()
            {
                return baseFlange.outer.root.inspector.BendAllowanceGeometry(bend.GetCustomBendAllowance());
            }

            /// <summary>
            /// Builds the stationary-face value: the entity geometry, the raw stationary point, a
            /// model-space point when the feature has an absorbed sketch, and the closest point on
            /// the face. All steps run under one selection access on bend, released in finally.
            /// </summary>
            internal JsonValue FixedFace()
            {
                if (!bend.AccessSelections((object)baseFlange.outer.root.doc, null)) { throw new NotSupportedException("AccessSelections returned false"); }
                try
                {
                    // Filled by GetFixedFace, then overwritten with the transformed point if a
                    // sketch is found. The closest-point lambda reads whatever values these locals
                    // hold when it runs.
                    double x;
                    double y;
                    double z;
                    object selected =
                        bend.GetFixedFace(out x, out y, out z);
                    // EntityGeometry returns a JsonValue.Object, so more keys can be added to it
                    // below.
                    JsonValue.Object body = baseFlange.outer.root.inspector.EntityGeometry(baseFlange.outer.root.doc, selected);
                    // Records the point exactly as GetFixedFace returned it, scaled by MToMm.
                    body.Add("stationary_point_mm", SwInspector.Numbers(new double[]
                    {
                        x, y, z
                    }, MToMm));
                    // With no absorbed sketch the point stays as returned, and no
                    // stationary_point_model_mm key is written.
                    ISketch absorbed = SwInspector.AbsorbedSketchObject(baseFlange.outer.root.feature);
                    if (absorbed !=
                        null)
                    {
                        // Inverts ModelToSketchTransform to get the sketch-to-model mapping. Its
                        // ArrayData holds a row-major 3x3 block in 0..8, the translation in 9..11
                        // and the scale at 12, following the MathTransform layout.
                        double[] elems = SwCom.Dbls(((IMathTransform)((MathTransform)absorbed.ModelToSketchTransform).Inverse()).ArrayData);
                        double[] pt =
                            new double[]
                            {
                                x, y, z
                            };
                        double[] skp = new double[3];
                        // Treats the point as a row vector times the 3x3 block, then applies the
                        // scale and translation: skp[r] = (x*e[r] + y*e[3+r] + z*e[6+r]) * e[12] +
                        // e[9+r]. For example, identity rotation, scale 1 and translation (0.01,
                        // 0, 0) map (0.002, 0.003, 0) to (0.012, 0.003, 0).
                        for (int r = 0; r < 3; r++)
                        {
                            double acc = 0;
                            for (int c = 0; c < 3; c++) acc += pt[c] * elems[c * 3 + r];
                            skp[r] = acc * elems[12] + elems[9 + r];
                        }
                        body.Add("stationary_point_model_mm", SwInspector.Numbers(skp, MToMm));
                        // Overwriting x, y and z makes the closest-face query use the model-space
                        // point when a sketch was absorbed.
                        x = skp[0];
                        y = skp[1];
                        z = skp[2];
                    }
                    // The lambda throws NotSupportedException when the stationary entity is not an
                    // IFace2 or the closest-point result has fewer than three values. Otherwise it
                    // scales only the first three values by MToMm.
                    baseFlange.outer.root.inspector.ReadField(body, "stationary_face_point_mm", (() =>
                    {
                        IFace2 face = selected as IFace2;
                        if (face == null) { throw new NotSupportedException("stationary entity is not a face"); }
                        double[] closest = SwCom.Dbls(face.GetClosestPointOn(x, y, z));
                        if (closest.Length < 3) { throw new NotSupportedException("stationary face closest point unavailable"); }
                        return SwInspector.Numbers(closest.Take(3).ToArray(), MToMm);
                    }));
                    return body;
                }
                finally
                {
                    // Closes selection access whether GetFixedFace, the transform or ReadField
                    // succeeded or threw.
                    bend.ReleaseSelectionAccess();
                }
            }
        }
        /// <summary>
        /// Holds a stationary entity and a query point for ClosestFacePoint. All four fields must
        /// be assigned first, because the empty constructor leaves selected null and the
        /// coordinates at zero.
        /// </summary>
        sealed class FixedFaceScope
        {
            public object selected;
            public double x;
            public double y;
            public double z;

            public FixedFaceScope()
            {
            }

            /// <summary>
            /// Performs the same face check and closest-point lookup as the lambda in
            /// SketchedBendScope.FixedFace. It uses x, y and z as given, without any sketch
            /// transform, and opens no selection access.
            /// </summary>
            internal JsonValue ClosestFacePoint()
            {
                IFace2 face = selected as IFace2;
                if (face == null) { throw new NotSupportedException("stationary entity is not a face"); }
                double[] closest = SwCom.Dbls(face.GetClosestPointOn(x, y, z));
                if (closest.Length < 3) { throw new NotSupportedException("stationary face closest point unavailable"); }
                return SwInspector.Numbers(closest.Take(3).ToArray(), MToMm);
            }
        }
        /// <summary>
        /// Reads one-bend parameters from bendComponent. BendRadius is scaled by MToMm, while
        /// BendAngle, BendAllowanceType and KFactor pass through unscaled.
        /// </summary>
        sealed class OneBendScope
        {
            public IOneBendFeatureData bendComponent;
            public SketchedBendScope sketchedBend;

            public OneBendScope()
            {
            }

            internal JsonValue BendAngle()
            {
                return SwInspector.N(bendComponent.BendAngle);
            }

            internal JsonValue BendRadius()
            {
                return SwInspector.N(bendComponent.BendRadius * MToMm);
            }

            internal JsonValue BendAllowanceType()
            {
                return SwInspector.N(bendComponent.BendAllowanceType);
            }

            internal JsonValue KFactor()
            {
                return SwInspector.N(bendComponent.KFactor);
            }

            internal JsonValue BendDown()
            {
                return new JsonValue.Bool(bendComponent.BendDown);
            }

        }
        /// <summary>
        /// Reads edge-flange parameters from wall and reaches root through
        /// oneBend.sketchedBend.baseFlange. The two Func fields have the same signatures as
        /// AccessSelections and Edges.
        /// </summary>
        sealed class EdgeFlangeScope
        {
            public IEdgeFlangeFeatureData wall;
            public OneBendScope oneBend;
            public Func<bool> accessSelectionsGetter;
            public Func<object> edgesGetter;

            public EdgeFlangeScope()
            {
            }

            internal JsonValue UseDefaultBendAllowance()
            {
                return new JsonValue.Bool(wall.UseDefaultBendAllowance);
            }

            /// <summary>
            /// Sends the wall's custom bend allowance to the inspector uncast, as SketchedBendScope
            /// does.
            /// </summary>
            internal JsonValue CustomBendAllowance()
            {
                return oneBend.sketchedBend.baseFlange.outer.root.inspector.BendAllowanceGeometry(wall.GetCustomBendAllowance());
            }

            internal JsonValue OffsetDimType()
            {
                return SwInspector.N(wall.OffsetDimType);
            }

            internal JsonValue UseDefaultBendRelief()
            {
                return new JsonValue.Bool(wall.UseDefaultBendRelief);
            }

            internal JsonValue AutoReliefType()
            {
                return SwInspector.N(wall.AutoReliefType);
            }

            internal JsonValue UseReliefRatio()
            {
                return new JsonValue.Bool(wall.UseReliefRatio);
            }

            /// <summary>
            /// ReliefRatio is a ratio and is returned unscaled, while ReliefWidth and ReliefDepth
            /// below are lengths scaled by MToMm.
            /// </summary>
            internal JsonValue ReliefRatio()
            {
                return SwInspector.N(wall.ReliefRatio);
            }

            /// <summary>
            /// The gap distance is scaled by MToMm.
            /// </summary>
            internal JsonValue GapDistance()
            {
                return SwInspector.N(wall.GapDistance * MToMm);
            }

            internal JsonValue BendRadius()
            {
                return SwInspector.N(wall.BendRadius * MToMm);
            }

            internal JsonValue BendAngle()
            {
                return SwInspector.N(wall.BendAngle);
            }

            internal JsonValue UseDefaultBendRadius()
            {
                return new JsonValue.Bool(wall.UseDefaultBendRadius);
            }

            /// <summary>
            /// OffsetDistance is scaled by MToMm, while OffsetType and OffsetDimType are enum codes
            /// returned as plain numbers.
            /// </summary>
            internal JsonValue OffsetDistance()
            {
                return SwInspector.N(wall.OffsetDistance * MToMm);
            }

            internal JsonValue OffsetType()
            {
                return SwInspector.N(wall.OffsetType);
            }

            internal JsonValue PositionType()
            {
                return SwInspector.N(wall.PositionType);
            }

            internal JsonValue ReliefWidth()
            {
                return SwInspector.N(wall.ReliefWidth * MToMm);
            }

            internal JsonValue ReliefDepth()
            {
                return SwInspector.N(wall.ReliefDepth * MToMm);
            }

            /// <summary>
            /// Returns the result rather than throwing and does not release, so the caller owns the
            /// ReleaseSelectionAccess on wall.
            /// </summary>
            internal bool AccessSelections()
            {
                return wall.AccessSelections((object)oneBend.sketchedBend.baseFlange.outer.root.doc, null);
            }

            /// <summary>
            /// Returns wall.Edges as a raw object and opens no selection access itself.
            /// </summary>
            internal object Edges()
            {
                return wall.Edges;
            }

        }
        sealed partial class EdgeScope
        {
            /// <summary>
            /// The empty constructor leaves edge and outer null, so both must be assigned before
            /// any member uses them.
            /// </summary>
            public IEdge edge;
            /// <summary>
            /// Link from this edge to an EdgeReadersScope.
            /// </summary>
            public EdgeReadersScope outer;

            public EdgeScope()
            {
            }
        }
    }
}
