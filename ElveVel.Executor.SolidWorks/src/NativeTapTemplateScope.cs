/*
 * Reads back the bodies a hole wizard feature is scoped to and returns them as a sorted set of
 * Base64-encoded persistent references. It fails the step when the scope cannot be accessed, is
 * not an explicit body list, or its bodies cannot each be given a distinct reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using sw = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    internal static class NativeTapTemplateScope
    {
        // Reads the feature scope bodies while selections are accessed;
        // identity is the Body2 persistent reference byte[] state, not labels/counts.
        internal static string[] ReadSelectedReferences(sw.IModelDoc2 doc, sw.IWizardHoleFeatureData2 wizard)
        {
            if (!wizard.AccessSelections(doc, null)) throw new SwStepFailure("sw_hole_template_scope_access_failed");
            // Selection access is released in the finally block on every exit after a successful
            // AccessSelections, including each throw below.
            try
            {
                if (!wizard.FeatureScope || wizard.AutoSelect) throw new SwStepFailure("sw_hole_template_scope_mode_mismatch");
                object[] scope = SwCom.Objs(wizard.FeatureScopeBodies);
                // The readback must hold between 1 and 10000 entries, agree with the reported
                // count, and contain only bodies.
                if (scope.Length == 0 || scope.Length > 10000 || scope.Length != wizard.GetFeatureScopeBodiesCount() || scope.Any(body => !(body is sw.IBody2)))
                    throw new SwStepFailure("sw_hole_template_scope_readback_invalid");
                var references = new HashSet<string>(StringComparer.Ordinal);
                foreach (object body in scope)
                {
                    byte[] reference = ((sw.IModelDocExtension)doc.Extension).GetPersistReference3(body) as byte[];
                    // A duplicate encoded reference fails the read rather than being merged into
                    // the set.
                    if (reference == null || reference.Length == 0 || !references.Add(Convert.ToBase64String(reference)))
                        throw new SwStepFailure("sw_hole_template_scope_identity_invalid");
                }
                // Ordinal sorting makes the result independent of the order in which the bodies
                // come back.
                return references.OrderBy(value => value, StringComparer.Ordinal).ToArray();
            }
            finally { wizard.ReleaseSelectionAccess(); }
        }
    }
}
