using System;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Vocabulary values for the <c>agent_context_update</c> tool's
/// <c>target_scope</c> argument. Any value other than the component-part
/// scope normalizes to the assembly scope.
/// </summary>
public static class AgentTargetScopes
{
    /// <summary>
    /// These strings are the exact tool-argument vocabulary; changing either value changes what
    /// Normalize accepts and returns.
    /// </summary>
    public const string Assembly = "assembly";
    public const string ComponentPart = "component_part";

    /// <summary>
    /// Comparison ignores case, so "Component_Part" yields the canonical lowercase constant. Null,
    /// empty or any unknown scope, misspellings included, falls back to the assembly scope rather
    /// than failing.
    /// </summary>
    public static string Normalize(string? scope)
        => string.Equals(scope, ComponentPart, StringComparison.OrdinalIgnoreCase)
            ? ComponentPart
            : Assembly;
}

/// <summary>
/// Strongly-typed tool-call target captured from the most recent
/// <c>agent_context_update</c> tool call.
/// </summary>
public sealed class AgentActionTarget
{
    /// <summary>
    /// One of <see cref="AgentTargetScopes"/>. Defaults to
    /// <see cref="AgentTargetScopes.Assembly"/>.
    /// </summary>
    public string TargetScope { get; set; } = AgentTargetScopes.Assembly;
    /// <summary>
    /// The component fields carry meaning when TargetScope is the component-part scope; nothing
    /// here clears or checks them when the scope is the assembly.
    /// </summary>
    public string? ComponentPid { get; set; }
    public string? ComponentName { get; set; }
    public string? ReferencedDocumentPath { get; set; }
    public string? ReferencedDocumentType { get; set; }

    /// <summary>
    /// Identifier of the parent assembly document.
    /// </summary>
    public string? ParentAssemblyDocId { get; set; }

    /// <summary>
    /// Free-form execution narrative for the action.
    /// </summary>
    public string? ExecutionSummary { get; set; }

    /// <summary>
    /// The post-execution summary intended for the user.
    /// </summary>
    public string? FinalUserSummary { get; set; }

    /// <summary>
    /// Name of a sketch produced or updated by this action.
    /// </summary>
    public string? SketchFeatureName { get; set; }

    /// <summary>
    /// Mate-semantics validation outcome.
    /// </summary>
    public string? MateValidationSummary { get; set; }

    /// <summary>
    /// Names of contextual patterns loaded before this action.
    /// </summary>
    public List<string>? FetchedPatterns { get; set; }

    /// <summary>
    /// Names of registry tools loaded before this action.
    /// </summary>
    public List<string>? FetchedRegistryTools { get; set; }
}
