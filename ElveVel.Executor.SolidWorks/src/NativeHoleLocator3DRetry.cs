using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    internal static class NativeHoleLocator3DRetry
    {
        internal enum Mode
        {
            /// <summary>Nothing is selected for the library feature; its seed locator places it.</summary>
            NoSelection
        }

        internal static Mode NoSelectionMode() => Mode.NoSelection;

        internal static void ApplyNoSelectionMode(ILibraryFeatureData definition, Mode mode)
        {
            if (definition == null) throw new SwStepFailure("sw_hole_template_definition_missing");
            if (mode != Mode.NoSelection) throw new SwStepFailure("sw_hole_template_locator_mode_unqualified");
            // A seed with references would need them selected; without a selection it cannot be
            // placed, so it is refused before CreateFeature.
            if (definition.GetReferencesCount() != 0)
                throw new SwStepFailure("sw_hole_template_locator_references_unqualified");
        }
    }
}
