/*
 * Holds the fields of an advanced hole step. A definition carries near and far stacks of elements,
 * a far face probe and owned hole positions. Each element is one of five subclasses of an abstract
 * base that keeps the shared sizing, end-condition and offset fields, and it may point at a face,
 * an owned cylindrical face or edge geometry.
 */
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Kind decides which of Face, Edges or PointMm is meaningful, as the field comments list.
    /// </summary>
    public sealed class SwAdvancedHoleReference
    {
        public string Kind;            // face | owned_cylindrical_face | geometry
        public string NodeId;
        public FaceProbe Face;         // face | owned_cylindrical_face
        public EdgeProbeGroup Edges;   // geometry
        /// <summary>
        /// A non-nullable Vec3, so an unset point reads as (0,0,0) rather than absent.
        /// </summary>
        public Vec3 PointMm;           // owned_cylindrical_face missing from face proof
    }

    /// <summary>
    /// Abstract, so every element in Near or Far is one of the five sealed subclasses below.
    /// </summary>
    public abstract class SwAdvancedHoleElement
    {
        public string ElementType;
        public string Orientation;       // in | out
        public string EndCondition;      // through | blind
        public string CalloutString;
        public SwHoleCatalogSelection Catalog;
        public bool DiameterOverride;
        public bool OffsetReverseDirection;
        public Driver Diameter;
        public Driver BlindDepth;
        public Driver OffsetDistance;
        public SwAdvancedHoleReference SelectionEntity;
    }

    public sealed class SwAdvancedCounterboreElement : SwAdvancedHoleElement
    {
        /// <summary>
        /// Nullable, so an unset override is told apart from an explicit false.
        /// </summary>
        public bool? EndConditionOverride;
        public bool? UseStandardDepth;
    }

    public sealed class SwAdvancedCountersinkElement : SwAdvancedHoleElement
    {
        public bool? EndConditionOverride;
        public bool? UseStandardDepth;
        public bool AngleOverride;
        public Driver Angle;
    }

    public sealed class SwAdvancedStraightElement : SwAdvancedHoleElement
    {
        public string FitType;          // hole | axis
        public string ClassificationType; // none | fit | tolerance
        public string HoleFit;
        public string ShaftFit;
        public string Filter;
        public string EndShape;         // flat | angle
        public bool DrillPointAngleOverride;
        public Driver DrillPointAngle;
    }

    public sealed class SwAdvancedStraightTapElement : SwAdvancedHoleElement
    {
        public string CustomSizing;
        public string ThreadClass;
        public string EndShape;         // tapped | angle
        public string Equation;
        public bool ThreadClassOverride;
        public bool DrillPointAngleOverride;
        public Driver DrillPointAngle;
    }

    public sealed class SwAdvancedTaperedTapElement : SwAdvancedHoleElement
    {
        public string CustomSizing;
        public string ThreadClass;
        public bool ThreadClassOverride;
        public bool? EndConditionOverride;
        public bool? UseStandardDepth;
    }

    public sealed class SwAdvancedHoleDefinition
    {
        public SwOwnedHolePositions OwnedPositions;
        public SwAdvancedHoleElement[] Near;
        public SwAdvancedHoleElement[] Far;
        public FaceProbe FarFace;
        public bool UseBaselineDimensions;
        public bool CustomizeCallout;
        /// <summary>
        /// Nullable, so an unset choice is told apart from both true and false.
        /// </summary>
        public bool? IsDepthUptoTip;
    }
}
