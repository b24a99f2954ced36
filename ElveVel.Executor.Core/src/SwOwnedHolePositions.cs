/*
 * Declares the data shapes of native hole wizard and thread features. These cover the positions a
 * hole owns, either a sketch or 3D points tied to faces by relations, along with catalog
 * selections, the witness that records expected dimensions and their provenance, wizard controls,
 * profile dimensions, and thread profiles with their references. Most types are plain public-field
 * holders. NativeHoleParameter and NativeHoleCreator have internal setters, so only this assembly
 * fills them, as NativeHoleContracts.GetCreator does. NativeHoleParameter.Applicable is the one
 * piece of behaviour here: it filters a creator's parameters by end condition and standard.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>One point of a hole wizard's owned 3D positions.</summary>
    public sealed class SwOwnedHolePoint3D
    {
        public string Id;
        public Driver X;
        public Driver Y;
        public Driver Z;
    }

    /// <summary>A relation between an owned point and a face.</summary>
    public sealed class SwOwnedHoleCoincident3D
    {
        public string Id;
        public string Kind;
        public string PointId;
        public string ProducerNodeId;
        public FaceProbe Face;
    }

    /// <summary>Owner-bound 3D reference positions consumed by a hole wizard.</summary>
    public sealed class SwOwnedHolePositions3D
    {
        public string NodeId;
        public string Name;
        public SwOwnedHolePoint3D[] Points;
        public SwOwnedHoleCoincident3D[] Relations;
    }

    /// <summary>The catalog selection of a hole.</summary>
    public sealed class SwHoleCatalogSelection
    {
        public int Standard;
        public int FastenerType;
        public string Size;
    }

    /// <summary>One resolved dimension of a hole catalog witness.</summary>
    public sealed class SwHoleResolvedDimension
    {
        public string Property;
        public double ValueSi;
    }

    /// <summary>Where a hole catalog witness came from.</summary>
    public sealed class SwHoleCatalogProvenance
    {
        public string EvidenceRef;
        public string EvidenceSha256;
        public string SolidWorksRevision;
    }

    /// <summary>The expected catalog selection of a hole plus its resolved dimensions,
    /// with their provenance.</summary>
    public sealed class SwHoleCatalogWitness
    {
        public SwHoleCatalogSelection Catalog;
        public string HoleType;
        public SwHoleResolvedDimension[] Dimensions;
        public SwHoleCatalogProvenance Provenance;
    }

    /// <summary>
    /// Carries the Name, Quantity, EnumDomain and Slot that a NativeHoleParameter also exposes,
    /// paired with a Driver value.
    /// </summary>
    public sealed class SwWizardControl
    {
        public string Name;
        public string Quantity;
        public string EnumDomain;
        public int Slot;
        public Driver Value;
    }

    /// <summary>The positions sketch a hole wizard owns.</summary>
    public sealed class SwOwnedHolePositions
    {
        public string NodeId;
        public string Name;
        public SketchDefinition Definition;
    }

    public sealed class SwWizardProfileDimension
    {
        public string Role;
        public Driver Value;
    }

    /// <summary>
    /// Keeps names next to their numeric codes, such as GeneralTypeName with GeneralType and
    /// EndConditionName with EndCondition; positions come from a profile reference, an owned sketch
    /// or owned 3D points.
    /// </summary>
    public sealed class SwWizardHoleDefinition
    {
        public ProfileRef Positions;
        public SwOwnedHolePositions OwnedPositions;
        public SwOwnedHolePositions3D OwnedPositions3D;
        public string GeneralTypeName;
        public string EndConditionName;
        public string ThreadClass;
        public string LegacyTypeName;
        public string ExpectedHoleType;
        public int GeneralType;
        public int EndCondition;
        public int CreatorEndCondition;
        /// <summary>
        /// These two are nullable, so an absent code stays distinct from code 0.
        /// </summary>
        public int? LegacyType;
        public int? ExpectedHoleTypeValue;
        public SwHoleCatalogSelection Catalog;
        public Driver Diameter;
        public Driver Depth;
        public Driver Length;
        public SwWizardControl[] Controls;
        /// <summary>
        /// Properties, ProfileDimensions, FeatureBodies and MemberBodies default to empty arrays,
        /// while Controls starts null.
        /// </summary>
        public SwWizardControl[] Properties = new SwWizardControl[0];
        public SwWizardProfileDimension[] ProfileDimensions = new SwWizardProfileDimension[0];
        public PlanBodyRef[] FeatureBodies = new PlanBodyRef[0];
        public MemberBodyRef[] MemberBodies = new MemberBodyRef[0];
        public bool ReverseDirection;
        public bool FeatureScope;
        public bool AutoSelect;
        public bool AssemblyFeatureScope;
        public bool AutoSelectComponents;
        public bool PropagateFeatureToParts;
        /// <summary>
        /// The countersink flags are nullable, so an unset flag stays distinct from false.
        /// </summary>
        public bool? NearSideCountersink;
        public bool? FarSideCountersink;
        public bool? UnderHeadCountersink;
        public SwWizardEndReference EndReference;
        public SwHoleCatalogWitness Witness;
    }

    /// <summary>The reference a hole ends at.</summary>
    public sealed class SwWizardEndReference
    {
        public string Kind;
        public string NodeId;
        public FaceProbe Face;
    }

    /// <summary>One parameter of a native hole creator and where it applies.</summary>
    public sealed class NativeHoleParameter
    {
        /// <summary>
        /// GetCreator sets these filters from a creator row, and there the arrays are never null,
        /// which Applicable relies on when it calls Contains and Length.
        /// </summary>
        internal string OnlyEnd;
        internal string[] ExcludedEnds;
        internal string[] OnlyStandards;
        internal string[] ExcludedStandards;
        public string Name { get; internal set; }
        public int Slot { get; internal set; }
        public string Quantity { get; internal set; }
        public string EnumDomain { get; internal set; }

        /// <summary>
        /// Applies only when every filter passes: OnlyEnd is null or equals the end condition, the
        /// end is not excluded, OnlyStandards is empty or contains the standard, and the standard
        /// is not excluded. For example, OnlyEnd "A" with end condition "B" gives false whatever
        /// the standard.
        /// </summary>
        public bool Applicable(string endCondition, string standard)
        {
            return (OnlyEnd == null || OnlyEnd == endCondition)
                && !ExcludedEnds.Contains(endCondition)
                && (OnlyStandards.Length == 0 || OnlyStandards.Contains(standard))
                && !ExcludedStandards.Contains(standard);
        }
    }

    /// <summary>The native parameter surface of one hole creator.
    /// <see cref="UsesCatalog"/> tells whether it is catalog-backed.</summary>
    public sealed class NativeHoleCreator
    {
        /// <summary>
        /// UsesCatalog is set from the row's uses_catalog flag, and AcceptsSlotLength from
        /// accepts_slot_length.
        /// </summary>
        public bool UsesCatalog { get; internal set; }
        public bool AcceptsSlotLength { get; internal set; }
        /// <summary>
        /// A read-only wrapper over the parameter array, in the creator row's order.
        /// </summary>
        public IReadOnlyList<NativeHoleParameter> Parameters { get; internal set; }
    }

    public sealed class SwThreadProfileSource
    {
        public string Artifact;
        public string EvidenceSha256;
        public string SolidWorksRevision;
        public string Configuration;
    }

    public sealed class SwThreadProfile
    {
        public string Type;
        public string Size;
        public SwThreadProfileSource Source;
    }

    public sealed class SwThreadReference
    {
        public string Kind;
        public string NodeId;
        public EdgeProbeGroup Edges;
        public FaceProbe Face;
        public Vec3 PointMm;
    }

    public sealed class SwThreadProfilePoint
    {
        public string SketchName;
        public string PersistentRef;
        public Vec3 PointMm;
    }

    /// <summary>The definition of a thread feature.</summary>
    public sealed class SwThreadDefinition
    {
        public EdgeProbeGroup Edge;
        public SwThreadProfile Profile;
        public string EndCondition;
        public string ThreadMethod;
        public string MirrorType;
        public SwThreadReference StartReference;
        public SwThreadReference EndReference;
        public SwThreadProfilePoint ProfileLocation;
        public Driver BlindDepth;
        public Driver Revolutions;
        public Driver OffsetDistance;
        public Driver ThreadStartAngle;
        public Driver EndConditionOffsetDistance;
        public Driver Diameter;
        public Driver Pitch;
        public Driver RotationAngle;
        public Driver NumberOfStarts;
        /// <summary>
        /// Every flag is a nullable bool, so an unset flag stays distinct from false.
        /// </summary>
        public bool? Offset;
        public bool? ReverseOffset;
        public bool? ReverseDirection;
        public bool? EndConditionOffset;
        public bool? EndConditionOffsetReverse;
        public bool? MaintainThreadLength;
        public bool? DiameterOverride;
        public bool? PitchOverride;
        public bool? MirrorProfile;
        public bool? RightHanded;
        public bool? MultipleStart;
        public bool? TrimStartFace;
        public bool? TrimEndFace;
    }
}
