using System.Text;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Registry;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.Shared;

/// <summary>
/// Turns the allowed tool names and the turn policy into the model-facing specs, in a fixed group
/// order.
/// </summary>
public static class ToolSpecificationBuilder
{
    internal const string DeferLoadingSchemaKey = "x-vellafen-defer-loading";

    /// <summary>
    /// Result order: the search tool when needed, then probes, then native feature tools and
    /// implementation tools (only when includeImplementationTools), then advisors. Deferral markers
    /// are stamped last, over every group at once.
    /// </summary>
    public static List<ModelToolSpec> Build(IReadOnlyList<string> toolNames,
        TurnExecutionPolicy turnPolicy,
        bool includeImplementationTools = true,
        int apiTargetYear = SolidWorksApiTargetYearResolver.DefaultYear,
        string? modelId = null, string? docType = null)
    {
        ArgumentNullException.ThrowIfNull(turnPolicy);
        var context = new ProbeToolSpecContext(toolNames, turnPolicy.IsEffectivelyReadOnly, apiTargetYear);
        var specs = new List<ModelToolSpec>(toolNames.Count + 5);
        var deferring = DeferredToolPolicy.AppliesTo(turnPolicy, modelId);
        // When deferring but the provider does not search deferred tools itself, the catalog's own
        // search tool leads the list so the model still has a way to reach them.
        if (deferring && !DeferredToolPolicy.SearchedByTheProvider(modelId))
        {
            specs.Add(Project(ProbeToolCatalog.FindTools, context));
        }
        AddRouted(specs, ProbeToolCatalog.Probes, context);
        if (includeImplementationTools)
        {
            AddNativeFeatureTools(specs, toolNames, deferring, docType, turnPolicy);
            AddRouted(specs, ProbeToolCatalog.Implementation, context);
        }
        AddRouted(specs, ProbeToolCatalog.Advisors, context);
        if (deferring)
        {
            ApplyDeferralMarkers(specs, docType, turnPolicy);
        }
        return specs;
    }

    static void AddRouted(List<ModelToolSpec> specs,
        IReadOnlyList<ProbeToolContract> catalog,
        ProbeToolSpecContext context)
    {
        foreach (var tool in catalog)
        {
            if (context.IsRouted(tool.RoutedBy))
                specs.Add(Project(tool, context));
        }
    }

    static void AddNativeFeatureTools(List<ModelToolSpec> specs,
        IReadOnlyList<string> toolNames, bool deferring, string? docType, TurnExecutionPolicy turnPolicy)
    {
        foreach (var d in AgentToolRegistry.All)
        {
            // Emission order follows AgentToolRegistry.All, not toolNames. A name in toolNames
            // without a registry entry carrying a FeatureTool is silently left out.
            if (d.FeatureTool is not null && toolNames.Contains(d.Name))
            {
                // A listed native tool with no contract throws instead of being dropped, so the
                // gap surfaces when specs are built.
                var contract = d.Contract
                    ?? throw new InvalidOperationException(
                        $"Native tool '{d.Name}' is registered without a NativeToolContract.");
                // Routing and composition prose is only sent for tools that will sit behind
                // search. Tools that stay loaded skip it, and so does every tool when not
                // deferring.
                var keepLoaded = deferring && DeferredToolPolicy.StaysLoaded(d.Name, docType, turnPolicy);
                specs.Add(BuildFromContract(d.Name, contract,
                    includeRouting: deferring && !keepLoaded));
            }
        }
    }

    static ModelToolSpec Project(ProbeToolContract tool, ProbeToolSpecContext context) =>
        Spec(tool.Name, tool.Description(context), tool.Schema);

