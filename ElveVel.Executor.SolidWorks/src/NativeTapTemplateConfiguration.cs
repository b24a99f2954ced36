/*
 * Decides whether a template's configuration choice names exactly the document's configuration
 * set, returning false instead of throwing on any mismatch.
 */
using System; using System.Collections; using System.Linq; namespace ElveVel.Executor.SolidWorks{
internal static class NativeTapTemplateConfiguration{
internal static bool Matches(int option,string? active,object[]? selected,object[]? document){
  if(option!=2 || string.IsNullOrWhiteSpace(active) || selected is null || selected.Length==0 || selected.Any(name=>!(name is string text) || string.IsNullOrWhiteSpace(text)))return false;
  var required=new System.Collections.Generic.HashSet<string>(selected.Cast<string>(),StringComparer.Ordinal);
  // Duplicates make a set smaller than its array and fail; names compare ordinally, so differences
  // in case count.
  if(required.Count!=selected.Length || !required.Contains(active) || document is null || document.Length!=required.Count || document.Any(name=>!(name is string text) || string.IsNullOrWhiteSpace(text)))return false;
  var actual=new System.Collections.Generic.HashSet<string>(document.Cast<string>(),StringComparer.Ordinal);
  return actual.Count==document.Length && required.SetEquals(actual);
}
}
}
