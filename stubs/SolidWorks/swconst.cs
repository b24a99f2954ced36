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
        swDimensionDriving = 2,
        swDimensionDriven = 1,
    }

    public enum swDimensionTextParts_e
    {
        swDimensionTextPrefix = 0,
        swDimensionTextSuffix = 1,
    }

    public enum swDimensionType_e
    {
        swLinearDimension = 2,
        swAngularDimension = 3,
    }

    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3,
    }

    public enum swEndConditions_e
    {
        swEndCondBlind = 0,
        swEndCondMidPlane = 2,
        swEndCondThroughAll = 1,
        swEndCondUpToVertex = 3,
        swEndCondUpToSurface = 4,
        swEndCondOffsetFromSurface = 5,
        swEndCondUpToBody = 6,
        swEndCondUpToSelection = 7,
        swEndCondUpToNext = 8,
        swEndCondThroughAllBoth = 9,
    }

    /// <summary>
    /// This enum declares no members here, while the SolidWorks enum has named values, so code can
    /// only cast numbers to it.
    /// </summary>
    public enum swFastenerTableTypes_e
    {
    }

    public enum swFileLoadWarning_e
    {
        swFileLoadWarning_AlreadyOpen = 128,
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

    /// <summary>
    /// The numbers here differ from SolidWorks's: there swMateCOINCIDENT is 0, swMateCONCENTRIC 1,
    /// swMatePERPENDICULAR 2, swMatePARALLEL 3, swMateTANGENT 4, swMateDISTANCE 5 and swMateANGLE
    /// 6, so a number cast or stored from this stub names a different mate there.
    /// </summary>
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
        swObjectSame = 1,
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 1,
        swOpenDocOptions_ReadOnly = 2,
        swOpenDocOptions_OverrideDefaultLoadLightweight = 4,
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
        swSaveAsOptions_Silent = 1,
        swSaveAsOptions_Copy = 2,
    }

    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0,
    }

    public enum swSelectOption_e
    {
        swSelectOptionDefault = 0,
    }

    /// <summary>
    /// SolidWorks numbers these differently (swSelEDGES 1, swSelFACES 2, swSelVERTICES 3), so only
    /// the names, not the values, carry over.
    /// </summary>
    public enum swSelectType_e
    {
        swSelFACES = 0,
        swSelEDGES = 1,
        swSelVERTICES = 2,
        swSelDATUMAXES = 3,
        swSelSKETCHPOINTS = 4,
        swSelSKETCHSEGS = 5,
        swSelDATUMPLANES = 6,
        swSelSILHOUETTES = 7,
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

    /// <summary>
    /// No members here, whereas SolidWorks defines the sheet-metal bend states (none, sharps,
    /// flattened, folded).
    /// </summary>
    public enum swSMBendState_e
    {
    }

    public enum swStandardViews_e
    {
        swIsometricView = 0,
    }

    /// <summary>
    /// In SolidWorks the identities PLANE_TYPE through SREV_TYPE run from 4001 to 4010, not from 0,
    /// so comparing a raw surface identity number against this stub gives other answers.
    /// </summary>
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

    public enum swUserPreferenceIntegerValue_e
    {
        swUnitSystem = 263,
        swStepAP = 75,
        swStepExportPreference = 142,
    }

    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplatePart = 0,
        swDefaultTemplateAssembly = 1,
        swExportOutputCoordinateSystem = 134,
    }

    public enum swUserPreferenceToggle_e
    {
        swInputDimValOnCreate = 0,
        swStepExportSplitPeriodic = 396,
        swStepExportFaceEdgeProps = 397,
        swStepExportConfigurationData = 403,
        swStepExport3DCurveFeatures = 497,
        swStepExportAtomicSave = 786,
        swStepExportAppearances = 787,
    }

    /// <summary>
    /// Empty in this stub, unlike the SolidWorks enum of weld symbol text parts.
    /// </summary>
    public enum swWeldSymbolTextTypes_e
    {
    }

    public enum swWzdGeneralHoleTypes_e
    {
        swWzdTap = 0,
        swWzdHole = 1,
        swWzdLegacy = 5,
    }

    public enum swWzdHoleStandards_e
    {
        swStandardAnsiMetric = 1,
    }

    /// <summary>
    /// Empty in this stub, unlike the SolidWorks enum of hole wizard hole types.
    /// </summary>
    public enum swWzdHoleTypes_e
    {
    }
    public enum swObjectEquality { swObjectSame = 1, }
    public enum swParameterType_e { swParamTypeLength = 0, swParamTypeAngle = 1, }
    public enum swSketchPointType_e { swSketchPoint_User = 1, swSketchPointDANGLING = 2, }
    public enum swThreadEndConditions_e { swThreadEndCondition_UpToSelection = 2, }
    public enum swLengthUnit_e { swMM = 0, }
    public enum swMoveRollbackBarTo_e { swMoveRollbackBarToEnd = 0, swMoveRollbackBarToAfterFeature = 1, }
    public enum swAdvancedHoleElementType_e { swAdvancedHoleElementType_Counterbore = 0, swAdvancedHoleElementType_CounterSink = 1, swAdvancedHoleElementType_Straight = 2, swAdvancedHoleElementType_StraightTap = 3, swAdvancedHoleElementType_TaperTap = 4, }
    public enum swTolType_e { swTolNONE = 0, swTolBASIC = 1, swTolBILAT = 2, swTolLIMIT = 3, swTolSYMMETRIC = 4, swTolFIT = 5, }
    public enum swMateAlignment_e { swMateAlignANTI_ALIGNED = 0, swMateAlignALIGNED = 1, }
    public enum swLineWeights_e { swLW_THIN = 0, swLW_THICK = 1, }
    public enum swLineStyles_e { swLineCONTINUOUS = 0, swLineHIDDEN = 1, swLineCENTER = 2, }
    public enum swSuppressionError_e { swSuppressionChangeOk = 0, }
    public enum swMateWidthOptions_e { swMateWidth_Centered = 0, swMateWidth_Free = 1, swMateWidth_Dimension = 2, swMateWidth_Percent = 3, }
    public enum swUIStates_e { swIsHidden = 0, swIsHiddenInFeatureMgr = 1, }
    public enum swTextJustification_e { swTextJustificationLeft = 0, }
    public enum swDeleteSelectionOptions_e { swDelete_Children = 1, }
    public enum swRefPlaneReferenceConstraints_e { swRefPlaneReferenceConstraint_Coincident = 1, swRefPlaneReferenceConstraint_Distance = 2, swRefPlaneReferenceConstraint_OptionFlip = 4, }
    public enum swFeatureNameID_e { swFmFillet = 0, swFmHoleWzd = 25, swFmLibraryFeature = 69, swFmLocalCirPattern = 3, swFmLocalLPattern = 4, swFmSweep = 5, swFmSweepCut = 7, swFmThread = 8, swFmCirPattern = 9, swFmMirrorPattern = 10, swFmCosmeticThread = 11, }
    public enum swDrawingViewTypes_e { swDrawingSheet = 1, }
    public enum swViewTypes_e { swDrawingSheet = 1, }
    public enum swUserPreferenceOption_e { swDetailingNoOptionSpecified = 0, }
    public enum swUnitSystem_e { swUnitSystem_MMGS = 5, }
    public enum swRebuildOptions_e { swUpdateMates = 1, }
    public enum swExportDataSheetsToExport_e { swExportData_ExportAllSheets = 0, }
    public enum swExportDataFileType_e { swExportPdfData = 0, }
    public enum swDwgPaperSizes_e { swDwgPaperAsize = 0, swDwgPapersUserDefined = 1, }
    public enum swAnnotationVisibilityState_e { swAnnotationHidden = 3, }
    public enum swAddComponentConfigOptions_e { swAddComponentConfigOptions_CurrentSelectedConfig = 0, }
    public enum swActivateDocError_e { swGenericActivateError = 1, }
    public enum swConstrainedStatus_e { swUnderConstrained = 2, swFullyConstrained = 3, swOverConstrained = 4, swNoSolution = 5, swInvalidSolution = 6, }
    public enum swConstraintType_e { swConstraintType_FIXED = 0, swConstraintType_COINCIDENT = 1, swConstraintType_ATMIDDLE = 2, }
    public enum swCustomInfoGetResult_e { swCustomInfoGetResult_NotPresent = 1, }
    public enum swDimensionParamType_e { swDimensionParamTypeUnknown = 0, swDimensionParamTypeDoubleLinear = 1, }
    public enum swFeatureError_e { swFeatureErrorNone = 0, swFeatureError_NoError = 0, }
    public enum swFeatureTreeFolderType_e { swFeatureTreeFolder_Containing = 1, }
    public enum swFmTrimBodyFlatEnd_e { swFmTrimBodyFlatEnd_Cap = 1, }
    public enum swFmTrimOperation_e { swFmTrimOperationFlatTrim = 1, }
    public enum swMirrorProfileOrAlignmentAxis_e { swMirrorProfileOrAlignmentAxis_Horizontal = 0, swMirrorProfileOrAlignmentAxis_Vertical = 1, }
    public enum swNameType_e { swFeatureName = 0, }
    public enum swParamType_e { swParamTypeDouble = 1, }
    public enum swSimpleFilletType_e { swConstRadiusFillet = 0, }
    public enum swSolidworksWeldmentEndCondOptions_e { swEndConditionMiter = 0, swEndConditionButt1 = 1, swEndConditionButt2 = 2, }
    public enum swFeatureSuppressionAction_e { swSuppressFeature = 0, swUnSuppressFeature = 1, }
    public enum swThreadEndCondition_e { swThreadEndCondition_Blind = 0, swThreadEndCondition_Revolutions = 1, }
}
