using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Turns a caller's assembly edit intent into the set of part documents an
/// engine will exercise.
///
/// <para>Resolving here once, rather than in every tool, means every scoped call
/// with the same arguments reaches the same documents.</para>
/// </summary>
public static class AssemblyEditScopeResolver
{
    /// <summary>Safety ceiling on distinct part documents one call may edit. A runaway
    /// loop over an assembly with hundreds of instances must become a clear refusal,
    /// not minutes of document thrash.</summary>
    public const int MaxScopes = 200;

    /// <summary>
    /// Resolves the edit intent for a call.
    ///
    /// <para>Rules, and why each:</para>
    /// <list type="bullet">
    /// <item><description>A <b>part</b> document takes neither argument — there is
    /// exactly one document, and it is the single scope.</description></item>
    /// <item><description><paramref name="componentPath"/> + assembly → resolve that one
    /// instance ONLY. It never fans out to its siblings; a caller naming one component
    /// asked for one.</description></item>
    /// <item><description><paramref name="allComponents"/> + assembly → every
    /// <i>distinct, editable</i> part document, deduplicated by path. The deduplication
    /// is the whole point (an assembly with two "Part-1" instances is one scope, not
    /// two); "editable" excludes envelopes, suppressed components, and anything under a
    /// protected path (<see cref="ProtectedPathGuard"/>), because a blocked part aborting
    /// the other scopes would let one bad instance veto an otherwise valid task.</description></item>
    /// <item><description>Both set, either argument against a part, or assembly with
    /// NEITHER argument → a <b>precondition refusal</b>. Defaulting silently would let a
    /// host that omits the argument on an assembly have its write land somewhere it did
    /// not choose.</description></item>
    /// </list>
    /// </summary>
    public static AssemblyEditScopeSet Resolve(IModelDoc2 doc, string? componentPath, bool allComponents, string toolName)
    {
        var isAssembly = DocumentContext.IsAssembly(doc);
        var isPart = DocumentContext.IsPart(doc);

        if (!isAssembly && !isPart)
        {
            return Fail(OperationResult.PreconditionFailed(
                $"{toolName} requires an open Part or Assembly document.",
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again."));
        }

        // allComponents is meaningless on a part and must not be silently ignored on one:
        // a host that set it expects an answer.
        if (allComponents && !isAssembly)
        {
            return Fail(OperationResult.PreconditionFailed(
                $"{toolName} received allComponents=true but the active document is not an Assembly.",
                "Drop allComponents when editing a part directly."));
        }

        if (!string.IsNullOrWhiteSpace(componentPath))
        {
            if (allComponents)
            {
                return Fail(OperationResult.PreconditionFailed(
                    $"{toolName} received both componentPath='{componentPath}' and allComponents=true, which name two " +
                    "different sets of parts to edit.",
                    $"Send componentPath='{componentPath}' to edit only that instance, or allComponents=true to edit " +
                    "every distinct part in the assembly — not both."));
            }

            if (!isAssembly)
            {
                return Fail(OperationResult.PreconditionFailed(
                    $"{toolName} received componentPath but the active document is not an Assembly.",
                    "Open the part directly or remove componentPath."));
            }

            var (component, targetDoc, failure) = AssemblyComponentResolver.Resolve(doc, componentPath);
            if (failure is not null)
            {
                return Fail(failure);
            }

            if (component is not null)
            {
                var refusal = ProtectedPathGuard.RefusalForComponent(component);
                if (refusal is not null)
                {
                    return Fail(OperationResult.NeedsHumanAction(refusal,
                        "Ask an organisation administrator to approve the change, or work on a document outside the protected paths."));
                }
            }

            return new AssemblyEditScopeSet([Single(component!, targetDoc!)], [], null);
        }

        if (!isAssembly)
        {
            // A part with no scope argument is the whole part: there is exactly one
            // document and therefore nothing to enumerate. Keying it by its path keeps
            // it aligned with the component form, so the same part reached either way
            // is ONE document.
            var partScope = new AssemblyEditScope(
                DocumentKeyOf(doc),
                doc,
                Component: null,
                InstanceNames: Array.Empty<string>(),
                ReferencedConfigurations: Array.Empty<string>());
            return new AssemblyEditScopeSet([partScope], [], null);
        }

        if (!allComponents)
        {
            return Fail(OperationResult.PreconditionFailed(
                $"{toolName} needs a scope when the active document is an Assembly: pass componentPath for one " +
                "component, or allComponents=true to edit every distinct part in the assembly.",
                "Call list_components() to find the instance name, then retry."));
        }

        return ResolveEveryComponent(doc, toolName);
    }

    private static AssemblyEditScopeSet ResolveEveryComponent(IModelDoc2 doc, string toolName)
    {
        if (doc is not IAssemblyDoc assemblyDoc)
        {
            return Fail(OperationResult.Error(
                "Active document does not expose IAssemblyDoc. Cannot enumerate components.",
                0));
        }

        if (assemblyDoc.GetComponents(false) is not object[] raw || raw.Length == 0)
        {
            return Fail(OperationResult.PreconditionFailed(
                "Assembly has no components.",
                "Verify the assembly contains components and try again."));
        }

        // Keyed by upper-cased path, compared ordinally: an assembly referencing the same
        // file through two spellings of its case must still be one scope.
        var byDocument = new Dictionary<string, ScopeBuilder>(StringComparer.Ordinal);
        var keyOrder = new List<string>();
        var skipped = new List<string>();

        foreach (var candidate in raw)
        {
            if (candidate is not IComponent2 component)
            {
                continue;
            }

            var name = SafeName(component);

            // Suppressed components are explicitly excluded and reported as skipped.
            if (IsSuppressed(component))
            {
                skipped.Add($"{name} (suppressed)");
                continue;
            }

            if (IsEnvelope(component))
            {
                skipped.Add($"{name} (envelope)");
                continue;
            }

            var path = SafePath(component);
            if (path.Length == 0)
            {
                skipped.Add($"{name} (no resolvable document path)");
                continue;
            }

            // An assembly can legitimately contain non-part documents (.SLDASM
            // subassemblies, library features, imported bodies); those are skipped.
            if (!path.EndsWith(".sldprt", StringComparison.OrdinalIgnoreCase))
            {
                skipped.Add($"{name} (not a part document)");
                continue;
            }

            var refusal = ProtectedPathGuard.RefusalForPath(path, ProtectedPathStance.FailClosed);
            if (refusal is not null)
            {
                // Per-scope, NOT overall: one blocked document must not veto the rest.
                skipped.Add($"{name} — {refusal}");
                continue;
            }

            var key = path.ToUpperInvariant();
            if (byDocument.TryGetValue(key, out var existing))
            {
                existing.Add(name, SafeConfiguration(component));
                continue;
            }

            // Resolve the actual part document now, once, so later engines receive a
            // ready handle instead of each re-resolving (and re-loading) it.
            var partDoc = component.GetModelDoc2() as IModelDoc2
                          ?? AssemblyComponentResolver.ResolveDocument(component);
            if (partDoc is null)
            {
                skipped.Add($"{name} (part document could not be loaded)");
                continue;
            }

            var builder = new ScopeBuilder(key, partDoc, component);
            builder.Add(name, SafeConfiguration(component));
            byDocument[key] = builder;
            keyOrder.Add(key);

            if (keyOrder.Count > MaxScopes)
            {
                return Fail(OperationResult.PreconditionFailed(
                    $"{toolName} refuses to edit more than {MaxScopes} distinct part documents in one call " +
                    $"(this assembly has more).",
                    "Target specific components with componentPath instead."));
            }
        }

        if (keyOrder.Count == 0)
        {
            return Fail(OperationResult.PreconditionFailed(
                $"{toolName} found no editable part documents in this assembly." +
                (skipped.Count > 0 ? " Skipped: " + string.Join(", ", skipped) + "." : ""),
                "Check that the assembly's components are resolved and not suppressed."));
        }

        return new AssemblyEditScopeSet(
            keyOrder.Select(key => byDocument[key].Build()).ToList(),
            skipped,
            null);
    }

    private static AssemblyEditScope Single(IComponent2 component, IModelDoc2 partDoc)
    {
        var path = SafePath(component);
        return new AssemblyEditScope(
            path.Length > 0 ? path.ToUpperInvariant() : DocumentKeyOf(partDoc),
            partDoc,
            component,
            [SafeName(component)],
            new[] { SafeConfiguration(component) }.Where(c => c.Length > 0).ToList());
    }

    private static string DocumentKeyOf(IModelDoc2 doc)
    {
        try { return (doc.GetPathName() ?? "").ToUpperInvariant(); }
        catch { return ""; }
    }

    private static bool IsSuppressed(IComponent2 component)
    {
        try
        {
            // Any state other than suppressed is treated as editable.
            return component.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed;
        }
        catch { return false; }
    }

    private static bool IsEnvelope(IComponent2 component)
    {
        try { return component.IsEnvelope(); }
        catch { return false; }
    }

    private static string SafeName(IComponent2 component)
    {
        try { return component.Name2 ?? ""; }
        catch { return ""; }
    }

    private static string SafePath(IComponent2 component)
    {
        try { return component.GetPathName() ?? ""; }
        catch { return ""; }
    }

    private static string SafeConfiguration(IComponent2 component)
    {
        try { return component.ReferencedConfiguration ?? ""; }
        catch { return ""; }
    }

    private static AssemblyEditScopeSet Fail(IOperationResult failure) =>
        new([], [], failure);

    /// <summary>Accumulates instances and configurations for one document while
    /// preserving first-seen order, so both the error envelope and the chosen
    /// "primary" configuration are deterministic.</summary>
    private sealed class ScopeBuilder(string key, IModelDoc2 doc, IComponent2 component)
    {
        private readonly List<string> _instances = [];
        private readonly List<string> _configurations = [];

        public void Add(string instanceName, string configuration)
        {
            if (instanceName.Length > 0) _instances.Add(instanceName);

            if (configuration.Length > 0 &&
                !_configurations.Contains(configuration, StringComparer.OrdinalIgnoreCase))
            {
                _configurations.Add(configuration);
            }
        }

        public AssemblyEditScope Build() =>
            new(key, doc, component, _instances, _configurations);
    }
}
