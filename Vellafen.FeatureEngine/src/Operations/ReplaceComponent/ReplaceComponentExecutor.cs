using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ReplaceComponent;

/// <summary>
/// Execution engine for <c>replace_component</c>.
///
/// The operation binds through the invoking call's own live
/// <see cref="ISldWorks"/> (<see cref="SwApplicationContext.Current"/>). When no
/// call supplies one, the operation declines, naming the prerequisite, and
/// never claims a swap it did not drive.
///
/// Replaces a named top-level component with a different part or sub-assembly
/// file while keeping the assembly's mates consistent.
/// </summary>
public sealed class ReplaceComponentExecutor
    : FeatureOperatorBase<ReplaceComponentSpec>
{
    // swSelectType_e.swSelCOMPONENTS — the object type ISelectionMgr::GetSelectedObjectType3
    // reports for a selected component.
    private const int OneSelectedObject = 1;
    /// <summary>
    /// Compared with GetSelectedObjectType3 for the first selected entry; together with
    /// OneSelectedObject it requires a selection of exactly one component.
    /// </summary>
    private const int SelectedTypeComponent = (int)swSelectType_e.swSelCOMPONENTS;

    /// <summary>
    /// Runs against the active document before the spec is executed; each failure pairs a
    /// user-facing message with a resolution, except the no-document case which has none.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(
        IModelDoc2? doc, ReplaceComponentSpec spec)
    {
        if (doc is null)
        {
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");
        }

        if (!DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("replace_component") +
                " The active document is not an assembly.",
                "Open or activate an Assembly file (.sldasm), then retry.");
        }

        if (string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            return PreconditionResult.Fail(
                "replace_component requires a non-empty 'componentPath'.",
                "Call list_components() to get the component instance names, then pass componentPath='<name>'.");
        }

        if (string.IsNullOrWhiteSpace(spec.NewFilePath))
        {
            return PreconditionResult.Fail(
                "replace_component requires a non-empty 'newFilePath'.",
                "Provide newFilePath='C:\\\\parts\\\\bracket_v2.sldprt' or a bare filename resolved against the assembly directory.");
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Repeats the non-empty checks so a spec built without the normalizer is still refused before
    /// execution.
    /// </summary>
    protected override IOperationResult? ValidateSpec(ReplaceComponentSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("componentPath"));
        }

        if (string.IsNullOrWhiteSpace(spec.NewFilePath))
        {
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("newFilePath"));
        }

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ReplaceComponentSpec spec)
    {
        // Null when the invoking call supplies no live application.
        var swApp = SwApplicationContext.Current;

        // ReplaceComponents2 resolves the replacement against the documents
        // SolidWorks already has loaded. Without a connected SolidWorks
        // application the replacement cannot be loaded first, so decline
        // instead of reporting a swap that leaves the assembly untouched.
        if (swApp is null)
        {
            return OperationResult.PreconditionFailed(
                "replace_component: this call carries no SolidWorks " +
                "application context, so the replacement cannot be loaded before ReplaceComponents2 " +
                "resolves it against the open documents.",
                "Retry the operation from the task pane.");
        }

        // Resolve relative / assembly-folder-relative paths before we ask
        // SolidWorks for the file.
        string resolvedSourcePath;
        try
        {
            resolvedSourcePath = ResolveFilePath(doc, spec.NewFilePath);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"File path resolution failed: {ex.Message}", 0);
        }

        // Choose which file to hand ReplaceComponents2, or decline. A bare
        // filename names the copy SolidWorks already has open, and an absolute
        // path colliding with an open document of the same name is refused.
        // ChooseReplacement owns that policy.
        var bare = ReplaceComponentSwapPolicy.IsBareFileName(spec.NewFilePath);
        // Gathered before choosing the replacement so a bare name can bind to the open copy and an
        // absolute path colliding by file name can be refused.
        var openDocumentPaths = OpenDocumentPaths(swApp);
        var choice = ReplaceComponentSwapPolicy.ChooseReplacement(resolvedSourcePath, bare, openDocumentPaths);
        if (!choice.Check.IsMet)
        {
            return OperationResult.PreconditionFailed(choice.Check.UserFacingMessage, choice.Check.Resolution);
        }

        var targetPath = choice.Path;
        // Checked after the policy choice, because a bare name may have been redirected to an open
        // document's path rather than the resolved one.
        if (!File.Exists(targetPath))
        {
            return OperationResult.PreconditionFailed(
                $"Replacement file not found: '{targetPath}'. Verify the path and that the file is accessible from this machine.",
                "Provide a full absolute path (e.g. 'C:\\\\parts\\\\bracket_v2.sldprt') or a filename relative to the assembly directory. Use get_doc_meta to find the assembly's location.");
        }

        // Locate the component by unique name.
        var (component, resolveFailure) = AssemblyComponentResolver.ResolveComponent(doc, spec.ComponentPath);
        if (resolveFailure is not null)
        {
            return resolveFailure;
        }

        if (component is null)
        {
            return OperationResult.PreconditionFailed(
                $"Component '{spec.ComponentPath}' could not be resolved.",
                "Call list_components() to get the instance name, then retry with componentPath='<name>'.");
        }

        // Falls back to the requested name when SolidWorks reports none, so messages and the
        // receipt still name the instance.
        var resolvedName = component.Name2 ?? spec.ComponentPath;
        var originalFilePath = component.GetPathName() ?? "";
        // Refuses a replacement whose file name matches the component's current file, which the
        // contract lists as a precondition.
        var swap = ReplaceComponentSwapPolicy.CheckSwapIsPossible(resolvedName, originalFilePath, targetPath);
        if (!swap.IsMet)
        {
            return OperationResult.PreconditionFailed(swap.UserFacingMessage, swap.Resolution);
        }

        // Load the target into SolidWorks first, under the exact name
        // ReplaceComponents2 resolves by, so a colliding entry already in the
        // session is never the one that gets reused.
        var loadFailure = LoadReplacement(swApp, targetPath);
        if (loadFailure is not null)
        {
            return loadFailure;
        }

        // The cast holds because CheckPreconditions already required an assembly.
        var doc2 = (IAssemblyDoc)doc;

        // The swap is witnessed by what the assembly references afterwards
        // rather than by how SolidWorks reports it: ReplaceComponents2 can
        // return success even when the component was not replaced.
        var referencedBefore = ReferencedPaths(doc2);
        // Counts are taken before the swap so DescribeFailedSwap can compare them with the same
        // counts afterwards; a replacement already present is not mistaken for a landed swap.
        var instancesBefore = ReplaceComponentSwapPolicy.CountReferencing(referencedBefore, originalFilePath);
        var replacementReferencedBefore = ReplaceComponentSwapPolicy.CountReferencing(referencedBefore, targetPath);

        bool success;
        try
        {
            // ReplaceComponents2 acts on the active selection, so select the
            // component explicitly.
            doc.ClearSelection2(true);
            // Select4 with append=false replaces any selection, so only this component should be
            // selected.
            if (!component.Select4(false, null, false))
            {
                return OperationResult.SilentFailure(
                    $"Could not select component '{resolvedName}' for replacement. " +
                    "It may be suppressed, lightweight, or hidden — resolve/show it and retry.", 0);
            }

            // Confirm the selection holds exactly one component object, which
            // is this one; otherwise the call would report success and change
            // nothing.
            var selectionMiss = DescribeSelectionMiss(doc, resolvedName);
            if (selectionMiss is not null)
            {
                return OperationResult.SilentFailure(selectionMiss, 0);
            }

            // The empty string and 0 are the configuration name and option arguments; the contract
            // states configuration is matched by name.
            success = doc2.ReplaceComponents2(
                targetPath,
                "",
                spec.ReplaceAll,
                0,
                spec.ReAttachMates);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"ReplaceComponents2 threw: {ex.Message}", 0);
        }
        finally
        {
            // ReplaceComponents2 acts on the design-tree selection, so drop it
            // whether the swap succeeded or not — a swap that failed must not
            // leave the user's selection pointing at a component we didn't touch.
            try { doc.ClearSelection2(true); } catch { }
        }

        if (!success)
        {
            return OperationResult.SilentFailure(
                $"replace_component: ReplaceComponents2 returned false for '{resolvedName}' → " +
                $"'{Path.GetFileName(targetPath)}'. The replacement file may be locked, use a " +
                "configuration not present on this machine, or be structurally incompatible with the mates in this assembly.", 0);
        }

        // Read the assembly back. ReplaceComponents2 only proves it returned,
        // not that the swap happened.
        List<string> referencedAfter;
        try
        {
            // Reading back the full top-level list lets a replaceAll swap be checked across every
            // instance, not only the named one.
            referencedAfter = ReferencedPaths(doc2);
        }
        catch (Exception ex)
        {
            // The swap reported success but the assembly could not be read back
            // to corroborate it. The mutation may well stand, so it is an Error,
            // not a SilentFailure.
            return OperationResult.Error(
                $"replace_component: ReplaceComponents2 reported success for '{resolvedName}' but the " +
                $"assembly's component list could not be read back to confirm it ({ex.Message}). " +
                "Call list_components to establish the current state before relying on this assembly.", 0);
        }

        var swapFailure = ReplaceComponentSwapPolicy.DescribeFailedSwap(
            instancesBefore,
            ReplaceComponentSwapPolicy.CountReferencing(referencedAfter, originalFilePath),
            replacementReferencedBefore,
            ReplaceComponentSwapPolicy.CountReferencing(referencedAfter, targetPath),
            spec.ReplaceAll,
            resolvedName,
            Path.GetFileName(originalFilePath),
            Path.GetFileName(targetPath));

        if (swapFailure is not null)
        {
            return OperationResult.SilentFailure(swapFailure, 0);
        }

        var warnings = new List<string>();
        if (choice.Warning is not null)
        {
            warnings.Add(choice.Warning);
        }
        // replaceAll widens the change beyond the named instance, so the caller is told even on
        // success.
        if (spec.ReplaceAll)
        {
            warnings.Add(
                $"replaceAll=true: every instance of the original component was replaced, not just '{resolvedName}'.");
        }
        if (!spec.ReAttachMates)
        {
            warnings.Add(
                "reAttachMates=false: mates that referenced the original component were left dangling. " +
                "Call validate_mates to review, or re-run with reAttachMates=true.");
        }
        else
        {
            warnings.Add(
                "Mates were re-attached on a best-effort basis. Any mate that could not be remapped is " +
                "reported as an assembly conflict below — call validate_mates to confirm the assembly is fully constrained.");
        }

        var newName = Path.GetFileNameWithoutExtension(targetPath);
        // Null when no referenced path matches the target; the receipt then records no observed
        // value.
        var landed = ReplaceComponentSwapPolicy.FirstReferencing(referencedAfter, targetPath);
        return OperationResult.OkWithWarnings(
            $"{resolvedName} → {newName}", warnings, 0, 0)
            with
        {
            MutationReceipt = Operations.Shared.ValueReadbackEvidence.Receipt(
                "replace_component", "referenced document",
                [
                    new Operations.Shared.ValueReadback(
                        resolvedName,
                        Path.GetFileName(originalFilePath),
                        landed is null ? null : Path.GetFileName(landed),
                        Path.GetFileName(targetPath),
                        true)
                ])
        };
    }

    /// <summary>
    /// Ensures the replacement is loaded under the exact name
    /// <c>ReplaceComponents2</c> resolves by — see where it is called.
    /// </summary>
    private static IOperationResult? LoadReplacement(ISldWorks swApp, string replacementPath)
    {
        var loaded = AssemblyComponentResolver.OpenDocument(swApp, replacementPath);

        if (loaded is null)
        {
            return OperationResult.PreconditionFailed(
                $"replace_component: SolidWorks could not open the " +
                $"replacement '{replacementPath}'. ReplaceComponents2 resolves the replacement against the " +
                "documents SolidWorks has loaded, so driving it now would report success and change nothing.",
                "Open the replacement file in SolidWorks and retry, or pass a newFilePath that opens.");
        }

        // A document of the same file name held under a different path means
        // the replacement itself could not be loaded.
        var pathName = loaded.GetPathName() ?? "";

        // An empty path is accepted as loaded; only a non-empty path that differs from the
        // requested one is treated as a file-name collision.
        if (pathName.Length == 0 || DocumentPath.Same(pathName, replacementPath))
        {
            return null;
        }

        return OperationResult.PreconditionFailed(
            $"replace_component: SolidWorks holds '{pathName}' under the file name " +
            $"'{Path.GetFileName(replacementPath)}', so '{replacementPath}' cannot be loaded and the swap would " +
            "report success while changing nothing.",
            $"Close '{pathName}' and retry, or pass newFilePath='{pathName}'.");
    }

    /// <summary>
    /// Whether ReplaceComponents2's active selection differs from the single
    /// component it needs. Returns null when the selection is exactly the
    /// named component.
    /// </summary>
    private static string? DescribeSelectionMiss(IModelDoc2 doc, string instanceName)
    {
        if (doc.SelectionManager is not ISelectionMgr selectionManager)
        {
            return $"replace_component: the assembly exposes no selection manager, so " +
                   $"'{instanceName}' cannot be confirmed as the selected component ReplaceComponents2 acts on.";
        }

        var count = selectionManager.GetSelectedObjectCount2(-1);
        // Index 1 is the first selected entry; -1 means any selection mark. With nothing selected
        // the type is 0 and the name empty.
        var selectedType = count >= 1
            ? selectionManager.GetSelectedObjectType3(1, -1)
            : 0;
        var selectedName = count >= 1
            ? (selectionManager.GetSelectedObjectsComponent4(1, -1) as IComponent2)?.Name2 ?? ""
            : "";

        // The name match ignores case, so 'shaft-1' and 'Shaft-1' are the same instance.
        if (count == OneSelectedObject &&
            selectedType == SelectedTypeComponent &&
            string.Equals(selectedName, instanceName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return $"replace_component: ReplaceComponents2 replaces the SELECTED components only, and " +
               $"after selecting '{instanceName}' the assembly reports {count} selected object(s) whose first " +
               (selectedType == SelectedTypeComponent ? $"entry is the component '{selectedName}'" : "entry is not a component") +
               ". That is not the single component selection the call needs, so it would report success and change nothing.";
    }

    /// <summary>
    /// Path of every document SolidWorks currently holds open.
    /// </summary>
    private static IReadOnlyList<string> OpenDocumentPaths(ISldWorks swApp)
    {
        // A null or non-array result yields an empty list, so no open-document collision can be
        // detected.
        if (swApp.GetDocuments() is not object[] documents)
        {
            return Array.Empty<string>();
        }

        var paths = new List<string>();
        foreach (var entry in documents)
        {
            if (entry is IModelDoc2 open)
            {
                var openPath = open.GetPathName() ?? "";
                if (openPath.Length > 0)
                {
                    paths.Add(openPath);
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// Referenced document of every top-level instance, suppressed included.
    /// Throws when SolidWorks cannot enumerate the assembly — the caller turns
    /// that into Error rather than trusting a success it cannot corroborate.
    /// </summary>
    private static List<string> ReferencedPaths(IAssemblyDoc asm)
    {
        // true requests top-level components only, per the argument, and non-component
        // or pathless entries are skipped below.
        if (asm.GetComponents(true) is not object[] raw)
        {
            throw new InvalidOperationException("IAssemblyDoc::GetComponents returned no component array.");
        }

        var paths = new List<string>();
        foreach (var entry in raw)
        {
            if (entry is IComponent2 comp)
            {
                var path = comp.GetPathName() ?? "";
                if (path.Length > 0)
                {
                    paths.Add(path);
                }
            }
        }

        return paths;
    }

    private static string ResolveFilePath(IModelDoc2 doc, string filePath)
    {
        // Absolute — normalize only.
        if (Path.IsPathRooted(filePath))
            return Path.GetFullPath(filePath);

        // Relative — try resolving against the active assembly's folder.
        var docPath = doc.GetPathName();
        var baseDir = string.IsNullOrWhiteSpace(docPath)
            ? null
            : Path.GetDirectoryName(docPath);

        // An unsaved assembly has no path, so the relative name skips the folder lookup and
        // resolves against the process's current directory.
        if (!string.IsNullOrEmpty(baseDir))
        {
            var resolved = Path.Combine(baseDir, filePath);
            // Only an existing file in the assembly folder wins; otherwise the current directory
            // is used and File.Exists later decides.
            if (File.Exists(resolved))
                return Path.GetFullPath(resolved);
        }

        // Fallback — resolve against the current directory.
        return Path.GetFullPath(filePath);
    }
}
