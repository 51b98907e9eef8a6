using System;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// The ONE gate mass properties pass through before any of their numbers is read.
/// </summary>
/// <remarks>
/// A mass property object is only handed out once it is in system units and has been
/// recalculated; otherwise the caller gets null and an error naming what failed.
/// </remarks>
public static class MassPropertyReader
{
    /// <summary>The reader would not switch to system units.</summary>
    public const string UnitContractFailure =
        "SolidWorks would not put the mass-property reader into system units, so " +
        "Mass, Volume, SurfaceArea and CenterOfMass would come back in this " +
        "document's own units while the payload names kilograms and metres. Refusing " +
        "to report a number whose unit is unknown.";

    /// <summary>
    /// Used when CreateMassProperty2 returns null without throwing.
    /// </summary>
    public const string NoBodyFailure =
        "CreateMassProperty returned null — the document has no solid body, " +
        "or no material is assigned.";

    /// <summary>The failure reported when CreateMassProperty2 throws — the reader never got an object.</summary>
    public const string CreationFailure =
        "CreateMassProperty2 threw, so no mass property object was created";

    /// <summary>The reader would not recalculate.</summary>
    public const string RecalculationFailure =
        "IMassProperty2.Recalculate() did not run and return true, so Mass, Volume, " +
        "SurfaceArea and CenterOfMass still hold whatever the object was left with " +
        "rather than this document's geometry. Refusing to report a number that was " +
        "not measured.";

    /// <summary>The reader would not include hidden bodies and components.</summary>
    public const string HiddenExcludedFailure =
        "SolidWorks would not include hidden bodies and components in the mass " +
        "properties, so the mass and volume would change with what is hidden. " +
        "Refusing to report a measure that depends on visibility.";

    /// <summary>Create plus the unit and recalculation gate, nothing else.</summary>
    public static IMassProperty2? Create(IModelDocExtension? extension, out string? error)
    {
        var massProp = Created(extension, out error);
        // IsReady is only reached with a created object; its error replaces the creation error.
        if (massProp is null || !IsReady(massProp, out error)) return null;
        return massProp;
    }

    /// <summary>
    /// Create, include hidden bodies and components, then gate.
    /// </summary>
    public static IMassProperty2? CreateIncludingHidden(IModelDocExtension? extension, out string? error)
    {
        var massProp = Created(extension, out error);
        // Hidden bodies are included before the gate, so the recalculation covers them.
        if (massProp is null || !TryIncludeHidden(massProp, out error) || !IsReady(massProp, out error))
            return null;
        return massProp;
    }

    private static IMassProperty2? Created(IModelDocExtension? extension, out string? error)
    {
        error = null;
        if (extension is null)
        {
            error = "IModelDocExtension is null — cannot read mass properties.";
            return null;
        }

        IMassProperty2? massProp;
        try
        {
            massProp = ComReleaseScope.Own<object>(extension.CreateMassProperty2()) as IMassProperty2;
        }
        catch (Exception ex)
        {
            error = $"{CreationFailure} ({ex.GetType().Name}: {ex.Message})";
            return null;
        }

        if (massProp is null) error = NoBodyFailure;
        return massProp;
    }

    private static bool TryIncludeHidden(IMassProperty2 massProp, out string? error)
    {
        try
        {
            massProp.IncludeHiddenBodiesOrComponents = true;
            // The property is read back because the setter can be ignored without throwing.
            error = massProp.IncludeHiddenBodiesOrComponents ? null : HiddenExcludedFailure;
        }
        catch (Exception ex)
        {
            error = $"{HiddenExcludedFailure} ({ex.GetType().Name}: {ex.Message})";
        }
        return error is null;
    }

    /// <summary>
    /// Forces system units and recalculates; the error names the first step that failed.
    /// </summary>
    public static bool IsReady(IMassProperty2 massProp, out string? error)
    {
        // Units are forced before recalculating; the first failing step sets the error and later
        // steps are skipped.
        error = !TryForceSystemUnits(massProp) ? UnitContractFailure
            : !TryRecalculate(massProp) ? RecalculationFailure
            : null;
        return error is null;
    }

    private static bool TryRecalculate(IMassProperty2 massProp)
    {
        try { return massProp.Recalculate(); }
        catch { return false; }
    }

    private static bool TryForceSystemUnits(IMassProperty2 massProp)
    {
        try
        {
            massProp.UseSystemUnits = true;
            // Read back to confirm the switch took.
            return massProp.UseSystemUnits;
        }
        catch
        {
            return false;
        }
    }
}
