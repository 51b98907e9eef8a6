/*
 * Creates one SolidWorks component pattern from a parsed ComponentPatternSpec. CheckPreconditions
 * rejects any document that is not an assembly. ExecuteCore then resolves the seed paths,
 * snapshots the assembly's components and opens SolidWorks error capture. It selects the
 * references and then the seeds with their marks, creates and configures a feature definition for
 * the kind, and calls CreateFeature on that selection. The selection is cleared on every exit
 * path. On success it registers a restore point that deletes the new feature, rebuilds, and hands
 * the components added since the snapshot to ComponentPatternReadback.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ComponentPattern;

/// <summary>Builds an assembly component pattern from a validated spec.</summary>
public sealed class ComponentPatternExecutor : FeatureOperatorBase<ComponentPatternSpec>
{
    /// <summary>
    /// Declared as adding material, as for other feature operators, although the pattern adds
    /// component instances rather than body geometry.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    /// <summary>
    /// This is the only check made before ExecuteCore. Resolving seeds and references happens
    /// inside ExecuteCore, because it needs the assembly.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, ComponentPatternSpec spec)
    {
        if (!DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("create_component_pattern"),
                "Activate the assembly that holds the seed components, then retry.");
        }
        return PreconditionResult.Ok();
    }

    /// <summary>
    /// The order matters. The inventory snapshot and error capture must exist before CreateFeature,
    /// so the read-back can tell which components are new and quote what SolidWorks reported.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ComponentPatternSpec spec)
    {
        var assembly = (IAssemblyDoc)doc;

        // Seed paths that do not resolve stop the call here, before anything is selected or
        // created.
        var (seeds, inventoryFault) = ComponentInventory.Resolve(doc, spec.ComponentPaths);
        if (inventoryFault is not null) return inventoryFault;

        // Snapshot of the current components. AddedIn compares against it after the rebuild, so
        // only instances this call created are reported.
        var inventory = ComponentInventory.Take(assembly);
        // Opened before selection and creation so that a refusal message from SolidWorks can be
        // quoted in the SilentFailure text.
        var error = SwErrorMessages.Open();

        // Starts from an empty selection, because CreateFeature consumes whatever is selected
        // along with its marks.
        doc.ClearSelection2(true);
        // The seeds are selected only if every reference selected. A failed reference leaves the
        // seeds unselected and returns the reference's message.
        var refusal = SelectReferences(doc, spec) ?? SelectSeeds(doc, seeds);
        if (refusal is not null)
        {
            // A failure can leave part of the selection in place, for example the references when
            // a seed fails. It is cleared before returning.
            doc.ClearSelection2(true);
            return OperationResult.PreconditionFailed(refusal,
                "Pass a reference that exists in this assembly: a named axis, plane, sketch or pattern feature (component-owned names as 'Name@instance-1'), or a pid/handle from locate_edge or get_selection.");
        }

        IFeature? feature;
        try
        {
            // The definition type comes from the kind. Each id feeds the matching
            // Local*PatternFeatureData branch in Configure; pattern_driven has no branch there.
            var definition = ((IFeatureManager)doc.FeatureManager).CreateDefinition(FeatureId(spec.Kind));
            if (definition is null)
            {
                doc.ClearSelection2(true);
                return OperationResult.Error($"CreateDefinition returned null for a {ComponentPatternInputNormalizer.Label(spec.Kind)} component pattern.");
            }
            // Configure writes only into the definition object. Nothing reaches the model until
            // CreateFeature.
            Configure(definition, spec);
            feature = ((IFeatureManager)doc.FeatureManager).CreateFeature(definition);
        }
        finally
        {
            // Runs whether CreateFeature succeeded, returned null or threw, so no marked selection
            // is left behind for the next tool.
            doc.ClearSelection2(true);
        }

        if (feature is null)
        {
            // The references were selected with their marks, so a null feature
            // is SolidWorks refusing the values.
            return OperationResult.SilentFailure(
                $"SolidWorks created no {ComponentPatternInputNormalizer.Label(spec.Kind)} component pattern: {error.Reported()}. " +
                "The references were selected with the documented marks, so the refusal is about the values: check that the direction or axis is valid for this kind and that the seeds are not already fixed by mates that forbid copies.");
        }

        // The name is captured now because the restore point and the read-back both find the
        // feature by name later, not through this COM object.
        string featureName = feature.Name;
        // Undo deletes the feature by name. It reports success only if a lookup by that name then
        // finds nothing, so a delete that silently fails counts as not restored.
        RegisterRestorePoint(
            $"delete the component pattern '{featureName}' this call created",
            () =>
            {
                FeatureErrorScanner.TryDeleteFeatureByName(doc, featureName, AbsorbedSubFeatures.Keep);
                return FeatureLookup.ByName(doc, featureName) is null;
            });

        // Instance transforms and the component list are read after this rebuild. Before it, the
        // new instances may not have settled.
        RebuildDeferral.RebuildForReadBack(doc);
        // For example, with three components before and a count of 4 on one seed, AddedIn should
        // return the three new instances, and the read-back turns them into placements.
        return ComponentPatternReadback.Result(spec, seeds, featureName, inventory.AddedIn(assembly));
    }

    // -- Selection ---------------------------------------------------------

    private const int LinearPatternFeatureId = 108;
    /// <summary>
    /// Pattern ids are chosen by FeatureId and passed to CreateDefinition.
    /// </summary>
    private const int CircularPatternFeatureId = 109;
    private const int CurvePatternFeatureId = 110;
    private const int PatternDrivenFeatureId = 28;

    /// <summary>
    /// Any kind other than Linear, Circular or Curve falls to the pattern-driven id.
    /// </summary>
    private static int FeatureId(ComponentPatternKind kind) => kind switch
    {
        ComponentPatternKind.Linear => LinearPatternFeatureId,
        ComponentPatternKind.Circular => CircularPatternFeatureId,
        ComponentPatternKind.Curve => CurvePatternFeatureId,
        _ => PatternDrivenFeatureId,
    };

    /// <summary>
    /// Selection marks tell CreateFeature which selected item plays which role. Seeds take
    /// ComponentMark, the main reference ReferenceMark, and a linear grid's reference2
    /// SecondDirectionMark.
    /// </summary>
    private const int ComponentMark = 1;
    private const int ReferenceMark = 2;
    private const int SecondDirectionMark = 4;

    /// <summary>
    /// Returns null on success, or the message for the first reference that would not select. The
    /// main reference is tried first.
    /// </summary>
    private static string? SelectReferences(IModelDoc2 doc, ComponentPatternSpec spec)
    {
        var (role, types) = ReferenceRole(spec.Kind);
        // The allowed entity types and the role word used in the failure message both depend on
        // the kind, as ReferenceRole shows.
        if (!SelectDirection(doc, spec.Kind, spec.Reference, ReferenceMark, types))
        {
            return PreselectedReference.NotResolved(role, spec.Reference, types);
        }

        // Reference2 is non-null only for linear patterns, because the normalizer drops it for
        // other kinds. It is always checked against direction types.
        if (spec.Reference2 is not null &&
            !SelectDirection(doc, spec.Kind, spec.Reference2, SecondDirectionMark, PreselectedReference.DirectionTypes))
        {
            return PreselectedReference.NotResolved("second direction", spec.Reference2, PreselectedReference.DirectionTypes);
        }

        return null;
    }

    /// <summary>
    /// Selects one reference with the given mark, appending to the existing selection.
    /// </summary>
    private static bool SelectDirection(
        IModelDoc2 doc,
        ComponentPatternKind kind,
        string reference,
        int mark,
        IReadOnlyList<string> types)
    {
        // For a linear or circular pattern an axis letter names a world axis,
        // selected through the direction resolver; anything else is an
        // ordinary reference.
        bool worldAxis = PatternDirectionSelector.ResolveAxisLetter(reference) is not null
            && kind is ComponentPatternKind.Linear or ComponentPatternKind.Circular;
        // A letter such as 'X' is treated as a world axis only for linear and circular patterns.
        // For curve or pattern_driven the same text goes to the ordinary lookup with that kind's
        // types.
        if (worldAxis)
        {
            return kind switch
            {
                ComponentPatternKind.Linear => PatternDirectionSelector.TrySelectLinearDirection(doc, doc, null, reference, mark, append: true),
                _ => PatternDirectionSelector.TrySelectRotationAxis(doc, doc, null, reference, mark, append: true),
            };
        }
        // This covers names, 'Name@instance-1' forms and pids or handles, limited to the types
        // listed for the role.
        return PreselectedReference.TrySelect(doc, reference, mark, types);
    }

    /// <summary>
    /// Pairs each kind with the role word used in error messages and the entity types that
    /// PreselectedReference accepts for it.
    /// </summary>
    private static (string Role, IReadOnlyList<string> Types) ReferenceRole(ComponentPatternKind kind) => kind switch
    {
        ComponentPatternKind.Linear => ("direction", PreselectedReference.DirectionTypes),
        ComponentPatternKind.Circular => ("axis", PreselectedReference.AxisTypes),
        ComponentPatternKind.Curve => ("curve", PreselectedReference.PathTypes),
        _ => ("driving pattern feature", PreselectedReference.FeatureTypes),
    };

    /// <summary>
    /// Each seed is appended with ComponentMark. The first seed that will not select stops the
    /// loop, and its Name2 is quoted.
    /// </summary>
    private static string? SelectSeeds(IModelDoc2 doc, IReadOnlyList<IComponent2> seeds)
    {
        foreach (var seed in seeds)
        {
            if (!PreselectedReference.TrySelectComponent(doc, seed, ComponentMark))
            {
                return $"The seed component '{seed.Name2}' would not select, so no pattern was attempted.";
            }
        }
        return null;
    }

    // -- Configuration -----------------------------------------------------

    private const int CurveMethod = 0;
    /// <summary>
    /// Values written to the curve definition's D1AlignmentMethod. AlignToSeed picks between them.
    /// </summary>
    private const int AlignSeedOrientation = 1;
    private const int AlignTangent = 0;

    /// <summary>
    /// Writes spec values into whichever typed interface the definition implements. A definition
    /// matching none of the cases, as for pattern_driven, keeps the defaults SolidWorks gave it.
    /// Lengths go in as metres and the angle as radians.
    /// </summary>
    private static void Configure(object definition, ComponentPatternSpec spec)
    {
        switch (definition)
        {
            case ILocalLinearPatternFeatureData linear:
                linear.D1TotalInstances = spec.Count;
                // The spacing is written even when EqualSpacing is set, because the linear
                // interface takes no equal-spacing flag here. For example, 25 mm becomes 0.025 m.
                linear.D1Spacing = UnitConvert.MmToMeters(spec.SpacingMm);
                linear.D1ReverseDirection = spec.Reverse;
                linear.D2TotalInstances = spec.Count2;
                // D2TotalInstances is always written. Without a grid, Count2 carries the
                // normalizer default of 1. The second spacing and reverse are set only when a
                // second direction exists.
                if (spec.Reference2 is not null)
                {
                    linear.D2Spacing = UnitConvert.MmToMeters(spec.Spacing2Mm);
                    linear.D2ReverseDirection = spec.Reverse2;
                }
                break;
            case ILocalCircularPatternFeatureData circular:
                circular.TotalInstances = spec.Count;
                circular.EqualSpacing = spec.EqualSpacing;
                // AngleDeg goes into Spacing, and EqualSpacing decides how SolidWorks reads it.
                // For example, the default 360 becomes about 6.283 rad.
                circular.Spacing = UnitConvert.DegreesToRadians(spec.AngleDeg);
                circular.ReverseDirection = spec.Reverse;
                break;
            case ILocalCurvePatternFeatureData curve:
                curve.D1InstanceCount = spec.Count;
                curve.D1IsEqualSpaced = spec.EqualSpacing;
                // With equal spacing the instances fill the curve, so no pitch is written.
                if (!spec.EqualSpacing) curve.D1Spacing = UnitConvert.MmToMeters(spec.SpacingMm);
                curve.D1ReverseDirection = spec.Reverse;
                curve.D1CurveMethod = CurveMethod;
                // Only an explicit false selects tangent alignment. A missing alignToSeed (null)
                // keeps the seed orientation.
                curve.D1AlignmentMethod = spec.AlignToSeed != false
                    ? AlignSeedOrientation
                    : AlignTangent;
                break;
        }
    }
}
