using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>Pure arithmetic of the native-spline pilot.</summary>
    public static class SplineFitPoints
    {
        /// <summary>Native-spline fit points that belong to the spline's own shape
        /// definition: the through-ids of the sketch's splines, minus every id this
        /// sketch's entity endpoints/centres, relations or dimensions name (exact
        /// case-sensitive match).</summary>
        public static HashSet<string> OnlyThrough(SketchDefinition def)
        {
            HashSet<string> fits = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> referenced = new HashSet<string>(StringComparer.Ordinal);
            if (def == null) return fits;
            // Entities, Relations and Dimensions, and each spline's ThroughIds, must be non-null.
            // Only def itself is checked.
            foreach (SketchEntity entity in def.Entities)
            {
                if (entity.Type == "spline")
                    foreach (string through in entity.ThroughIds)
                        if (through != null) fits.Add(through);
                // A spline's own start and end ids are collected too, so a through-id that is also
                // an endpoint drops out.
                foreach (string id in new[] { entity.StartId, entity.EndId, entity.CenterId })
                    if (id != null) referenced.Add(id);
            }
            foreach (SketchRelation relation in def.Relations)
                foreach (string id in new[] { relation.AId, relation.BId, relation.AboutId })
                    if (id != null) referenced.Add(id);
            foreach (SketchDimension dimension in def.Dimensions)
                foreach (string id in new[] { dimension.AId, dimension.BId, dimension.TargetId })
                    if (id != null) referenced.Add(id);
            // Subtracting only after every reference is gathered makes the result independent of
            // entity order.
            fits.ExceptWith(referenced);
            return fits;
        }
    }
}
