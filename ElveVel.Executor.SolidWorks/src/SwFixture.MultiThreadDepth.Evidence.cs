/*
 * Re-resolves an owned sketch point and its sketch from saved persistent references and turns
 * their live state into a JSON evidence object. Capture first proves the identity has not drifted.
 * It then records the point in sketch and model coordinates, the dimension's system value, the
 * first consumer equation text, and each equation row with its value, global flag and disabled
 * flag. Unless told not to, it also records body volume, area and solid count from SwMeasure. An
 * identity mismatch throws instead of returning partial data.
 */
using ElveVel.Executor.Core;
using System;
using System.Linq;
using sw = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        private sealed class MatrixLiveIdentity
        {
            /// <summary>
            /// Capture reads only the first index, so an empty array makes it throw.
            /// </summary>
            public int[] consumers;
            public MatrixEquationScope scope;

            internal JsonValue.Object Capture(bool includeMeasure = true)
            {
                object pointObject = scope.doc.Extension.GetObjectByPersistReference3(scope.pointReference, out int pointError);
                sw.ISketchPoint liveFreshPoint = pointObject as sw.ISketchPoint;
                object sketchObject = scope.doc.Extension.GetObjectByPersistReference3(scope.sketchReference, out int sketchError);
                sw.IFeature liveFreshSketch = sketchObject as sw.IFeature;
                sw.ISketch liveFreshSpecific = liveFreshSketch == null ? null : liveFreshSketch.GetSpecificFeature2() as sw.ISketch;
                // Every check must pass: both lookups succeed, the point still lies in that
                // sketch, its type and ID string equal the saved pointId, and re-persisting the
                // point and the sketch yields byte-for-byte the saved references.
                if (pointError != 0 || sketchError != 0 || liveFreshPoint == null || liveFreshSpecific == null || scope.context.sw.IsSame(liveFreshPoint.GetSketch(), liveFreshSpecific) != 1 || scope.pointId != liveFreshPoint.Type + ":" + string.Join(":", SwCom.Dbls(liveFreshPoint.GetID())) || !((byte[])scope.doc.Extension.GetPersistReference3(liveFreshPoint)).SequenceEqual(scope.pointReference) || !((byte[])scope.doc.Extension.GetPersistReference3(liveFreshSketch)).SequenceEqual(scope.sketchReference))
                { throw new SwExportFailure("source_mismatch", "matrix exact owned-point identity changed"); }
                var measured = new JsonValue.Object();
                var local = new JsonValue.Array(); foreach (double value in new[] { liveFreshPoint.X, liveFreshPoint.Y, liveFreshPoint.Z }) { local.Add(new JsonValue.Number(value)); }
                measured.Add("point_local_m", local);
                // Converts the sketch-space point to model space by applying the inverse of the
                // model-to-sketch transform; the values are metres and are scaled to millimetres
                // below, so 0.0125 is recorded as 12.5.
                var model = SwCom.Dbls(((sw.IMathPoint)((sw.IMathPoint)((sw.IMathUtility)scope.context.sw.GetMathUtility()).CreatePoint(new[] { liveFreshPoint.X, liveFreshPoint.Y, liveFreshPoint.Z })).MultiplyTransform(((sw.IMathTransform)liveFreshSpecific.ModelToSketchTransform).Inverse())).ArrayData);
                var delta = new JsonValue.Array(); foreach (double value in model) { delta.Add(new JsonValue.Number(value * 1000.0)); }
                measured.Add("point_model_mm", delta);
                measured.Add("dimension_si", new JsonValue.Number(scope.dimension.SystemValue));
                measured.Add("dimension_equation", new JsonValue.String(scope.eq.get_Equation(consumers[0])));
                var equations = new JsonValue.Array();
                // Read once before the loop and indexed by equation number, so it must cover every
                // index below GetCount.
                bool[] disabled = SwEquationStates.ReadDisabled(scope.eq);
                for (int i = 0; i < scope.eq.GetCount(); i++)
                {
                    var item = new JsonValue.Object();
                    item.Add("text", new JsonValue.String(scope.eq.get_Equation(i))); item.Add("value", new JsonValue.Number(scope.eq.get_Value(i)));
                    item.Add("global", new JsonValue.Bool(scope.eq.get_GlobalVariable(i))); item.Add("disabled", new JsonValue.Bool(disabled[i]));
                    equations.Add(item);
                }
                measured.Add("equations", equations);
                if (includeMeasure)
                {
                    MeasuredState state = new SwMeasure(scope.context.sw, scope.context.log).Measure(scope.doc);
                    var volume = new JsonValue.Object();
                    volume.Add("volume_mm3", new JsonValue.Number(state.VolumeMm3)); volume.Add("area_mm2", new JsonValue.Number(state.SurfaceAreaMm2)); volume.Add("solid_count", new JsonValue.Number(state.SolidCount, true, false));
                    measured.Add("bodies", volume);
                }
                return measured;
            }

            /// <summary>
            /// Same as Capture with body measurement included.
            /// </summary>
            internal JsonValue.Object CaptureWithBodies() { return Capture(); }
        }
    }
}
