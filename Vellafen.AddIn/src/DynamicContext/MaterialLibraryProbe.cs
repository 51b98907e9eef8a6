using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.MaterialSet;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// list_materials, which answers the one question set_material asks: which material names
/// does THIS install carry?
/// <para>
/// It is a catalogue, not a probe of this document: the list is the machine's own, read
/// with no model open. Entries can be narrowed by a <c>contains</c> filter that matches
/// either the material name or its category.
/// </para>
/// </summary>
public static class MaterialLibraryProbe
{
    /// <summary>A blank or absent <c>contains</c> reads as no filter.</summary>
    private const string EveryEntry = "";

    /// <summary>
    /// Told to the model when a filter leaves no entry; it points back to the unfiltered list
    /// because set_material accepts only names that list carries.
    /// </summary>
    private const string NothingMatched =
        "No material on this install matches that. Call list_materials with no filter " +
        "to see every entry, and pick a name that is there — set_material accepts " +
        "nothing else.";

    /// <summary>Read from the live session through
    /// '<see cref="MaterialLibrary.Applicable"/>'. Any read failure is caught, logged and
    /// answered as an unavailable result — never an unhandled throw.</summary>
    public static string List(ISldWorks app, IReadOnlyDictionary<string, object?> input)
    {
        try
        {
            // Any throw while reading the library falls to the catch below, which hands on an
            // empty list so the core answers "could not be read".
            return List(MaterialLibrary.Applicable(app), input);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Probe] list_materials could not read the machine material library: {ex.Message}");
            // Routing the failure through the core keeps a single shape for the unavailable result
            // instead of building a second one here.
            return List(Array.Empty<MaterialEntry>(), input);
        }
    }

    /// <summary>Testable core: takes the already-read entry list. Any error from the live
    /// source is caught by the wrapper and routed to the "could not read" branch below via
    /// the empty check, so absent entries read as unavailable.</summary>
    public static string List(IReadOnlyList<MaterialEntry> entries, IReadOnlyDictionary<string, object?> input)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // A null or absent filter becomes the empty string after trimming, so "  " and no key at
        // all both mean every entry.
        string filter = ToolInputReader.GetString(input, "contains")?.Trim() ?? EveryEntry;

        // Checked before filtering, so an unreadable library is never reported as "nothing
        // matched".
        if (entries.Count == 0)
        {
            return KnowledgeResult.Unavailable(
                "This install's material library could not be read.",
                "upstream_error", available: false, retryable: false,
                guidance:
                    "You cannot know which material names set_material accepts. Do not " +
                    "guess one — say the library could not be read and ask the user for " +
                    "the exact name.");
        }

        // Name and category are matched case-insensitively as substrings, so "steel" finds both
        // "AISI 304" under a Steel category and any name containing it.
        IReadOnlyList<MaterialEntry> matching = filter.Length == 0
            ? entries
            : entries.Where(entry =>
                entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                entry.Classification.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        if (matching.Count == 0)
            return KnowledgeResult.Nothing(filter, NothingMatched);

        // One row per category; categories differing only in case merge, the first spelling seen
        // becomes the key, and keys sort ordinally.
        List<KnowledgeEntry> rows = matching
            .GroupBy(entry => entry.Classification, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new KnowledgeEntry(
                Title: group.Key,
                Url: group.Key,
                Snippet: string.Join(", ", group.Select(entry => entry.Name).Distinct(StringComparer.Ordinal))))
            .ToList();

        // The description covers only the matching entries, so a filtered call describes the
        // subset rather than the whole library.
        return KnowledgeResult.Found(
            filter,
            MaterialLibrary.Describe(matching),
            rows);
    }
}
