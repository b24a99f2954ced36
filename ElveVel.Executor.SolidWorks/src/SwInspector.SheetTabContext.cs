/*
 * Builds JSON inspection records from a SolidWorks part. There are three kinds: a census of
 * finished solid bodies with their source features, weldment member segment candidates that come
 * before a context feature, and a context record for a sheet metal base flange used as a Tab
 * candidate. Every doubtful or incomplete native answer ends in a NotSupportedException rather
 * than a partial record. SheetTabContext opens one selection-access scope on the flange data, does
 * all native reading in SheetTabContextInAccess, always releases the scope, and then re-locates
 * the owner by persistent reference. Identity checks use _sw.IsSame with a three-way result. The
 * helpers turn native arrays into checked doubles and turn features into
 * type-plus-base64-reference objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwInspector
    {
        /// <summary>
        /// Produces one census entry per solid body: body reference, visibility, source features,
        /// and member segment candidates when the owner is one of the body's sources. The result
        /// records solid_count as bodies.Length. The census length always matches it, because each
        /// body is either added or causes a throw.
        /// </summary>
        private JsonValue.Object FinishedTrimPartition(
            IModelDoc2 doc, IFeature owner, JsonValue.Object context)
        {
            // Cast fails if any returned entry is not an IBody2, so a mixed census never gets as
            // far as inspection.
            var bodies = AllSolidBodies(doc).Cast<IBody2>().ToArray();
            var census = new JsonValue.Array();
            for (var bodyIndex = 0; bodyIndex < bodies.Length; bodyIndex++)
            {
                var body = bodies[bodyIndex];
                SwWatchdog.BeatCurrent(
                    $"inspect finished trim partition {owner.Name}");
                // Each body is compared with every earlier body through native identity, so with
                // three bodies the third is checked against the first and the second. A repeat of
                // the same native body stops the whole census.
                for (var earlier = 0; earlier < bodyIndex; earlier++)
                {
                    if (SameFinishedInspectionObject(body, bodies[earlier]))
                        throw new NotSupportedException(
                            "finished trim census contains a duplicate native body");
                }
                var item = new JsonValue.Object();
                item.Add("state", S("finished_document"));
                item.Add("context_feature", context);
                ReadBodyRef(item, body);
                ReadField(item, "visible", () => new JsonValue.Bool(body.Visible));
                // Every source must be an IFeature before any is converted. A single non-feature
                // entry rejects the body instead of being skipped.
                var rawSources = SwCom.Objs(body.GetFeatures());
                if (rawSources.Any(source => !(source is IFeature)))
                    throw new NotSupportedException(
                        "finished trim body source feature is unavailable");
                var sources = new JsonValue.Array();
                foreach (var value in rawSources.Cast<IFeature>())
                {
                    var source = InspectionFeatureReference(doc, value);
                    // Each converted source needs a non-empty persistent_reference string and a
                    // non-empty type string. Without both, the body's lineage could not be matched
                    // later, so the census stops.
                    if (!(source.TryGet("persistent_reference", out var persistent)
                            && persistent is JsonValue.String persistentText
                            && !string.IsNullOrEmpty(persistentText.Value)
                            && source.TryGet("type", out var typeValue)
                            && typeValue is JsonValue.String typeText
                            && !string.IsNullOrEmpty(typeText.Value)))
                        throw new NotSupportedException(
                            "finished trim body source feature identity is incomplete");
                    sources.Add(source);
                }
                item.Add("source_features", sources);
                // Member candidates are gathered only for bodies that the owner feature itself
                // produced. Other bodies carry only their source list.
                if (rawSources.Cast<IFeature>().Any(
                        source => SameFinishedInspectionObject(source, owner)))
                {
                    ReadField(item, "member_segment_candidates",
                        () => BodyMemberSegmentCandidates(doc, owner, body));
                }
                census.Add(item);
            }
            var result = new JsonValue.Object();
            result.Add("state", S("finished_document"));
            result.Add("context_feature", context);
            result.Add("solid_count", N(bodies.Length));
            result.Add("bodies", census);
            return result;
        }

        /// <summary>
        /// Turns the native three-way identity answer into a bool. 1 means same and 0 means
        /// different. Any other value throws, so an unknown answer is never read as "different".
        /// Unlike SheetTabSame, it does no null check before the native call.
        /// </summary>
        private bool SameFinishedInspectionObject(object first, object second)
        {
            var relation = _sw.IsSame(first, second);
            if (relation == 1) return true;
            if (relation == 0) return false;
            throw new NotSupportedException(
                "finished trim native object equality is unavailable");
        }

        /// <summary>
        /// Lists a body's source features as inspection references. It has the same
        /// all-must-be-features rule as the census loop, but no check that the identities are
        /// complete.
        /// </summary>
        private JsonValue.Array BodySourceFeatures(IModelDoc2 doc, IBody2 body)
        {
            var result = new JsonValue.Array();
            var rawSources = SwCom.Objs(body.GetFeatures());
            if (rawSources.Any(value => !(value is IFeature)))
                throw new NotSupportedException("body source feature is unavailable");
            foreach (var value in rawSources.Cast<IFeature>())
                result.Add(InspectionFeatureReference(doc, value));
            return result;
        }

        /// <summary>
        /// Walks the document feature chain from the first feature and stops at `before`, so only
        /// members strictly earlier than that feature are considered. Each WeldMemberFeat whose
        /// definition reports sketch segments for this body becomes a candidate. If `before` is
        /// never met, the walk throws.
        /// </summary>
        private JsonValue.Array BodyMemberSegmentCandidates(
            IModelDoc2 doc,
            IFeature before,
            IBody2 body)
        {
            var candidates = new JsonValue.Array();
            var seenContext = false;
            for (var current = (IFeature)doc.FirstFeature();
                 current != null;
                 current = (IFeature)current.GetNextFeature())
            {
                // This compares the raw native result with 1, so any other answer, including an
                // unknown one, lets the walk continue past the feature.
                if (_sw.IsSame(current, before) == 1)
                {
                    seenContext = true;
                    break;
                }
                if (current.GetTypeName2() != "WeldMemberFeat") continue;
                SwWatchdog.BeatCurrent(
                    $"inspect predelete member lineage {current.Name}");
                // A member feature without structural member data stops the walk, because skipping
                // it would leave the lineage incomplete.
                if (!(current.GetDefinition() is IStructuralMemberFeatureData member))
                    throw new NotSupportedException(
                        "member definition unavailable during body lineage capture");
                var segments = SwCom.Objs(member.GetSketchSegments((Body2)body));
                // Members that report no segments for this body are not candidates.
                // sole_path_segment is true only when exactly one segment matched.
                if (segments.Length == 0) continue;
                var candidate = new JsonValue.Object();
                candidate.Add("member_feature",
                    InspectionFeatureReference(doc, current));
                candidate.Add("segments", SegmentRefs(segments));
                candidate.Add("sole_path_segment",
                    new JsonValue.Bool(segments.Length == 1));
                candidates.Add(candidate);
            }
            if (!seenContext)
                throw new NotSupportedException(
                    "predelete context feature is absent from the feature chain");
            return candidates;
        }

        /// <summary>
        /// The owner's persistent reference is taken before the access scope opens, so it can be
        /// used again after release. The first failure from either the read or the release is the
        /// one rethrown. A second failure from the release is only logged.
        /// </summary>
        private JsonValue SheetTabContext(IModelDoc2 doc,
            IFeature owner, IBaseFlangeFeatureData data)
        {
            // The returned feature-data object is release-bound.  Everything that
            // requires AccessSelections — the sketch definition's ownership and
            // referenced face/body — runs inside the one access scope and
            // converts to pure data there.
            var ownerReference = SheetTabPersistentReference(doc, owner);
            JsonValue context = null;
            Exception captured = null;
            try
            {
                // A false return is turned into an exception so that it goes through the same
                // capture-and-release path as any other failure.
                if (!data.AccessSelections(doc, null))
                    throw new NotSupportedException(
                        "sheet Tab AccessSelections returned false");
                context = SheetTabContextInAccess(doc, owner);
            }
            catch (Exception exception) { captured = exception; }
            finally
            {
                // Release runs on both success and failure. If the body succeeded but release
                // failed, the release failure becomes the error that is thrown.
                try { data.ReleaseSelectionAccess(); }
                catch (Exception exception)
                {
                    if (captured == null) captured = exception;
                    else
                    {
                        try
                        {
                            _log("sheet Tab ReleaseSelectionAccess also failed: "
                                + exception.Message);
                        }
                        catch { /* the original fail-closed outcome is preserved */ }
                    }
                }
            }
            // Rethrowing through ExceptionDispatchInfo keeps the captured exception's original
            // stack trace. This happens only after release has been attempted.
            if (captured != null) ExceptionDispatchInfo.Capture(captured).Throw();
            // Returned context is pure inert data; the owner is only re-located.
            object reacquired = ((IModelDocExtension)doc.Extension)
                .GetObjectByPersistReference3(ownerReference, out var lookupStatus);
            if (lookupStatus != 0 || !(reacquired is IFeature reacquiredOwner)
                || reacquiredOwner.GetTypeName2() != "SMBaseFlange")
                throw new NotSupportedException(
                    "sheet Tab owner could not be reacquired after release");
            return context;
        }

        /// <summary>
        /// Checks in order that the document is a part and the owner is an SMBaseFlange with a
        /// planar absorbed sketch. It then finds exactly one ProfileFeature child whose sketch is
        /// that absorbed sketch and which is owned by the owner. After that it records bodies,
        /// support face, sheet metal and body feature order.
        /// </summary>
        private JsonValue.Object SheetTabContextInAccess(IModelDoc2 doc,
            IFeature owner)
        {
            if (!(doc is IPartDoc sheetTabPart))
                throw new NotSupportedException("sheet Tab context requires a part");
            if (owner.GetTypeName2() != "SMBaseFlange")
                throw new NotSupportedException("sheet Tab owner type unavailable");
            var absorbed = AbsorbedSketchObject(owner);
            if (!(absorbed is ISketch profileSketch) || profileSketch.Is3D())
                throw new NotSupportedException(
                    "one authored planar absorbed profile is required");
            IFeature profile = null;
            // Only ProfileFeature sub-features whose sketch is natively the absorbed sketch count.
            // A second match throws instead of picking one.
            for (var child = owner.GetFirstSubFeature() as IFeature; child != null;
                 child = child.GetNextSubFeature() as IFeature)
            {
                if (child.GetTypeName2() != "ProfileFeature") continue;
                if (!(child.GetSpecificFeature2() is ISketch sketch)
                    || !SheetTabSame(sketch, profileSketch)) continue;
                if (profile != null)
                    throw new NotSupportedException(
                        "multiple authored profile identities");
                profile = child;
            }
            if (profile == null || !SheetTabSame(profile.GetOwnerFeature(), owner))
                throw new NotSupportedException(
                    "authored profile ownership is unavailable");
            var ownerParents = SheetTabFeatures(owner.GetParents(),
                "owner parents");
            // The owner's parents must contain the profile exactly once. With zero or two matches
            // the parent link is ambiguous and the record stops.
            if (ownerParents.Count(parent => SheetTabSame(parent, profile))
                != 1)
                throw new NotSupportedException(
                    "owner parents do not identify the absorbed profile");

            var ownerFeature = SheetTabFeatureReference(doc, owner);
            ownerFeature.Add("parents", SheetTabFeatureReferences(doc,
                ownerParents));
            var profileSketchReference = SheetTabFeatureReference(doc, profile);
            profileSketchReference.Add("parents", SheetTabFeatureReferences(doc,
                SheetTabFeatures(profile.GetParents(), "profile parents")));
            var context = new JsonValue.Object();
            context.Add("schema", S("sheet_tab_context.v1"));
            context.Add("state", S("before_feature"));
            context.Add("context_feature", ownerFeature);
            context.Add("profile_sketch", profileSketchReference);

            // Passing false asks for hidden bodies as well as visible ones, so both counts include
            // every solid and sheet body in the part.
            var bodies = SwCom.Objs(sheetTabPart.GetBodies2((int)swBodyType_e.swSolidBody, false));
            var surfaces = SwCom.Objs(sheetTabPart.GetBodies2((int)swBodyType_e.swSheetBody, false));
            if (bodies.Any(body => !(body is IBody2)) || surfaces.Any(body => !(body is IBody2)))
                throw new NotSupportedException("sheet Tab body census contains an unreadable body");
            context.Add("solid_count", N(bodies.Length));
            context.Add("surface_count", N(surfaces.Length));
            // A part with no solid and no sheet bodies returns early as not_tab. That record has
            // only the counts and no support or sheet metal data.
            if (bodies.Length == 0 && surfaces.Length == 0)
            {
                context.Add("classification", S("not_tab"));
                return context;
            }
            // Any other layout throws, for example two solids, or one solid with one surface body.
            if (bodies.Length != 1 || surfaces.Length != 0)
                throw new NotSupportedException("sheet Tab requires exactly one current solid and no surface bodies");
            var body = (IBody2)bodies[0];
            if (!body.IsSheetMetal())
                throw new NotSupportedException("the sole current body is not sheet metal");
            context.Add("body_is_sheet_metal", new JsonValue.Bool(true));

            // GetReferenceEntity writes the kind of the sketch's host into reference. Only a face
            // host that is natively part of the single solid is accepted.
            var reference = 0;
            object support = profileSketch.GetReferenceEntity(ref reference);
            if (reference != (int)swSelectType_e.swSelFACES
                || !(support is IFace2 face))
                throw new NotSupportedException("the authored profile is not hosted on a native face");
            if (!(face.GetBody() is IBody2 supportBody) || !SheetTabSame(supportBody, body))
                throw new NotSupportedException("the authored profile support is not on the sole current body");
            var support2 = SheetTabSupport(doc, face);
            support2.Add("reference_type", N(reference));
            support2.Add("body_is_same", new JsonValue.Bool(true));
            context.Add("support", support2);

            // The readable feature list must match the body's own feature count; for example, a
            // count of 4 with 3 readable features throws. The pairwise loop then rejects any
            // feature that appears twice.
            var bodyFeatures = SheetTabFeatures(body.GetFeatures(), "body features");
            if (body.GetFeatureCount() != bodyFeatures.Length)
                throw new NotSupportedException("current body feature census is incomplete");
            for (var index = 0; index < bodyFeatures.Length; index++)
                for (var earlier = 0; earlier < index; earlier++)
                    if (SheetTabSame(bodyFeatures[index], bodyFeatures[earlier]))
                        throw new NotSupportedException("current body feature census contains duplicate identities");
            // Exactly one SheetMetal feature must be associated with the body, and its definition
            // must be sheet metal data, because the thickness comes from it.
            var sheetFeatures = bodyFeatures.Where(feature => feature.GetTypeName2() == "SheetMetal").ToArray();
            if (sheetFeatures.Length != 1 || !(sheetFeatures[0].GetDefinition() is ISheetMetalFeatureData sheetMetal))
                throw new NotSupportedException("one typed body-associated SheetMetal owner is required");
            // The thickness is scaled by MToMm and must be finite and greater than zero.
            var thickness = sheetMetal.Thickness * MToMm;
            // Thickness is a sheet-metal property (m); there is no
            // coordinate conversion, so the document unit system does not
            // apply.
            if (!SheetTabFinite(thickness) || thickness <= 0)
                throw new NotSupportedException("body-associated sheet thickness is unavailable");
            var sheet = SheetTabFeatureReference(doc, sheetFeatures[0]);
            sheet.Add("thickness_mm", N(thickness));
            context.Add("sheet_metal", sheet);
            var orderedBodyFeatures = new JsonValue.Array();
            foreach (var feature in bodyFeatures)
            {
                var item = SheetTabFeatureReference(doc, feature);
                item.Add("suppressed", new JsonValue.Bool(feature.IsSuppressed()));
                orderedBodyFeatures.Add(item);
            }
            context.Add("body_features", orderedBodyFeatures);
            // The initial base is the earliest body-associated SMBaseFlange in document order,
            // chosen by SheetTabInitialBase.
            context.Add("initial_base", SheetTabFeatureReference(doc,
                SheetTabInitialBase(doc, owner, bodyFeatures)));
            context.Add("classification", S("candidate"));
            return context;
        }

        /// <summary>
        /// Walks the whole feature chain, collecting body-associated base flanges in order. All of
        /// them must come before the owner.
        /// </summary>
        private IFeature SheetTabInitialBase(IModelDoc2 doc, IFeature owner, IFeature[] bodyFeatures)
        {
            var bases = bodyFeatures.Where(feature => feature.GetTypeName2() == "SMBaseFlange").ToArray();
            if (bases.Length == 0)
                throw new NotSupportedException("no body-associated initial base flange");
            var ordered = new List<IFeature>();
            var allActive = new List<IFeature>();
            var reachedOwner = false;
            for (var feature = doc.FirstFeature() as IFeature; feature != null;
                feature = feature.GetNextFeature() as IFeature)
            {
                // The 8192 cap and the repeat check stop a feature chain that loops or never ends.
                // The repeat check compares each feature with all earlier ones, so its cost grows
                // with the square of the feature count.
                if (allActive.Count >= 8192
                    || allActive.Any(active => SheetTabSame(active, feature)))
                    throw new NotSupportedException(
                        "document feature order is incomplete or cyclic");
                allActive.Add(feature);
                // reachedOwner is set before the base check. As a result, a base that is the owner
                // itself, or any base after it, throws.
                if (SheetTabSame(feature, owner)) reachedOwner = true;
                if (bases.Any(candidate => SheetTabSame(candidate, feature)))
                {
                    if (reachedOwner)
                        throw new NotSupportedException(
                            "body-associated base flange is not before the context feature");
                    ordered.Add(feature);
                }
            }
            // Every base from the body must have appeared in the chain and the owner must have
            // been met. The first collected base is returned.
            if (!reachedOwner || ordered.Count != bases.Length)
                throw new NotSupportedException(
                    "body-associated base flanges lack complete native document order");
            return ordered[0];
        }

        /// <summary>
        /// Describes the support face as a plane: parameters, outward normal, a point on the face,
        /// and the face centroid. It also records the face's persistent reference. Positions are
        /// given in millimetres and plane parameters in metres.
        /// </summary>
        private JsonValue.Object SheetTabSupport(IModelDoc2 doc, IFace2 face)
        {
            if (!(face.GetSurface() is ISurface surface) || !surface.IsPlane())
                throw new NotSupportedException("sheet Tab support is not planar");
            var plane = SheetTabFiniteArray(surface.PlaneParams, 6, "support plane");
            var normal = SheetTabFiniteArray(face.Normal, 3, "support outward normal");
            // A zero normal gives no direction, so at least one component must be non-zero.
            if (normal.All(value => value == 0))
                throw new NotSupportedException("support outward normal is zero");
            // Create a temporary one-face sheet only to obtain the exact native
            // bounded-face centroid. The temporary body is never inserted or kept.
            if (!(face.CreateSheetBody() is IBody2 temporary)
                || temporary.GetType() != (int)swBodyType_e.swSheetBody
                || temporary.GetFaceCount() != 1)
                throw new NotSupportedException(
                    "support face did not create one temporary sheet face");
            // The temporary sheet must hold exactly one readable face before its mass properties
            // are trusted.
            var createdFaces = SwCom.Objs(temporary.GetFaces());
            if (createdFaces.Length != 1 || !(createdFaces[0] is IFace2))
                throw new NotSupportedException(
                    "temporary support sheet face census is unavailable");
            // Planar sheet area is also area (m^2), i.e. SI too.
            var properties = SheetTabNativeDoubles(
                temporary.GetMassProperties(1.0),
                "support mass properties");
            // At least six finite values are required, and index 4 must be positive. Only the
            // first three are later used as the centroid.
            if (properties.Length < 6
                || properties.Any(value => !SheetTabFinite(value))
                || properties[4] <= 0)
                throw new NotSupportedException(
                    "temporary support sheet centroid/area is unavailable");
            // Bounds/point are positions (m) and are converted to mm below.
            var box = SheetTabFiniteArray(face.GetBox(), 6,
                "support face bounds");
            // The box centre is the midpoint of the min and max corners. For example, bounds
            // (0,0,0, 0.02,0.01,0) give (0.01,0.005,0). The closest point on the face to that
            // centre then gives a point that lies on the face.
            var point = SheetTabNativeDoubles(face.GetClosestPointOn(
                box[0] / 2 + box[3] / 2,
                box[1] / 2 + box[4] / 2,
                box[2] / 2 + box[5] / 2), "support face point");
            // Only the first three values of the closest-point result are used as the face point.
            if (point.Length < 3)
                throw new NotSupportedException("support face point is unavailable");
            var value = new JsonValue.Object();
            value.Add("kind", S("face"));
            value.Add("surface_kind", S("plane"));
            // Re-association/migration is bound to the exact document
            // reference, not only this plane tuple.
            value.Add("persistent_reference",
                S(Convert.ToBase64String(SheetTabPersistentReference(doc, face))));
            // Plane parameters stay in metres, as the key says. The normal is a direction and is
            // stored without scaling.
            value.Add("plane_params_m", Numbers(plane, 1));
            value.Add("normal_model", Numbers(normal, 1));
            value.Add("face_point_mm", SheetTabPointMm(point));
            // Only the first three mass property values reach the output, because SheetTabPointMm
            // takes three.
            value.Add("centroid_mm", SheetTabPointMm(properties));
            return value;
        }

        /// <summary>
        /// A null on either side is "not same" without a native call. Otherwise 1 and 0 map to true
        /// and false, and any other answer throws with the raw value in the message.
        /// </summary>
        private bool SheetTabSame(object left, object right)
        {
            if (left == null || right == null) return false;
            var related = _sw.IsSame(left, right);
            if (related == 1) return true;
            if (related == 0) return false;
            throw new NotSupportedException(
                "native sheet Tab identity comparison is unavailable: " + related);
        }

        /// <summary>
        /// Every element must be an IFeature. The field name is included in the error so it is
        /// clear which list failed.
        /// </summary>
        private static IFeature[] SheetTabFeatures(object raw, string field)
        {
            var values = SwCom.Objs(raw);
            if (values.Any(value => !(value is IFeature)))
                throw new NotSupportedException(
                    field + " contains an unreadable feature");
            return values.Cast<IFeature>().ToArray();
        }

        /// <summary>
        /// The `as` cast gives null for a non-byte-array result. That case and an empty array both
        /// throw, so callers always get a usable reference.
        /// </summary>
        private static byte[] SheetTabPersistentReference(IModelDoc2 doc, object value)
        {
            var reference = ((IModelDocExtension)doc.Extension).GetPersistReference3(value) as byte[];
            if (reference == null || reference.Length == 0)
                throw new NotSupportedException(
                    "sheet Tab persistent reference unavailable");
            return reference;
        }

        /// <summary>
        /// Serialises a feature as its type name plus its base64 persistent reference. A null
        /// feature or an empty type throws instead of producing a partial entry.
        /// </summary>
        private static JsonValue.Object SheetTabFeatureReference(
            IModelDoc2 doc, IFeature feature)
        {
            if (feature == null) throw new NotSupportedException(
                "sheet Tab feature unavailable");
            var typeName = feature.GetTypeName2();
            if (string.IsNullOrEmpty(typeName)) throw new NotSupportedException(
                "sheet Tab feature type unavailable");
            var value = new JsonValue.Object();
            value.Add("type", S(typeName));
            value.Add("persistent_reference",
                S(Convert.ToBase64String(SheetTabPersistentReference(doc, feature))));
            return value;
        }

        private static JsonValue.Array SheetTabFeatureReferences(
            IModelDoc2 doc, IEnumerable<IFeature> features)
        {
            var value = new JsonValue.Array();
            foreach (var feature in features)
                value.Add(SheetTabFeatureReference(doc, feature));
            return value;
        }

        /// <summary>
        /// NaN and both infinities count as not finite.
        /// </summary>
        private static bool SheetTabFinite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        /// <summary>
        /// The length must be exactly count, so a plane needs six values and a normal three. A
        /// single non-finite element rejects the whole array.
        /// </summary>
        private static double[] SheetTabFiniteArray(
            object raw, int count, string field)
        {
            var values = SheetTabNativeDoubles(raw, field);
            if (values.Length != count
                || values.Any(value => !SheetTabFinite(value)))
                throw new NotSupportedException(
                    field + " is unavailable or non-finite");
            return values;
        }

        /// <summary>
        /// Each element must be a boxed double. A boxed int or float does not match the pattern and
        /// throws instead of being converted.
        /// </summary>
        private static double[] SheetTabNativeDoubles(object raw, string field)
        {
            if (!(raw is Array array))
                throw new NotSupportedException(
                    field + " is not a native numeric array");
            var result = new double[array.Length];
            for (var index = 0; index < result.Length; index++)
            {
                var value = array.GetValue(index);
                if (value is double number) result[index] = number;
                else throw new NotSupportedException(
                    field + " contains a non-double value");
            }
            return result;
        }

        /// <summary>
        /// Takes the first three values, so longer arrays such as mass properties are accepted.
        /// Fewer than three values, or a result that is no longer finite after scaling by MToMm,
        /// throws.
        /// </summary>
        private static JsonValue.Array SheetTabPointMm(double[] values)
        {
            var mm = values.Take(3).Select(value => value * MToMm).ToArray();
            if (mm.Length != 3 || mm.Any(value => !SheetTabFinite(value)))
                throw new NotSupportedException("sheet Tab point is unavailable or non-finite");
            return Numbers(mm, 1);
        }
    }
}
