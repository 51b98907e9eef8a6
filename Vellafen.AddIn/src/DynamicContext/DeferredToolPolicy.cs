using System;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Which tools go out deferred, behind a search, on a model that defers cold tools, and which
/// document each tool reaches. The native feature tools (the long tail, each with its contract
/// and routing prose) are the cold ones; every other tool stays loaded.
/// </summary>
public static class DeferredToolPolicy
{
    /// <summary>True when the row defers cold tools.</summary>
    public static bool IsEnabledFor(ModelCapabilities? capabilities) => capabilities?.DefersColdTools == true;

    /// <summary>True when the turn's model defers cold tools.</summary>
    public static bool AppliesTo(TurnExecutionPolicy turnPolicy, string? modelId)
    {
        ArgumentNullException.ThrowIfNull(turnPolicy);
        return IsEnabledFor(ModelCatalog.CapabilitiesOf(modelId));
    }

    /// <summary>True when the provider searches the deferred tools itself, so the catalog's own search tool is not sent.</summary>
    public static bool SearchedByTheProvider(ModelCapabilities? capabilities) => capabilities?.SearchesDeferredTools == true;

    public static bool SearchedByTheProvider(string? modelId) => SearchedByTheProvider(ModelCatalog.CapabilitiesOf(modelId));

    /// <summary>True when the tool's declared scope serves the document; a tool with no scope is not narrowed.</summary>
    public static bool ReachesDocument(string name, string? docType) =>
        AgentToolRegistry.Find(name)?.DocumentScope is not { } scope || scope.Serves(docType);

    /// <summary>True when the tool's declared scope refuses the document.</summary>
    public static bool ScopeRefusesDocument(string name, string? docType) => !ReachesDocument(name, docType);

    /// <summary>True when the tool is sent loaded even while deferral is active: every tool but the native feature tools.</summary>
    public static bool StaysLoaded(string name, string? docType, TurnExecutionPolicy turnPolicy) =>
        !AgentToolRegistry.IsNativeFeatureTool(name);
}

/// <summary>The one-line summary a deferred tool is found by.</summary>
public static class DeferredToolSummary
{
    private const string UseWhenLead = "USE WHEN: ";

    /// <summary>
    /// The tool's USE WHEN line when its description leads with one, else the description's
    /// first line, else the tool's name in words.
    /// </summary>
    public static string Of(string name, string? description)
    {
        if (!string.IsNullOrWhiteSpace(description))
        {
            var text = description!.TrimStart();
            if (text.StartsWith(UseWhenLead, StringComparison.Ordinal)) text = text.Substring(UseWhenLead.Length);
            var end = text.IndexOf('\n');
            var line = (end < 0 ? text : text.Substring(0, end)).Trim();
            if (line.Length > 0) return line;
        }
        return (name ?? string.Empty).Replace('_', ' ').Trim();
    }
}
