using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// A drawing view's printed linework: its visible edges, silhouette edges and vertices, each
    /// with the transform that carries its model coordinates onto the sheet, and their printed
    /// curves compared with a plan's paper curves. Sheet curves are in sheet metres; paper
    /// curves and points are in paper millimetres.
    /// </summary>
    internal static class SwViewCurves
    {
        /// <summary>How far, in paper millimetres, a printed curve may lie from the planned one.</summary>
        private const double CurveToleranceMm = 0.02;

        /// <summary>One visible entity of a view and its model-to-sheet transform.</summary>
        internal sealed class VisibleEntity
        {
            public object Entity;
            public MathTransform ToSheet;
        }

        /// <summary>
        /// The view's visible entities of one selection type. An assembly view yields each
        /// visible component's entities through that component's transform; a view with no
        /// visible components yields the referenced model's own.
        /// </summary>
        internal static IEnumerable<VisibleEntity> VisibleEntities(IView view, int type)
        {
            MathTransform modelToView = view.ModelToViewTransform;
            if (modelToView == null)
            {
                yield break;
            }
            object[] components = SwCom.Objs(view.GetVisibleComponents());
            if (components.Length == 0)
            {
                foreach (object entity in SwCom.Objs(view.GetVisibleEntities2(null, type)))
                {
                    yield return new VisibleEntity { Entity = entity, ToSheet = modelToView };
                }
                yield break;
            }
            foreach (object item in components)
            {
                var component = item as IComponent2;
                if (component == null)
                {
                    continue;
                }
                MathTransform toSheet = ComponentToSheet(component, modelToView);
                foreach (object entity in SwCom.Objs(view.GetVisibleEntities2(component, type)))
                {
                    yield return new VisibleEntity { Entity = entity, ToSheet = toSheet };
                }
            }
        }

        /// <summary>The transform carrying an edge's coordinates onto the sheet: through its
        /// component in an assembly, directly otherwise. Null when the view has none.</summary>
        internal static MathTransform EntityToSheet(IView view, IEdge edge)
        {
            MathTransform modelToView = view.ModelToViewTransform;
            if (modelToView == null)
            {
                return null;
            }
            var component = (edge as IEntity)?.GetComponent() as IComponent2;
            return component == null ? modelToView : ComponentToSheet(component, modelToView);
        }

        /// <summary>Whether a view entity (a model edge's copy) prints the planned curve through
        /// the paper point.</summary>
        internal static bool Matches(IView view, IEntity entity, PaperCurve curve, Point2 paper, MathUtility math)
        {
            var edge = entity as IEdge;
            if (edge == null || curve == null)
            {
                return false;
            }
            MathTransform toSheet = EntityToSheet(view, edge);
            SheetCurve printed = toSheet == null ? null : Printed(edge, toSheet, math);
            return printed != null
                && DistanceMm(printed, paper) <= CurveToleranceMm
                && SameCurve(printed, curve);
        }

        /// <summary>
        /// The view's own visible edge (or silhouette edge) that prints the planned curve through
        /// the paper point, the nearest one when several do; null when none does. Distance is the
        /// nearest printed curve's distance from the paper point, in sheet metres, or
        /// double.MaxValue when the view prints nothing readable.
        /// </summary>
        internal static object Match(IView view, PaperCurve curve, Point2 paper, MathUtility math, out double distance)
        {
            distance = double.MaxValue;
            object best = null;
            double bestMm = double.MaxValue;
            foreach (int type in new[] { (int)swSelectType_e.swSelEDGES, (int)swSelectType_e.swSelSILHOUETTES })
            {
                foreach (VisibleEntity item in VisibleEntities(view, type))
                {
                    SwWatchdog.BeatCurrent("match printed curve");
                    SheetCurve printed = Printed(item.Entity, item.ToSheet, math);
                    if (printed == null)
                    {
                        continue;
                    }
                    double mm = DistanceMm(printed, paper);
                    distance = Math.Min(distance, mm / 1000);
                    if (mm <= CurveToleranceMm && mm < bestMm && curve != null && SameCurve(printed, curve))
                    {
                        best = item.Entity;
                        bestMm = mm;
                    }
                }
            }
            return best;
        }

        /// <summary>The view's visible vertex on the planned curve nearest the paper point, within
        /// the curve tolerance of both; null when there is none.</summary>
        internal static object VertexOnCurve(IView view, PaperCurve curve, Point2 paper, MathUtility math)
        {
            object best = null;
            double bestMm = double.MaxValue;
            foreach (VisibleEntity item in VisibleEntities(view, (int)swSelectType_e.swSelVERTICES))
            {
                SwWatchdog.BeatCurrent("match printed vertex");
                var vertex = item.Entity as IVertex;
                if (vertex == null)
                {
                    continue;
                }
                double[] sheet = ToSheet(math, item.ToSheet, SwCom.Dbls(vertex.GetPoint()));
                if (sheet == null)
                {
                    continue;
                }
                var point = new Point2(sheet[0] * 1000, sheet[1] * 1000);
                double mm = Distance(point, paper);
                if (PaperDistanceMm(curve, point) <= CurveToleranceMm && mm <= CurveToleranceMm && mm < bestMm)
                {
                    best = vertex;
                    bestMm = mm;
                }
            }
            return best;
        }

        /// <summary>A circular edge seen end-on, so that it prints as a circle or an arc: its sheet
        /// centre and radius in sheet metres. Null for any other edge.</summary>
        internal static SheetCurve EndOnCircle(IEdge edge, MathTransform toSheet, MathUtility math)
        {
            SheetCurve printed = Printed(edge, toSheet, math);
            return printed != null && (printed.Kind == "circle" || printed.Kind == "arc") ? printed : null;
        }

        // The component's own transform followed by the view's.
        private static MathTransform ComponentToSheet(IComponent2 component, MathTransform modelToView)
        {
            MathTransform own = component.Transform2;
            return own == null ? modelToView : (MathTransform)own.Multiply(modelToView);
        }

        // An entity's printed curve in sheet metres: a line, an end-on circle or arc, or any other
        // curve as samples. Null for an entity whose geometry cannot be read.
        private static SheetCurve Printed(object entity, MathTransform toSheet, MathUtility math)
        {
            if (toSheet == null)
            {
                return null;
            }
            if (entity is IEdge edge)
            {
                return PrintedEdge(edge, toSheet, math);
            }
            if (entity is ISilhouetteEdge silhouette)
            {
                // A silhouette is the outline of a curved face; only straight ones are read.
                var curve = silhouette.GetCurve() as ICurve;
                double[] start = SwCom.Dbls(silhouette.GetStartPoint());
                double[] end = SwCom.Dbls(silhouette.GetEndPoint());
                if (curve == null || !curve.IsLine() || start.Length < 3 || end.Length < 3)
                {
                    return null;
                }
                return Line(ToSheet(math, toSheet, start), ToSheet(math, toSheet, end));
            }
            return null;
        }

        private static SheetCurve PrintedEdge(IEdge edge, MathTransform toSheet, MathUtility math)
        {
            var curve = edge.GetCurve() as ICurve;
            CurveParamData range = edge.GetCurveParams3();
            if (curve == null || range == null)
            {
                return null;
            }
            double u0 = range.UMinValue, u1 = range.UMaxValue;
            double[] start = ToSheet(math, toSheet, Point(edge, u0));
            double[] end = ToSheet(math, toSheet, Point(edge, u1));
            double[] mid = ToSheet(math, toSheet, Point(edge, (u0 + u1) / 2));
            if (start == null || end == null || mid == null)
            {
                return null;
            }
            if (curve.IsLine())
            {
                return Line(start, end);
            }
            if (curve.IsCircle())
            {
                double[] circle = SwCom.Dbls(curve.CircleParams);
                if (circle.Length >= 7)
                {
                    double[] centre = ToSheet(math, toSheet, new[] { circle[0], circle[1], circle[2] });
                    double r = circle[6];
                    double[] along = ToSheet(math, toSheet,
                        new[] { circle[0] + circle[3] * r, circle[1] + circle[4] * r, circle[2] + circle[5] * r });
                    double printedRadius = Math.Sqrt(Math.Pow(mid[0] - centre[0], 2) + Math.Pow(mid[1] - centre[1], 2));
                    double axisOnSheet = Math.Sqrt(Math.Pow(along[0] - centre[0], 2) + Math.Pow(along[1] - centre[1], 2));
                    // End-on: the axis leaves no trace on the sheet, so the circle prints true.
                    if (printedRadius > 0 && axisOnSheet <= 1e-3 * printedRadius)
                    {
                        bool full = edge.GetStartVertex() == null;
                        return new SheetCurve
                        {
                            Kind = full ? "circle" : "arc",
                            Full = full,
                            CX = centre[0],
                            CY = centre[1],
                            Radius = printedRadius,
                            X0 = start[0],
                            Y0 = start[1],
                            X1 = end[0],
                            Y1 = end[1],
                            MidX = mid[0],
                            MidY = mid[1],
                        };
                    }
                }
            }
            // Any other curve, or a circle seen at an angle, is kept as samples.
            const int Samples = 256;
            var xs = new double[Samples + 1];
            var ys = new double[Samples + 1];
            for (int i = 0; i <= Samples; i++)
            {
                double[] p = ToSheet(math, toSheet, Point(edge, u0 + (u1 - u0) * i / Samples));
                if (p == null)
                {
                    return null;
                }
                xs[i] = p[0];
                ys[i] = p[1];
            }
            return new SheetCurve
            {
                Kind = "samples",
                X0 = start[0],
                Y0 = start[1],
                X1 = end[0],
                Y1 = end[1],
                MidX = mid[0],
                MidY = mid[1],
                Xs = xs,
                Ys = ys,
            };
        }

        private static SheetCurve Line(double[] start, double[] end)
        {
            if (start == null || end == null)
            {
                return null;
            }
            return new SheetCurve
            {
                Kind = "line",
                X0 = start[0],
                Y0 = start[1],
                X1 = end[0],
                Y1 = end[1],
                MidX = (start[0] + end[0]) / 2,
                MidY = (start[1] + end[1]) / 2,
                Xs = new[] { start[0], end[0] },
                Ys = new[] { start[1], end[1] },
            };
        }

        private static double[] Point(IEdge edge, double u)
        {
            double[] values = SwCom.Dbls(edge.Evaluate2(u, 0));
            return values.Length >= 3 ? new[] { values[0], values[1], values[2] } : null;
        }

        private static double[] ToSheet(MathUtility math, MathTransform toSheet, double[] point)
        {
            if (point == null || point.Length < 3)
            {
                return null;
            }
            var created = (MathPoint)math.CreatePoint(new[] { point[0], point[1], point[2] });
            double[] mapped = SwCom.Dbls(((MathPoint)created.MultiplyTransform(toSheet)).ArrayData);
            return mapped.Length >= 2 ? mapped : null;
        }

        // Whether the printed curve is the planned one: a line's ends and middle on the planned
        // line and its ends at the planned ends; a full circle with the planned centre and
        // radius; a polyline's vertices on the printed curve, its ends at the printed ends.
        private static bool SameCurve(SheetCurve printed, PaperCurve curve)
        {
            var start = new Point2(printed.X0 * 1000, printed.Y0 * 1000);
            var end = new Point2(printed.X1 * 1000, printed.Y1 * 1000);
            var mid = new Point2(printed.MidX * 1000, printed.MidY * 1000);
            switch (curve.Kind)
            {
                case "line":
                {
                    var a = new Point2(curve.Points[0], curve.Points[1]);
                    var b = new Point2(curve.Points[2], curve.Points[3]);
                    return PaperDistanceMm(curve, mid) <= CurveToleranceMm
                        && Ends(start, end, a, b);
                }
                case "circle":
                    return printed.Kind == "circle"
                        && Distance(new Point2(printed.CX * 1000, printed.CY * 1000), curve.Center) <= CurveToleranceMm
                        && Math.Abs(printed.Radius * 1000 - curve.Radius) <= CurveToleranceMm;
                case "polyline":
                {
                    int n = curve.Points.Length / 2;
                    for (int i = 0; i < n; i++)
                    {
                        if (DistanceMm(printed, new Point2(curve.Points[2 * i], curve.Points[2 * i + 1])) > CurveToleranceMm)
                        {
                            return false;
                        }
                    }
                    var first = new Point2(curve.Points[0], curve.Points[1]);
                    var last = new Point2(curve.Points[2 * n - 2], curve.Points[2 * n - 1]);
                    return Ends(start, end, first, last);
                }
                default:
                    return false;
            }
        }

        private static bool Ends(Point2 start, Point2 end, Point2 a, Point2 b)
        {
            return (Distance(start, a) <= CurveToleranceMm && Distance(end, b) <= CurveToleranceMm)
                || (Distance(start, b) <= CurveToleranceMm && Distance(end, a) <= CurveToleranceMm);
        }

        // Paper millimetres from the point to the printed curve.
        private static double DistanceMm(SheetCurve printed, Point2 p)
        {
            switch (printed.Kind)
            {
                case "line":
                    return SegmentDistance(p, new Point2(printed.X0 * 1000, printed.Y0 * 1000),
                        new Point2(printed.X1 * 1000, printed.Y1 * 1000));
                case "circle":
                    return Math.Abs(Distance(p, new Point2(printed.CX * 1000, printed.CY * 1000)) - printed.Radius * 1000);
                case "arc":
                    return ArcDistance(printed, p);
                default:
                {
                    double best = double.MaxValue;
                    for (int i = 0; i + 1 < printed.Xs.Length; i++)
                    {
                        best = Math.Min(best, SegmentDistance(p, new Point2(printed.Xs[i] * 1000, printed.Ys[i] * 1000),
                            new Point2(printed.Xs[i + 1] * 1000, printed.Ys[i + 1] * 1000)));
                    }
                    return best;
                }
            }
        }

        // An arc runs from its start through its middle to its end; a point whose direction from
        // the centre falls inside that sweep is measured radially, any other to the nearer end.
        private static double ArcDistance(SheetCurve arc, Point2 p)
        {
            double cx = arc.CX * 1000, cy = arc.CY * 1000, r = arc.Radius * 1000;
            double a0 = Math.Atan2(arc.Y0 * 1000 - cy, arc.X0 * 1000 - cx);
            double am = Math.Atan2(arc.MidY * 1000 - cy, arc.MidX * 1000 - cx);
            double a1 = Math.Atan2(arc.Y1 * 1000 - cy, arc.X1 * 1000 - cx);
            double ap = Math.Atan2(p.Y - cy, p.X - cx);
            // Sweeps measured counter-clockwise from the start; a middle beyond the end means the
            // arc runs clockwise, so the sweeps are taken the other way.
            double toMid = Sweep(a0, am), toEnd = Sweep(a0, a1), toPoint = Sweep(a0, ap);
            bool inside = toMid <= toEnd ? toPoint <= toEnd : toPoint >= toEnd;
            if (inside)
            {
                return Math.Abs(Distance(p, new Point2(cx, cy)) - r);
            }
            return Math.Min(Distance(p, new Point2(arc.X0 * 1000, arc.Y0 * 1000)),
                Distance(p, new Point2(arc.X1 * 1000, arc.Y1 * 1000)));
        }

        private static double Sweep(double from, double to)
        {
            double sweep = to - from;
            while (sweep < 0) sweep += 2 * Math.PI;
            while (sweep >= 2 * Math.PI) sweep -= 2 * Math.PI;
            return sweep;
        }

        // Paper millimetres from the point to the planned curve.
        private static double PaperDistanceMm(PaperCurve curve, Point2 p)
        {
            switch (curve.Kind)
            {
                case "circle":
                    return Math.Abs(Distance(p, curve.Center) - curve.Radius);
                default:
                {
                    double best = double.MaxValue;
                    for (int i = 0; i + 3 < curve.Points.Length; i += 2)
                    {
                        best = Math.Min(best, SegmentDistance(p, new Point2(curve.Points[i], curve.Points[i + 1]),
                            new Point2(curve.Points[i + 2], curve.Points[i + 3])));
                    }
                    return best;
                }
            }
        }

        private static double SegmentDistance(Point2 p, Point2 a, Point2 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared == 0 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared;
            t = Math.Max(0, Math.Min(1, t));
            return Distance(p, new Point2(a.X + t * dx, a.Y + t * dy));
        }

        private static double Distance(Point2 a, Point2 b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }
    }
}
