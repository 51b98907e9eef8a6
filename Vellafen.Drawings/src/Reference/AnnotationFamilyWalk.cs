namespace Vellafen.Drawings.Reference;

using System;
using System.Collections.Generic;

/// <summary>
/// Pure collection over one annotation family of one view's ordered chain. <c>First</c>/<c>Next</c> are
/// the family's own COM methods (e.g. <c>GetFirstSurfaceFinish3</c>/<c>GetNextSurfaceFinish</c>), delegated
/// per-COM-method by the Extractor; here they are supplied as delegates so the count, the per-view cap,
/// the chain-walk guard, and the incomplete notes are unit-tested against fakes.
/// </summary>
internal static class AnnotationFamilyWalk
{
    /// <summary>The engine's per-view-per-family cap, reached only on a runaway chain.</summary>
    const int MaxPerFamily = 200;

    /// <summary>Fail-closed bound on the chain-walk iterations a single family may take.</summary>
    const int MaxChainWalk = 2000;

    /// <summary>
    /// Collects a family's annotations from a view: the single annotation or enumerated array when the
    /// array read yields one, else walks the first/next chain. Any COM abort keeps the partial count and
    /// appends an incomplete note.
    /// </summary>
    public static FamilyWalk<T> Collect<T>(Func<object?> array, Func<object?> first, Func<T, object?> next)
        where T : class
    {
        var walk = new FamilyWalk<T>(new List<T>(), new List<string>());
        object? raw = null;
        // A throwing array read is recorded but not fatal; raw stays null and the chain walk below
        // still runs.
        try { raw = array(); }
        catch (Exception e) { walk.Incomplete.Add($"the array read threw {e.GetType().Name}"); }

        // A single annotation comes back bare rather than wrapped, so it is taken as the whole
        // result.
        if (raw is T single) { walk.Items.Add(single); return walk; }
        // An array with no entries of type T falls through to the chain walk instead of reporting
        // zero.
        if (raw is Array typed && Listed(typed, walk)) return walk;

        Chained(first, next, walk);
        return walk;
    }

    /// <summary>Reads an array entry and returns whether it yielded any annotations.</summary>
    static bool Listed<T>(Array typed, FamilyWalk<T> walk) where T : class
    {
        foreach (var item in typed)
        {
            // The cap is checked before adding, so at most 200 items are kept and the note is
            // added once.
            if (walk.Items.Count >= MaxPerFamily)
            {
                walk.Incomplete.Add($"stopped at the {MaxPerFamily}-per-view cap");
                break;
            }
            if (item is T annotation) walk.Items.Add(annotation);
        }
        // Entries that are not T are skipped silently; only typed entries count toward success.
        return walk.Items.Count > 0;
    }

    /// <summary>
    /// Walks the family's first/next chain, bounded by the chain-walk guard and the per-view cap. A null
    /// first item is the family degrading to zero here, which is the caller's finding, not ours.
    /// </summary>
    static void Chained<T>(Func<object?> first, Func<T, object?> next, FamilyWalk<T> walk) where T : class
    {
        object? current;
        try { current = first(); }
        catch (Exception e) { walk.Incomplete.Add($"the first-item read threw {e.GetType().Name}"); return; }

        var steps = 0;
        while (current is T annotation)
        {
            // Checked before the cap so a chain that loops back on itself still ends after 2000
            // links even if items stop growing.
            if (steps++ >= MaxChainWalk)
            {
                walk.Incomplete.Add($"stopped at the {MaxChainWalk}-link chain-walk guard");
                return;
            }
            if (walk.Items.Count >= MaxPerFamily)
            {
                walk.Incomplete.Add($"stopped at the {MaxPerFamily}-per-view cap");
                return;
            }
            walk.Items.Add(annotation);
            // The annotation is added before the next read, so a throwing link keeps everything
            // walked so far.
            try { current = next(annotation); }
            catch (Exception e)
            {
                walk.Incomplete.Add($"the next-item link threw {e.GetType().Name}");
                break;
            }
        }
    }
}
