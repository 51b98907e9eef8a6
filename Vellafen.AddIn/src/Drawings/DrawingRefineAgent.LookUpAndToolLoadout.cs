using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;

namespace Vellafen.AddIn.Core.Drawings;

public sealed partial class DrawingRefineAgent
{
    /// <summary>
    /// Only the named properties carry a fixed JSON name; Found falls back to the serializer
    /// options in JsonOpts for its name.
    /// </summary>
    private sealed record LookUpSaid(
        bool Found,
        [property: System.Text.Json.Serialization.JsonPropertyName("query")] string Query,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string? Message,
        [property: System.Text.Json.Serialization.JsonPropertyName("answer")] string? Answer,
        [property: System.Text.Json.Serialization.JsonPropertyName("results")] IReadOnlyList<LookUpHit>? Results);

    /// <summary>
    /// What a focused web look-up said back, in the one shape the model reads every time.
    /// </summary>
    /// <param name="Said">The structured outcome.</param>
    /// <param name="Searched"><c>true</c> when a real web search ran.</param>
    private readonly record struct LookUpAnswer(LookUpSaid Said, bool Searched)
    {
        /// <summary>The outcome serialized the way a tool result is.</summary>
        public string Json => JsonSerializer.Serialize(Said, JsonOpts);

        /// <summary>A look-up that did not run.</summary>
        public static LookUpAnswer Unsearched(string query, string why) =>
            new(new LookUpSaid(
                Found: false, Query: query, Message: why, Answer: null, Results: null),
                Searched: false);

        /// <summary>A look-up that ran; <paramref name="said"/> holds what it found.</summary>
        public static LookUpAnswer Searching(LookUpSaid said) => new(said, true);
    }

    /// <summary>
    /// The tools a drawing turn is offered and the ones it was kept from.
    /// </summary>
    internal sealed record RefineTools(
        IReadOnlyList<ModelToolSpec> Specs,
        IReadOnlyList<string> HeldBack)
    {
        /// <summary>
        /// Tool names match without regard to case, so a model asking for "AddNote" finds a spec
        /// named "addnote".
        /// </summary>
        public bool Offers(string name) =>
            Specs.Any(spec => string.Equals(spec.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>True when the model was kept from the tool but the tool exists.</summary>
        public bool HoldsBack(string name) =>
            !Offers(name) && HeldBack.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The short tool list, with the every tool list beside it.
    /// </summary>
    private sealed class ToolLoadout
    {
        private readonly RefineTools _everyTool;

        /// <summary>
        /// Builds the short and the every tool list.
        /// </summary>
        /// <param name="mode">The mode the refine runs in.</param>
        /// <param name="permissionTier">The session's permission tier.</param>
        /// <param name="withheld">Tool names held back.</param>
        /// <param name="partType">The part type the tool choice follows.</param>
        public ToolLoadout(string mode, string permissionTier, IReadOnlySet<string> withheld, string? partType)
        {
            // Both lists are built up front from the same inputs, differing only in the third
            // argument, so switching later needs no rebuild and the two cannot drift apart.
            Tools = BuildToolConfig(mode, permissionTier, false, withheld, partType);
            _everyTool = BuildToolConfig(mode, permissionTier, true, withheld, partType);
        }

        /// <summary>The list currently in use.</summary>
        public RefineTools Tools { get; private set; }

        /// <summary>
        /// Switches to the every tool list when the short one held back a tool, and reports that list's held-back names.
        /// </summary>
        public IReadOnlyList<string> LoadHeldBack()
        {
            // Tools.HoldsBack only counts a held-back name that no spec in the current list
            // offers, so a name listed in HeldBack but still offered does not trigger the switch.
            if (!Tools.HeldBack.Any(Tools.HoldsBack))
                return Array.Empty<string>();
            // Built-in loads are never undone: once the every tool list is in use, Tools never
            // returns to the short one.
            Tools = _everyTool;
            // This reports the every tool list's own held-back names, not the ones that caused the
            // switch; it is empty when the every list withholds nothing.
            return Tools.HeldBack;
        }
    }
}
