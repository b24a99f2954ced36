/*
 * Builds JSON inspection output from a live SolidWorks model: a walk of top-level features with a
 * uniqueness check on their public ids, and per-sketch descriptions covering counts, geometry,
 * host entity and sketch relations. Relation evidence compares a relation's instance entities with
 * its definition entities in two ways: by COM object identity (IsSame), and by persistent
 * reference bytes that must resolve back to themselves. It records only links whose pairing is
 * unambiguous in a 2x2 match grid. Sketch-point owners are resolved by walking the whole feature
 * tree and are cached per owning sketch within one SketchInfo call. When a single identity cannot
 * be established, the code throws NotSupportedException instead of emitting output.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Runtime.InteropServices; using ElveVel.Executor.Core; using SolidWorks.Interop.sldworks; using SolidWorks.Interop.swconst;
namespace ElveVel.Executor.SolidWorks;
/// <summary>Enumerates what a model actually contains - features, sketches and their relations - for the inspect
/// half of the sw-executor protocol.</summary>
public sealed partial class SwInspector
{
  /// <summary>
  /// Compared with ISketchRelation.GetRelationType to pick out midpoint relations, which get
  /// definition evidence and external-point links.
  /// </summary>
  private const int MidpointRelationType = 9;
  /// <summary>
  /// Sketch point Type value that marks a definition point as external, alongside points owned by
  /// the document origin's sketch.
  /// </summary>
  private const int ExternalSketchPointType = 8;
  /// <summary>
  /// Sketch point Type value that a local relation instance must have before it can receive
  /// external or origin links.
  /// </summary>
  private const int MidpointSketchPointType = 10;
  /// <summary>
  /// Walks top-level features in document order and serializes each one through Write, which may
  /// return null to leave a feature out and may clear complete by reference. Each kept feature is
  /// paired with its JSON in native, so the trim-partition step can work from both the SolidWorks
  /// object and its output.
  /// </summary>
  private JsonValue.Array InspectFeatures(IModelDoc2 doc)
  {
    var features = new JsonValue.Array(); bool complete = true;
    var native = new List<KeyValuePair<Feature, JsonValue.Object>>();
    var seen = new Dictionary<string, Feature>(StringComparer.Ordinal);
    JsonValue.Object? Visit(Feature feature)
    {
      var jsonFeature = Write(doc, feature, null, features, ref complete);
      if (jsonFeature is null) return null;
      string publicId = jsonFeature.String("id");
      // Two features producing one public id is fatal. The message separates the same native
      // feature reached twice (IsSame returns 1) from two different features sharing one id.
      if (seen.TryGetValue(publicId, out var first))
        throw new NotSupportedException(_sw.IsSame(first, feature) == 1
          ? "documented native feature persistent reference is not a stable model API object identity"
          : "distinct native features collapse to one reviewed identity");
      seen.Add(publicId, feature);
      return jsonFeature;
    }
    for (var f = (Feature)doc.FirstFeature(); f is not null; f = (Feature)f.GetNextFeature())
    {
      var jsonFeature = Visit(f);
      if (jsonFeature is not null) native.Add(new(f, jsonFeature));
    }
    // The finished-trim partition is appended only when no Write call cleared complete; otherwise
    // the list is returned as serialized so far.
    if (complete) AppendFinishedTrimPartition(doc, native, features);
    return features;
  }
  /// <summary>Describes a sketch: constraint status, points, segments, geometry, native host and relations.</summary>
  private JsonValue.Object SketchInfo(IModelDoc2 doc, ISketch? sk)
  {
    if (sk is null) throw new NotSupportedException("sketch object unavailable");
    var o = new JsonValue.Object();
    o.Add("constrained_status", new JsonValue.Number(sk.GetConstrainedStatus(), integer: true));
    var points = SwCom.Objs(sk.GetSketchPoints());
    o.Add("sketch_point_count", new JsonValue.Number(points.Length, integer: true));
    // Model-space coordinate strings are deduplicated with Distinct, so coincident points appear
    // once here while sketch_point_count still counts every point.
    var pts = new JsonValue.Array(); foreach (var s in SketchPointModelCoords(sk).Distinct()) pts.Add(new JsonValue.String(s));
    o.Add("sketch_points_model_mm", pts);
    o.Add("segment_count", new JsonValue.Number(SwCom.Objs(sk.GetSketchSegments()).Length, integer: true));
    // Optional counts, geometry and host go through ReadField. The status, point and segment
    // counts above are added directly, so an exception from those reads leaves SketchInfo.
    ReadField(o, "block_instance_count", () => new JsonValue.Number(sk.GetSketchBlockInstanceCount(), integer: true));
    ReadField(o, "text_segment_count", () => new JsonValue.Number(SwCom.Objs(sk.GetSketchTextSegments()).Length, integer: true));
    ReadField(o, "picture_count", () => new JsonValue.Number(sk.GetSketchPictureCount(), integer: true));
    ReadField(o, "geometry", () => SketchGeometry(sk));
    // Passing null as beforeFeature labels the host state as current_document.
    ReadField(o, "native_host", () => SketchNativeHost(doc, sk, null));
    var rm = sk.RelationManager;
    // This count comes from the relation manager's own count call and is reported as
    // relation_count, separately from the length of the relations array built below.
    int rc = rm.GetRelationsCount(0);
    var relations = new JsonValue.Array();
    // One owner cache serves every relation in this sketch, so each owning sketch that resolves
    // successfully is looked up by a full feature-tree walk only once per SketchInfo call.
    var ownerFeature = CreateSketchPointOwnerCache(
      point => PointOwnerSketchFeature(doc, point),
      (left, right) => _sw.IsSame(left, right) == 1);
    foreach (var r in SwCom.Objs(rm.GetRelations(0)).Cast<ISketchRelation>())
    {
      var rel = new JsonValue.Object();
      rel.Add("type", new JsonValue.Number(r.GetRelationType(), integer: true));
      rel.Add("suppressed", new JsonValue.Bool(r.Suppressed));
      ReadField(
        rel, "entities", () => EntityReferences(r.GetEntities(), sk, doc, ownerFeature));
      // Set as a side effect inside the dimension_name lambda, and only when the relation has a
      // display dimension.
      IDisplayDimension? relationDisplay = null;
      ReadField(rel, "dimension_name",
        () => r.GetDisplayDimension() is not IDisplayDimension display ? new JsonValue.Null()
          : (relationDisplay = display).GetDimension2(0) is { } dimension
            ? new JsonValue.String(dimension.FullName)
            : throw new NotSupportedException("relation display dimension has no dimension object"));
      // Definition evidence is gathered only for dimension-driven relations and for relations
      // whose type equals MidpointRelationType.
      if (relationDisplay is not null || r.GetRelationType() == MidpointRelationType)
        ReadField(rel, "definition_evidence",
          () => RelationDefinitionEvidence(doc, sk, r, ownerFeature));
      relations.Add(rel);
    }
    o.Add("relation_count", new JsonValue.Number(rc, integer: true));
    o.Add("relations", relations);
    return o;
  }
  /// <summary>
  /// Compares the relation's instance entities (GetEntities) with its definition entities
  /// (GetDefinitionEntities2). Definition entities are serialized first. Sketch points among them
  /// are tagged with an origin owner type and flagged external when their Type is
  /// ExternalSketchPointType or their sketch belongs to the document origin.
  /// </summary>
  private JsonValue.Object RelationDefinitionEvidence(IModelDoc2 doc, ISketch sketch,
    ISketchRelation relation, Func<ISketchPoint, IFeature>? ownerFeature = null)
  {
    var instances = SwCom.Objs(relation.GetEntities()); var definitions = SwCom.Objs(relation.GetDefinitionEntities2());
    var definitionJson = EntityReferences(definitions, sketch, doc, ownerFeature);
    var externalPoint = new bool[definitions.Length];
    for (int i = 0; i < definitions.Length; i++) if (definitions[i] is ISketchPoint definitionPoint)
    {
      bool origin = PointOwnedByDocumentOrigin(doc, definitionPoint);
      ((JsonValue.Object)definitionJson.Items[i]).Add(
        "owner_feature_type", origin ? new JsonValue.String("OriginProfileFeature") : new JsonValue.Null());
      externalPoint[i] = definitionPoint.Type == ExternalSketchPointType ||
        origin;
    }
    var objectPairs = new JsonValue.Array(); var persistentPairs = new JsonValue.Array();
    var objectLinks = new JsonValue.Array();
    var externalLinks = new JsonValue.Array();
    var relationJson = new JsonValue.Object();
    relationJson.Add("entities", definitionJson);
    relationJson.Add("object_identity_pairs", objectPairs);
    relationJson.Add("persistent_identity_pairs", persistentPairs);
    relationJson.Add("origin_links", objectLinks);
    relationJson.Add("external_point_links", externalLinks);
    // The pairing grids are 2x2, so a relation without exactly two instance and two definition
    // entities returns with all four link arrays empty.
    if (instances.Length != 2 || definitions.Length != 2) return relationJson;
    var matches = new bool[2, 2];
    var persistentMatches = new bool[2, 2];
    // agrees treats a cell as matched under either identity test; the persistent-basis checks
    // below use it.
    bool agrees(int local, int definitionIndex) =>
      matches[local, definitionIndex] || persistentMatches[local, definitionIndex];
    // matches[i, d] is true when instance i and definition d are the same live COM object.
    for (int i = 0; i < 2; i++) for (int d = 0; d < 2; d++)
        if (_sw.IsSame(instances[i], definitions[d]) == 1)
        { matches[i, d] = true; objectPairs.Add(new JsonValue.Array {
            new JsonValue.Number(i, integer: true), new JsonValue.Number(d, integer: true) }); }
    // Persistent matching is tried only where object identity failed, so a pair appears in at most
    // one of the two pair lists.
    for (int i = 0; i < 2; i++) for (int d = 0; d < 2; d++)
        if (!matches[i, d] &&
          SamePersistentEntity(doc, instances[i], definitions[d]))
        {
          persistentMatches[i, d] = true;
          persistentPairs.Add(new JsonValue.Array {
            new JsonValue.Number(i, integer: true), new JsonValue.Number(d, integer: true) });
        }
    // External links apply only to midpoint relations. The local instance must be a midpoint-type
    // point of this very sketch, and the definition must be a point owned by a different sketch.
    if (relation.GetRelationType() == MidpointRelationType)
      for (int local = 0; local < 2; local++)
        if (instances[local] is ISketchPoint localPoint &&
          localPoint.Type == MidpointSketchPointType && localPoint.GetSketch() is { } localOwner &&
          _sw.IsSame(localOwner, sketch) == 1)
          for (int d = 0; d < 2; d++)
          {
            if (definitions[d] is not ISketchPoint definitionPoint || definitionPoint.GetSketch() is not { } ownedDefinition ||
              _sw.IsSame(ownedDefinition, sketch) == 1) continue;
            // A companion pair matches itself while neither its row nor its column has another
            // match. An off pair is inferred by elimination: only the other instance and the other
            // definition match, so these two belong together. Example: with only matches[1,1]
            // true, local 0 and d 0 form an off pair.
            bool objectCompanion = matches[local, d] && !matches[local, 1 - d] && !matches[1 - local, d];
            bool objectOffPair = matches[1 - local, 1 - d] && !matches[local, d] &&
              !matches[local, 1 - d] && !matches[1 - local, d];
            bool persistentCompanion = agrees(local, d) && !agrees(local, 1 - d) &&
              !agrees(1 - local, d);
            bool persistentOffPair = agrees(1 - local, 1 - d) && !agrees(local, d) &&
              !agrees(local, 1 - d) && !agrees(1 - local, d);
            // In the basis label, object-identity evidence takes precedence; persistent evidence
            // is named only when neither object test holds.
            if (!objectCompanion && !objectOffPair && !persistentCompanion && !persistentOffPair) continue;
            externalLinks.Add(new JsonValue.Object {
              { "local_index", new JsonValue.Number(local, integer: true) },
              { "definition_index", new JsonValue.Number(d, integer: true) },
              { "basis", new JsonValue.String(objectCompanion ? "object_identity"
                  : objectOffPair ? "unique_unmatched_pair"
                  : persistentCompanion ? "persistent_reference_identity" : "unique_unmatched_persistent_pair") },
            });
          }
    // Origin links reuse the same local midpoint test, but they apply to dimension and midpoint
    // relations alike. They consider only definitions flagged external above and use object
    // identity alone.
    if (instances.Length == 2 && definitions.Length == 2)
      for (int point = 0; point < 2; point++)
        if (instances[point] is ISketchPoint localPoint && localPoint.Type == MidpointSketchPointType &&
          localPoint.GetSketch() is { } localOwner && _sw.IsSame(localOwner, sketch) == 1)
          for (int external = 0; external < 2; external++)
          {
            if (!externalPoint[external]) continue;
            bool unambiguous =
              matches[point, external] && !matches[point, 1 - external] && !matches[1 - point, external] ||
              matches[1 - point, 1 - external] && !matches[point, external] &&
              !matches[point, 1 - external] && !matches[1 - point, external];
            if (!unambiguous) continue;
            objectLinks.Add(new JsonValue.Object {
              { "local_index", new JsonValue.Number(point, integer: true) },
              { "definition_index", new JsonValue.Number(external, integer: true) },
              { "basis", new JsonValue.String(matches[point, external] && !matches[point, 1 - external] &&
                !matches[1 - point, external] ? "object_identity" : "unique_unmatched_pair") },
            });
          }
    return relationJson;
  }
  /// <summary>True when the point's owning sketch is the sketch of this document's first Origin feature.</summary>
  private bool PointOwnedByDocumentOrigin(IModelDoc2 doc, ISketchPoint point)
  {
    ISketch owner = point.GetSketch();
    if (owner is null) return false;
    for (var feature = (Feature)doc.FirstFeature(); feature is not null; feature = (Feature)feature.GetNextFeature())
      if (feature.GetTypeName2() == "OriginProfileFeature")
        return feature.GetSpecificFeature2() is ISketch originSketch && _sw.IsSame(owner, originSketch) == 1;
    return false;
  }
  /// <summary>Identifies the feature that owns the point's sketch by name, type and persistent reference.</summary>
  private JsonValue PointOwnerSketchIdentity(IModelDoc2 doc, ISketchPoint point,
    Func<ISketchPoint, IFeature>? ownerFeature = null)
  {
    // Uses the caller's resolver, such as the cache from CreateSketchPointOwnerCache, when one is
    // given; otherwise it walks the feature tree directly.
    var owner = ownerFeature is null ? PointOwnerSketchFeature(doc, point) : ownerFeature(point);
    return new JsonValue.Object {
      { "name", new JsonValue.String(owner.Name) },
      { "type", new JsonValue.String(owner.GetTypeName2()) },
      { "persistent_reference", InspectionEvidence.PersistentReference(
        doc.Extension.GetPersistReference3(owner)) },
    };
  }
  /// <summary>Describes the sketch's native host. A face is enumerated through its producer;
  /// its persistent face identity plus a strong SolidWorks object test define the single selected index.</summary>
  private JsonValue.Object SketchNativeHost(IModelDoc2 doc, ISketch sketch,
    IFeature? beforeFeature = null)
  {
    // GetReferenceEntity returns the host object and reports its kind through referenceType.
    int referenceType = 0; var host = sketch.GetReferenceEntity(ref referenceType);
    var result = new JsonValue.Object {
      { "reference_type", new JsonValue.Number(referenceType, integer: true) },
      { "state", new JsonValue.String(beforeFeature is null ? "current_document" : "before_feature") },
    };
    if (beforeFeature is not null) result.Add("context_feature", NativeSketchFeatureIdentity(doc, beforeFeature));
    // Hosts that are not faces are described by NativeHoleSelection; only faces go through the
    // producer census below.
    if (host is not IFace2 face)
    {
      result.Add("entity", NativeHoleSelection(doc, host));
      return result;
    }
    // SheetTabSupport supplies the entity object for the face, to which the producing feature and
    // its face census are added.
    var entity = SheetTabSupport(doc, face);
    if (face.GetFeature() is not IFeature owner) throw new NotSupportedException("sketch host face has no native producing feature");
    entity.Add("owner_feature", NativeSketchFeatureIdentity(doc, owner));
    var faces = new JsonValue.Array(); int selected = 0;
    foreach (var candidate in SwCom.Objs(owner.GetFaces()))
    {
      if (candidate is not IFace2 producerFace)
        throw new NotSupportedException("sketch host producer face census is unreadable");
      // A producer face counts as the host when it is the same COM object or shares a persistent
      // reference that round-trips; either test is enough.
      bool same = _sw.IsSame(producerFace, face) == 1 || SamePersistentEntity(doc, producerFace, face);
      if (same) selected++;
      var producer = EntityGeometry(doc, producerFace);
      producer.Add("selected", new JsonValue.Bool(same));
      producer.Add("persistent_reference", InspectionEvidence.PersistentReference(
        doc.Extension.GetPersistReference3(producerFace)));
      faces.Add(producer);
    }
    // Exactly one producer face must be selected. Zero means the host is not among its producer's
    // faces, and more than one makes the choice ambiguous; both throw.
    if (selected != 1) throw new NotSupportedException("sketch host is not one exact face in its producer census");
    entity.Add("owner_faces", faces as JsonValue);
    result.Add("entity", entity);
    return result;
  }

  /// <summary>
  /// Identity triple used for context and owner features: display name, native type name and
  /// serialized persistent reference.
  /// </summary>
  private static JsonValue.Object NativeSketchFeatureIdentity(
    IModelDoc2 doc, IFeature feature) => new() {
      { "name", new JsonValue.String(feature.Name) },
      { "type", new JsonValue.String(feature.GetTypeName2()) },
      { "persistent_reference", InspectionEvidence.PersistentReference(
        doc.Extension.GetPersistReference3(feature)) },
    };
  /// <summary>
  /// A persistent reference is accepted only if it is a non-empty byte array, it resolves with an
  /// Ok state, and the resolved object's own reference has the same bytes. A null lookup result
  /// gives a null reference and so returns false.
  /// </summary>
  private bool PersistentEntityReferenceRoundTrips(IModelDoc2 doc, object entity)
  {
    object? reference = doc.Extension.GetPersistReference3(entity);
    if (reference is not byte[] bytes || bytes.Length == 0) return false;
    int outError;
    object? found = doc.Extension.GetObjectByPersistReference3(reference, out outError);
    object? foundReference = found is null ? null : doc.Extension.GetPersistReference3(found);
    return outError == (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok &&
      foundReference is byte[] foundBytes && bytes.SequenceEqual(foundBytes);
  }
  /// <summary>
  /// Raw reference bytes are compared first; because &amp;&amp; short-circuits, the two round-trip
  /// lookups run only when the bytes already match. An empty left reference never matches, and
  /// SequenceEqual needs equal lengths, so an empty right one cannot match either.
  /// </summary>
  private bool SamePersistentEntity(IModelDoc2 doc, object left, object right)
  {
    object? leftReference = doc.Extension.GetPersistReference3(left);
    object? rightReference = doc.Extension.GetPersistReference3(right);
    return leftReference is byte[] leftBytes && leftBytes.Length != 0 &&
      rightReference is byte[] rightBytes && leftBytes.SequenceEqual(rightBytes) &&
      PersistentEntityReferenceRoundTrips(doc, left) && PersistentEntityReferenceRoundTrips(doc, right);
  }
  // A reusable COM object can be recreated at a reused address. Retain the exact sketch owner beside the
  // resolved feature so a different owner cannot reuse a stale cache entry.
  private static Func<ISketchPoint, IFeature> CreateSketchPointOwnerCache(
    Func<ISketchPoint, IFeature> resolve, Func<ISketch, ISketch, bool> same)
  {
    // Linear list of (owning sketch, feature) pairs checked with the supplied comparison, so each
    // lookup scans every distinct sketch seen so far. If resolve throws, nothing is cached, and a
    // later point with that owner tries again.
    var owners = new List<Tuple<ISketch, IFeature>>();
    return point =>
    {
      // A point without an owning sketch fails before the cache or the resolver is consulted.
      ISketch owner = point.GetSketch() ?? throw new NotSupportedException("point has no native owning sketch");
      foreach (var cached in owners) if (same(owner, cached.Item1)) return cached.Item2;
      var resolved = resolve(point);
      owners.Add(Tuple.Create(owner, resolved));
      return resolved;
    };
  }
  /// <summary>
  /// Searches the whole feature tree, including sub-features at any depth, for profile, 3D profile
  /// and origin profile features whose sketch is the point's owner.
  /// </summary>
  private IFeature PointOwnerSketchFeature(IModelDoc2 doc, ISketchPoint point)
  {
    ISketch owner = point.GetSketch() ??
      throw new NotSupportedException("point has no native owning sketch");
    var matches = new List<IFeature>(); var visited = new HashSet<IntPtr>();
    void Visit(IFeature feature)
    {
      // GetIUnknownForObject adds a COM reference, which the finally block releases. The pointer
      // value keeps one feature from being visited twice through top-level and sub-feature links.
      IntPtr identity = Marshal.GetIUnknownForObject(feature);
      try { if (!visited.Add(identity)) return; }
      finally { Marshal.Release(identity); }
      string type = feature.GetTypeName2();
      if ((type == "ProfileFeature" || type == "3DProfileFeature" || type == "OriginProfileFeature") &&
        feature.GetSpecificFeature2() is ISketch featureSketch && _sw.IsSame(featureSketch, owner) == 1)
        matches.Add(feature);
      for (var child = feature.GetFirstSubFeature() as IFeature; child is not null;
        child = child.GetNextSubFeature() as IFeature) Visit(child);
    }
    for (var feature = doc.FirstFeature() as IFeature; feature is not null;
      feature = feature.GetNextFeature() as IFeature) Visit(feature);
    // Zero or several matching sketch features throw; only a single match is returned.
    if (matches.Count != 1) throw new NotSupportedException("point owner does not resolve to one native sketch feature");
    return matches[0];
  }
  /// <summary>Converts a sketch-space point through the inverse model-to-sketch transform into model
  /// coordinates in millimeters.</summary>
  private Vec3 ToModel(ISketch sk, SketchPoint p)
  {
    // ArrayData follows the SolidWorks MathTransform layout: a 3x3 rotation in elements 0 to 8,
    // translation in 9 to 11 and a scale factor at 12.
    var ts = SwCom.Dbls(((IMathTransform)((MathTransform)sk.ModelToSketchTransform).Inverse()).ArrayData);
    var local = new[] { ((ISketchPoint)p).X, ((ISketchPoint)p).Y, ((ISketchPoint)p).Z };
    var m = new double[3];
    for (int i = 0; i < 3; i++)
    {
      // The row vector is multiplied by the rotation, then scaled and translated. Example:
      // identity rotation, scale 1 and translation (0, 0, 0.05) map local (0.01, 0.02, 0) to
      // (0.01, 0.02, 0.05) before the MToMm conversion.
      double s = 0; for (int j = 0; j < 3; j++) s += local[j] * ts[j * 3 + i];
      m[i] = s * ts[12] + ts[9 + i];
    }
    return new Vec3(m[0] * MToMm, m[1] * MToMm, m[2] * MToMm);
  }
  /// <summary>Perturbs a named variable to the given value in millimeters.</summary>
  public JsonValue.Object PerturbVariable(string path, string variableName, double valueMm) =>
    PerturbVariable(path, variableName, valueMm, (Action<IModelDoc2>?)null);
}
