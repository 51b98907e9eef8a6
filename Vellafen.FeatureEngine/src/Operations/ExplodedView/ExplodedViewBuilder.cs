/*
 * Reads an assembly's top-level components into explode candidates, each with its instance name,
 * bounding-box center and extent, and can narrow them to a list of requested names. Read drives
 * one pass over the components: TopLevelComponents lists them, then ReadName, Excluded and ReadBox
 * each judge one component in turn. Every API failure along the way is written as a sentence into
 * the shared unread list rather than thrown. Components with no readable name drop out silently,
 * excluded ones go to skipped with a reason, and ones without a usable box are dropped with a
 * note.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// One query over the assembly's top-level components, and the one definition of who counts: every
/// component <c>IAssemblyDoc.GetComponents(true)</c> returns top-level that is neither suppressed nor
/// an envelope, with a readable, non-empty name.
/// </summary>
public sealed record ExplodeCandidateSet(
    IReadOnlyList<ExplodeCandidate> Candidates,
    IReadOnlyDictionary<string, SolidWorks.Interop.sldworks.IComponent2> ComponentsByName,
    IReadOnlyList<string> Skipped,
    IReadOnlyList<string> Unresolved,
    IReadOnlyList<string> AvailableInstances,
    IReadOnlyList<string> Unread);

/// <summary>
/// Reads those candidates off a live assembly document.
/// </summary>
public static class ExplodeCandidateReader
{
    /// <summary>
    /// <see langword="true"/>: the direct children of the assembly, not its components at depth.
    /// </summary>
    private const bool TopLevelOnly = true;
    private const bool ExcludeReferencePlanes = false;
    private const bool ExcludeSketches = false;

    /// <summary>
    /// With no requested names, every candidate is returned and Unresolved is empty. Otherwise each
    /// request is matched in order to the first candidate
    /// AssemblyComponentResolver.MatchesInstanceName accepts. Skipped, AvailableInstances and
    /// Unread always describe the full scan, not just the picked subset.
    /// </summary>
    public static ExplodeCandidateSet Read(IModelDoc2 doc, IReadOnlyList<string> requestedNames)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(requestedNames);

        var candidates = new List<ExplodeCandidate>();
        // Keys ignore case, and the indexer assignment below means a later name differing only in
        // case replaces the earlier component while both stay in candidates.
        var componentsByName = new Dictionary<string, SolidWorks.Interop.sldworks.IComponent2>(StringComparer.OrdinalIgnoreCase);
        var skipped = new List<string>();
        var unread = new List<string>();
        var available = new List<string>();

        foreach (var component in TopLevelComponents(doc, unread))
        {
            var name = ReadName(component, unread);
            if (name is null)
            {
                continue;
            }

            // Recorded before any filtering, so excluded and boxless components still appear as
            // available instances.
            available.Add(name);

            if (Excluded(component, name, unread) is string reason)
            {
                skipped.Add($"{name} ({reason})");
                continue;
            }

            // A null here has already been explained in unread by ReadBox.
            if (ReadBox(component, name, unread) is not { } box)
            {
                continue;
            }

            candidates.Add(new ExplodeCandidate(name, box.Center, box.Extent));
            componentsByName[name] = component;
        }

        if (requestedNames.Count == 0)
        {
            return new ExplodeCandidateSet(candidates, componentsByName, skipped, [], available, unread);
        }

        var picked = new List<ExplodeCandidate>();
        var pickedByName = new Dictionary<string, SolidWorks.Interop.sldworks.IComponent2>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<string>();
        foreach (var requested in requestedNames)
        {
            // With no match this yields the default value, whose Name is null, which is the signal
            // tested next.
            var candidate = candidates.FirstOrDefault(candidate => AssemblyComponentResolver.MatchesInstanceName(candidate.Name, requested));
            if (candidate.Name is null)
            {
                unresolved.Add(requested);
            }
            else if (!pickedByName.ContainsKey(candidate.Name))
            {
                // Two requests matching the same candidate add it once, in the position of the
                // first request.
                picked.Add(candidate);
                pickedByName[candidate.Name] = componentsByName[candidate.Name];
            }
        }

        return new ExplodeCandidateSet(picked, pickedByName, skipped, unresolved, available, unread);
    }

    /// <summary>
    /// A document that is not an assembly yields nothing and adds no note. The result is copied
    /// into a collection inside the try, so enumeration failures are caught here too; OfType drops
    /// nulls and entries of other types.
    /// </summary>
    private static IEnumerable<SolidWorks.Interop.sldworks.IComponent2> TopLevelComponents(IModelDoc2 doc, List<string> unread)
    {
        if (doc is not IAssemblyDoc assembly)
        {
            return [];
        }

        try
        {
            return assembly.GetComponents(TopLevelOnly) is object?[] all
                ? [.. all.OfType<SolidWorks.Interop.sldworks.IComponent2>()]
                : [];
        }
        catch (Exception ex)
        {
            unread.Add($"the assembly's top-level components could not be listed ({Describe(ex)}), so this reads as an empty assembly rather than as a failed read");
            return [];
        }
    }

    /// <summary>
    /// Suppression is checked before envelope. A flag that cannot be read counts as not set, so the
    /// component stays in and a note is added.
    /// </summary>
    private static string? Excluded(SolidWorks.Interop.sldworks.IComponent2 component, string name, List<string> unread)
    {
        try
        {
            if (component.IsSuppressed())
            {
                return "suppressed";
            }
        }
        catch (Exception ex)
        {
            unread.Add($"{name}: IsSuppressed could not be read ({Describe(ex)}), so it is exploded as if it were live");
        }

        try
        {
            if (component.IsEnvelope())
            {
                return "envelope";
            }
        }
        catch (Exception ex)
        {
            unread.Add($"{name}: IsEnvelope could not be read ({Describe(ex)}), so it is exploded as if it were a real part");
        }

        return null;
    }

    private static string? ReadName(SolidWorks.Interop.sldworks.IComponent2 component, List<string> unread)
    {
        try
        {
            // Empty or whitespace-only names count as absent and leave no note.
            return string.IsNullOrWhiteSpace(component.Name2) ? null : component.Name2;
        }
        catch (Exception ex)
        {
            unread.Add($"a component's instance name could not be read ({Describe(ex)}), so it is left out of the exploded view");
            return null;
        }
    }

    /// <summary>
    /// The box is read as min x, y, z followed by max x, y, z. For [0, 0, 0, 10, 20, 4] the center
    /// is (5, 10, 2) and the extent is (10, 20, 4). Elements past the sixth are ignored.
    /// </summary>
    private static (Vec3 Center, Vec3 Extent)? ReadBox(SolidWorks.Interop.sldworks.IComponent2 component, string name, List<string> unread)
    {
        double[]? box;
        try
        {
            box = component.GetBox(false, false) as double[];
        }
        catch (Exception ex)
        {
            unread.Add($"{name}: its bounding box could not be read ({Describe(ex)}), so it is left out of the exploded view");
            return null;
        }

        if (box is null || box.Length < 6)
        {
            unread.Add($"{name}: GetBox returned no usable bounding box, so it is left out of the exploded view");
            return null;
        }

        return (
            new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2),
            new Vec3(box[3] - box[0], box[4] - box[1], box[5] - box[2]));
    }

    private static string Describe(Exception ex) => $"{ex.GetType().Name}: {ex.Message}";
}

/// <summary>
/// What is needed to build an exploded view: the picked components, which direction to separate them
/// along, and whether to flip it.
/// </summary>
public sealed record ExplodedViewBuildRequest(
    IReadOnlyList<ExplodeStepPlan> Steps,
    int AxisIndex,
    bool ReverseDirection,
    IReadOnlyDictionary<string, SolidWorks.Interop.sldworks.IComponent2> ComponentsByName,
    bool CollapseWhenDone = false);
