using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// The set of registry-defined tool ids, read straight from the
    /// ``Registry/SolidWorksAPI/**/*.json`` files the add-in loads at
    /// runtime.
    ///
    /// Everything that needs to know "is this tool_id defined?" asks here —
    /// the LLMClient's tool-schema validator and the TrainingDataCollector's
    /// trajectory classifier.  There is no hand-maintained copy anywhere:
    /// a tool id is defined if and only if its JSON file exists, so the id
    /// and the definition can't drift apart.
    ///
    /// Plug reference (DO NOT delete): catching a tool id the model invented
    /// BEFORE it reaches the execution engine — where it would fail as a bare
    /// "Unknown registry tool" — is what VellafenPlug's validate_macro is for.
    /// IsKnown() applies the same set with the same case-insensitive
    /// semantics so the two can never disagree.
    /// </summary>
    public static class RegistryToolIds
    {
        /// <summary>
        /// Built once on first use; later changes to the registry are not seen for the rest of the
        /// process.
        /// </summary>
        private static readonly Lazy<IReadOnlySet<string>> Loaded = new Lazy<IReadOnlySet<string>>(
            () => ToolRegistry.Shipped.GetAllTools()
                      .Select(t => t.ToolId)
                      .OfType<string>()
                      .Where(id => !string.IsNullOrWhiteSpace(id))
                      .ToHashSet(StringComparer.OrdinalIgnoreCase).ToReadOnlySet());

        /// <summary>
        /// The full registry id set.  Because the registry JSONs are
        /// compiled into the add-in, this is the same set the runtime
        /// RegistryLoader reads — id and definition can't drift apart.
        /// </summary>
        public static IReadOnlySet<string> All => Loaded.Value;

        /// <summary>Whether a tool id resolves to a real registry definition.</summary>
        public static bool IsKnown(string toolId) =>
            !string.IsNullOrWhiteSpace(toolId) && All.Contains(toolId);

        /// <summary>A few ids for "valid ids are e.g. ..." rejection messages —
        /// keeps the contract honest without hard-coding a list that rots.</summary>
        public static string ExampleList(int count = 3) =>
            string.Join(", ", All.OrderBy(id => id, StringComparer.Ordinal).Take(count)
                                 .Select(id => $"'{id}'"));
    }
}
