/*
 * Finds one component of an assembly from an instance name and gets the part or assembly document
 * behind it. Resolve and ResolveComponent go through MatchComponent, which calls Match. Match
 * collects the components and their names and hands the names to Select. Select picks an index by
 * document identity first, then by exact name, then by leaf name. MatchComponent turns each
 * failure into an operation result with a retry hint. ResolveDocument prefers the component's live
 * document and otherwise opens the referenced file through OpenDocument, which restores the front
 * document afterwards.
 */
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

public static class AssemblyComponentResolver
{
    /// <summary>
    /// Match reads a selection whose Index equals this value as a failure and copies its failure
    /// details instead.
    /// </summary>
    public const int NoIndex = -1;

    /// <summary>
    /// Limits how many names a not-found result lists. The message in MatchComponent says "first
    /// 6", so the two must change together.
    /// </summary>
    private const int AvailableNamesReported = 6;
    /// <summary>
    /// Works in two stages: the component match must succeed before its document is loaded. A
    /// failed load gives an error whose wording depends on whether the component reports a file
    /// path.
    /// </summary>
    public static (IComponent2? Component, IModelDoc2? Document, IOperationResult? Error) Resolve(IModelDoc2 assemblyDoc, string componentPath)
    {
        var (component, error) = MatchComponent(assemblyDoc, componentPath);
        if (error is not null) {
            return (null, null, error);
        }

        // The null-forgiving operator holds because MatchComponent returns a null error only
        // together with a non-null component.
        var doc = ResolveDocument(component!);
        if (doc is not null) {
            return (component, doc, null);
        }

        // The component exists but its document failed to load — a suppressed component with no generated geometry, an
        // unsaved lightweight reference, or a model that fails to open. Report what we know: the reference.
        var referencedPath = TryGetReferencedPath(component!);
        return (null, null, OperationResult.Error(
            $"Could not load the part document for component '{componentPath}'. " +
            (string.IsNullOrWhiteSpace(referencedPath)
                ? "The component has no resolvable file path (it may be suppressed)."
                : $"Tried to open '{referencedPath}' silently but it failed. The file may be missing, locked, or " +
                  "in an incompatible format.") +
            " Open the component part directly in SolidWorks and retry."));
    }

    public static (IComponent2? Component, IOperationResult? Error) ResolveComponent(IModelDoc2 assemblyDoc, string componentPath)
    {
        return MatchComponent(assemblyDoc, componentPath);
    }

