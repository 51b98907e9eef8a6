using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

// The row a mate earns when the machine read its subjects: its type, its entity count, its tuning parameters
// and the entities it names. Parameters are read by name, so a value SolidWorks does not report is simply
// absent from the row.
internal static class MateRowProjection
{
    // The row's keys.
    internal const string PidKey = "pid";
    internal const string NameKey = "name";
    internal const string MateTypeKey = "mateType";
    internal const string EntityCountKey = "entityCount";
    internal const string OwningComponentKey = "owningComponent";
    // The distinct components an entity names, in entity order — how many parts a mate ties together.
    // Repeats dropped: two entities on one part count once. Omitted where no entity resolved to a component.
    internal const string JoinsKey = "joins";
    internal const string EntitiesKey = "entities";
    internal const string EntitiesFolderName = "__Entities";
    internal static Dictionary<string, object?> Build(string pid, string qualifiedName, string owningComponent,
        IDictionary<string, object?> properties, IReadOnlyList<FeatureTreeNode>? children = null, string? typeNameOverride = null)
    {
        // Type and entity count are always present, defaulting to "" and 0 when absent, so a
        // reader can rely on these keys.
        var row = new Dictionary<string, object?>
        {
            [PidKey] = pid,
            [NameKey] = qualifiedName,
            // An override names the type when the caller knows it better than the extracted properties.
            [MateTypeKey] = typeNameOverride ?? Read(properties, "mateTypeName") ?? "",
            [EntityCountKey] = Read(properties, "mateEntityCount") ?? 0,
        };
        // An empty owning component leaves the key out rather than writing an empty string.
        if (owningComponent.Length > 0)
            row[OwningComponentKey] = owningComponent;
        foreach (string key in ParameterKeys)
        {
            object? value = Read(properties, key);
            // Only reported parameters are copied; a null value is treated exactly like a missing
            // key.
            if (value != null) row[key] = value;
        }
        var entities = EntityRows(children);
        if (entities.Count > 0)
        {
            row[EntitiesKey] = entities;
            // Parts tied together: the distinct owning components, first-seen order. Two entities on one part
            // count once; the full list stays in "entities".
            var joins = new List<string>();
            // Linear Contains keeps first-seen order; entity lists are short, so the quadratic
            // scan costs little.
            foreach (Dictionary<string, object?> entity in entities)
                if (entity.TryGetValue("componentName", out object? c) && c is string n && n.Length > 0 && !joins.Contains(n))
                    joins.Add(n);
            // Omitted when no entity named a component, so "joins" never appears empty.
            if (joins.Count > 0)
                row[JoinsKey] = joins;
        }
        return row;
    }

    // The subfeature SolidWorks files every entity under, found by name.
    private static List<Dictionary<string, object?>> EntityRows(IReadOnlyList<FeatureTreeNode>? children)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (children == null) return rows;
        foreach (FeatureTreeNode child in children)
        {
            // Only the subfeature named exactly "__Entities" (ordinal match) holds entities; other
            // children are ignored.
            if (child.Name != EntitiesFolderName || child.Children == null) continue;
            foreach (FeatureTreeNode entity in child.Children)
            {
                var row = new Dictionary<string, object?>();
                foreach (string key in EntityKeys)
                {
                    object? value = Read(entity.Properties, key);
                    if (value != null) row[key] = value;
                }
                // An entity carrying none of the listed keys is dropped, so "entities" holds only
                // rows with content.
                if (row.Count > 0) rows.Add(row);
            }
        }
        return rows;
    }

    /// <summary>
    /// Why an Error or Warning mate does not solve, read from the entities it names: those that no longer
    /// resolve to geometry and those whose component is suppressed. Null for a mate of any other health.
    /// </summary>
    internal static Dictionary<string, object?>? BuildLastError(IModelDoc2 doc, IMate2 mate, string health)
    {
        if (health != MateHealth.Error && health != MateHealth.Warning) return null;

        int count = 0;
        try { count = mate.GetMateEntityCount(); } catch { }
        var unresolved = new List<int>();
        var suppressedComponents = new List<string>();
        for (int i = 0; i < count; i++)
        {
            try
            {
                IMateEntity2 entity = mate.MateEntity(i);
                if (entity?.Reference is null) unresolved.Add(i);
                if (entity?.ReferenceComponent is IComponent2 component && component.IsSuppressed()
                    && !suppressedComponents.Contains(component.Name2 ?? ""))
                    suppressedComponents.Add(component.Name2 ?? "");
            }
            catch
            {
                unresolved.Add(i);
            }
        }

        string message = unresolved.Count > 0
            ? $"{unresolved.Count} of {count} mate entities no longer resolve to geometry (deleted or rebuilt away); reselect them."
            : suppressedComponents.Count > 0
                ? "The mate references a suppressed component: " + string.Join(", ", suppressedComponents) + "."
                : $"Every entity of the mate resolves, yet SolidWorks reports it as {health}: it conflicts with another mate or over-defines the assembly.";
        var error = new Dictionary<string, object?>
        {
            ["severity"] = health,
            ["entityCount"] = count,
            ["message"] = message,
        };
        if (unresolved.Count > 0) error["unresolvedEntityIndices"] = unresolved;
        if (suppressedComponents.Count > 0) error["suppressedComponents"] = suppressedComponents;
        return error;
    }

    private static object? Read(IDictionary<string, object?> properties, string key)
        => properties.TryGetValue(key, out object? v) ? v : null;

    // Every mate's tuning, read by name: alignment, flip state, category, distance and angle values and their
    // limits. Parameters SolidWorks does not report on a mate are simply absent from its properties.
    private static readonly string[] ParameterKeys =
    [
        "mateAlignmentName", "mateFlipped", "mateCanBeFlipped",
        "mateCategory",
        "mateDistanceMm", "mateAngleDeg", "mateIsLimit",
        "mateMinDistanceMm", "mateMaxDistanceMm", "mateMinAngleDeg", "mateMaxAngleDeg",
    ];

    // The geometry behind a mate's entity count: each entity's own type, the part it resolved to, and its
    // position, axis and radius where present.
    private static readonly string[] EntityKeys =
        ["index", "mateEntityTypeName", "componentName", "componentPid", "ownerFeatureName", "originMm", "axisUnit", "radiusMm"];
}
