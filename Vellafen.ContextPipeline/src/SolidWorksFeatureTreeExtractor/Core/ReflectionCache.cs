using System.Collections.Concurrent;
using System.Reflection;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;

/// <summary>
/// Remembers reflection lookups per (type, name, binding flags), so reading the same property on
/// the same COM wrapper type does not search the type again.
/// </summary>
public static class ReflectionCache
{
    private static readonly ConcurrentDictionary<(Type Type, string Name, BindingFlags Flags), PropertyInfo?> s_properties = new();

    public static PropertyInfo? GetProperty(Type type, string name, BindingFlags flags) =>
        s_properties.GetOrAdd((type, name, flags), key => key.Type.GetProperty(key.Name, key.Flags));
}
