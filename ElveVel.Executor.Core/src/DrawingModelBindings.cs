/*
 * Refuses a drawing plan that is not bound to the given model plan, throwing PlanSchemaError at
 * the first mismatch; the plan-id check runs before any view is looked at.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    public static class DrawingModelBindings
    {
        public static void Validate(DrawingPlan plan, BuildPlan model)
        {
            if (plan.Source.ModelPlanId != model.PlanId)
                throw new PlanSchemaError("drawing_plan.source.model_plan_id does not match the root model plan");
            // Names compare ordinally, so case must match; a non-assembly model gives an empty
            // set, so only views with a null ModelComponent pass.
            var components = model.Document.Kind == "assembly"
                ? new HashSet<string>(model.Components.Select(component => component.Name), StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            foreach (var view in plan.Sheets.SelectMany(sheet => sheet.Views))
                if (view.ModelComponent != null && !components.Contains(view.ModelComponent))
                    throw new PlanSchemaError(
                        $"drawing_plan view {view.Id}.model_component does not name a component in the root assembly plan");
        }
    }
}
