/*
 * Checks that a build plan's lowering version and parameter mode agree. Version 22 must state
 * 'evaluated' explicitly, and any other version must omit the mode and stay at 'preserve'. An
 * evaluated plan is then rejected if it holds DSL variables, or a Driver with an equation anywhere
 * in a step definition. RequireSameMode makes a child plan use exactly its parent's mode.
 */
using System;
using System.Collections;
using System.Reflection;

namespace ElveVel.Executor.Core
{
    public static class PlanParameterMode
    {
        public const string Preserve = "preserve";
        public const string Evaluated = "evaluated";
        public const int EvaluatedVersion = 22;
        public const string UpdateUnavailable = "evaluated_parameter_mode";
        public const string UpdateUnavailableDetail =
            "this native export contains evaluated dimensions without DSL parameter connections; " +
            "export a fresh copy to apply DSL parameter changes";

        public static void Validate(BuildPlan plan, bool modePresent)
        {
            // modePresent records whether the mode was written at all, so for version 22 an
            // implicit default cannot pass.
            if (plan.LoweringVersion == EvaluatedVersion)
            {
                if (!modePresent || plan.ParameterMode != Evaluated)
                    throw new PlanSchemaError(
                        "lowering_version 22 requires parameter_mode 'evaluated'");
            }
            else if (modePresent || plan.ParameterMode != Preserve)
            {
                throw new PlanSchemaError(
                    "parameter_mode is available only for evaluated lowering_version 22");
            }
            if (plan.ParameterMode != Evaluated) return;
            // An evaluated plan is a flattened one-copy execution payload. Live variables
            // or equations belong to the original preserve-mode connected definition.
            if (plan.Variables.Length != 0)
                throw new PlanSchemaError("evaluated plans must not contain DSL variables");
            foreach (var step in plan.Steps) RejectEquations(step.Definition, 0);
        }

        /// <summary>
        /// Recursive walk over a definition graph. Drivers are checked but not descended into.
        /// Strings, primitives and enums are leaves. Dictionaries contribute only their values,
        /// other sequences their items, and any other object its public instance fields; properties
        /// are not visited.
        /// </summary>
        private static void RejectEquations(object value, int depth)
        {
            if (value == null) return;
            // Depth starts at 0 for a step definition, so a value 33 levels down throws before it
            // is inspected.
            if (depth > 32) throw new PlanSchemaError(
                "evaluated plan definition exceeds nesting limit");
            if (value is Driver driver)
            {
                if (driver.Equation != null)
                    throw new PlanSchemaError("evaluated plans must not contain Driver equations");
                return;
            }
            var type = value.GetType();
            // Tested before IEnumerable so that a string is treated as a leaf rather than walked
            // as a sequence of characters.
            if (value is string || type.IsPrimitive || type.IsEnum) return;
            if (value is IDictionary nested)
            {
                foreach (object child in nested.Values) RejectEquations(child, depth + 1);
                return;
            }
            if (value is IEnumerable values)
            {
                foreach (object child in values) RejectEquations(child, depth + 1);
                return;
            }
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                RejectEquations(field.GetValue(value), depth + 1);
        }

        public static void RequireSameMode(BuildPlan parent, BuildPlan child)
        {
            RequireSameMode(parent.ParameterMode, child);
        }

        public static void RequireSameMode(string parentMode, BuildPlan child)
        {
            // Ordinal, case-sensitive comparison, under which two null modes count as equal.
            if (!string.Equals(parentMode, child.ParameterMode, StringComparison.Ordinal))
                throw new PlanSchemaError(
                    "native source and assembly plans must use their parent parameter_mode");
        }

    }
}
