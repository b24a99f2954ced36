/*
 * Probes a pinned Hole Wizard feature and its cosmetic-thread children, working only through exact
 * native persistent identities. Each lookup replays the parent from parentReference, walks its
 * direct sub-features, checks that every identity is unique and replays back to itself, and keeps
 * the CosmeticThread children. The census and target methods then read each child's display
 * dimensions and attach the feature SolidWorks reports as each dimension's owner. TargetDimension
 * narrows this to the single driving linear dimension a target names.
 */
using ElveVel.Executor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using sw = SolidWorks.Interop.sldworks;
using swconst = SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        private sealed partial class MultiThreadProbe
        {
            public string output;
            public JsonValue.Object result;
            public sw.IModelDoc2 doc;
            public byte[] parentReference;
            public Action<string> log;
            public sw.ISldWorks sw;
            public JsonValue.Array phases;
            public JsonValue.Object baseline;
            public List<MultiThreadDepthTarget> targets;
            public bool allRestored;

            /// <summary>
            /// Each line is prefixed with a UTC round-trip timestamp.
            /// </summary>
            internal void Log(string text) { File.AppendAllText(Path.Combine(output, "executor.log"), DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine); }
            /// <summary>
            /// Overwrites result.json as UTF-8 without a byte-order mark.
            /// </summary>
            internal void WriteResult() { File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false)); }
            internal string PersistentIdentity(object entity)
            {
                // The Base64 of the native reference is the string identity compared everywhere
                // else; a null, non-byte or empty result is rejected rather than encoded as an
                // empty string.
                byte[] persisted = doc.Extension.GetPersistReference3(entity) as byte[];
                if (persisted == null || persisted.Length == 0) { throw new SwExportFailure("precondition", "native persistent identity is unavailable"); }
                return Convert.ToBase64String(persisted);
            }
            internal sw.IFeature ReplayFeature(string reference)
            {
                byte[] bytes = Convert.FromBase64String(reference);
                var found = doc.Extension.GetObjectByPersistReference3(bytes, out int error) as sw.IFeature;
                // Finding an object is not enough: the found feature's own reference must be
                // reported as the same persistent ID as the input, so a lookup that resolves to a
                // different feature fails.
                if (error != 0 || found == null || ((sw.ModelDocExtension)doc.Extension).IsSamePersistentID(bytes, ((sw.ModelDocExtension)doc.Extension).GetPersistReference3(found)) != 1) { throw new SwExportFailure("precondition", "exact native feature identity did not replay"); }
                return found;
            }
            internal sw.IFeature PinnedParent()
            {
                var parent = ReplayFeature(Convert.ToBase64String(parentReference));
                // The type name must be exactly HoleWzd; every child lookup starts here, so a
                // changed parent stops all of them.
                if (parent.GetTypeName2() != "HoleWzd") { throw new SwExportFailure("precondition", "pinned parent is not a native Wizard"); }
                return parent;
            }
            internal List<sw.IFeature> CosmeticChildren()
            {
                var children = new List<sw.IFeature>();
                var seenIdentities = new HashSet<string>(StringComparer.Ordinal);
                // Replays the parent afresh on every call and walks only its direct sub-features,
                // so the result reflects the live tree.
                for (var child = PinnedParent().GetFirstSubFeature() as sw.IFeature; child != null; child = child.GetNextSubFeature() as sw.IFeature)
                {
                    string identity = PersistentIdentity(child);
                    // A repeated identity means the sibling chain looped or two children share one
                    // reference; either would make later matching ambiguous.
                    if (!seenIdentities.Add(identity)) { throw new SwExportFailure("precondition", "direct child identity census is cyclic or repeated"); }
                    // Every child, not only cosmetic threads, must replay, so the census is exact.
                    ReplayFeature(identity);
                    if (child.GetTypeName2() == "CosmeticThread") { children.Add(child); }
                }
                return children;
            }
            internal JsonValue.Object ActualOwner(sw.IDimension dimension, sw.IFeature enumerated)
            {
                var measured = new JsonValue.Object();
                try
                {
                    var owner = dimension.GetFeatureOwner();
                    measured.Add("available", new JsonValue.Bool(owner != null));
                    if (owner != null)
                    {
                        string identity = PersistentIdentity(owner);
                        measured.Add("persistent_reference", new JsonValue.String(identity));
                        measured.Add("name", new JsonValue.String(owner.Name));
                        measured.Add("type", new JsonValue.String(owner.GetTypeName2()));
                        // This field and the next record whether SolidWorks reports the thread
                        // child or the Wizard parent as the dimension's owner.
                        measured.Add("same_as_enumerated_child", new JsonValue.Bool(identity == PersistentIdentity(enumerated)));
                        measured.Add("same_as_parent", new JsonValue.Bool(identity == Convert.ToBase64String(parentReference)));
                    }
                }
                catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException || exception is SwExportFailure)
                {
                    // Set rather than Add, because available was already added before
                    // PersistentIdentity could throw; fields recorded before the failure stay in
                    // the object.
                    measured.Set("available", new JsonValue.Bool(false));
                    measured.Add("error", new JsonValue.String(exception.GetType().Name + ": " + exception.Message));
                }
                return measured;
            }
            internal JsonValue.Array ThreadDepthCensusWithOwners()
            {
                var census = WizardThreadDepthCensus(doc, PinnedParent());
                foreach (var observed in census.Items.Cast<JsonValue.Object>())
                {
                    var child = ReplayFeature(observed.Get("feature_reference").AsString());
                    // Indexes census rows by full dimension name; ToDictionary throws on duplicate
                    // names.
                    var byName = ((JsonValue.Array)observed.Get("dimensions")).Items.Cast<JsonValue.Object>().ToDictionary(item => item.Get("dimension_name").AsString(), StringComparer.Ordinal);
                    var walkedIdentities = new HashSet<string>(StringComparer.Ordinal);
                    for (var item = child.GetFirstDisplayDimension() as sw.IDisplayDimension; item != null; item = child.GetNextDisplayDimension(item) as sw.IDisplayDimension)
                    {
                        var dimension = item.GetDimension2(0);
                        // The live walk must name each dimension once and only dimensions the
                        // census already listed; the owner evidence is added to that census row in
                        // place.
                        if (dimension == null || !walkedIdentities.Add(dimension.FullName) || !byName.TryGetValue(dimension.FullName, out JsonValue.Object target))
                        { throw new SwExportFailure("precondition", "native dimension census changed while reading actual owners"); }
                        target.Add("actual_owner", ActualOwner(dimension, child));
                    }
                }
                return census;
            }
            internal sw.IDimension TargetDimension(MultiThreadDepthTarget target)
            {
                // Both the name and the persistent identity must match, and exactly one child may
                // match.
                var candidateChildren = CosmeticChildren().Where(child => child.Name == target.FeatureName && PersistentIdentity(child) == target.FeatureReferenceBase64).ToArray(); if (candidateChildren.Length != 1) { throw new SwExportFailure("precondition", "target cosmetic child no longer belongs to the exact parent"); }
                var exactDimensions = new List<sw.IDimension>();
                var seenNames = new HashSet<string>(StringComparer.Ordinal);
                for (var item = candidateChildren[0].GetFirstDisplayDimension() as sw.IDisplayDimension; item != null; item = candidateChildren[0].GetNextDisplayDimension(item) as sw.IDisplayDimension)
                {
                    var dimension = item.GetDimension2(0);
                    if (dimension == null || !seenNames.Add(dimension.FullName)) { throw new SwExportFailure("precondition", "target child has an unreadable or cyclic dimension census"); }
                    var owner = new JsonValue.Object();
                    owner.Add("actual_owner", ActualOwner(dimension, candidateChildren[0]));
                    // A dimension qualifies only if it is the named one, a linear display
                    // dimension, has GetType equal to 0, is driving, passes Exact against the
                    // child, and its recorded owner passes OwnershipObserved.
                    if (dimension.FullName == target.DimensionName && item.Type2 == (int)swconst.swDimensionType_e.swLinearDimension && dimension.GetType() == 0 && dimension.DrivenState == (int)swconst.swDimensionDrivenState_e.swDimensionDriving && Exact(dimension.FullName, candidateChildren[0]) && OwnershipObserved(owner)) { exactDimensions.Add(dimension); }
                }
                // Zero qualifying dimensions and several qualifying dimensions both fail.
                if (exactDimensions.Count != 1) { throw new SwExportFailure("precondition", "target child lacks its unique exact driving linear dimension"); }
                return exactDimensions[0];
            }
        }
    }
}
