using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// Reads and writes a fillet's radii, acquiring the definition store only for the two shapes that need it.
/// </summary>
public static class FilletDefinitionIo
{
    /// <returns>The default radius first, then every control point or fillet item, or null when the accessor could not be opened.</returns>
    public static IReadOnlyList<double>? Read(IFeature feature, object definition, IModelDoc2 topDoc, IComponent2? component)
    {
        // Constant, face and full-round shapes are read straight from the definition without
        // opening the store.
        if (!FilletRadii.NeedsSelectionAccessToRead(definition))
        {
            return FilletRadii.ReadWithoutSelectionAccess(definition);
        }

        if (!FeatureDefinitionLease.TryAcquire(
                feature,
                FilletDefinitionAccessor.For(definition),
                topDoc,
                component,
                feature.Name ?? "",
                out var held,
                out _)
            || held is null)
        {
            // Null here means the store could not be opened, which differs from an empty list for
            // a non-fillet.
            return null;
        }

        using (held)
        {
            return FilletRadii.Read(held);
        }
    }

    /// <summary>What the feature's current definition holds, or null when there is none.</summary>
    public static IReadOnlyList<double>? ReadCommittedMeters(IFeature feature, IModelDoc2 topDoc, IComponent2? component)
    {
        try
        {
            // Any failure in getting or reading the definition becomes null instead of an
            // exception.
            return feature.GetDefinition() is { } definition && FilletRadii.IsFilletDefinition(definition)
                ? Read(feature, definition, topDoc, component)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Puts the fillet back to what <see cref="ReadCommittedMeters" /> reported, refusing unless it reads back within tolerance.</summary>
    /// <remarks>
    /// A single-radius fillet with one driving dimension is restored through that dimension. The definition lease
    /// is used otherwise, where there is no single dimension to stand for the value.
    /// </remarks>
    public static bool RestoreMeters(IFeature feature, IModelDoc2 topDoc, IComponent2? component, IReadOnlyList<double> priorMeters)
    {
        var committed = ReadCommittedMeters(feature, topDoc, component);
        if (committed is null) return false;

        // The dimension path is taken only for a single prior value and a dimension that matches
        // the committed radius.
        if (priorMeters.Count == 1
            && FilletRadiusDimension.DrivingRadiusOf(feature, committed) is { } dimension)
        {
            if (!FilletRadiusDimension.TrySet(dimension, priorMeters[0])) return false;
        }
        else
        {
            object? definition;
            try
            {
                // The definition is fetched anew, as ReadCommittedMeters does not hand its
                // definition back.
                definition = feature.GetDefinition();
            }
            catch
            {
                return false;
            }

            if (definition is null) return false;
            if (!FeatureDefinitionLease.TryAcquire(
                    feature,
                    FilletDefinitionAccessor.For(definition),
                    topDoc,
                    component,
                    feature.Name ?? "",
                    out var held,
                    out _)
                || held is null)
            {
                return false;
            }

            using (held)
            {
                FilletRadii.Write(held, priorMeters);
                // A failed commit returns false before the read-back, so the model is not checked
                // against values it may not hold.
                if (!held.Commit(feature)) return false;
            }
        }

        // Success is judged by reading back, so a write the API accepted but did not apply still
        // reports false.
        var restored = ReadCommittedMeters(feature, topDoc, component);
        return restored is not null && FilletRadiusTolerance.AllMatch(restored, priorMeters);
    }
}
