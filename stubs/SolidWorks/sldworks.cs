// Stand-in for SolidWorks's interop assemblies (SolidWorks.Interop.sldworks): not SolidWorks.
// Only the types and members that the executor's own code uses, each signature read from its call
// sites. Nothing here has behaviour; SolidWorks itself cannot run on these machines.
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>An indexed COM property as the callers use it: owner.Property[index].</summary>
    public interface IndexedProperty<T>
    {
        /// <summary>
        /// SolidWorks's interop assemblies define no such interface: there these are COM properties
        /// that take an argument, which C# lets callers index directly on imported COM types. This
        /// stub gives callers the same owner.Property[index] syntax through an ordinary indexer,
        /// which takes any object as its index.
        /// </summary>
        T this[object index] { get; set; }
    }

    public partial interface AngleMateFeatureData : IAngleMateFeatureData
    {
    }

    public partial interface BaseFlangeFeatureData : IBaseFlangeFeatureData
    {
    }

    public partial interface Body2 : IBody2
    {
    }

    public partial interface Component2 : IComponent2
    {
    }

    public partial interface Configuration : IConfiguration
    {
    }

    public partial interface ConfigurationManager : IConfigurationManager
    {
    }

    public partial interface CurveParamData : ICurveParamData
    {
    }

    public partial interface CustomBendAllowance : ICustomBendAllowance
    {
    }

    public partial interface Dimension : IDimension
    {
    }

    public partial interface DimensionTolerance : IDimensionTolerance
    {
    }

    public partial interface DisplayDimension : IDisplayDimension
    {
    }

    public partial interface Edge : IEdge
    {
    }

    public partial interface EquationMgr : IEquationMgr
    {
    }

    public partial interface Face2 : IFace2
    {
    }

    public partial interface Feature : IFeature
    {
    }

    public partial interface FeatureFolder : IFeatureFolder
    {
    }

    public partial interface FeatureManager : IFeatureManager
    {
    }

    public partial interface IAdvancedHoleElementData
    {
        double BlindDepth { get; set; }
        string CalloutString { get; set; }
        double Diameter { get; set; }
        bool DiameterOverride { get; set; }
        int ElementType { get; }
        double EndCondition { get; set; }
        double FastenerType { get; set; }
        double OffsetDistance { get; set; }
        bool OffsetReverseDirection { get; set; }
        double Orientation { get; set; }
        object SelectionEntity { get; set; }
        string Size { get; set; }
        double Standard { get; set; }
    }
    public partial interface IAdvancedHoleFeatureData
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        double AdvancedHoleType { get; }
        bool CustomizeCallout { get; }
        double FarSideElementsCount { get; }
        string FastenerCallout { get; }
        string FastenerFinish { get; }
        string FastenerID { get; }
        bool FastenerIsStandard { get; }
        double FastenerLength { get; }
        bool FastenerLengthFeature { get; }
        bool FastenerLengthPart { get; }
        bool FastenerLengthUntilDistance { get; }
        string FastenerNormStandard { get; }
        double FastenerStandard { get; }
        string FastenerType { get; }
        object GetFarSideElements();
        object GetNearSideElements();
        bool HoleAdd8 { get; }
        double NearSideElementsCount { get; }
        void ReleaseSelectionAccess();
        double SelectedThreadIndex { get; }
        object Selection { get; }
        string ThreadClass { get; }
        string ThreadCustomCallout { get; }
        double ThreadCustomCalloutType { get; }
        double ThreadFromListCount { get; }
        bool ThreadNoteOverride { get; }
        double ThreadSelectionType { get; }
        bool ThreadSideToView { get; }
        double ThreadStartFromListIndex { get; }
        bool UseBaselineDimensions { get; }
    }
    public partial interface IAngleMateFeatureData
    {
        double Angle { get; set; }
        object EntitiesToMate { get; set; }
        bool FlipDimension { get; set; }
        bool IsAdvancedMate { get; set; }
        int MateAlignment { get; set; }
        double MaximumAngle { get; set; }
        double MinimumAngle { get; set; }
        object ReferenceEntity { get; set; }
    }
    public partial interface IAnnotation
    {
        new int GetType();
        int Color { get; set; }
        object GetAttachedEntities3();
        int GetAttachedEntityCount3();
        string GetName();
        object GetPosition();
        object GetSpecificAnnotation();
        ITextFormat GetTextFormat(int arg0);
        bool IsDangling();
        bool Select3(bool arg0, object arg1);
        void SetAttachedEntities(object[] arg0);
        int SetLeader3(int arg0, int arg1, bool arg2, bool arg3, bool arg4, bool arg5);
        void SetPosition2(double arg0, double arg1, int arg2);
        void SetTextFormat(int arg0, bool arg1, ITextFormat arg2);
        int Visible { get; set; }
    }
    public partial interface IAssemblyDoc
    {
        Component2 AddComponent5(string arg0, int arg1, string arg2, bool arg3, string arg4, double arg5, int arg6, double arg7);
        object AddMate5(int arg0, int arg1, bool arg2, double arg3, double arg4, double arg5, double arg6, double arg7, double arg8, double arg9, double arg10, bool arg11, bool arg12, int arg13, out int arg14);
        object CreateMate(object arg0);
        object CreateMateData(int arg0);
        void FixComponent();
        int GetComponentCount(bool arg0);
        object GetComponents(bool arg0);
        int GetLightWeightComponentCount();
        object GetUnloadedComponentNames(out object arg0, out object arg1, out object arg2, out object arg3);
        bool HasUnloadedComponents();
        int ResolveAllLightWeightComponents(bool arg0);
        object UnfixComponent();
    }

    public partial interface IBaseFlangeFeatureData
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        double BendRadius { get; set; }
        object GetCustomBendAllowance();
        double KFactor { get; }
        void ReleaseSelectionAccess();
        bool ReverseThickness { get; set; }
        double Thickness { get; set; }
        bool UseGaugeTable { get; }
        void SetCustomBendAllowance(object arg0);
    }
    public partial interface IBCurveParams
    {
        double ControlPointsCount { get; }
        double Dimension { get; }
        bool GetControlPoints(out object arg0);
        bool GetKnotPoints(out object arg0);
        double Order { get; }
        double Periodic { get; }
    }
    public partial interface IBody2
    {
        int GetType();
        bool ApplyTransform(object arg0);
        object Copy2(bool arg0);
        object GetBodyBox();
        object GetEdges();
        bool GetExtremePoint(double arg0, double arg1, double arg2, out double arg3, out double arg4, out double arg5);
        int GetFaceCount();
        object GetFaces();
        int GetFeatureCount();
        object GetFeatures();
        object GetMassProperties(double arg0);
        object GetVertices();
        void HideBody(bool arg0);
        bool IsSheetMetal();
        string Name { get; }
        bool Select(bool arg0, int arg1);
        bool Select2(bool arg0, object arg1);
        bool Visible { get; }
    }
    public partial interface ICenterMark
    {
        IAnnotation GetAnnotation();
        object GetPosition(int arg0);
        int GroupCount { get; }
    }
    public partial interface IChamferFeatureData2
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        double EdgeChamferAngle { get; set; }
        object Edges { get; }
        bool EqualDistance { get; }
        object Faces { get; }
        double GetEdgeChamferDistance(int arg0);
        bool GetIsFlipped(object arg0);
        object Loops { get; }
        void ReleaseSelectionAccess();
        void SetEdgeChamferDistance(int arg0, double arg1);
        object SetIsFlipped(IEdge arg0, bool arg1);
        int Type { get; }
    }
    public partial interface ICircularPatternFeatureData
    {
        bool AccessSelections(object arg0, object arg1);
        object Axis { get; }
        bool EqualSpacing { get; set; }
        object PatternFeatureArray { get; }
        void ReleaseSelectionAccess();
        bool ReverseDirection { get; }
        object SkippedItemArray { get; set; }
        double Spacing { get; set; }
        double TotalInstances { get; set; }
    }
    public partial interface ICoincidentMateFeatureData
    {
        object[] EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        double[] PickPoints { get; set; }
    }
    public partial interface IComponent2
    {
        IFeature FeatureByName(string arg0);
        object GetBodies3(int arg0, out object arg1);
        object GetChildren();
        double GetConstrainedStatus();
        object GetCorresponding(object arg0);
        object GetModelDoc2();
        string GetPathName();
        int GetSuppression();
        int GetSuppression2();
        bool IsFixed();
        bool IsPatternInstance();
        bool IsRoot();
        bool IsSuppressed();
        string Name2 { get; }
        string ReferencedConfiguration { get; }
        bool Select4(bool arg0, object arg1, bool arg2);
        int SetSuppression2(int arg0);
        double Solving { get; }
        MathTransform Transform2 { get; set; }
    }
    public partial interface IConcentricMateFeatureData
    {
        object[] EntitiesToMate { get; set; }
        bool LockRotation { get; set; }
        int MateAlignment { get; set; }
        double[] PickPoints { get; set; }
    }
    public partial interface IConfiguration
    {
        string Name { get; }
    }
    public partial interface IConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }
    public partial interface ICoordinateSystemElement
    {
        object GetCoordinateSystem();
        int GetElementType();
    }

    public partial interface ICoordinateSystemFeatureData
    {
        bool AccessSelections(ModelDoc2 arg0, object arg1);
        int GetXAxisEntitiesCount();
        int GetYAxisEntitiesCount();
        int GetZAxisEntitiesCount();
        object OriginEntity { get; }
        void ReleaseSelectionAccess();
        MathTransform Transform { get; }
        object XAxisEntities { get; }
        bool XFlipped { get; }
        object YAxisEntities { get; }
        bool YFlipped { get; }
        object ZAxisEntities { get; }
        bool ZFlipped { get; }
    }
    public partial interface ICosmeticThreadFeatureData
    {
        bool AccessSelections(object arg0, object arg1);
        double ApplyThread { get; set; }
        double BlindDepth { get; set; }
        object ConfigurationNames { get; }
        int ConfigurationOption { get; }
        double Diameter { get; set; }
        double DiameterType { get; set; }
        IEdge Edge { get; }
        double EndCondition { get; set; }
        void ReleaseSelectionAccess();
        string Size { get; set; }
        double Standard { get; set; }
        string StandardType { get; set; }
        object StartFromFacePlane { get; }
        string ThreadCallout { get; set; }
    }
    public partial interface ICounterboreElementData
    {
        bool EndConditionOverride { get; set; }
        bool UseStandardDepth { get; set; }
    }
    public partial interface ICountersinkElementData
    {
        double Angle { get; set; }
        bool AngleOverride { get; set; }
        bool EndConditionOverride { get; set; }
        bool UseStandardDepth { get; set; }
    }
    public partial interface ICThread
    {
        object ThreadCallout { get; }
    }
    public partial interface ICurve
    {
        object CircleParams { get; }
        object Evaluate2(object arg0, int arg1);
        IBCurveParams GetBCurveParams5(bool arg0, bool arg1, bool arg2, bool arg3);
        double GetLength3(double arg0, double arg1);
        bool IsCircle();
        bool IsLine();
        object LineParams { get; }
    }
    public partial interface ICurveParamData
    {
        double CurveType { get; }
        object EndPoint { get; }
        bool Sense { get; }
        object StartPoint { get; }
        double UMaxValue { get; }
        double UMinValue { get; }
    }
    public partial interface ICustomBendAllowance
    {
        double BendAllowance { get; }
        string BendCalculationTableFile { get; }
        double BendDeduction { get; }
        string BendTableFile { get; }
        double KFactor { get; set; }
        int Type { get; set; }
    }
    public partial interface ICustomPropertyManager
    {
        int Add3(string arg0, int arg1, string arg2, int arg3);
        int Get6(object arg0, bool arg1, out string arg2, out string arg3, out bool arg4, out bool arg5);
        object GetNames();
    }

    public partial interface IDatumTag
    {
        object GetAnnotation();
        string GetLabel();
        bool SetLabel(string arg0);
    }

    public partial interface IDeleteBodyFeatureData
    {
        void ReleaseSelectionAccess();
        bool AccessSelections(ModelDoc2 arg0, object arg1);
        object Bodies { get; }
        int GetBodiesCount();
        bool KeepBodies { get; }
    }
    public partial interface IDerivedPartFeatureData
    {
        bool ImportSolidBodies { get; }
        bool ImportSurf { get; }
        string PartConfiguration { get; }
        string PathName { get; }
    }
    public partial interface IDimension
    {
        int GetType();
        bool ReadOnly { get; }
        bool IsDesignTableDimension();
        int DrivenState { get; set; }
        string FullName { get; }
        Feature GetFeatureOwner();
        ISketch GetSketch();
        object GetSystemValue3(int arg0, object arg1);
        string Name { get; set; }
        object ReferencePoints { get; }
        int SetSystemValue3(object arg0, int arg1, object arg2);
        double SystemValue { get; set; }
        DimensionTolerance Tolerance { get; }
        object Value { get; }
    }
    public partial interface IDimensionTolerance
    {
        double GetMaxValue();
        double GetMinValue();
        bool SetFitValues(string arg0, string arg1);
        bool SetValues(double arg0, double arg1);
        int Type { get; set; }
    }
    public partial interface IDisplayDimension
    {
        new int GetType();
        IAnnotation GetAnnotation();
        Dimension GetDimension2(int arg0);
        string GetNameForSelection();
        string GetText(int arg0);
        bool SetOverride(bool arg0, double arg1);
        int SetPrecision3(int arg0, int arg1, int arg2, int arg3);
        void SetText(int arg0, string arg1);
        bool ShowParenthesis { get; set; }
        int Type2 { get; }
    }
    public partial interface IDistanceMateFeatureData
    {
        double Distance { get; set; }
        object[] EntitiesToMate { get; set; }
        bool FlipDimension { get; set; }
        bool IsAdvancedMate { get; set; }
        int MateAlignment { get; set; }
        double MaximumDistance { get; set; }
        double MinimumDistance { get; set; }
    }
    public partial interface IDrawingDoc
    {
        bool ActivateSheet(string arg0);
        void ActivateView(object arg0);
        object ActiveDrawingView { get; }
        View CreateDrawViewFromModelView3(string arg0, string arg1, double arg2, double arg3, int arg4);
        void CreateLayer2(string arg0, string arg1, int arg2, int arg3, int arg4, bool arg5, bool arg6);
        View CreateSectionViewAt5(double arg0, double arg1, int arg2, string arg3, int arg4, object arg5, int arg6);
        void EditSheet2();
        void EditTemplate();
        object GetCurrentSheet();
        bool GetEditSheet();
        object GetFirstView();
        object GetSheetNames();
        object InsertCenterMark3(int arg0, bool arg1, bool arg2);
        ITableAnnotation InsertTableAnnotation2(bool arg0, double arg1, double arg2, int arg3, string arg4, int arg5, int arg6);
        bool NewSheet4(string arg0, int arg1, int arg2, int arg3, int arg4, bool arg5, string arg6, double arg7, double arg8, string arg9, int arg10, int arg11, int arg12, int arg13, int arg14, int arg15);
        void SetCurrentLayer(string arg0);
        bool SetupSheet6(string arg0, int arg1, int arg2, int arg3, int arg4, bool arg5, string arg6, double arg7, double arg8, string arg9, bool arg10, int arg11, int arg12, int arg13, int arg14, int arg15, int arg16);
    }

    public partial interface IDrSection
    {
        object GetLineInfo();
        void SetReversedCutDirection(bool arg0);
    }

    public partial interface IEdge
    {
        bool EdgeInFaceSense(IFace2 arg0);
        object Evaluate2(double arg0, int arg1);
        object GetClosestPointOn(double arg0, double arg1, double arg2);
        object GetCurve();
        CurveParamData GetCurveParams3();
        object GetEndVertex();
        object GetStartVertex();
        object GetTwoAdjacentFaces();
        object GetTwoAdjacentFaces2();
    }

    public partial interface IEdgeFlangeFeatureData
    {
        void ReleaseSelectionAccess();
        bool AccessSelections(object arg0, object arg1);
        double AutoReliefType { get; }
        double BendAngle { get; }
        double BendRadius { get; }
        object Edges { get; }
        double GapDistance { get; }
        ICustomBendAllowance GetCustomBendAllowance();
        double OffsetDimType { get; }
        double OffsetDistance { get; }
        double OffsetType { get; }
        double PositionType { get; }
        double ReliefDepth { get; }
        double ReliefRatio { get; }
        double ReliefWidth { get; }
        bool UseDefaultBendAllowance { get; }
        bool UseDefaultBendRadius { get; }
        bool UseDefaultBendRelief { get; }
        bool UseReliefRatio { get; }
    }
    public partial interface IEntity
    {
        object GetComponent();
        bool Select4(bool arg0, object arg1);
    }

    public partial interface IEquationMgr
    {
        int Add2(int arg0, object arg1, bool arg2);
        double AngularEquationUnits { get; }
        int Delete(object arg0);
        IndexedProperty<string> Equation { get; }
        IndexedProperty<bool> EquationIsGlobalVariable { get; }
        int EvaluateAll();
        string FilePath { get; }
        bool get_Disabled(int arg0);
        string get_Equation(object arg0);
        bool get_GlobalVariable(int arg0);
        double get_Value(int arg0);
        int GetCount();
        int GetDisabledEquationCount();
        IndexedProperty<bool> GlobalVariable { get; }
        IndexedProperty<object> GlobalVariableName { get; }
        bool LinkToFile { get; }
        void set_Equation(object arg0, object arg1);
        IndexedProperty<double> Value { get; }
    }
    public partial interface IExportPdfData
    {
        void SetSheets(int arg0, object arg1);
    }

    public partial interface IExtrudeFeatureData
    {
        bool BothDirections { get; }
        bool FlipSideToCut { get; }
        double GetDepth(bool arg0);
        double GetDraftAngle(bool arg0);
        bool GetDraftOutward(bool arg0);
        bool GetDraftWhileExtruding(bool arg0);
        double GetEndCondition(bool arg0);
        bool ReverseDirection { get; }
    }
    public partial interface IExtrudeFeatureData2
    {
        bool AccessSelections(object arg0, object arg1);
        bool AutoSelect { get; }
        bool BothDirections { get; }
        object Contours { get; }
        bool FeatureScope { get; }
        object FeatureScopeBodies { get; }
        bool FlipSideToCut { get; }
        double FromType { get; }
        double GetDepth(bool arg0);
        int GetDirectionReference(out object arg0, out int arg1, out object arg2, out int arg3);
        double GetDraftAngle(bool arg0);
        bool GetDraftOutward(bool arg0);
        bool GetDraftWhileExtruding(bool arg0);
        double GetEndCondition(bool arg0);
        object GetEndConditionReference(bool arg0, out int arg1);
        bool GetReverseOffset(bool arg0);
        bool GetTranslateSurface(bool arg0);
        bool IsThinFeature();
        bool LinkToThickness { get; }
        bool Merge { get; }
        bool NormalCut { get; }
        void ReleaseSelectionAccess();
        bool ReverseDirection { get; }
    }
    public partial interface IFace2
    {
        object CreateSheetBody();
        bool FaceInSurfaceSense();
        double GetArea();
        object GetBody();
        object GetBox();
        object GetClosestPointOn(double arg0, double arg1, double arg2);
        object GetEdges();
        object GetFeature();
        object GetSurface();
        object GetTessTriangles(bool arg0);
        object GetUVBounds();
        object Normal { get; }
    }
    public partial interface IFeature
    {
        object GetDefinition();
        int GetErrorCode2(out bool arg0);
        char GetFaceCount();
        object GetFaces();
        object GetFirstDisplayDimension();
        object GetFirstSubFeature();
        object GetNextDisplayDimension(object arg0);
        object GetNextFeature();
        object GetNextSubFeature();
        object GetOwnerFeature();
        object GetParents();
        IFeature GetSpecificFeature2();
        string GetTypeName();
        string GetTypeName2();
        object IGetDefinition();
        object IParameter(string arg0);
        bool IsSuppressed();
        void ListExternalFileReferences2(out object arg0, out object arg1, out object arg2, out object arg3, out object arg4, out object arg5, out object arg6, out int arg7, out string arg8);
        bool ModifyDefinition(object arg0, IModelDoc2 arg1, object arg2);
        string Name { get; set; }
        object Parameter(string arg0);
        bool Select2(bool arg0, object arg1);
        bool SetSuppression2(int arg0, int arg1, object arg2);
        object SetUIState(int arg0, bool arg1);
    }

    public partial interface IFeatureFolder
    {
        object GetFeatures();
    }

    public partial interface IFeatureManager
    {
        Feature InsertSewRefSurface(bool arg0, bool arg1, bool arg2, double arg3, double arg4);
        IFeature AdvancedHole2(object arg0, object arg1, bool arg2, bool arg3, bool arg4, ref object arg5);
        Feature CreateCoordinateSystemUsingNumericalValues(bool arg0, double arg1, double arg2, double arg3, bool arg4, double arg5, double arg6, double arg7);
        CustomBendAllowance CreateCustomBendAllowance();
        object CreateDefinition(int arg0);
        Feature CreateFeature(object arg0);
        IStructuralMemberGroup CreateStructuralMemberGroup();
        bool EditRollback(int arg0, string arg1);
        Feature FeatureCut4(bool arg0, bool arg1, bool arg2, int arg3, int arg4, double arg5, double arg6, bool arg7, bool arg8, bool arg9, bool arg10, double arg11, double arg12, bool arg13, bool arg14, bool arg15, bool arg16, bool arg17, bool arg18, bool arg19, bool arg20, bool arg21, bool arg22, int arg23, double arg24, bool arg25, bool arg26);
        Feature FeatureExtrusion3(bool arg0, bool arg1, bool arg2, int arg3, int arg4, double arg5, double arg6, bool arg7, bool arg8, bool arg9, bool arg10, double arg11, double arg12, bool arg13, bool arg14, bool arg15, bool arg16, bool arg17, bool arg18, bool arg19, int arg20, double arg21, bool arg22);
        object FeatureRevolve2(bool arg0, bool arg1, bool arg2, bool arg3, bool arg4, bool arg5, int arg6, int arg7, double arg8, double arg9, bool arg10, bool arg11, int arg12, int arg13, int arg14, double arg15, double arg16, bool arg17, bool arg18, bool arg19);
        object GetFeatures(bool arg0);
        Feature HoleWizard5(int arg0, int arg1, int arg2, string arg3, short arg4, double arg5, double arg6, double arg7, double arg8, double arg9, double arg10, double arg11, double arg12, double arg13, double arg14, double arg15, double arg16, double arg17, double arg18, double arg19, string arg20, bool arg21, bool arg22, bool arg23, bool arg24, bool arg25, bool arg26);
        Feature InsertCoordinateSystem(bool arg0, bool arg1, bool arg2);
        object InsertCutBlend(bool arg0, bool arg1, bool arg2, int arg3, int arg4, int arg5, bool arg6, int arg7, int arg8, int arg9, bool arg10, bool arg11);
        Feature InsertDeleteBody2(bool arg0);
        Feature InsertFeatureChamfer(int arg0, int arg1, double arg2, double arg3, double arg4, int arg5, int arg6, int arg7);
        Feature InsertFeatureTreeFolder2(int arg0);
        Feature InsertMoveCopyBody2(double arg0, double arg1, double arg2, int arg3, int arg4, int arg5, int arg6, int arg7, int arg8, double arg9, bool arg10, int arg11);
        object InsertProtrusionBlend2(bool arg0, bool arg1, bool arg2, int arg3, int arg4, int arg5, int arg6, int arg7, bool arg8, bool arg9, bool arg10, int arg11, int arg12, int arg13, bool arg14, bool arg15, bool arg16, int arg17);
        object InsertReferencePoint(int arg0, int arg1, double arg2, int arg3);
        object InsertRefPlane(object arg0, double arg1, int arg2, double arg3, int arg4, double arg5);
        Feature InsertSheetMetal3dBend(double arg0, bool arg1, double arg2, bool arg3, short arg4, CustomBendAllowance arg5);
        object InsertSheetMetalBaseFlange2(double arg0, bool arg1, double arg2, double arg3, double arg4, bool arg5, int arg6, int arg7, int arg8, CustomBendAllowance arg9, bool arg10, int arg11, double arg12, double arg13, double arg14, bool arg15, bool arg16, bool arg17, bool arg18);
        Feature InsertStructuralWeldment5(string arg0, int arg1, bool arg2, System.Runtime.InteropServices.DispatchWrapper[] arg3, string arg4);
        object InsertWeldmentFeature();
        Feature InsertWeldmentTrimFeature2(int arg0, int arg1, double arg2, System.Runtime.InteropServices.DispatchWrapper[] arg3, System.Runtime.InteropServices.DispatchWrapper[] arg4);
        bool IsNameUsed(int arg0, string arg1);
        Feature SimpleHole2(double arg0, bool arg1, bool arg2, bool arg3, int arg4, int arg5, double arg6, double arg7, bool arg8, bool arg9, bool arg10, bool arg11, double arg12, double arg13, bool arg14, bool arg15, bool arg16, bool arg17, bool arg18, bool arg19, bool arg20, bool arg21, bool arg22);
    }

    public partial interface IFrame
    {
        int GetHWndx64();
    }

    public partial interface IGearMateFeatureData
    {
        object[] EntitiesToMate { get; set; }
        double GearRatioDenominator { get; set; }
        double GearRatioNumerator { get; set; }
        bool Reverse { get; set; }
    }
    public partial interface IGtol
    {
        bool CanConvertFormat();
        int ConvertFormat();
        bool DeleteFrame(int arg0);
        bool GetAllAround();
        bool GetAllOver();
        object GetAnnotation();
        bool GetCompositeFrame2(short arg0);
        object GetFrame(int arg0);
        int GetFrameCount();
        bool InsertBelowFrameTextAt(int arg0, string arg1);
        void SetAllOver(bool arg0);
        void SetCompositeFrame2(bool arg0, short arg1);
        void SetFrameSymbols2(short arg0, string arg1, bool arg2, string arg3, bool arg4, string arg5, string arg6, string arg7, string arg8);
        bool SetFrameValues2(short arg0, string arg1, string arg2, string arg3, string arg4, string arg5);
    }

    public partial interface IGtolFrame
    {
        string GetSymbolXml();
        bool SetSymbolXml(string arg0);
    }

    public partial interface IHoleDataTable
    {
        int FastenerID { get; }
        bool GetCellData(string arg0, int arg1, out string arg2);
        bool GetColumnNames(out object arg0);
        bool GetRowCount(out int arg0);
        string StandardName { get; }
        int TableTypeID { get; }
    }
    public partial interface IHoleStandardsData
    {
        bool GetFastenerTable(string arg0, int arg1, int arg2, out object arg3);
        bool GetFastenerTableTypes(string arg0, int arg1, ref object arg2);
        bool GetFastenerTypes(string arg0, out object arg1, out object arg2);
        bool GetHoleStandards(out object arg0, out object arg1);
    }

    public partial interface ILibraryFeatureData
    {
        object GetReferences3(int arg0, ref object arg1, ref object arg2);
        double GetReferencesCount();
        bool Initialize(string arg0);
        bool LinkToLibraryPart { get; set; }
    }
    public partial interface ILinearPatternFeatureData
    {
        bool AccessSelections(object arg0, object arg1);
        object D1Axis { get; }
        bool D1ReverseDirection { get; }
        double D1Spacing { get; set; }
        double D1TotalInstances { get; set; }
        bool D2ReverseDirection { get; }
        double D2Spacing { get; }
        double D2TotalInstances { get; }
        bool GeometryPattern { get; set; }
        double GetD1AxisType();
        bool IsDirection2Specified();
        object PatternFeatureArray { get; }
        void ReleaseSelectionAccess();
        object SkippedItemArray { get; set; }
    }
    public partial interface ILocalCircularPatternFeatureData
    {
        object AccessSelections(IModelDoc2 arg0, object arg1);
        SketchSegment Axis { get; set; }
        bool EqualSpacing { get; set; }
        object GetTransform(int arg0);
        void ReleaseSelectionAccess();
        bool ReverseDirection { get; set; }
        object SeedComponentArray { get; set; }
        double Spacing { get; set; }
        int TotalInstances { get; set; }
    }
    public partial interface ILocalLinearPatternFeatureData
    {
        object AccessSelections(IModelDoc2 arg0, object arg1);
        SketchSegment D1Axis { get; set; }
        bool D1ReverseDirection { get; set; }
        double D1Spacing { get; set; }
        int D1TotalInstances { get; set; }
        SketchSegment D2Axis { get; set; }
        bool D2ReverseDirection { get; set; }
        double D2Spacing { get; set; }
        int D2TotalInstances { get; set; }
        object GetTransform(int arg0);
        void ReleaseSelectionAccess();
        object SeedComponentArray { get; set; }
    }
    public partial interface ILockMateFeatureData
    {
        object[] EntitiesToMate { get; set; }
    }
    public partial interface ILoftFeatureData
    {
        void ReleaseSelectionAccess();
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        int GetProfileCount();
        object PickPoints { get; }
        object Profiles { get; }
    }
    public partial interface ILoop2
    {
        object GetEdges();
    }

    public partial interface IMassProperty2
    {
        int AccuracyLevel { get; set; }
        object CenterOfMass { get; }
        bool Recalculate();
        double SurfaceArea { get; }
        double Volume { get; }
    }
    public partial interface IMate2
    {
        int Alignment { get; }
        int Type { get; }
        int GetMateEntityCount();
        IMateEntity2 MateEntity(int arg0);
    }

    public partial interface IMateEntity2
    {
        int ReferenceType2 { get; }
        object EntityParams { get; }
        object Reference { get; }
        IComponent2 ReferenceComponent { get; }
    }
    public partial interface IMateFeatureData
    {
        int ErrorStatus { get; }
    }
    public partial interface IMathPoint
    {
        object ArrayData { get; }
        MathTransform MultiplyTransform(object arg0);
    }

    public partial interface IMathTransform
    {
        object ArrayData { get; }
        object Inverse();
        object Multiply(object arg0);
    }

    public partial interface IMathUtility
    {
        MathTransform ComposeTransform(MathVector arg0, MathVector arg1, MathVector arg2, MathVector arg3, int arg4);
        object CreatePoint(double[] arg0);
        object CreateTransform(double[] arg0);
        object CreateVector(double[] arg0);
    }

    public partial interface IMathVector
    {
        object ArrayData { get; }
        MathTransform MultiplyTransform(object arg0);
    }

    public partial interface IMeasureResult
    {
    }

    public partial interface IMirrorPatternFeatureData
    {
        bool AccessSelections(object arg0, object arg1);
        bool GeometryPattern { get; }
        object PatternFeatureArray { get; }
        object Plane { get; }
        void ReleaseSelectionAccess();
        object SkippedItemArray { get; set; }
    }

    public partial interface IMirrorSolidFeatureData
    {
        bool AccessSelections(object arg0, object arg1);
        object Face { get; }
        bool KnitSurface { get; }
        bool Merge { get; }
        void ReleaseSelectionAccess();
    }

    public partial interface IModelDoc
    {
    }

    public partial interface IModelDoc2
    {
        double ClosestDistance(object arg0, object arg1, out object arg2, out object arg3);
        int GetType();
        object ActiveView { get; }
        object AddDiameterDimension2(double arg0, double arg1, int arg2);
        object AddDimension2(object arg0, object arg1, double arg2);
        object AddHorizontalDimension2(double arg0, double arg1, double arg2);
        object AddRadialDimension2(double arg0, double arg1, int arg2);
        object AddVerticalDimension2(double arg0, double arg1, double arg2);
        object BlankRefGeom();
        void ClearSelection2(bool arg0);
        IConfigurationManager ConfigurationManager { get; }
        bool DissolveLibraryFeature();
        void EditDelete();
        bool EditRebuild3();
        void EditSketch();
        object EditUndo2(int arg0);
        ModelDocExtension Extension { get; }
        void FeatEditDef();
        FeatureManager FeatureManager { get; }
        object FirstFeature();
        bool ForceRebuild3(bool arg0);
        object GetActiveSketch2();
        object GetBendState();
        object GetConfigurationNames();
        IEquationMgr GetEquationMgr();
        int GetParameterType(object arg0);
        string GetPathName();
        bool GetSaveFlag();
        string GetTitle();
        object GetUnits();
        bool GetUserPreferenceToggle(int arg0);
        bool InsertAxis2(bool arg0);
        object InsertDatumTag2();
        object InsertGtol();
        object InsertNote(string arg0);
        object InsertWeldSymbol3();
        ISelectionMgr ISelectionManager { get; }
        object ModelViewManager { get; }
        object NameView(string arg0);
        object Parameter(object arg0);
        double ParameterValue(object arg0);
        bool Save3(int arg0, ref int arg1, ref int arg2);
        bool SaveBMP(string arg0, int arg1, int arg2);
        ISelectionMgr SelectionManager { get; }
        void SetUserPreferenceToggle(int arg0, bool arg1);
        bool ShowConfiguration2(string arg0);
        bool ShowFeatureErrorDialog { get; set; }
        object ShowNamedView2(string arg0, int arg1);
        void SketchAddConstraints(string arg0);
        SketchManager SketchManager { get; }
        object ViewZoomtofit2();
    }

    public partial interface IModelDocExtension
    {
        object CreateAdvancedHoleElementData(int arg0);
        object CreateMassProperty2();
        IndexedProperty<ICustomPropertyManager> CustomPropertyManager { get; }
        bool DeleteSelection2(int arg0);
        ICustomPropertyManager get_CustomPropertyManager(string arg0);
        string GetActivePropertyManagerPage();
        Feature GetLastFeatureAdded();
        object GetMotionStudyManager();
        object GetObjectByPersistReference3(object arg0, out int arg1);
        byte[] GetPersistReference3(object arg0);
        int GetUserPreferenceInteger(int arg0, int arg1);
        bool GetUserPreferenceToggle(int arg0, int arg1);
        int GetWhatsWrongCount();
        int IsSamePersistentID(object arg0, object arg1);
        object Rebuild(int arg0);
        bool SaveAs3(string arg0, int arg1, object arg2, object arg3, object arg4, ref int arg5, ref int arg6);
        bool SelectByID2(object arg0, string arg1, object arg2, object arg3, object arg4, bool arg5, object arg6, object arg7, int arg8);
        bool SelectByRay(double arg0, double arg1, double arg2, double arg3, double arg4, double arg5, double arg6, int arg7, bool arg8, int arg9, int arg10);
        void SetUserPreferenceInteger(int arg0, int arg1, int arg2);
        void SetUserPreferenceToggle(int arg0, int arg1, bool arg2);
    }

    public partial interface IModelView
    {
        MathTransform Orientation3 { get; set; }
    }
    public partial interface IModelViewManager
    {
        bool ActivateModelTab();
    }

    public partial interface IMoveCopyBodyFeatureData
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        void ReleaseSelectionAccess();
        int RotationOriginX { get; set; }
        int RotationOriginY { get; set; }
        int RotationOriginZ { get; set; }
        int TransformType { get; set; }
        double TransformX { get; set; }
        double TransformY { get; set; }
        double TransformZ { get; set; }
    }
    public partial interface INote
    {
        double Angle { get; set; }
        object GetAnnotation();
        void SetTextJustification(int arg0);
    }

    public partial interface IOneBendFeatureData
    {
        double BendAllowanceType { get; }
        double BendAngle { get; }
        bool BendDown { get; }
        double BendRadius { get; }
        double KFactor { get; }
    }
    public partial interface IParallelMateFeatureData
    {
        object[] EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        double[] PickPoints { get; set; }
    }
    public partial interface IPartDoc
    {
        object CreateFeatureFromBody3(object arg0, bool arg1, int arg2);
        object FeatureByName(string arg0);
        object GetBodies2(int arg0, bool arg1);
        Feature InsertPart3(string arg0, int arg1, string arg2);
        bool IsWeldment();
    }

    public partial interface IPerpendicularMateFeatureData
    {
        object[] EntitiesToMate { get; set; }
        double[] PickPoints { get; set; }
    }
    public partial interface IRackPinionMateFeatureData
    {
        int DiameterType { get; set; }
        double DiameterVal { get; set; }
        object get_EntitiesToMate(int arg0);
        bool Reverse { get; set; }
        void set_EntitiesToMate(int arg0, object arg1);
    }

    public partial interface IRefAxis
    {
        object GetRefAxisParams();
    }

    public partial interface IReferenceCurve
    {
        int GetSegmentCount();
        object GetSegments();
    }

    public partial interface IRefPlane
    {
        object GetReferences();
        object GetRefPlaneParams();
        MathTransform Transform { get; }
    }
    public partial interface IRefPlaneFeatureData
    {
        void ReleaseSelectionAccess();
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        double Angle { get; }
        double Distance { get; }
        double get_AngleOrDistance(int arg0);
        double get_Constraint(int arg0);
        object get_Reference(int arg0);
        bool get_ReversedReferenceDirection(int arg0);
        bool ReverseDirection { get; }
        double Type { get; }
        int? Type2 { get; }
    }
    public partial interface IRefPoint
    {
        object GetRefPoint();
    }

    public partial interface IRevolveFeatureData2
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        bool AutoSelect { get; }
        bool FeatureScope { get; }
        object FeatureScopeBodies { get; }
        bool Merge { get; }
        void ReleaseSelectionAccess();
    }

    public partial interface ISelectData
    {
        int Mark { get; set; }
        View View { get; set; }
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
    }
    public partial interface ISelectionMgr
    {
        SelectData CreateSelectData();
        object GetSelectedCoordSysElement(int arg0, int arg1);
        object GetSelectedObject6(int arg0, int arg1);
        int GetSelectedObjectCount2(int arg0);
        double GetSelectedObjectMark(int arg0);
        int GetSelectedObjectType3(int arg0, int arg1);
        object GetSelectionPoint2(int arg0, object arg1);
        bool SetSelectionPoint2(int arg0, object arg1, object arg2, object arg3, object arg4);
    }

    public partial interface ISheet
    {
        string GetName();
        object GetProperties2();
        object GetViews();
        void SetName(string arg0);
        bool SetScale(int arg0, int arg1, bool arg2, bool arg3);
    }

    public partial interface ISheetMetalFeatureData
    {
        int AutoReliefType { get; }
        double BendRadius { get; }
        CustomBendAllowance GetCustomBendAllowance();
        double ReliefRatio { get; }
        double Thickness { get; }
    }
    public partial interface ISilhouetteEdge
    {
        bool Select2(bool arg0, SelectData arg1);
        object GetCurve();
        object GetEndPoint();
        object GetStartPoint();
    }

    public partial interface ISimpleFilletFeatureData2
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        int ConicTypeForCrossSectionProfile { get; }
        object Edges { get; }
        bool Initialize(int arg0);
        void ReleaseSelectionAccess();
        double DefaultRadius { get; set; }
        bool PropagateToTangentFaces { get; set; }
    }

    public partial interface ISimpleHoleFeatureData
    {
        double Depth { get; }
        double Diameter { get; }
        double DraftAngle { get; }
        bool DraftOutward { get; }
        bool DraftWhileExtruding { get; }
        bool ReverseDirection { get; }
        bool ReverseOffset { get; }
        double SurfaceOffset { get; }
        double Type { get; }
    }
    public partial interface ISimpleHoleFeatureData2
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        bool AssemblyFeatureScope { get; }
        bool AutoSelect { get; }
        bool AutoSelectComponents { get; }
        double Depth { get; }
        double Diameter { get; }
        double DraftAngle { get; }
        bool DraftOutward { get; }
        bool DraftWhileExtruding { get; }
        object Face { get; }
        bool FeatureScope { get; }
        object FeatureScopeBodies { get; }
        object GetChamferAngle2();
        object GetChamferParameters2();
        object GetConditionalFaceSelection2();
        object GetCounterBoreAngle2();
        object GetCounterBoreParameters2();
        object GetCounterSinkAngle2();
        object GetCounterSinkParameters2();
        object GetDirection(object arg0);
        int GetDirectionReference(out object arg0, out int arg1, out object arg2, out int arg3);
        object[] GetDirections2();
        object GetEndConditionReference(out int arg0);
        int GetFeatureScopeBodiesCount();
        object GetNPTData2();
        object GetSimpleHoleCboreSizeTable2();
        object GetSimpleHoleCSinkSizeTable2();
        object GetSimpleHoleSizeTable2();
        object IFace { get; }
        object IVertex { get; }
        bool PropagateFeatureToParts { get; }
        void ReleaseSelectionAccess();
        bool ReverseDirection { get; set; }
        bool ReverseOffset { get; }
        double SurfaceOffset { get; }
        bool TranslateSurface { get; }
        double Type { get; }
        object Vertex { get; }
    }
    public partial interface ISimulationMotorFeatureData
    {
        void ConstantSpeedMotor(double arg0);
        object DirectionReference { get; set; }
        object Location { get; set; }
    }
    public partial interface ISketch
    {
        int AutoDimension2(int arg0, int arg1, int arg2, int arg3, int arg4);
        bool GetAutomaticSolve();
        int GetConstrainedStatus();
        object GetReferenceEntity(ref int arg0);
        object GetSelectByIDString();
        double GetSketchBlockInstanceCount();
        object GetSketchBlockInstances();
        double GetSketchPictureCount();
        object GetSketchPoints();
        object GetSketchPoints2();
        object GetSketchSegments();
        double GetSketchSlotCount();
        object GetSketchTextSegments();
        bool Is3D();
        MathTransform ModelToSketchTransform { get; }
        ISketchRelationManager RelationManager { get; }
        void SetAutomaticSolve(bool arg0);
    }

    public partial interface ISketchArc
    {
        object GetCenterPoint2();
        object GetEndPoint2();
        object GetNormalVector();
        double GetRadius();
        int GetRotationDir();
        object GetStartPoint2();
        int IsCircle();
    }

    public partial interface ISketchBlockDefinition
    {
        ISketch GetSketch();
    }

    public partial interface ISketchBlockInstance
    {
        object BlockToSketchTransform { get; }
        object Definition { get; }
        string Name { get; }
    }
    public partial interface ISketchContour
    {
        object GetSketchSegments();
        bool IsClosed();
    }

    public partial interface ISketchedBendFeatureData
    {
        bool AccessSelections(object arg0, object arg1);
        double BendAngle { get; }
        double BendRadius { get; }
        ICustomBendAllowance GetCustomBendAllowance();
        object GetFixedFace(out double arg0, out double arg1, out double arg2);
        double PositionType { get; }
        void ReleaseSelectionAccess();
        bool ReverseDirection { get; }
        bool UseDefaultBendAllowance { get; }
        bool UseDefaultBendRadius { get; }
    }
    public partial interface ISketchEllipse
    {
        object GetCenterPoint2();
        object GetEndPoint2();
        object GetMajorPoint2();
        object GetMinorPoint2();
        int GetRotationDir();
        object GetStartPoint2();
    }

    public partial interface ISketchLine
    {
        object GetEndPoint2();
        object GetStartPoint2();
    }

    public partial interface ISketchManager
    {
        ISketch ActiveSketch { get; }
        bool AddToDB { get; set; }
        SketchSegment Create3PointArc(double arg0, double arg1, double arg2, double arg3, double arg4, double arg5, double arg6, double arg7, double arg8);
        SketchSegment CreateArc(double arg0, double arg1, int arg2, double arg3, double arg4, int arg5, double arg6, double arg7, int arg8, object arg9);
        object CreateBoundaryHatch(int arg0, int arg1, int arg2, string arg3, string arg4);
        SketchSegment CreateCircleByRadius(double arg0, double arg1, double arg2, double arg3);
        object CreateCornerRectangle(double arg0, double arg1, int arg2, double arg3, double arg4, int arg5);
        SketchSpline CreateEquationSpline2(string arg0, string arg1, string arg2, string arg3, string arg4, bool arg5, double arg6, double arg7, double arg8, bool arg9, bool arg10);
        SketchSegment CreateLine(double arg0, double arg1, double arg2, double arg3, double arg4, double arg5);
        SketchPoint CreatePoint(double arg0, double arg1, double arg2);
        SketchSegment CreateSpline(double[] arg0);
        bool DisplayWhenAdded { get; set; }
        void Insert3DSketch(bool arg0);
        void InsertSketch(bool arg0);
    }

    public partial interface ISketchPoint
    {
        void AddRelation(System.Runtime.InteropServices.DispatchWrapper[] arg0, int arg1);
        bool DeleteAllRelations();
        bool DeleteRelation(SketchRelation arg0);
        object GetID();
        object GetRelations();
        double GetRelationsCount();
        Sketch GetSketch();
        ISketchSlot GetSketchSlot();
        bool Select2(bool arg0, int arg1);
        bool Select4(bool arg0, object arg1);
        bool SetCoords(double arg0, double arg1, double arg2);
        double Type { get; }
        double X { get; }
        double Y { get; }
        double Z { get; }
    }
    public partial interface ISketchRegion
    {
    }

    public partial interface ISketchRelation
    {
        object GetDefinitionEntities2();
        object GetDisplayDimension();
        object GetEntities();
        int GetRelationType();
        bool Suppressed { get; }
    }
    public partial interface ISketchRelationManager
    {
        bool DeleteRelation(SketchRelation arg0);
        object GetRelations(int arg0);
        int GetRelationsCount(int arg0);
        void AddRelation(System.Runtime.InteropServices.DispatchWrapper[] arg0, int arg1);
        bool DeleteAllRelations();
    }

    public partial interface ISketchSegment
    {
        int GetType();
        bool ConstructionGeometry { get; set; }
        object CreateWireBody();
        object GetCurve();
        object GetID();
        double GetLength();
        object GetRelations();
        ISketch GetSketch();
        bool Select4(bool arg0, object arg1);
    }

    public partial interface ISketchSlot
    {
        double CenterArcDirection { get; }
        double CreationType { get; }
        object GetCenterPoint();
        ISketchPoint GetCenterPointHandle();
        object GetSlotPoints();
        double Length { get; }
        double LengthType { get; }
        double Width { get; }
    }
    public partial interface ISketchSpline
    {
        object GetPoints2();
        object GetSplineHandles();
        bool IsRationalCurve { get; }
        bool IsStyleSpline { get; }
    }
    public partial interface ISldWorks
    {
        object ActivateDoc3(object arg0, bool arg1, int arg2, ref int arg3);
        object ActiveDoc { get; }
        bool CloseAllDocuments(bool arg0);
        void CloseDoc(object arg0);
        bool CommandInProgress { get; set; }
        object DocumentVisible(bool arg0, int arg1);
        object ExitApp();
        object GetCurrentLicenseType();
        int GetDocumentCount();
        object GetDocuments();
        int GetErrorMessages(out object arg0, out object arg1, out object arg2);
        object GetExportFileData(int arg0);
        object GetHoleStandardsData(int arg0);
        IMathUtility GetMathUtility();
        object GetOpenDocumentByName(string arg0);
        int GetProcessID();
        void GetRunningCommandInfo(out int arg0, out string arg1, out bool arg2);
        int GetUserPreferenceIntegerValue(int arg0);
        string GetUserPreferenceStringValue(int arg0);
        bool GetUserPreferenceToggle(int arg0);
        object IActiveDoc2 { get; }
        IFrame IFrameObject();
        bool IsCommandEnabled(int arg0);
        int IsSame(object arg0, object arg1);
        ModelDoc2 LoadFile4(string arg0, string arg1, object arg2, ref int arg3);
        object NewDocument(object arg0, int arg1, double arg2, double arg3);
        ModelDoc2 OpenDoc6(string arg0, int arg1, object arg2, string arg3, ref int arg4, ref int arg5);
        string RevisionNumber();
        bool RunCommand(int arg0, string arg1);
        bool SetCurrentWorkingDirectory(string arg0);
        bool SetUserPreferenceIntegerValue(int arg0, int arg1);
        void SetUserPreferenceToggle(int arg0, bool arg1);
        bool StartupProcessCompleted { get; }
        bool UserControl { get; set; }
        bool Visible { get; set; }
    }
    public partial interface ISplineHandle
    {
        bool CurvatureControlled { get; }
        bool TangentDriving { get; }
    }
    public partial interface IStraightElementData
    {
        double ClassificationType { get; set; }
        double DrillPointAngle { get; set; }
        bool DrillPointAngleOverride { get; set; }
        double EndShape { get; set; }
        double Filter { get; set; }
        double FitType { get; set; }
        string HoleFit { get; set; }
        string ShaftFit { get; set; }
    }
    public partial interface IStraightTapElementData
    {
        double CustomSizing { get; set; }
        double DrillPointAngle { get; set; }
        bool DrillPointAngleOverride { get; set; }
        double EndShape { get; set; }
        double Equation { get; set; }
        double ThreadClass { get; set; }
        bool ThreadClassOverride { get; set; }
    }
    public partial interface IStructuralMemberFeatureData
    {
        bool AccessSelections(ModelDoc2 arg0, object arg1);
        object GetConnectionPoints();
        double GetConnectionPointType(ISketchPoint arg0);
        object GetSketchSegments(Body2 arg0);
        object Groups { get; }
        SketchPoint LocateProfilePoint { get; set; }
        void ReleaseSelectionAccess();
    }

    public partial interface IStructuralMemberGroup
    {
        SketchPoint LocateProfilePoint { get; set; }
        object AlignmentVector { get; }
        int AlignAxis { get; set; }
        double Angle { get; set; }
        bool ApplyCornerTreatment { get; set; }
        int CornerTreatmentType { get; set; }
        int GapForOtherGroups { get; set; }
        int GapWithinGroup { get; set; }
        bool MergeArcSegmentBodies { get; set; }
        bool MirrorProfile { get; set; }
        int MirrorProfileAxis { get; set; }
        bool MiterMergeCondition { get; set; }
        SketchSegment[] Segments { get; set; }
    }
    public partial interface ISurface
    {
        object ConeParams { get; }
        object CylinderParams { get; }
        object Evaluate(double arg0, double arg1, int arg2, int arg3);
        object EvaluateAtPoint(double arg0, double arg1, double arg2);
        object GetClosestPointOn(double arg0, double arg1, double arg2);
        int Identity();
        bool IsCone();
        bool IsCylinder();
        bool IsPlane();
        object PlaneParams { get; }
        object SphereParams { get; }
    }
    public partial interface ISweepFeatureData
    {
        bool AccessSelections(object arg0, object arg1);
        bool AlignWithEndFaces { get; }
        bool AutoSelect { get; }
        bool CircularProfile { get; }
        bool D1ReverseTwistDir { get; }
        double Direction { get; }
        double EndTangencyType { get; }
        bool FeatureScope { get; }
        object FeatureScopeBodies { get; }
        double GetPathType();
        double GetTwistAngle();
        object GuideCurves { get; }
        bool IsThinFeature();
        bool Merge { get; }
        bool MergeSmoothFaces { get; }
        object Path { get; }
        double PathAlignmentType { get; }
        object Profile { get; }
        void ReleaseSelectionAccess();
        double StartTangencyType { get; }
        bool TangentPropagation { get; }
        double TwistControlType { get; }
    }
    public partial interface ISymmetricMateFeatureData
    {
        object EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        object SymmetryPlane { get; set; }
    }
    public partial interface ITableAnnotation
    {
        double ColumnCount { get; }
        int get_CellTextHorizontalJustification(int arg0, int arg1);
        int get_CellTextVerticalJustification(int arg0, int arg1);
        string get_Text2(int arg0, int arg1, bool arg2);
        object GetAnnotation();
        ITextFormat GetCellTextFormat(int arg0, int arg1);
        double GetColumnWidth(int arg0);
        double GetRowHeight(int arg0);
        ITextFormat GetTextFormat();
        bool MergeCells(int arg0, int arg1, int arg2, int arg3);
        int RowCount { get; }
        void set_CellTextHorizontalJustification(int arg0, int arg1, int arg2);
        void set_CellTextVerticalJustification(int arg0, int arg1, int arg2);
        void set_Text2(int arg0, int arg1, bool arg2, string arg3);
        void SetColumnWidth(int arg0, double arg1, int arg2);
        void SetRowHeight(int arg0, double arg1, int arg2);
        bool SetTextFormat(bool arg0, TextFormat arg1);
    }

    public partial interface ITangentMateFeatureData
    {
        object[] EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        double[] PickPoints { get; set; }
    }
    public partial interface ITaperedTapElementData
    {
        double CustomSizing { get; set; }
        bool EndConditionOverride { get; set; }
        double ThreadClass { get; set; }
        bool ThreadClassOverride { get; set; }
        bool UseStandardDepth { get; set; }
    }
    public partial interface ITextFormat
    {
        double CharHeight { get; set; }
    }
    public partial interface IThreadFeatureData
    {
        bool AccessSelections(ModelDoc arg0, object arg1);
        double BlindDepth { get; set; }
        double Diameter { get; set; }
        bool DiameterOverride { get; set; }
        Edge Edge { get; set; }
        double EndCondition { get; set; }
        bool EndConditionOffset { get; set; }
        double EndConditionOffsetDistance { get; set; }
        bool EndConditionOffsetReverse { get; set; }
        object GetEndConditionReference();
        void InitializeThreadData();
        bool MaintainThreadLength { get; set; }
        bool MirrorProfile { get; set; }
        double MirrorType { get; set; }
        bool MultipleStart { get; set; }
        double NumberOfStarts { get; set; }
        bool Offset { get; set; }
        double OffsetDistance { get; set; }
        double Pitch { get; set; }
        bool PitchOverride { get; set; }
        object ProfileLocation { get; set; }
        void ReleaseSelectionAccess();
        bool ReverseDirection { get; set; }
        bool ReverseOffset { get; set; }
        double Revolutions { get; set; }
        bool RightHanded { get; set; }
        double RotationAngle { get; set; }
        void SetEndConditionReference(object arg0);
        string Size { get; set; }
        object StartEntity { get; set; }
        double ThreadMethod { get; set; }
        double ThreadStartAngle { get; set; }
        bool TrimEndFace { get; set; }
        bool TrimStartFace { get; set; }
        string Type { get; set; }
    }
    public partial interface IVertex
    {
        object GetPoint();
    }

    public partial interface IView
    {
        double Angle { get; set; }
        int Crop2(bool arg0, bool arg1, int arg2);
        object GetAnnotations();
        object GetCorrespondingEntity(object arg0);
        object GetVisibleComponents();
        object GetVisibleEntities2(object arg0, int arg1);
        string GetName2();
        object GetNextView();
        object GetOutline();
        string GetReferencedModelName();
        object GetSection();
        object GetSketch();
        bool IsCropped();
        MathTransform ModelToViewTransform { get; }
        double[] Position { get; set; }
        string ReferencedConfiguration { get; set; }
        double ScaleDecimal { get; set; }
        bool SetDisplayMode4(bool arg0, int arg1, bool arg2, bool arg3, bool arg4);
        void SetDisplayTangentEdges2(int arg0);
        void SetName2(string arg0);
        void SetVisible(bool arg0, bool arg1);
        int Type { get; }
        int UseSheetScale { get; set; }
    }
    public partial interface IWeldmentTrimExtendFeatureData
    {
        bool AccessSelections(IModelDoc2 arg0, object arg1);
        int CornerType { get; }
        void ReleaseSelectionAccess();
        object TrimmingBoundary { get; }
    }

    public partial interface IWeldSymbol
    {
        object GetAnnotation();
        int GetFieldWeld();
        object GetLeaderCount();
        object GetLineCount();
        bool GetPeripheral();
        object GetSymmetric();
        string GetText(int arg0);
        object GetTriangleCount();
        bool IsAttached();
        bool SetFieldWeld(int arg0);
        bool SetPeripheral(bool arg0);
        bool SetText(bool arg0, string arg1, string arg2, string arg3, string arg4, int arg5);
    }

    public partial interface IWidthMateFeatureData
    {
        double ConstraintType { get; set; }
        double DistanceFromEnd { get; set; }
        bool FlipDimension { get; set; }
        double PercentDistanceFromEnd { get; set; }
        object TabSelection { get; set; }
        object WidthSelection { get; set; }
    }
    public partial interface IWizardHoleFeatureData2
    {
        bool AccessSelections(object arg0, object arg1);
        bool AssemblyFeatureScope { get; }
        bool AutoSelect { get; set; }
        bool AutoSelectComponents { get; }
        bool ChangeStandard(int arg0, int arg1, string arg2);
        int CosmeticThreadType { get; set; }
        double CounterBoreDepth { get; set; }
        double CounterBoreDiameter { get; set; }
        double CounterDrillAngle { get; set; }
        double CounterDrillDepth { get; set; }
        double CounterDrillDiameter { get; set; }
        double CounterSinkAngle { get; set; }
        double CounterSinkDiameter { get; set; }
        double Depth { get; set; }
        double Diameter { get; set; }
        double DrillAngle { get; set; }
        int EndCondition { get; set; }
        object Face { get; }
        double FarCounterSinkAngle { get; set; }
        double FarCounterSinkDiameter { get; set; }
        bool FarSideCounterSink { get; }
        string FastenerSize { get; }
        string FastenerType { get; }
        int FastenerType2 { get; }
        bool FeatureScope { get; set; }
        object FeatureScopeBodies { get; set; }
        object GetEndConditionReference(out int arg0);
        int GetFeatureScopeBodiesCount();
        double GetSketchPointCount();
        object GetSketchPoints();
        double HeadClearance { get; set; }
        int HeadClearanceType { get; }
        double HoleDepth { get; set; }
        double HoleDiameter { get; set; }
        int HoleFit { get; set; }
        void InitializeHole(int arg0, int arg1, int arg2, string arg3, int arg4);
        double Length { get; set; }
        double MajorDiameter { get; set; }
        double MidCounterSinkAngle { get; set; }
        double MidCounterSinkDiameter { get; set; }
        double MinorDiameter { get; set; }
        double NearCounterSinkAngle { get; set; }
        double NearCounterSinkDiameter { get; set; }
        bool NearSideCounterSink { get; }
        double OffsetDistance { get; set; }
        bool PropagateFeatureToParts { get; }
        void ReleaseSelectionAccess();
        void RestoreDefaultValues();
        bool ReverseDirection { get; set; }
        void SetEndConditionReference(object arg0);
        string Standard { get; }
        int Standard2 { get; }
        double TapDrillDepth { get; set; }
        double TapDrillDiameter { get; set; }
        int TapType { get; set; }
        double ThreadAngle { get; set; }
        string ThreadClass { get; set; }
        double ThreadDepth { get; set; }
        double ThreadDiameter { get; set; }
        int ThreadEndCondition { get; set; }
        double ThruHoleDepth { get; set; }
        double ThruHoleDiameter { get; set; }
        double ThruTapDrillDepth { get; set; }
        double ThruTapDrillDiameter { get; set; }
        int Type { get; set; }
        bool UnderHeadCounterSink { get; }
        double UnderHeadCounterSinkAngle { get; set; }
        double UnderHeadCounterSinkDiameter { get; set; }
        object Vertex { get; }
    }
    public partial interface LinearPatternFeatureData : ILinearPatternFeatureData
    {
    }

    public partial interface MathPoint : IMathPoint
    {
    }

    public partial interface MathTransform : IMathTransform
    {
    }

    public partial interface MathUtility : IMathUtility
    {
    }

    public partial interface Mate2 : IMate2
    {
    }

    public partial interface MathVector : IMathVector
    {
    }

    public partial interface ModelDoc : IModelDoc
    {
    }

    public partial interface ModelDoc2 : IModelDoc2
    {
    }

    public partial interface ModelDocExtension : IModelDocExtension
    {
    }

    public partial interface RefPlane : IRefPlane
    {
    }

    public partial interface SelectData : ISelectData
    {
    }

    public partial interface SelectionMgr : ISelectionMgr
    {
    }

    public partial interface SimpleFilletFeatureData2 : ISimpleFilletFeatureData2
    {
    }

    public partial interface Sketch : ISketch
    {
    }

    public partial interface SketchArc : ISketchArc
    {
    }

    public partial interface SketchLine : ISketchLine
    {
    }

    public partial interface SketchManager : ISketchManager
    {
    }

    public partial interface SketchPoint : ISketchPoint
    {
    }

    public partial interface SketchRelation : ISketchRelation
    {
    }

    public partial interface SketchSegment : ISketchSegment
    {
    }

    public partial interface SketchSpline : ISketchSpline
    {
    }

    public partial interface SldWorks : ISldWorks
    {
    }

    public partial interface Surface : ISurface
    {
    }

    public partial interface SweepFeatureData : ISweepFeatureData
    {
    }

    public partial interface SymmetricMateFeatureData : ISymmetricMateFeatureData
    {
    }

    public partial interface TextFormat : ITextFormat
    {
    }

    public partial interface Vertex : IVertex
    {
    }

    public partial interface View : IView
    {
    }

    public partial interface WizardHoleFeatureData2 : IWizardHoleFeatureData2
    {
    }

    public partial interface IWizardHole
    {
    }

    public partial interface WizardHole : IWizardHole
    {
    }
}
