/*
 * Answers a find_tools request by deciding which requested deferred tools may be loaded now and
 * reporting the rest with a reason. Resolve builds case-insensitive sets of loaded and
 * still-deferred names and cleans the requested list. It splits those names into loadable ones,
 * capped per call, and refused ones. Serialize then writes a JSON object listing the loaded tools
 * with their summaries, the refusals, any overflow past the cap, and a note when nothing loaded.
 * Loaded names also go under ToolReferencesResultKey as a plain array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Answers the model's request for the schemas of a few deferred tools, named by name.
///
/// A name is loadable when it is deferred, not already loaded, and
/// <see cref="DeferredToolPolicy.ReachesDocument"/> allows it for the active document.
/// </summary>
public static class FindToolsResolver
{
    /// <summary>
    /// Result key holding a bare array of the loaded names, alongside the richer "tools" entries.
    /// </summary>
    public const string ToolReferencesResultKey = "x-vellafen-tool-references";

    private const int BatchLimit = 24;

    /// <param name="alreadyLoaded">Names it already has this turn — answered as "callable now"
    /// rather than as a denial.</param>
    /// <param name="docType">Lower-case kind of the active document, or null.</param>
    public static string Resolve(
        IReadOnlyDictionary<string, object?>? input,
        IEnumerable<string> deferredToolNames,
        Func<string, string> descriptionOf,
        IReadOnlyCollection<string>? alreadyLoaded = null,
        string? docType = null)
    {
        // Case-insensitive, so "Sketch" and "sketch" count as the same tool throughout.
        HashSet<string> loaded = alreadyLoaded is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(alreadyLoaded, StringComparer.OrdinalIgnoreCase);
        // Names already loaded are removed from deferred, so asking for one fails IsUnlockable and
        // gets WhyNotLoaded's "already loaded" reason.
        HashSet<string> deferred = new HashSet<string>(
            deferredToolNames.Where(name => !loaded.Contains(name)),
            StringComparer.OrdinalIgnoreCase);

        // Names are trimmed and blanks dropped, and duplicates are removed case-insensitively,
        // keeping the first spelling.
        List<string> asked = ReadStringList(input, "tools")
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<string> unlocked = asked
            .Where(name => IsUnlockable(name, deferred, docType))
            .ToList();
        // With 30 loadable names, the first 24 go into batch and the remaining 6 into pastBatch,
        // in the order they were asked.
        List<string> batch = unlocked.Take(BatchLimit).ToList();
        List<string> pastBatch = unlocked.Skip(batch.Count).ToList();
        // Every asked name that fails IsUnlockable lands here, so each asked name appears in
        // exactly one of batch, pastBatch or notLoaded.
        List<(string Name, string Why)> notLoaded = asked
            .Where(name => !IsUnlockable(name, deferred, docType))
            .Select(name => (name, WhyNotLoaded(name, deferred, loaded, docType)))
            .ToList();
        // "searched" counts the deferred names this document allows, not how many names were asked
        // for.
        return Serialize(batch, deferred.Count(name => DeferredToolPolicy.ReachesDocument(name, docType)), descriptionOf, notLoaded, pastBatch);
    }

    private static bool IsUnlockable(string name, HashSet<string> deferred, string? docType) =>
        deferred.Contains(name) && DeferredToolPolicy.ReachesDocument(name, docType);

    /// <summary>Three shapes, so the model's next attempt can differ.</summary>
    private static string WhyNotLoaded(string name, HashSet<string> deferred, HashSet<string> loaded, string? docType)
    {
        if (loaded.Contains(name))
        {
            return "already loaded — call it directly";
        }

        // A deferred name refused here failed DeferredToolPolicy.ReachesDocument for this docType.
        // A name in neither set is reported as unknown.
        return deferred.Contains(name)
            ? $"refused on a {docType} document; open the document it belongs to and it arrives with it"
            : "not a tool on this document; the deferred names are listed in your system prompt";
    }

    private static List<string> ReadStringList(
        IReadOnlyDictionary<string, object?>? input, string key)
    {
        return ToolInputReader.GetStringList(input, key);
    }

    /// <summary>
    /// The note for an answer that loaded nothing, worded by why nothing was loaded.
    /// </summary>
    private static string NothingLoadedNote(int notLoadedCount, int deferredCount)
    {
        // Refusals take precedence: if any names were asked and all were refused, this note is
        // chosen even when nothing remains deferred.
        if (notLoadedCount > 0)
        {
            return "Nothing loaded, so your tool list is exactly what it was — do not send this call again. "
                + "A name marked already loaded is callable right now; a name this document refuses stays refused until that document is open. "
                + "Spend the next round on the work.";
        }

        // Reached only when no names were asked; an empty deferred count means there is nothing
        // left to load.
        if (deferredCount == 0)
        {
            return "Every tool for this document is already loaded — call the one you need directly.";
        }

        return "No tool names were given. Copy the names you need from your system prompt into tools.";
    }

    private static string Serialize(
        IReadOnlyCollection<string> names,
        int deferredCount,
        Func<string, string> descriptionOf,
        IReadOnlyCollection<(string Name, string Why)> notLoaded,
        IReadOnlyCollection<string> pastTheLimit)
    {
        Dictionary<string, object?> result = new()
        {
            ["success"] = true,
            ["searched"] = deferredCount,
            ["loaded"] = names.Count,
            ["tools"] = names.Select(name => new Dictionary<string, string>
            {
                ["name"] = name,
                ["useWhen"] = DeferredToolSummary.Of(name, descriptionOf(name)),
            })
                .ToArray(),
            [ToolReferencesResultKey] = names.ToArray(),
        };
        // These optional keys are added only when non-empty, so a clean load returns just the base
        // fields.
        if (notLoaded.Count > 0)
        {
            result["notLoaded"] = notLoaded
                .Select(entry => new Dictionary<string, string> { ["name"] = entry.Name, ["why"] = entry.Why })
                .ToArray();
        }

        if (pastTheLimit.Count > 0)
        {
            result["notLoadedYet"] = pastTheLimit
                .Select(name => new Dictionary<string, string>
                {
                    ["name"] = name,
                    ["why"] = $"one call loads at most {BatchLimit} tools; ask for this one again in your next call",
                })
                .ToArray();
        }

        // The note appears only when the batch is empty, including when every loadable name was
        // pushed past the cap.
        if (names.Count == 0)
        {
            result["note"] = NothingLoadedNote(notLoaded.Count, deferredCount);
        }

        return JsonSerializer.Serialize(result);
    }
}
