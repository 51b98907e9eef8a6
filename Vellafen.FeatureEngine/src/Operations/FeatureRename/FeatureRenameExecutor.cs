/*
 * Renames one named item in an open SolidWorks document, which can be a feature, an assembly
 * component, a configuration or a body, by setting the object's name property and then reading it
 * back. ExecuteCore picks a target kind from the spec's entity type. For an assembly given a
 * componentPath, it first switches to that component's own model document. Each kind has a Rename
 * method, which finds the object or returns a not-found error with near-match suggestions, and an
 * Apply method, which assigns, verifies and builds the shared success result. The auto path tries
 * the finders in a fixed order and applies the first hit, and the rebuild hook is overridden to
 * skip rebuilding.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Operations.FeatureRename;

/// <summary>
/// Renames a feature, component, configuration, or body in the active SolidWorks document.
///
/// Overloads:
///   feature       — walk the feature tree; rename the matched Feature object via IFeature::Name.
///   component     — assembly document only; walk components via IAssemblyDoc::GetComponents(false);
///                   rename via IComponent2::Name2 (instance name, e.g. "Part-1").
///   configuration — look up via IModelDoc2::GetConfigurationByName(); rename via IConfiguration::Name.
///   body          — walk solid/sheet/wire bodies via IPartDoc::GetBodies2; rename via IBody2::Name.
///   auto          — try feature → configuration → body (and component for assemblies) in order.
///
/// After rename, the landed name is read back to verify that SolidWorks accepted it.
/// Equations and drawings that reference the OLD name by string are not updated; warnings are surfaced.
/// </summary>
public sealed class FeatureRenameExecutor : FeatureOperatorBase<FeatureRenameSpec>
{
    /// Internal entity-kind discriminator.
    private enum RenameTargetKind { Auto, Feature, Component, Configuration, Body }

    /// <summary>
    /// Rejects a document type that cannot hold the requested kind. componentPath is not resolved
    /// here; only its presence is used, to let body renames through in an assembly.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, FeatureRenameSpec spec)
    {
        // With no document there is nothing to check, so the method passes at once and the
        // document-type rules below apply only to a live document.
        if (doc is null) return PreconditionResult.Ok();

        // Rename works on Part and Assembly documents only.
        bool isPart = DocumentContext.IsPart(doc);
        bool isAsm  = DocumentContext.IsAssembly(doc);
        // Any other document type, such as a drawing, is rejected for every entity kind, auto
        // included.
        if (!isPart && !isAsm)
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("rename"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");

        var kind = ParseEntityKind(spec.EntityType);
        // Bodies are searched only in part documents, so an assembly is allowed only when
        // componentPath points ExecuteCore at a component's document; auto is not restricted here.
        if (kind == RenameTargetKind.Body && !isPart && string.IsNullOrWhiteSpace(spec.ComponentPath))
            return PreconditionResult.Fail(
                "Renaming a body requires a Part document or a componentPath in an Assembly.",
                "Open the part document, or pass componentPath to target a component part.");
        // Component instances are only looked up in assemblies; feature and configuration kinds
        // get no extra check.
        if (kind == RenameTargetKind.Component && !isAsm)
            return PreconditionResult.Fail(
                "Renaming a component requires an Assembly document.",
                "Open an Assembly (.sldasm) and try again.");

        // Component-path resolution is deferred to ExecuteCore.
        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Public accessor for precondition checks without a live document — used when the spec needs
    /// pre-validation before the target document is resolved.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(FeatureRenameSpec spec) => CheckPreconditions(null, spec);

    /// <summary>
    /// Returning null means the spec is valid; the error for FeatureName names the input field as
    /// currentName.
    /// </summary>
    protected override IOperationResult? ValidateSpec(FeatureRenameSpec spec)
    {
        // Whitespace-only names count as empty, so "  " is rejected just like null.
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
            return OperationResult.ValidationFailed(FeatureEngineErrors.MustBeNonEmpty("currentName"));
        if (string.IsNullOrWhiteSpace(spec.NewName))
            return OperationResult.ValidationFailed(FeatureEngineErrors.MustBeNonEmpty("newName"));
        return null;
    }

    /// <summary>
    /// A rename adds or removes no geometry, so the current result is passed through without
    /// rebuilding or comparing against the error and dependency baselines.
    /// </summary>
    protected override IOperationResult RebuildAndCheckErrors(
        IModelDoc2 doc,
        IOperationResult current,
        IReadOnlyList<RebuildDiagnostic> errorBaseline,
        DangledDependentBaseline dependencyBaseline)
        => current; // rename is metadata-only — no rebuild needed

    /// <summary>
    /// componentPath changes the target document only when the open document is an assembly; in a
    /// part it is ignored and the top-level dispatch below runs.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, FeatureRenameSpec spec)
    {
        var kind = ParseEntityKind(spec.EntityType);

        // Component-scoped rename: resolve the component document for non-component rename targets
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) && DocumentContext.IsAssembly(doc))
        {
            // Component itself lives in the assembly — only Component resolves at this level
            if (kind == RenameTargetKind.Component)
                return RenameComponent(doc, spec.FeatureName, spec.NewName);

            // Resolves componentPath to the component and its model document; any resolve error is
            // returned as is and nothing is renamed.
            var (component, compDoc, resolveError) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath!);
            if (resolveError is not null) return resolveError;

            // Feature, configuration, body and auto renames run against the component's document;
            // only the feature path receives the component, so its messages can name it.
            return kind switch
            {
                RenameTargetKind.Feature       => RenameFeature(compDoc!, spec.FeatureName, spec.NewName, component),
                RenameTargetKind.Configuration => RenameConfiguration(compDoc!, spec.FeatureName, spec.NewName),
                RenameTargetKind.Body          => RenameBody(compDoc!, spec.FeatureName, spec.NewName),
                _                              => AutoRename(compDoc!, spec)
            };
        }

        // Top-level dispatch; the feature path gets no component, so its messages carry no
        // component context.
        return kind switch
        {
            RenameTargetKind.Feature       => RenameFeature(doc, spec.FeatureName, spec.NewName, null!),
            RenameTargetKind.Component     => RenameComponent(doc, spec.FeatureName, spec.NewName),
            RenameTargetKind.Configuration => RenameConfiguration(doc, spec.FeatureName, spec.NewName),
            RenameTargetKind.Body          => RenameBody(doc, spec.FeatureName, spec.NewName),
            _                              => AutoRename(doc, spec)
        };
    }

    // ----- auto -----

    private static IOperationResult AutoRename(IModelDoc2 doc, FeatureRenameSpec spec)
    {
        // 1. Feature first (most common case)
        var feat = TryFindFeature(doc, spec.FeatureName, out var allNames);
        // The first kind that matches wins: a name shared by a feature and a configuration renames
        // the feature, and the later kinds are not searched.
        if (feat is not null)
            return ApplyFeatureRename(feat, spec.FeatureName, spec.NewName, allNames, null!);

        // 2. Configuration
        var cfg = TryFindConfiguration(doc, spec.FeatureName);
        // Configurations are looked up in parts and assemblies alike, before bodies and
        // components.
        if (cfg is not null)
            return ApplyConfigurationRename(doc, cfg, spec.FeatureName, spec.NewName);

        // 3. Body (Part doc only)
        if (DocumentContext.IsPart(doc))
        {
            // Reached only for a part; TryFindBody itself also returns null for any non-part
            // document.
            var body = TryFindBody(doc, spec.FeatureName, out var bodyNames);
            if (body is not null)
                return ApplyBodyRename(body, spec.FeatureName, spec.NewName);
        }

        // 4. Component (assembly doc only)
        if (DocumentContext.IsAssembly(doc))
        {
            // Reached only for an assembly; either the full instance path or its last segment
            // counts as a match.
            var comp = TryFindComponent(doc, spec.FeatureName, out var compNames);
            if (comp is not null)
                return ApplyComponentRename(comp, spec.FeatureName, spec.NewName);
        }

        // Nothing matched — build a helpful error
        var searched = new List<string> { "feature" };
        // Feature and configuration are always listed, then body or component is added by document
        // type; a part yields "feature, configuration, body".
        searched.Add("configuration");
        if (DocumentContext.IsPart(doc)) searched.Add("body");
        if (DocumentContext.IsAssembly(doc)) searched.Add("component");
        var searchList = string.Join(", ", searched);

        // The suggestion is built from the feature-tree names gathered in step 1 and is empty when
        // none is close.
        var suggestion = BuildSuggestion(spec.FeatureName, allNames);
        return OperationResult.Error(
            $"No renamable item named '{spec.FeatureName}' was found (tried: {searchList}). " +
            suggestion +
            "Call list_features(), list_configurations(), or list_components() to confirm the exact name, " +
            "or pass entityType to target a specific object kind.");
    }

    // ----- feature rename path -----

    private static IOperationResult RenameFeature(IModelDoc2 doc, string currentName, string newName, IComponent2? component)
    {
        // Walks the tree of doc, which is the component's document when a component is passed,
        // collecting every name for suggestions and the duplicate check.
        var (feat, allNames) = WalkFeatureTree(doc, currentName);
        if (feat is null)
        {
            // Naming the component shows that the miss happened inside that component's document,
            // not the top-level one.
            var context = component is not null ? $" in component '{component.Name2}'" : "";
            return OperationResult.Error(
                $"Feature '{currentName}' not found{context}. {BuildSuggestion(currentName, allNames)}" +
                "Call list_features() to confirm the exact feature name.");
        }

        // allNames is passed on so the duplicate check sees the whole tree.
        return ApplyFeatureRename(feat, currentName, newName, allNames, component);
    }

    /// <summary>
    /// A duplicate never blocks the rename: a case-insensitive match of newName in the pre-rename
    /// snapshot only adds a warning, and a case-only change such as "Boss" to "BOSS" is not flagged
    /// even though the feature's own name is in the list.
    /// </summary>
    private static IOperationResult ApplyFeatureRename(IFeature feat, string currentName, string newName,
        List<string> allNames, IComponent2? component)
    {
        // Duplicate check
        bool duplicateExists = allNames.Any(n =>
            string.Equals(n, newName, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(newName, currentName, StringComparison.OrdinalIgnoreCase));

        // Read before assignment for the success message and receipt; falls back to currentName
        // when the read gives null.
        var featureTypeBefore = feat.Name ?? currentName;

        try
        {
            // An exception from the setter becomes an error result instead of propagating.
            feat.Name = newName;
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"Failed to rename feature '{currentName}' to '{newName}': {ex.Message}");
        }

        // Verify the rename was accepted (SolidWorks silently ignores invalid names)
        var landedName = feat.Name ?? "";
        // Compared case-insensitively, so a landed name that differs only in letter case still
        // counts as accepted.
        if (!string.Equals(landedName, newName, StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult.Error(
                $"SolidWorks did not accept the name '{newName}' (current name is still '{landedName}'). " +
                "The name may contain characters that SolidWorks rejects in this context.");
        }

        // This warning is always included; the duplicate warning is appended only when one was
        // found.
        var warnings = new List<string>
        {
            "Note: equations or drawing annotations that reference the OLD name by string are NOT automatically updated."
        };
        if (duplicateExists)
        {
            warnings.Add($"Another feature named '{newName}' already exists in the tree — " +
                         "duplicate names can cause confusion.");
        }

        var contextMsg = component is not null ? $" in {component.Name2}" : "";

        // Reports newName as the assigned name, not the landed name read back.
        return SuccessResult(newName, "feature", featureTypeBefore, contextMsg, warnings);
    }

    // ----- component rename path -----

    private static IOperationResult RenameComponent(IModelDoc2 doc, string currentName, string newName)
    {
        // allNames comes back empty for non-assembly documents, which yields no suggestion.
        var comp = TryFindComponent(doc, currentName, out var allNames);
        if (comp is null)
        {
            return OperationResult.Error(
                $"Component '{currentName}' not found. {BuildSuggestion(currentName, allNames)}" +
                "Call list_components() to confirm the exact component instance name.");
        }

        return ApplyComponentRename(comp, currentName, newName);
    }

    private static IOperationResult ApplyComponentRename(IComponent2 comp, string currentName, string newName)
    {
        // Read before assignment, so the message shows the full instance name, which may be a path
        // such as "Sub-1/Part-1".
        var oldFullName = comp.Name2 ?? currentName;
        try
        {
            comp.Name2 = newName;
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"Failed to rename component '{currentName}' to '{newName}': {ex.Message}");
        }

        // Verify: SW may silently refuse if name contains illegal chars
        var landedName = comp.Name2 ?? "";
        // Looser than the other kinds' checks: the landed name may be a full path or carry an
        // instance suffix, so newName "Bracket" accepts a landed "Sub-1/Bracket-1".
        if (!ComponentNameMatches(landedName, newName))
        {
            return OperationResult.Error(
                $"SolidWorks did not accept the component name '{newName}' (current name is '{landedName}').");
        }

        var warnings = new List<string>
        {
            "Component instance renamed via IComponent2.Name2. Mates and references keep their links; " +
            "equations or drawings that reference the OLD name by string are NOT automatically updated."
        };

        // Unlike the other kinds, the landed name is reported as both assigned and expected, since
        // it may differ from newName.
        return SuccessResult(landedName, "component", oldFullName, "", warnings, expectedName: landedName);
    }

    // ----- configuration rename path -----

    private static IOperationResult RenameConfiguration(IModelDoc2 doc, string currentName, string newName)
    {
        // A null lookup, including one that threw, falls into the not-found branch.
        var cfg = TryFindConfiguration(doc, currentName);
        if (cfg is null)
        {
            // Configuration names are listed only on a miss, to build the suggestion.
            var allCfgs = ListConfigurationNames(doc);
            return OperationResult.Error(
                $"Configuration '{currentName}' not found. {BuildSuggestion(currentName, allCfgs)}" +
                "Call list_configurations() to confirm the exact configuration name.");
        }

        return ApplyConfigurationRename(doc, cfg, currentName, newName);
    }

    private static IOperationResult ApplyConfigurationRename(IModelDoc2 doc, IConfiguration config,
        string currentName, string newName)
    {
        var oldCfgName = config.Name ?? currentName;
        // Must be computed before the rename, because afterwards the old name would no longer
        // match. A missing manager or active configuration compares as not active.
        bool wasActive = string.Equals(
            doc.ConfigurationManager?.ActiveConfiguration?.Name ?? "",
            oldCfgName,
            StringComparison.OrdinalIgnoreCase);

        try
        {
            config.Name = newName;
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"Failed to rename configuration '{currentName}' to '{newName}': {ex.Message}");
        }

        var landedCfgName = config.Name ?? "";
        // Case-insensitive, as for features.
        if (!string.Equals(landedCfgName, newName, StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult.Error(
                $"SolidWorks did not accept the configuration name '{newName}' (current name is '{landedCfgName}').");
        }

        var extraWarnings = new List<string>
        {
            "Configuration renamed via IConfiguration.Name. " +
            "References that use the OLD name by string are NOT automatically updated."
        };
        // Only informs the caller that the active configuration's name changed; nothing activates
        // or switches configurations.
        if (wasActive)
            extraWarnings.Add($"The active configuration is now '{landedCfgName}'.");

        // Reports the landed name, so any letter-case change SolidWorks made is what the caller
        // sees.
        return SuccessResult(landedCfgName, "configuration", oldCfgName, "", extraWarnings);
    }

    // ----- body rename path -----

    private static IOperationResult RenameBody(IModelDoc2 doc, string currentName, string newName)
    {
        // A non-part document returns null with no names, which falls into the not-found error.
        var body = TryFindBody(doc, currentName, out var allNames);
        if (body is null)
        {
            return OperationResult.Error(
                $"Body '{currentName}' not found. {BuildSuggestion(currentName, allNames)}" +
                "Bodies appear in the feature tree under Solid Bodies / Cut list / Surface Bodies.");
        }

        return ApplyBodyRename(body, currentName, newName);
    }

    private static IOperationResult ApplyBodyRename(IBody2 body, string currentName, string newName)
    {
        var oldBodyName = body.Name ?? currentName;
        try
        {
            body.Name = newName;
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"Failed to rename body '{currentName}' to '{newName}': {ex.Message}");
        }

        var landedBodyName = body.Name ?? "";
        // Same case-insensitive readback as features and configurations; a mismatch is reported
        // with whatever name actually landed.
        if (!string.Equals(landedBodyName, newName, StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult.Error(
                $"SolidWorks did not accept the body name '{newName}' (current name is '{landedBodyName}').");
        }

        // Reports newName, like the feature path.
        return SuccessResult(newName, "body", oldBodyName, "", new[]
        {
            "Body renamed via IBody2.Name. Face/edge entity names and downstream references are NOT automatically updated."
        });
    }

    // ----- shared helpers -----

    private static OperationResult SuccessResult(string assignedName, string entityKind, string oldName,
        string contextMsg, IEnumerable<string> warnings, string? expectedName = null)
    {
        // For components assignedName is the landed name, possibly a full path, so the message and
        // FeatureName show that form.
        var displayName = assignedName;
        // Unknown kind strings fall back to "Item"; every caller here passes one of the four
        // listed.
        var kindLabel = entityKind switch
        {
            "feature"       => "Feature",
            "component"     => "Component",
            "configuration" => "Configuration",
            "body"          => "Body",
            _               => "Item"
        };
        // FeatureCountDelta is zero because a rename neither adds nor removes features. The
        // receipt holds a single readback entry in which expectedName falls back to assignedName,
        // and Details records the kind and previous name.
        return new OperationResult
        {
            Success         = true,
            FeatureName     = displayName,
            FeatureCountDelta = 0,
            UserFacingMessage = $"{kindLabel} **{oldName}**{contextMsg} renamed to **{displayName}**.",
            Warnings        = warnings.ToArray(),
            MutationReceipt = ValueReadbackEvidence.Receipt(
                "rename",
                "name",
                new[]
                {
                    new ValueReadback(
                        oldName,
                        oldName,
                        assignedName,
                        expectedName ?? assignedName,
                        true)
                }),
            Details         = new Dictionary<string, object?>
            {
                ["renamedEntityKind"] = entityKind,
                ["previousName"]      = oldName
            }
        };
    }

    /// <summary>
    /// Case-insensitive; "config" is accepted as an alias, and blank or unrecognised values such as
    /// "sketch" fall back to Auto rather than failing.
    /// </summary>
    private static RenameTargetKind ParseEntityKind(string? entityType)
    {
        if (string.IsNullOrWhiteSpace(entityType) || entityType.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return RenameTargetKind.Auto;
        if (entityType.Equals("feature", StringComparison.OrdinalIgnoreCase))
            return RenameTargetKind.Feature;
        if (entityType.Equals("component", StringComparison.OrdinalIgnoreCase))
            return RenameTargetKind.Component;
        if (entityType.Equals("configuration", StringComparison.OrdinalIgnoreCase)
            || entityType.Equals("config", StringComparison.OrdinalIgnoreCase))
            return RenameTargetKind.Configuration;
        if (entityType.Equals("body", StringComparison.OrdinalIgnoreCase))
            return RenameTargetKind.Body;
        return RenameTargetKind.Auto;
    }

    /// <summary>
    /// Out-parameter wrapper over WalkFeatureTree for the auto path.
    /// </summary>
    private static IFeature? TryFindFeature(IModelDoc2 doc, string name, out List<string> allNames)
    {
        var (feat, names) = WalkFeatureTree(doc, name);
        allNames = names;
        return feat;
    }

    /// <summary>
    /// Keeps walking after a match to finish collecting names, and keeps the first case-insensitive
    /// match. If enumeration throws midway, the names gathered so far and any match already found
    /// are returned.
    /// </summary>
    private static (IFeature? feat, List<string> allNames) WalkFeatureTree(IModelDoc2 doc, string name)
    {
        var allNames = new List<string>();
        IFeature? found = null;
        try
        {
            // The as casts turn a null or non-feature return into null, which ends the loop.
            IFeature? feat = doc.FirstFeature() as IFeature;
            while (feat is not null)
            {
                var fname = feat.Name ?? "";
                allNames.Add(fname);
                if (found is null && string.Equals(fname, name, StringComparison.OrdinalIgnoreCase))
                    found = feat;
                feat = feat.GetNextFeature() as IFeature;
            }
        }
        catch { /* COM enumeration may fail in odd states */ }
        return (found, allNames);
    }

    /// <summary>
    /// Any exception from the lookup is treated as not found.
    /// </summary>
    private static IConfiguration? TryFindConfiguration(IModelDoc2 doc, string name)
    {
        try
        {
            return doc.GetConfigurationByName(name) as IConfiguration;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns an empty list when the call throws or returns anything other than a string array.
    /// </summary>
    private static List<string> ListConfigurationNames(IModelDoc2 doc)
    {
        var names = new List<string>();
        try
        {
            if (doc.GetConfigurationNames() is string[] arr)
                names.AddRange(arr);
        }
        catch { }
        return names;
    }

    /// <summary>
    /// Only IPartDoc documents are searched; for any other document this returns null with an empty
    /// name list.
    /// </summary>
    private static IBody2? TryFindBody(IModelDoc2 doc, string name, out List<string> allNames)
    {
        allNames = new List<string>();
        if (doc is not IPartDoc partDoc) return null;

        IBody2? found = null;
        // 0 = swSolidBody, 1 = swSheetBody, 2 = swWireBody
        foreach (int btype in new[] { 0, 1, 2 })
        {
            // A failed call for one body type skips just that type; the other types are still
            // searched.
            object? bodiesObj;
            try
            {
                bodiesObj = partDoc.GetBodies2(btype, false);
            }
            catch { continue; }

            // A result that is not an object array is skipped for this type.
            if (bodiesObj is not object[] arr) continue;
            foreach (var b in arr)
            {
                if (b is not IBody2 body) continue;
                string bname;
                // A body whose name cannot be read is left out of both the match and the
                // suggestions.
                try { bname = body.Name ?? ""; } catch { continue; }
                allNames.Add(bname);
                // The first match in the order solid, sheet, wire is kept; later bodies only add
                // names.
                if (found is null && string.Equals(bname, name, StringComparison.OrdinalIgnoreCase))
                    found = body;
            }
        }
        return found;
    }

    /// <summary>
    /// Searches the assembly's component list; a failed call or a non-array result gives null with
    /// an empty name list.
    /// </summary>
    private static IComponent2? TryFindComponent(IModelDoc2 doc, string name, out List<string> allNames)
    {
        allNames = new List<string>();
        if (doc is not IAssemblyDoc asmDoc) return null;

        object? compObj;
        try
        {
            compObj = asmDoc.GetComponents(false);
        }
        catch { return null; }

        if (compObj is not object[] arr) return null;

        IComponent2? found = null;
        foreach (var c in arr)
        {
            if (c is not IComponent2 comp) continue;
            // Every name is collected, even after a match, so suggestions cover the full set.
            var fullName = comp.Name2 ?? "";
            allNames.Add(fullName);
            // The first match in list order wins, so two components whose paths both end in
            // "Part-1" under different parents resolve to the earlier one.
            if (found is not null) continue;

            // Match by full name ("Sub-1/Part-1") or by the last path segment ("Part-1")
            if (string.Equals(fullName, name, StringComparison.OrdinalIgnoreCase))
            { found = comp; continue; }

            // Takes the text after the last '/', so "Sub-1/Part-1" gives "Part-1"; a name without
            // '/' is used whole.
            int at = fullName.LastIndexOf('/');
            var pathOnly = at >= 0 ? fullName[(at + 1)..] : fullName;
            if (string.Equals(pathOnly, name, StringComparison.OrdinalIgnoreCase))
                found = comp;
        }
        return found;
    }

    /// <summary>Returns true when the component's actual name matches the expected short name.</summary>
    private static bool ComponentNameMatches(string fullName, string shortName)
    {
        // A blank landed name never matches.
        if (string.IsNullOrWhiteSpace(fullName)) return false;
        if (fullName.Equals(shortName, StringComparison.OrdinalIgnoreCase)) return true;
        int at = fullName.LastIndexOf('/');
        var pathPart = at >= 0 ? fullName[(at + 1)..] : fullName;
        if (pathPart.Equals(shortName, StringComparison.OrdinalIgnoreCase)) return true;
        // Instance name may carry an instance-number suffix (e.g., "Part-1" matches "Part")
        int dash = pathPart.LastIndexOf('-');
        // dash > 0 needs at least one character before the dash, so "Part-1" matches "Part" but
        // "-1" alone matches nothing.
        if (dash > 0 && pathPart[..dash].Equals(shortName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Build an "Did you mean: …?" suggestion from a list of known names.</summary>
    private static string BuildSuggestion(string sought, List<string> allNames)
    {
        // Matches by substring in either direction, ignoring case: sought "Boss" finds
        // "Boss-Extrude1", and sought "Boss-Extrude1-old" also finds "Boss-Extrude1".
        var close = new List<string>();
        foreach (var n in allNames)
        {
            if (n.Contains(sought, StringComparison.OrdinalIgnoreCase) ||
                sought.Contains(n, StringComparison.OrdinalIgnoreCase))
                close.Add(n);
        }
        // Each non-empty result ends with a space, so callers append the next sentence directly.
        if (close.Count == 0) return "";
        if (close.Count == 1) return $"Did you mean '{close[0]}'? ";
        // Two hits "Cut1" and "Cut2" give "Did you mean one of: 'Cut1', 'Cut2'? ".
        return $"Did you mean one of: {string.Join(", ", close.ConvertAll(c => $"'{c}'"))}? ";
    }
}
