/*
 * Reads a reference-plane feature's definition into the node's ReferencePlane parameters: plane
 * type, offset distance, angle in radians and degrees, two direction flags, up to three reference
 * entities and the plane's transform with its normal and origin. Read hands the whole extraction
 * to ComReadGuard under the family marker, and smaller reads such as the transform, each reference
 * slot and each standard-plane lookup go through their own guards with narrower fault scopes. The
 * reference reads need the model document, so they run only inside references.Resolve. The
 * transform comes from the specific feature rather than the definition.
 */
using System;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

// CAD feature: reference plane; reads the plane type, offset and angle, the flip flags, up to three references
// and the plane transform (normal and origin).
internal sealed class ReferencePlaneFamilyReader : IFeatureFamilyReader
{
    // The three default datum planes under their standard names.
    private static readonly string[] StandardPlaneNames = { "Front Plane", "Top Plane", "Right Plane" };

    private const string FamilyMarker = "ReferencePlane";
    /// <summary>
    /// ArrayData of a SolidWorks MathTransform has 16 doubles: a 3x3 rotation at 0-8, a translation
    /// at 9-11, then scale and unused slots.
    /// </summary>
    private const int TransformLength = 16;
    /// <summary>
    /// Indices 6-8 are the rotation's third row, used as the plane normal.
    /// </summary>
    private const int TransformNormalOffset = 6;
    private const int TransformOriginOffset = 9;
    /// <summary>
    /// Selections beyond the third are dropped, matching the three reference fields in the result.
    /// </summary>
    private const int MaxReferences = 3;

    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        node.ReferencePlane = ComReadGuard.Read(node, FamilyMarker, () => Extract(feature, node, references));
    }

    private static ReferencePlaneParameters? Extract(IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        // A definition of any other interface type yields null, so the node gets no
        // reference-plane parameters at all.
        if (ComReleaseScope.Own(feat.GetDefinition()) is not IRefPlaneFeatureData planeDef)
            return null;

        // A missing or unreadable Type falls back to 0, which still goes through GetPlaneTypeName.
        var planeType = ComInteropHelpers.SafeInvokeInt(planeDef, "Type") ?? 0;

        var distance = ComInteropHelpers.SafeGetPropertyDouble(planeDef, "Distance");
        var angle = ComInteropHelpers.SafeGetPropertyDouble(planeDef, "Angle");
        var reversed = ComInteropHelpers.SafeInvokeBool(planeDef, "ReverseDirection") == true;
        var flipOffset = ReadFlipOffset(planeDef, node);

        // If Resolve returns null, the empty array leaves all three reference fields null. With
        // two selections, the third field stays null.
        var references1 = references.Resolve(model => ReadReferences(planeDef, node, model)) ?? Array.Empty<ReferenceEntity?>();
        var frame = ReadFrame(feat, node);

        return new ReferencePlaneParameters
        {
            PlaneType = planeType,
            PlaneTypeName = FeatureParameterExtractor.GetPlaneTypeName(planeType),
            OffsetDistanceMeters = distance,
            AngleRadians = angle,
            AngleDegrees = angle.HasValue ? UnitConvert.RadiansToDegrees(angle.Value) : null,
            ReverseDirection = reversed,
            FlipOffset = flipOffset,
            FirstReference = references1.Length > 0 ? references1[0] : null,
            SecondReference = references1.Length > 1 ? references1[1] : null,
            ThirdReference = references1.Length > 2 ? references1[2] : null,
            Normal = frame.Normal,
            Origin = frame.Origin,
            TransformMatrix = frame.Transform
        };
    }

    private static bool ReadFlipOffset(IRefPlaneFeatureData planeDef, FeatureTreeNode node)
    {
        // ReversedReferenceDirection is distinct from the plane's ReverseDirection read above; absence reads as false
        var value = ComInteropHelpers.SafeInvokeObject(planeDef, "ReversedReferenceDirection", 0);
        // A missing value reads as false without marking the node.
        if (value is null) return false;

        // Convert.ToBoolean turns a nonzero number into true and accepts "True"/"False" strings.
        // Other values throw, are recorded against this property's scope, and read as false.
        try { return Convert.ToBoolean(value); }
        catch (Exception ex)
        {
            node.MarkUnreadable(ParameterReadFault.ScopeOf(FamilyMarker, "ReversedReferenceDirection"), ex);
            return false;
        }
    }

    private static ReferenceEntity?[] ReadReferences(IRefPlaneFeatureData planeDef, FeatureTreeNode node, IModelDoc2 model)
    {
        // Each reference slot may be a plane, face, edge, vertex or feature; identify by runtime type.
        var selections = ComInteropHelpers.SafeInvokeObject(planeDef, "Selections") as object[];
        // A non-array result also counts as no selections, because the `as` cast yields null.
        if (selections is null || selections.Length == 0)
            return Array.Empty<ReferenceEntity?>();

        // For example, five selections give refCount 3 and entities for indices 0 to 2.
        int refCount = Math.Min(selections.Length, MaxReferences);
        var entities = new ReferenceEntity?[refCount];
        for (int i = 0; i < refCount; i++)
        {
            var refObj = selections[i];

            // The slot index is passed on so the constraint for that same slot can be read.
            entities[i] = ExtractReferenceEntity(refObj, i, planeDef, node, model);
        }
        return entities;
    }

    private static PlaneFrame ReadFrame(IFeature feat, FeatureTreeNode node)
    {
        var transformScope = ParameterReadFault.ScopeOf(FamilyMarker, "Transform");
        var transformData = ComReadGuard.Read(node, transformScope, () =>
        {
            // the plane transform is read from the IRefPlane specific feature
            if (ComReleaseScope.Own(feat.GetSpecificFeature2()) is not IRefPlane refPlane)
                return null;

            var mathTransform = ComReleaseScope.Own(refPlane.Transform);
            return ComReleaseScope.Own(mathTransform?.ArrayData) as double[];
        });

        // A short or missing array leaves normal, origin and transform all null rather than a
        // partial frame.
        if (transformData is null || transformData.Length < TransformLength)
            return new PlaneFrame(null, null, null);

        var normal = Slice(transformData, TransformNormalOffset);
        var origin = Slice(transformData, TransformOriginOffset);
        return new PlaneFrame(normal, origin, transformData);
    }

    private static double[] Slice(double[] source, int offset)
    {
        // Copies three consecutive values, so offset + 2 must be in range. ReadFrame's length
        // check of 16 guarantees this for offsets 6 and 9.
        return new double[] { source[offset], source[offset + 1], source[offset + 2] };
    }

    private static ReferenceEntity? ExtractReferenceEntity(object? refObj, int index, IRefPlaneFeatureData planeDef, FeatureTreeNode node, IModelDoc2 model)
    {
        // An empty selection slot stays null in the array without an entity scope.
        if (refObj is null) return null;

        // The index in the scope separates failures of different slots.
        var entityScope = ParameterReadFault.ScopeOf(FamilyMarker, $"ReferenceEntity[{index}]");

        return ComReadGuard.Read(node, entityScope, () =>
        {
            var description = DescribeReference(refObj, node, model);
            var constraint = ReadConstraint(planeDef, index, node);

            return new ReferenceEntity
            {
                Name = description.Name,
                EntityType = description.EntityType,
                PersistentReferenceId = ComInteropHelpers.TryGetPersistentReferenceId(model, refObj),
                IsBasePlane = description.IsBasePlane,
                ConstraintType = constraint.Type,
                ConstraintTypeName = constraint.Name
            };
        });
    }

    private static ReferenceDescription DescribeReference(object refObj, FeatureTreeNode node, IModelDoc2 model)
    {
        // A plane reference without an entity name is matched by identity against the standard planes.
        if (refObj is IRefPlane refPlane)
        {
            // The entity name is tried first. Only when it is null is the plane compared by
            // instance against the standard planes.
            var name = ComInteropHelpers.TryGetEntityName(model, refPlane) ?? MatchStandardPlaneName(refPlane, node, model);
            // IsBasePlane is true only for an exact, case-sensitive match of one of the three
            // standard names.
            return new ReferenceDescription("Plane", name, IsStandardPlaneName(name));
        }

        if (refObj is IFace2 face)
            return new ReferenceDescription("Face", ComInteropHelpers.TryGetEntityName(model, face), false);

        if (refObj is IEdge edge)
            return new ReferenceDescription("Edge", ComInteropHelpers.TryGetEntityName(model, edge), false);

        if (refObj is IVertex)
            return new ReferenceDescription("Vertex", null, false);

        if (refObj is IFeature refFeature)
        {
            // A feature whose type name can't be read is labelled "Feature".
            var typeName = ComInteropHelpers.SafeInvokeObject(refFeature, "GetTypeName2") as string ?? "Feature";
            var name = ComInteropHelpers.SafeFeatureName(refFeature);
            // A feature reference counts as a base plane only when its type is RefPlane and its
            // name is standard.
            return new ReferenceDescription(typeName, name, typeName == "RefPlane" && IsStandardPlaneName(name));
        }

        return new ReferenceDescription("Unknown", null, false);
    }

    // Returns the standard plane name whose specific feature is the same instance as the given plane,
    // or null when none matches.
    private static string? MatchStandardPlaneName(IRefPlane refPlane, FeatureTreeNode node, IModelDoc2 model)
    {
        var identityScope = ParameterReadFault.ScopeOf(FamilyMarker, "GetSpecificFeature2");
        foreach (var standardName in StandardPlaneNames)
        {
            // Each standard name is looked up separately, so a failure for one plane doesn't stop
            // the others from being checked.
            var candidateObj = ComReadGuard.Read(node, identityScope, () =>
            {
                if (ComInteropHelpers.SafeInvokeObject(model, "FeatureByName", standardName) is not IFeature feature)
                    return null;

                return ComReleaseScope.Own(feature.GetSpecificFeature2());
            });
            // The first plane whose specific feature is the same object instance wins. Names that
            // aren't found yield null and never match.
            if (ReferenceEquals(candidateObj, refPlane))
                return standardName;
        }

        return null;
    }

    private static bool IsStandardPlaneName(string? name) => name is not null && Array.IndexOf(StandardPlaneNames, name) >= 0;

    private static ConstraintDescription ReadConstraint(IRefPlaneFeatureData planeDef, int index, FeatureTreeNode node)
    {
        // The constraint is asked for by the same slot index as the selection.
        var constraintTypeObj = ComInteropHelpers.SafeInvokeObject(planeDef, "Constraint", index);
        if (constraintTypeObj is null)
            return new ConstraintDescription(null, null);

        try
        {
            var constraintType = NumberTokens.ReadCount(constraintTypeObj);
            return new ConstraintDescription(constraintType, FeatureParameterExtractor.GetRefPlaneConstraintTypeName(constraintType));
        }
        catch (Exception ex)
        {
            // This scope has no slot index, unlike the entity scope.
            node.MarkUnreadable(ParameterReadFault.ScopeOf(FamilyMarker, "Constraint"), ex);
            return new ConstraintDescription(null, null);
        }
    }

    private readonly record struct PlaneFrame(double[]? Normal, double[]? Origin, double[]? Transform);

    private readonly record struct ReferenceDescription(string EntityType, string? Name, bool IsBasePlane);

    private readonly record struct ConstraintDescription(int? Type, string? Name);
}