    /// <summary>
    /// Renders a native tool's <see cref="NativeToolContract"/>: the model-facing spec (name,
    /// description, schema) handed to the model. An override schema can be supplied for tools
    /// whose contract declares none. Throws <see cref="InvalidOperationException"/> when the
    /// contract supplies no InputSchema and no override was given.
    /// </summary>
    public static ModelToolSpec BuildFromContract(string toolName,
        NativeToolContract contract, object? inputSchemaOverride = null,
        bool includeRouting = false)
    {
        var sb = new StringBuilder();
        sb.Append("USE WHEN: ").Append(contract.UseWhen).Append('\n');
        if (contract.StaticPreconditions.Count > 0 || contract.RequiresSelection || contract.DocType is not null)
        {
            sb.Append("PRECONDITIONS:").Append('\n');
            if (contract.DocType is { } expectedDocType)
            {
                sb.Append("  • Active document must be ")
                  .Append(DocumentTypeNames.Describe(expectedDocType)).Append('.').Append('\n');
            }
            if (contract.RequiresSelection && !string.IsNullOrEmpty(contract.SelectionRequirement))
            {
                sb.Append("  • ").Append(contract.SelectionRequirement)
                  .Append(" must be selected (")
                  .Append(contract.PrimaryEntityField).Append(" required).")
                  .Append('\n');
            }
            foreach (var line in contract.StaticPreconditions)
            {
                sb.Append("  • ").Append(line).Append('\n');
            }
        }
        if (!string.IsNullOrWhiteSpace(contract.EntityResolutionHint))
        {
            sb.Append("ENTITY RESOLUTION:").Append('\n');
            // Blank hint lines are dropped. Each kept line is indented two spaces and has its
            // trailing whitespace removed.
            foreach (var line in contract.EntityResolutionHint.Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(line))
                    sb.Append("  ").Append(line.TrimEnd()).Append('\n');
            }
        }
        if (contract.UsageNotes.Count > 0)
        {
            sb.Append("USAGE NOTES:").Append('\n');
            foreach (var note in contract.UsageNotes)
            {
                sb.Append("  • ").Append(note).Append('\n');
            }
        }
        // Same-round binding: the contract field the binder reads IS the envelope's
        // `created` value. The guidance is sourced from that same binder key, so the
        // prose cannot name a field the binder does not honor.
        if (SameRoundSketchBinding.FieldFor(contract.PrimaryEntityField) is { } boundField)
        {
            sb.Append(SameRoundSketchBinding.GuidanceFor(boundField)).Append('\n');
        }
        if (includeRouting)
        {
            NativeToolPromptComposer.AppendRoutingAndComposition(sb, contract, "");
        }
        if (!string.IsNullOrEmpty(contract.AfterSuccess))
        {
            sb.Append("AFTER SUCCESS: ").Append(contract.AfterSuccess).Append('\n');
        }
        // An empty result means the output shape is only the standard envelope, so no ALSO RETURNS
        // line is written.
        var extra = NativeToolReturnEnvelope.StripFrom(contract.OutputShape);
        if (extra.Length > 0)
        {
            // Tools returning more than the V3 wrapper keep a compact hint telling the
            // model what else comes back. Tools returning just the envelope omit it.
            sb.Append("ALSO RETURNS: ").Append(extra).Append('\n');
        }
        // The override wins over the contract's schema. This throws only when both are null, and
        // only after the description text is already built.
        var schema = inputSchemaOverride ?? contract.InputSchema
            ?? throw new InvalidOperationException(
                $"Native tool '{toolName}' has no InputSchema on its NativeToolContract and no override was " +
                "supplied to BuildFromContract.");
        // TrimEnd drops the trailing newline left by the last section.
        return Spec(toolName, sb.ToString().TrimEnd(), schema);
    }

    static ModelToolSpec Spec(string name, string description, object schema) => new()
    {
        Name = name,
        Description = description,
        Schema = ModelJson.ObjectFrom(schema)
    };

    /// <summary>True when <paramref name="spec"/> went out deferred — readable from
    /// the definition alone, so the safety net needs no list of the session tools.</summary>
    public static bool IsDeferred(ModelToolSpec spec) => ModelFacingToolWire.IsDeferred(spec);

    /// <summary>Stamps skinny definitions onto the specs that stay behind the search
    /// meta-tool: marker, opaque helper summary, and a clone of the schema.</summary>
    static void ApplyDeferralMarkers(List<ModelToolSpec> specs, string? docType, TurnExecutionPolicy turnPolicy)
    {
        // Index loop so each marked spec replaces its own slot, keeping the group order built
        // above.
        for (var i = 0; i < specs.Count; i++)
        {
            var spec = specs[i];
            if (DeferredToolPolicy.StaysLoaded(spec.Name, docType, turnPolicy)) continue;
            // Specs with no schema stay unmarked, so they go out as if not deferred.
            if (spec.Schema is not { } schema) continue;
            // Marks go on a deep clone, so the JsonObject held by the unmarked spec is never
            // altered.
            var marked = schema.DeepClone().AsObject();
            marked[DeferLoadingSchemaKey] = true;
            marked["x-vellafen-search-summary"] = DeferredToolSummary.Of(spec.Name, spec.Description);
            specs[i] = spec with { Schema = marked };
        }
    }
}
