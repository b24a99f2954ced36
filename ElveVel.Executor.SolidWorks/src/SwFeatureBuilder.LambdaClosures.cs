/*
 * Small helper objects hold state captured for SwFeatureBuilder's steps and expose methods that
 * serve as delegates. Some are predicates and projections for LINQ queries, some wrap document and
 * feature-manager calls, and some validation routines throw SwStepFailure when read-back evidence
 * disagrees with the plan. The caller fills in the public fields before calling any method, and
 * several helpers reach through owner._ctx to the shared document, feature manager, equation
 * manager and log. Some helpers chain to others: FreshBodyClosure builds SameBodyClosure,
 * DimensionRowClosure delegates to CountersinkDimensionClosure, and the equation helpers read
 * WizardHostClosure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using ElveVel.Executor.Core;
using Frame = ElveVel.Executor.Core.Frame;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Holds no fields, so its methods can be used as delegates without capturing anything per
        /// call.
        /// </summary>
        private sealed class CachedLambdas
        {
            /// <summary>
            /// One shared instance is enough because the object carries no state.
            /// </summary>
            public static readonly CachedLambdas Instance = new CachedLambdas();

            internal DispatchWrapper WrapDispatch(object item)
            {
                return new DispatchWrapper(item);
            }

            /// <summary>
            /// A boxed zero gives false and any other integer gives true; values that
            /// Convert.ToInt32 cannot convert throw rather than return false.
            /// </summary>
            internal bool IsNonZeroCode(object code)
            {
                return Convert.ToInt32(code) != 0;
            }

            internal bool IsTypeOnePoint(ISketchPoint p)
            {
                return p.Type == 1;
            }

            internal Edge ClaimEdge(ChamferFaceClaim claim)
            {
                return claim.Edge;
            }

            internal string SeedGlobalOf(NativeHoleTemplateDimension mapping)
            {
                return mapping.SeedGlobal;
            }

            internal bool IsLive(Driver driver)
            {
                return driver.IsLive;
            }

            internal string FirstOf(Tuple<string, string> mapping)
            {
                return mapping.Item1;
            }

            internal DispatchWrapper WrapBody(IBody2 body)
            {
                return new DispatchWrapper(body);
            }
        }

        /// <summary>
        /// frame, owner and natives must all be set before either method runs; natives gathers
        /// every element created, in creation order.
        /// </summary>
        private sealed class AdvancedHoleElementClosure
        {
            public Frame frame;
            public SwFeatureBuilder owner;
            public List<object> natives;

            /// <summary>
            /// Sketch X/Y are taken as plane coordinates with z = 0 and mapped into model space by
            /// frame; both X and Y must be non-null, because .Value is read without a check.
            /// </summary>
            internal Vec3 ToModelPoint(ElveVel.Executor.Core.SketchEntity p)
            {
                return frame.ToModel(new Vec3(p.X.Value, p.Y.Value, 0d));
            }

            internal object CreateNativeElement(SwAdvancedHoleElement wanted)
            {
                // The element kind is resolved through NativeHoleContracts.AdvancedCode from the
                // "element_types" table before the document extension creates the data object.
                object element = ((IModelDocExtension)owner._ctx.Doc.Extension).CreateAdvancedHoleElementData(
                    NativeHoleContracts.AdvancedCode("element_types", wanted.ElementType));
                // A null result stops the step at once instead of passing a missing element to the
                // apply routines.
                if (element == null)
                    throw new SwStepFailure("sw_advanced_hole_native_element_unavailable");
                // The element is recorded before its settings are applied, so if an apply call
                // throws, the element is still in natives.
                natives.Add(element);
                // A straight-tap request needs both the general and the straight-tap interface of
                // the same object; every other element kind gets only the common blind settings.
                var straightTap = wanted as SwAdvancedStraightTapElement;
                if (straightTap != null)
                    ApplyAdvancedStraightTap(straightTap, (IAdvancedHoleElementData)element, (IStraightTapElementData)element);
                else
                    ApplyAdvancedBlindCommon(wanted, (IAdvancedHoleElementData)element);
                return element;
            }
        }

        /// <summary>
        /// property is reported in every failure message; height is the countersink height used by
        /// the geometric check.
        /// </summary>
        private sealed class CountersinkDimensionClosure
        {
            public string property;
            public double height;

            internal SwStepFailure Unproved()
            {
                return new SwStepFailure("sw_hole_countersink_coupled_dimension_unproved: " + property);
            }

            /// <summary>
            /// A null row, a missing key, a non-number, NaN and infinity all end in the same
            /// Unproved failure.
            /// </summary>
            internal double RequireNumber(JsonValue.Object row, string name)
            {
                JsonValue value;
                if (row != null && row.TryGet(name, out value))
                {
                    var number = value as JsonValue.Number;
                    if (number != null && !double.IsNaN(number.Value) && !double.IsInfinity(number.Value))
                        return number.Value;
                }
                throw Unproved();
            }

            /// <summary>
            /// Only JSON strings are accepted, so a numeric dimension_name also fails.
            /// </summary>
            internal string RequireString(JsonValue.Object row, string name)
            {
                JsonValue value;
                if (row != null && row.TryGet(name, out value))
                {
                    var text = value as JsonValue.String;
                    if (text != null)
                        return text.Value;
                }
                throw Unproved();
            }

            /// <summary>
            /// The displayed size must equal raw + 2·height·tan(angle/2). For example, raw 6,
            /// height 1 and angle π/2 give tan(π/4) = 1, so the expected value is 8. Angles are
            /// limited to the open range (0, π), and raw must be positive.
            /// </summary>
            internal bool MatchesCountersink(double display, double raw, double angle)
            {
                return angle > 0d && angle < Math.PI && raw > 0d
                    && SameLength(display, raw + 2d * height * Math.Tan(angle / 2d));
            }
        }

        private sealed class DimensionRowClosure
        {
            public string name;
            public CountersinkDimensionClosure check;

            /// <summary>
            /// A row without a string dimension_name throws instead of returning false, so a search
            /// over rows stops at the first malformed row.
            /// </summary>
            internal bool Matches(JsonValue.Object row)
            {
                return check.RequireString(row, "dimension_name") == name;
            }
        }

        private sealed class HeadClearanceClosure
        {
            public string property;
            public double offset;

            internal double RequireNumber(JsonValue.Object row, string name)
            {
                JsonValue value;
                // There is no null check on row; Differs screens out non-object samples before
                // calling this.
                if (row.TryGet(name, out value))
                {
                    var number = value as JsonValue.Number;
                    if (number != null && !double.IsNaN(number.Value) && !double.IsInfinity(number.Value))
                        return number.Value;
                }
                throw new SwStepFailure("sw_hole_driver_transform_evidence_incomplete: " + property);
            }

            /// <summary>
            /// A non-object sample counts as differing. For an object, the clearance must lie
            /// within an absolute 1e-10 of offset: offset 0.002 against 0.002000000001 gives a gap
            /// of 1e-12, so the sample matches. An object that lacks head_clearance_si throws
            /// instead of returning a result.
            /// </summary>
            internal bool Differs(JsonValue sample)
            {
                var row = sample as JsonValue.Object;
                return row == null || Math.Abs(RequireNumber(row, "head_clearance_si") - offset) > 1e-10;
            }
        }

        private sealed class LinearPatternClosure
        {
            public SwFeatureBuilder owner;
            public LinearPatternFeatureData pd;
            public LinearPatternDefinition def;

            /// <summary>
            /// pd must already hold the pattern data when CreateFeature runs, because that call
            /// passes pd and not this method's return value.
            /// </summary>
            internal object CreateDefinition()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateDefinition(6);
            }

            internal Feature CreateFeature()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateFeature(pd);
            }

            /// <summary>
            /// Input that is not a LinearPatternFeatureData is silently ignored. Spacing is scaled
            /// by MmToM, and this variant also sets GeometryPattern, which ApplySpacing leaves
            /// untouched.
            /// </summary>
            internal void ApplyGeometryPattern(object data)
            {
                var pattern = data as LinearPatternFeatureData;
                if (pattern != null)
                {
                    pattern.D1Spacing = def.Spacing.Value * MmToM;
                    pattern.D1TotalInstances = def.Count;
                    pattern.GeometryPattern = true;
                }
            }

            internal void ApplySpacing(object data)
            {
                var pattern = data as LinearPatternFeatureData;
                if (pattern != null)
                {
                    pattern.D1Spacing = def.Spacing.Value * MmToM;
                    pattern.D1TotalInstances = def.Count;
                }
            }
        }

        /// <summary>
        /// The fields carry pre-computed arguments that are shared by the extrusion and cut calls,
        /// so both branches use identical end conditions, depths and draft settings.
        /// </summary>
        private sealed class ExtrudeClosure
        {
            public ExtrudeDefinition def;
            public SwFeatureBuilder owner;
            public bool sd;
            public bool dir;
            public int t1;
            public int t2;
            public double d1;
            public double d2;
            public bool dchk1;
            public bool dchk2;
            public bool ddir1;
            public bool ddir2;
            public double dang1;
            public double dang2;
            public bool useMerge;
            public List<IBody2> scopedBodies;

            internal object CreateFeature()
            {
                // Only the exact Op string "add" builds a boss extrusion, merged according to
                // useMerge; any other Op falls through to a cut, which uses def.NormalCut.
                if (def.Op == "add")
                {
                    // scopedBodies must be non-null. When the list is empty, the argument computed
                    // from scopedBodies.Count == 0 becomes true.
                    return SwCom.Call<Feature>(() =>
                        ((IFeatureManager)owner._ctx.Fm).FeatureExtrusion3(
                            sd, false, dir, t1, t2, d1, d2, dchk1, dchk2, ddir1, ddir2, dang1, dang2,
                            false, false, false, false, useMerge, true, scopedBodies.Count == 0, 0, 0d, false),
                        "FeatureExtrusion3", owner._ctx.Log, 6);
                }
                return SwCom.Call<Feature>(() =>
                    ((IFeatureManager)owner._ctx.Fm).FeatureCut4(
                        sd, false, dir, t1, t2, d1, d2, dchk1, dchk2, ddir1, ddir2, dang1, dang2,
                        false, false, false, false, def.NormalCut, true, scopedBodies.Count == 0,
                        false, false, false, 0, 0d, false, false),
                    "FeatureCut4", owner._ctx.Log, 6);
            }

            internal bool Rebuild()
            {
                return owner._ctx.Doc.ForceRebuild3(false);
            }
        }

        private sealed class ExtrudeScopeClosure
        {
            public IExtrudeFeatureData2 data;
            public PlanStep step;
            public SwFeatureBuilder owner;

            internal List<IBody2> ReadScopedBodies()
            {
                // The read-back must contain bodies only; one foreign selection aborts with the
                // step name, and an empty scope gives an empty list.
                object[] items = SwCom.Objs(data.FeatureScopeBodies);
                if (items.Any(body => !(body is IBody2)))
                    throw new SwStepFailure("extrude " + step.Name + ": body scope readback returned a non-body selection");
                return items.Cast<IBody2>().ToList();
            }
        }

        private sealed class FreshBodyClosure
        {
            /// <summary>
            /// fresh holds the bodies read after the operation; scope must be set, because identity
            /// checks reach owner through it.
            /// </summary>
            public List<IBody2> fresh;
            public ExtrudeScopeClosure scope;

            /// <summary>
            /// Returns true when old matches any body in fresh under owner.SameWeldObject; an empty
            /// fresh list gives false.
            /// </summary>
            internal bool StillPresent(IBody2 old)
            {
                var match = new SameBodyClosure();
                match.outer = this;
                match.old = old;
                return fresh.Any(match.IsSame);
            }
        }

        private sealed class SameBodyClosure
        {
            public IBody2 old;
            public FreshBodyClosure outer;

            internal bool IsSame(IBody2 body)
            {
                return outer.scope.owner.SameWeldObject(old, body);
            }
        }

        private sealed class EquationTextClosure
        {
            public SwFeatureBuilder owner;
            public string text;

            internal int Add()
            {
                // Adds text through Add2 with -1 as the index and false as the last flag, and
                // returns the integer result that Add2 gives.
                return owner._ctx.Eq.Add2(-1, text, false);
            }

            internal int EvaluateAll()
            {
                return owner._ctx.Eq.EvaluateAll();
            }
        }

        private sealed class RemoveThreadClosure
        {
            /// <summary>
            /// total and retained name the entries in the values object; source holds the
            /// properties from before the change, and proof supplies source_dimension_values.
            /// </summary>
            public string total;
            public string retained;
            public JsonValue.Object source;
            public JsonValue.Object proof;

            /// <summary>
            /// t is the total depth, l the retained depth and r = t − l the thread depth. With t =
            /// 10 and l = 4, r must be 6, so ThreadDepth must be 6, TapDrillDepth 10, values[total]
            /// 10 and values[retained] 4. Requiring r &lt; t also forces l &gt; 0.
            /// </summary>
            internal void Validate(JsonValue.Object properties, JsonValue.Object values, double l, double t, double r)
            {
                // Only NotSupportedException becomes the unproved failure; any other exception
                // from the property check passes through unchanged.
                try
                {
                    NativeRemoveThreadGeometry.ValidateProperties(properties);
                }
                catch (NotSupportedException)
                {
                    throw RemoveThreadUnproved();
                }

                if (RequiredNumber(properties, "Type") != 56d
                    || RequiredNumber(properties, "EndCondition") != 0d
                    || RequiredNumber(properties, "CosmeticThreadType") != 0d
                    || RequiredNumber(properties, "ThreadEndCondition") != 0d
                    || t <= 0d || l <= 0d || r <= 0d || r >= t
                    || !SameValue(r, t - l)
                    || !SameValue(RequiredNumber(properties, "ThreadDepth"), r)
                    || !SameValue(RequiredNumber(properties, "TapDrillDepth"), t)
                    || !SameValue(RequiredNumber(values, total), t)
                    || !SameValue(RequiredNumber(values, retained), l)
                    || properties.Items.Count != source.Items.Count)
                {
                    throw RemoveThreadUnproved();
                }

                JsonValue.Object sourceValues = RequiredObject(proof, "source_dimension_values");
                // Every dimension except the two depth entries must be numeric and equal to its
                // source value; the counts must match, so no dimension may be added or dropped.
                if (values.Items.Count != sourceValues.Items.Count || sourceValues.Items.Any(pair =>
                    {
                        if (pair.Key == total || pair.Key == retained) return false;
                        JsonValue current;
                        if (!values.TryGet(pair.Key, out current)) return true;
                        var currentNumber = current as JsonValue.Number;
                        var sourceNumber = pair.Value as JsonValue.Number;
                        return currentNumber == null || sourceNumber == null
                            || !SameValue(currentNumber.Value, sourceNumber.Value);
                    }))
                {
                    throw RemoveThreadUnproved();
                }

                foreach (KeyValuePair<string, JsonValue> entry in source.Items)
                {
                    // The two depth properties are skipped here because they are expected to
                    // change and were already checked against t and r.
                    if (entry.Key == "TapDrillDepth" || entry.Key == "ThreadDepth") continue;
                    JsonValue current;
                    if (!properties.TryGet(entry.Key, out current)) throw RemoveThreadUnproved();
                    var currentNumber = current as JsonValue.Number;
                    var sourceNumber = entry.Value as JsonValue.Number;
                    // Numbers are compared with SameValue's tolerance; any other pair of values
                    // must serialize to identical JSON text.
                    bool differs = currentNumber != null && sourceNumber != null
                        ? !SameValue(currentNumber.Value, sourceNumber.Value)
                        : Json.Write(current) != Json.Write(entry.Value);
                    if (differs) throw RemoveThreadUnproved();
                }

                foreach (string flag in new[] { "ReverseDirection", "NearSideCounterSink", "FarSideCounterSink", "UnderHeadCounterSink" })
                {
                    // Each flag must be present as a JSON boolean set to false; a missing flag, a
                    // non-boolean or true all fail.
                    var set = properties.Get(flag) as JsonValue.Bool;
                    if (set == null || set.Value) throw RemoveThreadUnproved();
                }

                // The tap drill diameter must be positive and smaller than the thread diameter,
                // and the drill angle must lie strictly between 0 and π.
                if (RequiredNumber(properties, "TapDrillDiameter") <= 0d
                    || RequiredNumber(properties, "ThreadDiameter") <= RequiredNumber(properties, "TapDrillDiameter")
                    || RequiredNumber(properties, "DrillAngle") <= 0d
                    || RequiredNumber(properties, "DrillAngle") >= Math.PI)
                {
                    throw RemoveThreadUnproved();
                }
            }
        }

        private sealed class SketchOffsetClosure
        {
            public Driver[] origin;
            public Driver u;
            public Driver v;

            /// <summary>
            /// Builds the dot product of origin and axis as a Driver expression, 0 + o0·a0 + o1·a1
            /// + o2·a2. For example, origin (1,2,3) and axis (0,1,0) give 2. origin needs at least
            /// three entries.
            /// </summary>
            internal Driver Project(Vec3 axis)
            {
                Driver sum = DriverArithmetic.Literal(0d);
                for (int i = 0; i < 3; i++)
                    sum = DriverArithmetic.Add(sum, DriverArithmetic.Scale(origin[i], axis[i]));
                return sum;
            }

            /// <summary>
            /// Returns a copy with X shifted by u and Y by v; null coordinates stay null. Radius,
            /// angles and the id lists are copied as they stand, so ThroughIds still refers to the
            /// same list as the input.
            /// </summary>
            internal ElveVel.Executor.Core.SketchEntity Shift(ElveVel.Executor.Core.SketchEntity e)
            {
                return new ElveVel.Executor.Core.SketchEntity
                {
                    Id = e.Id,
                    Type = e.Type,
                    Construction = e.Construction,
                    X = e.X == null ? null : DriverArithmetic.Add(e.X, u),
                    Y = e.Y == null ? null : DriverArithmetic.Add(e.Y, v),
                    StartId = e.StartId,
                    EndId = e.EndId,
                    CenterId = e.CenterId,
                    Radius = e.Radius,
                    StartAngleDeg = e.StartAngleDeg,
                    EndAngleDeg = e.EndAngleDeg,
                    Clockwise = e.Clockwise,
                    ThroughIds = e.ThroughIds,
                    Closed = e.Closed,
                    Degree = e.Degree
                };
            }
        }

        private sealed class BaseFlangeClosure
        {
            public SwFeatureBuilder owner;
            public BaseFlangeFeatureData data;

            /// <summary>
            /// As with the linear pattern, data must be filled before CreateFeature, which passes
            /// data and not the object returned here.
            /// </summary>
            internal object CreateDefinition()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateDefinition(34);
            }

            internal Feature CreateFeature()
            {
                return ((IFeatureManager)owner._ctx.Fm).CreateFeature(data);
            }
        }

        private sealed class SheetFoldClosure
        {
            public SwFeatureBuilder owner;
            public SheetFoldDefinition def;
            public bool flip;
            public short bendPos;
            public CustomBendAllowance allowance;

            internal Feature InsertBend()
            {
                // The angle is converted from degrees to radians, so 90 becomes π/2. A null
                // BendRadius passes true with radius 0; otherwise the radius is scaled by MmToM
                // and the flag is false.
                return ((IFeatureManager)owner._ctx.Fm).InsertSheetMetal3dBend(
                    def.Angle.Value * Math.PI / 180d,
                    def.BendRadius == null,
                    def.BendRadius != null ? def.BendRadius.Value * MmToM : 0d,
                    flip,
                    bendPos,
                    allowance);
            }
        }

        private sealed class WizardHostClosure
        {
            public SwFeatureBuilder owner;
            public BuiltSketch sourceSketch;
            public Vec3[] modelPoints;
            public HashSet<string> beforeTargets;

            /// <summary>
            /// An equation is local when it is not a global variable.
            /// </summary>
            internal bool IsLocal(int i)
            {
                return !owner._ctx.Eq.get_GlobalVariable(i);
            }

            internal string TargetOf(int i)
            {
                // The target is the trimmed text before the first '='; for an equation such as "A"
                // = 5, it returns "A" with its quotes kept.
                return owner._ctx.Eq.get_Equation(i).Split('=')[0].Trim();
            }

            internal void SelectHost()
            {
                // Only the first model point is used, so modelPoints must not be empty.
                owner.SelectNativeWizardHost(sourceSketch, modelPoints[0], false, true);
            }
        }

        private sealed class MappedEquationClosure
        {
            public Tuple<string, string> mapping;
            public WizardHostClosure host;

            /// <summary>
            /// An equation counts as a new copy only if it is local, its target was absent from the
            /// beforeTargets snapshot, it has exactly one '=', and its right side is exactly the
            /// quoted mapping.Item1. For example, with Item1 A, the equation "B" = "A" passes, but
            /// "B" = "A" + 1 fails.
            /// </summary>
            internal bool IsNewCopyOf(int i)
            {
                return !host.owner._ctx.Eq.get_GlobalVariable(i)
                    && !host.beforeTargets.Contains(host.owner._ctx.Eq.get_Equation(i).Split('=')[0].Trim())
                    && host.owner._ctx.Eq.get_Equation(i).Split('=').Length == 2
                    && host.owner._ctx.Eq.get_Equation(i).Split('=')[1].Trim() == "\"" + mapping.Item1 + "\"";
            }
        }

        private sealed class NamedEquationClosure
        {
            public string name;
            public WizardHostClosure host;

            internal bool ReferencesName(int i)
            {
                // This matches the quoted name anywhere on the right side, so expressions that
                // merely use the name also count.
                return !host.owner._ctx.Eq.get_GlobalVariable(i)
                    && host.owner._ctx.Eq.get_Equation(i).Split('=')[1].Contains("\"" + name + "\"");
            }

            internal bool DefinesGlobal(int i)
            {
                // Matches a global whose trimmed left side is the quoted name itself.
                return host.owner._ctx.Eq.get_GlobalVariable(i)
                    && host.owner._ctx.Eq.get_Equation(i).Split('=')[0].Trim() == "\"" + name + "\"";
            }
        }

        private sealed class StructuralMemberClosure
        {
            public StructuralMemberDefinition definition;

            internal bool AtLocate(ISketchPoint p)
            {
                // Point coordinates are multiplied by 1000 before being compared with Locate,
                // within 1e-6. For example, p.X = 0.05 gives 50, which matches a Locate[0] of 50.
                return Math.Abs(p.X * 1000d - definition.Locate[0]) < 1e-06
                    && Math.Abs(p.Y * 1000d - definition.Locate[1]) < 1e-06;
            }
        }

        private sealed partial class AssetImportClosure
        {
            public SwFeatureBuilder owner;
            public string assetPath;
            public IModelDoc2 importDoc;
            public string importTitle;
            public int actErr;
        }
    }
}
