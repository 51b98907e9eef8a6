using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The instance-state columns of a component row: whether the instance is fixed, virtual, an envelope,
/// excluded from the BOM or suppressed. A state SolidWorks does not answer is left out, never guessed.
/// </summary>
internal static class ComponentInstanceState
{
    internal static IEnumerable<KeyValuePair<string, object?>> Row(IComponent2? component)
    {
        if (component is null) yield break;
        if (Read(() => component.IsFixed()) is { } isFixed) yield return new("isFixed", isFixed);
        if (Read(() => component.IsVirtual) is { } isVirtual) yield return new("isVirtual", isVirtual);
        if (Read(() => component.IsEnvelope()) is { } isEnvelope) yield return new("isEnvelope", isEnvelope);
        if (Read(() => component.ExcludeFromBOM) is { } excluded) yield return new("excludedFromBom", excluded);
        if (Read(() => component.IsSuppressed()) is { } suppressed) yield return new("isSuppressed", suppressed);
    }

    private static bool? Read(System.Func<bool> read)
    {
        try { return read(); }
        catch { return null; }
    }
}

/// <summary>The quantity states a component instance is counted under in a component quantity rollup.</summary>
internal static class ModelComponentQuantityInventory
{
    /// <summary>The suppression labels of <see cref="SolidWorksProbeTools.SuppressionLabel"/>; only Suppressed instances are counted apart.</summary>
    internal enum ComponentQuantityState
    {
        Suppressed,
        Lightweight,
        Resolved,
        IdMismatch,
        Unreadable,
    }
}