    /// <summary>
    /// "A-1/B-1/C-1" gives "A-1/B-1". A name with no slash gives null, and so does one whose only
    /// slash is at position 0.
    /// </summary>
    public static string? OwningSubAssembly(string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName)) {
            return null;
        }

        var separator = instanceName.LastIndexOf('/');
        return separator > 0 ? instanceName[..separator] : null;
    }

    /// <summary>
    /// "SubAsm-1/Shaft-1" gives "Shaft-1". A trailing slash gives an empty string.
    /// </summary>
    public static string LeafInstanceName(string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName)) {
            return string.Empty;
        }

        var separator = instanceName.LastIndexOf('/');
        return separator < 0 ? instanceName : instanceName[(separator + 1)..];
    }

    public static bool MatchesInstanceName(string candidateInstanceName, string query)
    {
        if (string.IsNullOrWhiteSpace(candidateInstanceName) || string.IsNullOrWhiteSpace(query)) {
            return false;
        }

        if (string.Equals(candidateInstanceName, query, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        // A query that contains a slash matches only the full name. A bare query also matches the
        // leaf at any depth, so "Shaft-1" matches "SubAsm-1/Shaft-1".
        return query.IndexOf('/') < 0 && string.Equals(LeafInstanceName(candidateInstanceName), query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pure selection policy over already-gathered component names — no SolidWorks API. <c>pidOf</c> reports the preferred
    /// document identity (swComponentPID) per index for assemblies whose instance names legitimately repeat.
    /// </summary>
    public static ComponentSelection Select(
        IReadOnlyList<string> instanceNames, Func<int, string>? pidOf, string? componentPid, string? componentPath)
    {
        // An empty list is reported before any pid or path check runs.
        if (instanceNames.Count == 0) {
            return ComponentSelection.NoComponents;
        }

        // The pid lookup runs only when both a pid and a reader are given. The first index whose
        // pid matches wins.
        if (!string.IsNullOrWhiteSpace(componentPid) && pidOf is not null) {
            for (var i = 0; i < instanceNames.Count; i++) {
                if (string.Equals(pidOf(i), componentPid, StringComparison.OrdinalIgnoreCase)) {
                    return ComponentSelection.Found(i);
                }
            }
        }

        // With no path and no pid hit, the result is not-found with sample names.
        if (string.IsNullOrWhiteSpace(componentPath)) {
            return ComponentSelection.NotFound(FirstNames(instanceNames));
        }

        // An exact full-name match wins before leaf matching. With ["Shaft-1", "Sub-1/Shaft-1"]
        // and the query "Shaft-1", index 0 is returned and the result is not ambiguous.
        for (var i = 0; i < instanceNames.Count; i++) {
            if (string.Equals(instanceNames[i], componentPath, StringComparison.OrdinalIgnoreCase)) {
                return ComponentSelection.Found(i);
            }
        }

        // Every leaf match is collected. One match returns its index; several return all the
        // matching names as ambiguous.
        var matchedIndex = -1;
        var suffixMatches = new List<string>();
        for (var i = 0; i < instanceNames.Count; i++) {
            if (!MatchesInstanceName(instanceNames[i], componentPath)) {
                continue;
            }

            if (matchedIndex == -1) {
                matchedIndex = i;
            }

            suffixMatches.Add(instanceNames[i]);
        }

        if (suffixMatches.Count == 1) {
            return ComponentSelection.Found(matchedIndex);
        }

        if (suffixMatches.Count > 1) {
            return ComponentSelection.Ambiguous(suffixMatches);
        }

        return ComponentSelection.NotFound(FirstNames(instanceNames));
    }

    /// <summary>
    /// Enumerate the assembly's components and match them against the given pid (preferred) and then instance path
    /// (fallback), mapping "no assembly", "no components", "ambiguous leaf", and "not found" into typed failures
    /// rather than SolidWorks error codes.
    /// </summary>
    public static ComponentMatch Match(
        IModelDoc2 assemblyDoc,
        string? componentPid,
        string? componentPath,
        Func<IComponent2, string>? pidReader = null,
        bool recursive = true)
    {
        if (assemblyDoc is not IAssemblyDoc asmDoc) {
            return ComponentMatch.NoAssembly;
        }

        // GetComponents takes a top-level-only flag, so recursive=true passes false and enumerates
        // components at every nesting level.
        if (asmDoc.GetComponents(!recursive) is not object[] comps || comps.Length == 0) {
            return ComponentMatch.NoComponents;
        }

        var components = new List<IComponent2>(comps.Length);
        var names = new List<string>(comps.Length);
        // Entries that are not IComponent2 are skipped from both lists together. This keeps
        // names[i] and components[i] aligned, so an index from Select maps straight back to a
        // component.
        foreach (var c in comps) {
            if (c is not IComponent2 comp) {
                continue;
            }

            components.Add(comp);
            names.Add(InstanceName(comp));
        }

        var pick = Select(names, pidReader is null ? null : index => pidReader(components[index]), componentPid, componentPath);
        if (pick.Index != NoIndex) {
            return ComponentMatch.Found(components[pick.Index]);
        }

        return new ComponentMatch(null, pick.Failure, pick.AmbiguousInstances, pick.AvailableInstances);
    }

    /// <summary>
    /// A null or throwing Name2 becomes an empty string. MatchesInstanceName never matches an empty
    /// string, and FirstNames shows it as "?".
    /// </summary>
    private static string InstanceName(IComponent2 component)
    {
        try {
            return component.Name2 ?? "";
        } catch {
            return "";
        }
    }

    private static List<string> FirstNames(IReadOnlyList<string> instanceNames)
    {
        var names = new List<string>();
        foreach (var name in instanceNames) {
            names.Add(name.Length > 0 ? name : "?");
            if (names.Count >= AvailableNamesReported) {
                break;
            }
        }

        return names;
    }

    /// <summary>
    /// The pid is null here, so only instance-path matching applies.
    /// </summary>
    private static (IComponent2? Component, IOperationResult? Error) MatchComponent(IModelDoc2 assemblyDoc, string componentPath)
    {
        var match = Match(assemblyDoc, componentPid: null, componentPath);
        if (match.Component is not null) {
            return (match.Component, null);
        }

        switch (match.Failure) {
            case ComponentMatchFailure.NoAssembly:
                return (null, OperationResult.Error("Active document does not expose IAssemblyDoc. Cannot resolve component."));
            case ComponentMatchFailure.NoComponents:
                return (null, OperationResult.PreconditionFailed(
                    "Assembly has no components.",
                    "Verify the assembly contains components and try again."));
        }

        if (match.Failure == ComponentMatchFailure.Ambiguous) {
            var dupes = string.Join(", ", match.AmbiguousInstances);
            return (null, OperationResult.PreconditionFailed(
                $"Component name '{componentPath}' is ambiguous — {match.AmbiguousInstances.Count} instances share " +
                $"that leaf name: {dupes}.",
                "Pass the full instance path (e.g. componentPath='SubAsm-1/Shaft-1') to identify exactly which one."));
        }

        // NotFound, and any other failure not handled above, ends up in this message.
        var available = string.Join(", ", match.AvailableInstances);
        return (null, OperationResult.PreconditionFailed(
            $"Component '{componentPath}' not found in the assembly. "
                + $"Available components (first 6): {available}.",
            "Call list_components() to get the exact component instance names, then retry with componentPath='<name>'."));
    }

    /// <summary>
    /// Returns null when there is no application context, the component has no path, or the open
    /// fails.
    /// </summary>
    public static IModelDoc2? ResolveDocument(IComponent2 component)
    {
        // Prefer the live GetModelDoc2() document: it preserves dirty child sketches/features.
        if (component.GetModelDoc2() is IModelDoc2 live) {
            return live;
        }

        var swApp = SwApplicationContext.Current;
        var path = TryGetReferencedPath(component);
        if (swApp is null || string.IsNullOrWhiteSpace(path)) {
            return null;
        }

        // Opening the file can let the component bind its live document. The method re-reads it
        // because the live one keeps unsaved child edits.
        var opened = OpenDocument(swApp, path);
        if (opened is null) {
            return null;
        }

        // Once the referenced file is loaded, re-pull the live document from the component before
        // falling back to the loaded one.
        return component.GetModelDoc2() as IModelDoc2 ?? opened;
    }

    /// <summary>
    /// Swallows API exceptions so callers only need to handle null, and a blank path counts as
    /// none.
    /// </summary>
    private static string? TryGetReferencedPath(IComponent2 component)
    {
        try {
            var path = component.GetPathName();
            if (!string.IsNullOrWhiteSpace(path)) {
                return path;
            }
        } catch {
        }

        return null;
    }

    public static IModelDoc2? OpenDocument(ISldWorks swApp, string path)
    {
        // Already loaded → reuse. OpenDoc6 does activate, which is why the front document is captured first and
        // restored on every path out.
        try {
            // An already-open document is returned before the front document is captured, so
            // nothing needs to be restored.
            if (swApp.GetOpenDocumentByName(path) is IModelDoc2 already) {
                return already;
            }
        } catch {
        }

        // Disposed in the finally block, so the previously active document comes back on every
        // exit path, including early returns.
        var frontDoc = FrontDocument.Keep(swApp);

        try {
            // The swOpenDocOptions_Silent flag suppresses the "missing reference / save changes" prompts.
            // File existence is re-checked here and the document type is resolved from the extension.
            if (!System.IO.File.Exists(path)) {
                return null;
            }

            // Files whose extension maps to no native document type are not opened.
            if (CadFileHandling.NativeDocumentType(path) is not { } type) {
                return null;
            }

            try {
                int errors = 0, warnings = 0;
                // The errors and warnings outputs are not inspected; success is judged only by
                // whether a model document comes back.
                var opened = swApp.OpenDoc6(path, (int)type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
                if (opened is IModelDoc2 loaded) {
                    // Only a successfully loaded document is registered for a checkpoint.
                    SwApplicationContext.RegisterJustInTimeCheckpoint(loaded);
                }

                return opened;
            } catch {
                return null;
            }
        } finally {
            frontDoc?.Dispose();
        }
    }
}
