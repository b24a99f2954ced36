/*
 * Lists the solid bodies a feature owns now: it reads every solid body of the part, including
 * hidden ones, and keeps those whose feature list holds the producer.
 */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed class SwOwnedBodies
    {
        private readonly SwDocContext _ctx;

        public SwOwnedBodies(SwDocContext ctx) { _ctx = ctx; }

        /// <summary>Every solid body the producer owns now.</summary>
        public List<IBody2> Snapshot(Feature producer)
        {
            object[] values = SwCom.Objs(_ctx.Part.GetBodies2((int)swBodyType_e.swSolidBody, false));
            // Any unreadable entry fails the snapshot rather than being skipped, so no owned body
            // is silently left out.
            if (values.Any(value => !(value is IBody2)))
                throw new SwStepFailure("a current solid body could not be read");
            // IsSame compares native identity; a result of 1 means the same feature.
            List<IBody2> owned = values.Cast<IBody2>()
                .Where(body => SwCom.Objs(body.GetFeatures()).Any(feature => _ctx.Sw.IsSame(feature, producer) == 1))
                .ToList();
            return owned;
        }
    }
}
