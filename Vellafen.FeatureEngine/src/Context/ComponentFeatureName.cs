using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>SolidWorks' own written form of a feature that lives inside one
/// component of an assembly: a component&apos;s name followed by an at-sign and
/// the feature&apos;s name, so a feature named Distance1 inside instance Bolt-1
/// of an assembly is Distance1@Bolt-1. Every caller that hands the name on as
/// a plain string has to qualify it itself.</summary>
public static class ComponentFeatureName
{
    /// <summary>The qualified name, or null when <paramref name="baseName"/> is
    /// blank or <paramref name="component"/> is absent or has no name — the
    /// caller decides whether an empty result is an error or simply &quot;there
    /// is no component to qualify by&quot;.</summary>
    public static string? Qualify(string baseName, IComponent2? component)
    {
        if (component is null || string.IsNullOrWhiteSpace(baseName)) return null;
        var instanceName = component.Name2;
        // A component with a blank Name2 yields null rather than a dangling "Distance1@".
        return string.IsNullOrWhiteSpace(instanceName) ? null : baseName + "@" + instanceName;
    }
}
