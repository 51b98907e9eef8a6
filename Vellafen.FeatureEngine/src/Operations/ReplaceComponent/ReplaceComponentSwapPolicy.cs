using System;
using System.Collections.Generic;
using System.IO;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.ReplaceComponent;

/// <summary>
/// The decisions behind replace_component, held behind seams so they can be
/// decided without a SolidWorks document.
///
/// <para>
/// SolidWorks keeps AT MOST ONE open document per disk file name and treats files as identical
/// by name alone, regardless of folder. Every attempt to
/// replace a component with a file of the same name therefore SUCCEEDS while leaving the
/// assembly untouched — that is the gap this policy exists to close, and why the
/// cross-folder name-collision refusal is deleted rather than served.
/// </para>
/// </summary>
internal static class ReplaceComponentSwapPolicy
{
    /// <summary>True when the requested path is a bare file name with no directory part.</summary>
    internal static bool IsBareFileName(string requestedFilePath)
    {
        // Null is treated as empty and surrounding whitespace is ignored, so null, "" and "   "
        // are all not bare names.
        string trimmed = (requestedFilePath ?? "").Trim();
        // Ordinal equality means any separator makes this false: "part.sldprt" is bare,
        // "sub/part.sldprt" is not.
        return trimmed.Length > 0
            && string.Equals(Path.GetFileName(trimmed), trimmed, StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves the path the swap is actually driven at, given what SolidWorks has open.
    ///
    /// <para>
    /// A LOADED DOCUMENT WINS by its very existence. SolidWorks will not open a second
    /// disk file that shares an already-open file name, so a caller naming THAT file and letting
    /// ReplaceComponents2 run would report success with nothing changed. A BARE FILE NAME
    /// resolves to the open copy and says so; a PATH refuses, because substituting silently would
    /// make "does the name resolve?" depend on what is loaded — the very division of labour the
    /// policy was written to remove.
    /// </para>
    /// </summary>
    internal static ReplacementChoice ChooseReplacement(
        string requestedPath,
        bool requestedByFileName,
        IReadOnlyList<string> openDocumentPaths)
    {
        // The first open document whose file name matches and whose path differs decides the
        // result; later matches are never examined. An empty list falls through to the requested
        // path unchanged.
        foreach (string open in openDocumentPaths)
        {
            if (!FileNamesEqual(open, requestedPath))
                continue;

            // Only a genuine name collision matters. An identical path is the ordinary case —
            // SolidWorks returns the already-open document — and must stay silent.
            if (DocumentPath.Same(open, requestedPath))
                continue;

            // The message names only the file name because that is the sole identity the collision
            // turned on; the folders differ by construction, having passed the DocumentPath.Same
            // check above.
            string fileName = Path.GetFileName(requestedPath);

            // A caller who spelled out a directory meant that exact file, so silently driving the
            // swap at a different folder would change what they asked for; only a bare name is
            // free to bind to the open copy.
            if (!requestedByFileName)
            {
                return new ReplacementChoice(
                    requestedPath,
                    null,
                    PreconditionResult.Fail(
                        $"replace_component: SolidWorks already holds '{open}' under the file name " +
                        $"'{fileName}', and it keeps one open document per file name, so '{requestedPath}' cannot be " +
                        "loaded. ReplaceComponents2 would report success and change nothing.",
                        $"Close '{open}' and retry, or pass newFilePath='{open}' if that is the file you meant."));
            }

            // The returned Path is the open document's real path, not the caller's spelling, so
            // the swap and later reference counts run against the file SolidWorks will actually
            // use; the warning tells the caller which folder won.
            return new ReplacementChoice(
                open,
                $"'{fileName}' resolved to '{open}', the copy SolidWorks already has open under that file name, " +
                $"not '{requestedPath}' — SolidWorks keeps one open document per file name.",
                PreconditionResult.Ok());
        }

        // No clash found: the requested path is driven as given, with no warning.
        return new ReplacementChoice(requestedPath, null, PreconditionResult.Ok());
    }

    /// <summary>
    /// A recognised limitation, checked as a PRECONDITION — before anything is driven.
    /// ReplaceComponents2 replaces top-level components only: a sub-assembly
    /// component driven from the top assembly reports success while nothing changes.
    /// </summary>
    internal static PreconditionResult CheckSwapIsPossible(
        string instanceName,
        string? currentFilePath,
        string replacementPath)
    {
        // Resolve the owner from the NAME the caller holds, independently of Component2.GetParent().
        // GetParent() climbs several levels and, from a top component, can return ANOTHER TOP
        // component that only looks like a parent (seen in a live run).
        string? owner = AssemblyComponentResolver.OwningSubAssembly(instanceName);

        // The sub-assembly check runs first, so an instance inside a sub-assembly is refused for
        // that reason even when its file is also unreadable or same-named.
        if (owner is not null)
            return PreconditionResult.Fail(
                $"replace_component: '{instanceName}' belongs to sub-assembly '{owner}'. " +
                "ReplaceComponents2 replaces top-level components only — driven from this assembly it " +
                "reports success and changes nothing.",
                $"Open '{owner}' as its own assembly document, run replace_component there, then return to this assembly.");

        // Without the current file there is nothing to compare against the replacement and no
        // original to count afterwards, so the swap is refused rather than driven blind.
        if (string.IsNullOrWhiteSpace(currentFilePath))
            return PreconditionResult.Fail(
                $"replace_component: the file behind '{instanceName}' cannot be read, so a swap " +
                "cannot be driven or verified.",
                "Resolve the component (it may be suppressed or lightweight) and retry.");

        // The product guard the cross-folder refusal was keeping, minus the refusal itself.
        if (FileNamesEqual(currentFilePath, replacementPath))
            return PreconditionResult.Fail(
                $"replace_component: '{instanceName}' already references " +
                $"'{Path.GetFileName(currentFilePath)}'. SolidWorks cannot replace a component with a file of the " +
                "same name, even from a different folder.",
                "Pass a replacement whose file name differs from the component's current file.");

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Verification by the quantity the swap is actually about. A component's
    /// Name2 cannot decide the outcome: a wrong deferred-load argument was observed leaving the
    /// GEOMETRY at its old size with the requested name and MarkForUnload both in place. So every
    /// counting test asked is listed here — a silent swap was observed in the counts and the name
    /// together — and any of them can fail a reported swap.
    /// </summary>
    /// <param name="originalRefsBefore">Components referencing the swapped-out file before.</param>
    /// <param name="originalRefsAfter">Components referencing it afterwards (all instances).</param>
    /// <param name="newRefsBefore">Components referencing the replacement before.</param>
    /// <param name="newRefsAfter">Components referencing the replacement afterwards.</param>
    /// <param name="replaceAll">Whether every instance of the old file was asked to change.</param>
    /// <returns>A defect to report, or <c>null</c> when the references show a real swap.</returns>
    internal static string? DescribeFailedSwap(
        int originalRefsBefore,
        int originalRefsAfter,
        int newRefsBefore,
        int newRefsAfter,
        bool replaceAll,
        string instanceName,
        string originalFile,
        string newFile)
    {
        // The replacement must now be referenced by a component that was not referencing it before —
        // the observed failure had this at 0 while success was reported.
        if (newRefsAfter <= newRefsBefore)
            return
                $"replace_component: ReplaceComponents2 reported success for '{instanceName}' but " +
                $"no component in the assembly references '{newFile}' that did not already reference it. The swap " +
                "did not take — the replacement may use a configuration not present on this machine, or resolved to a no-op. " +
                "Confirm the file/configuration and retry.";

        // A Replace-All that left instances of the old file behind is not the swap asked for.
        if (replaceAll && originalRefsAfter > 0)
            return
                $"replace_component: replaceAll=true, but {originalRefsAfter} component(s) still " +
                $"reference '{originalFile}' after the swap, so the replacement was only PARTIAL. Call " +
                "list_components to see which instances were left behind before relying on this assembly.";

        // Names said "replaced" while the file behind the named instance did not change.
        if (!replaceAll && originalRefsBefore > 0 && originalRefsAfter >= originalRefsBefore)
            return
                $"replace_component: '{instanceName}' was supposed to stop referencing " +
                $"'{originalFile}', but the number of components referencing it is unchanged " +
                $"({originalRefsAfter}). A different instance was swapped, or the swap did not take. Confirm the " +
                "exact instance name with list_components and retry.";

        // Null only when every applicable check passed; with replaceAll=false and
        // originalRefsBefore=0 the third test is skipped, so only the new-reference rise is
        // required.
        return null;
    }

    /// <summary>Number of <paramref name="paths"/> entries referencing the same document as <paramref name="target"/>.</summary>
    internal static int CountReferencing(IReadOnlyList<string> paths, string target)
    {
        // A blank target matches nothing, so the count is 0 rather than whatever DocumentPath.Same
        // makes of an empty path.
        if (string.IsNullOrWhiteSpace(target))
            return 0;

        // Counts every matching entry, duplicates included: two instances of the same file give 2,
        // which the before/after comparisons in DescribeFailedSwap rely on.
        int count = 0;

        foreach (string p in paths)
        {
            if (DocumentPath.Same(p, target))
                count++;
        }

        return count;
    }

    /// <summary>
    /// The first entry of <paramref name="paths"/> referencing the same document as
    /// <paramref name="target"/>, or <c>null</c> — returning the REAL path, not the caller's spelling.
    /// </summary>
    internal static string? FirstReferencing(IReadOnlyList<string> paths, string target)
    {
        // A blank target returns null before any comparison, matching CountReferencing's 0.
        if (string.IsNullOrWhiteSpace(target))
            return null;

        foreach (string p in paths)
        {
            // Returns the list's own spelling of the path, so callers get the path as the assembly
            // holds it even when the target differs in case or form.
            if (DocumentPath.Same(p, target))
                return p;
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive comparison of bare file names — the ONLY identity SolidWorks assembly
    /// resolution uses, and the one question this policy needs more precisely than <see
    /// cref="DocumentPath.Same"/> (which it still uses for "is this the identical path?").
    /// </summary>
    private static bool FileNamesEqual(string left, string right) =>
        string.Equals(Path.GetFileName(left), Path.GetFileName(right), StringComparison.OrdinalIgnoreCase);
}
