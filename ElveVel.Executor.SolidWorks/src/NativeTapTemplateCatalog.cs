/*
 * Looks up the major diameter of a tap size in the installed hole-wizard standards data and
 * accepts only one catalog: standard 1 named "ANSI Metric", fastener 43 named "Tapped hole", table
 * type 0. Each lookup step throws an SwStepFailure when an answer is missing, ambiguous or
 * malformed. The COM table and standards objects it obtains are released in a finally block,
 * whether it returns or throws.
 */
using System; using System.Globalization; using System.Linq; using System.Runtime.InteropServices; using ElveVel.Executor.Core; using SW=global::SolidWorks.Interop.sldworks; namespace ElveVel.Executor.SolidWorks{
internal static class NativeTapTemplateCatalog{
static SwStepFailure Invalid(string detail)=>new("sw_hole_template_catalog_major_unavailable: "+detail);
static void RequireIdentity(object idsRaw,object namesRaw,int id,string name,int bound){
  var ids=SwCom.Objs(idsRaw);var names=SwCom.Objs(namesRaw);
  // Both lists must be non-empty, of equal length and within bound. The id and the name must each
  // appear once, and at the same index, so a renamed or duplicated catalog entry is rejected.
  if(ids.Length==0 || ids.Length!=names.Length || ids.Length>bound || ids.Any(value=>!(value is int)) || names.Any(value=>!(value is string)) || ids.Count(value=>Equals(value,id))!=1 || names.Count(value=>Equals(value,name))!=1 || Enumerable.Range(0,ids.Length).Count(index=>Equals(ids[index],id) && Equals(names[index],name))!=1)throw Invalid("installed catalog identity is missing or ambiguous");
}
internal static double MajorDiameterMeters(SW.ISldWorks sw,SwWizardHoleDefinition definition){
  if(sw is null || definition?.Catalog is null || definition.GeneralTypeName!="swWzdTap" || definition.Catalog.Standard!=1 || definition.Catalog.FastenerType!=43 || string.IsNullOrWhiteSpace(definition.Catalog.Size))throw Invalid("requires ANSI Metric regular tap catalog1/43");
  if(sw.GetHoleStandardsData((int)global::SolidWorks.Interop.swconst.swWzdGeneralHoleTypes_e.swWzdTap) is not SW.IHoleStandardsData data)throw Invalid("tap standards interface is unavailable");
  SW.IHoleDataTable? table=null;
  try{
    if(!data.GetHoleStandards(out var standardId,out var standardName))throw Invalid("standards cannot be enumerated");
    RequireIdentity(standardId,standardName,1,"ANSI Metric",256);
    if(!data.GetFastenerTypes("ANSI Metric",out var fastenerId,out var fastenerName))throw Invalid("fasteners cannot be enumerated");
    RequireIdentity(fastenerId,fastenerName,43,"Tapped hole",4096);
    if(!data.GetFastenerTable("ANSI Metric",43,0,out var tableObject) || !(tableObject is SW.IHoleDataTable exact))throw Invalid("regular tap size table is unavailable");
    table=exact;
    if(table.StandardName!="ANSI Metric" || table.FastenerID!=43 || table.TableTypeID!=0)throw Invalid("size table identity differs from the requested catalog");
    if(!table.GetColumnNames(out var columnsRaw) || !table.GetRowCount(out var rows) || rows<=0 || rows>4096)throw Invalid("size table has an unread or unbounded shape");
    var columns=SwCom.Objs(columnsRaw);if(columns.Length>1024 || columns.Any(column=>!(column is string)) || new[]{"SIZE","DIAMETER","enabled"}.Any(name=>columns.Count(column=>Equals(column,name))!=1))throw Invalid("size table columns are missing or ambiguous");
    int row=-1,matches=0;
    // The scan does not stop at the first match, so a size listed twice is counted and then
    // rejected below rather than silently taking the first row.
    for(int index=0;index<rows;index++){if(!table.GetCellData("SIZE",index,out string cell))throw Invalid("size row cannot be read");if(Equals(cell,definition.Catalog.Size) && ++matches==1)row=index;}
    if(matches!=1)throw Invalid("size has no unique exact installed catalog row");
    // The row must have "1" in its enabled cell and a DIAMETER cell that parses with invariant
    // culture to a finite positive number of millimeters.
    if(!table.GetCellData("enabled",row,out string enabled) || enabled!="1" || !table.GetCellData("DIAMETER",row,out string diameterCell) || !double.TryParse(diameterCell,NumberStyles.Float,CultureInfo.InvariantCulture,out var millimeters) || double.IsNaN(millimeters) || double.IsInfinity(millimeters) || millimeters<=0)throw Invalid("selected row is disabled or has no finite positive major diameter");
    // Converts millimeters to meters; for example, a DIAMETER cell of "10" returns 0.01.
    return millimeters/1000d;
  }finally{if(table is not null && Marshal.IsComObject(table))Marshal.ReleaseComObject(table);if(Marshal.IsComObject(data))Marshal.ReleaseComObject(data);}
}
}
}
