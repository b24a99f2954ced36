// Stand-in for SolidWorks's interop assemblies (SolidWorks.Interop.swconst): not SolidWorks.
// Only the types and members that the executor's own code uses, each signature read from its call
// sites. Nothing here has behaviour; SolidWorks itself cannot run on these machines.

namespace SolidWorks.Interop.swconst
{
    public enum swAddMateError_e
    {
        swAddMateError_NoError = 0,
        swAddMateError_ErrorUknown = 1,
    }

    public enum swBendAllowanceTypes_e
    {
        swBendAllowanceKFactor = 0,
        swBendAllowanceDirect = 1,
        swBendAllowanceDeduction = 2,
        swBendAllowanceBendTable = 3,
        swBendAllowanceBendCalculation = 4,
    }

    public enum swBodyType_e
    {
        swSolidBody = 0,
        swSheetBody = 1,
    }

    public enum swComponentResolveStatus_e
    {
        swResolveOk = 0,
    }

    public enum swComponentSuppressionState_e
    {
        swComponentSuppressed = 0,
        swComponentLightweight = 1,
        swComponentFullyLightweight = 2,
        swComponentFullyResolved = 3,
    }

    public enum swCustomInfoAddResult_e
    {
        swCustomInfoAddResult_AddedOrChanged = 0,
    }

    public enum swCustomInfoType_e
    {
        swCustomInfoText = 0,
    }

    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyReplaceValue = 0,
    }

    public enum swDimensionDrivenState_e
    {
        swDimensionNotDriven = 0,
        swDimensionDriving = 1,
        swDimensionDriven = 2,
    }

    public enum swDimensionTextParts_e
    {
        swDimensionTextPrefix = 0,
        swDimensionTextSuffix = 1,
    }

    public enum swDimensionType_e
    {
        swLinearDimension = 0,
        swAngularDimension = 1,
    }

    public enum swDocumentTypes_e
    {
        swDocPART = 0,
        swDocASSEMBLY = 1,
        swDocDRAWING = 2,
    }

    public enum swEndConditions_e
    {
        swEndCondBlind = 0,
        swEndCondMidPlane = 1,
        swEndCondThroughAll = 2,
    }

    public enum swFastenerTableTypes_e
    {
    }

    public enum swFileLoadWarning_e
    {
        swFileLoadWarning_AlreadyOpen = 0,
    }

    public enum swInConfigurationOpts_e
    {
        swThisConfiguration = 0,
        swAllConfiguration = 1,
    }

    public enum swMateAlign_e
    {
        swMateAlignANTI_ALIGNED = 0,
        swMateAlignALIGNED = 1,
    }

    public enum swMateType_e
    {
        swMateDISTANCE = 0,
        swMateANGLE = 1,
        swMateGEAR = 2,
        swMateRACKPINION = 3,
        swMateSYMMETRIC = 4,
        swMateWIDTH = 5,
        swMateCONCENTRIC = 6,
        swMateCOINCIDENT = 7,
        swMatePERPENDICULAR = 8,
        swMatePARALLEL = 9,
        swMateLOCK = 10,
        swMateTANGENT = 11,
    }

    public enum swObjectEquality_e
    {
        swObjectSame = 0,
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 0,
        swOpenDocOptions_ReadOnly = 1,
        swOpenDocOptions_OverrideDefaultLoadLightweight = 2,
    }

    public enum swPersistReferencedObjectStates_e
    {
        swPersistReferencedObject_Ok = 0,
    }

    public enum swRebuildOnActivation_e
    {
        swDontRebuildActiveDoc = 0,
        swUserDecision = 1,
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 0,
        swSaveAsOptions_Copy = 1,
    }

    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0,
    }

    public enum swSelectOption_e
    {
        swSelectOptionDefault = 0,
    }

    public enum swSelectType_e
    {
        swSelFACES = 0,
        swSelEDGES = 1,
        swSelVERTICES = 2,
        swSelDATUMAXES = 3,
        swSelSKETCHPOINTS = 4,
        swSelSKETCHSEGS = 5,
        swSelDATUMPLANES = 6,
    }

    public enum swSetValueInConfiguration_e
    {
        swSetValue_InAllConfigurations = 0,
        swThisConfiguration = 1,
        swSetValue_InThisConfiguration = 2,
    }

    public enum swSetValueReturnStatus_e
    {
        swSetValue_Successful = 0,
    }

    public enum swSMBendState_e
    {
    }

    public enum swStandardViews_e
    {
        swIsometricView = 0,
    }

    public enum swSurfaceTypes_e
    {
        PLANE_TYPE = 0,
        CYLINDER_TYPE = 1,
        CONE_TYPE = 2,
        SPHERE_TYPE = 3,
        TORUS_TYPE = 4,
        BSURF_TYPE = 5,
        BLEND_TYPE = 6,
        OFFSET_TYPE = 7,
        EXTRU_TYPE = 8,
        SREV_TYPE = 9,
        swSurfaceTypePlane = 10,
        swSurfaceTypeSphere = 11,
        swSurfaceTypeCylinder = 12,
        swSurfaceTypeCone = 13,
    }

    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplatePart = 0,
        swDefaultTemplateAssembly = 1,
        swExportOutputCoordinateSystem = 2,
    }

    public enum swUserPreferenceToggle_e
    {
        swInputDimValOnCreate = 0,
        swStepExportSplitPeriodic = 1,
        swStepExportFaceEdgeProps = 2,
        swStepExportConfigurationData = 3,
        swStepExport3DCurveFeatures = 4,
        swStepExportAtomicSave = 5,
        swStepExportAppearances = 6,
    }

    public enum swWeldSymbolTextTypes_e
    {
    }

    public enum swWzdGeneralHoleTypes_e
    {
        swWzdTap = 0,
        swWzdHole = 1,
        swWzdLegacy = 2,
    }

    public enum swWzdHoleStandards_e
    {
        swStandardAnsiMetric = 0,
    }

    public enum swWzdHoleTypes_e
    {
    }
}
