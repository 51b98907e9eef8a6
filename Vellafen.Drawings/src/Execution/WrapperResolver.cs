using Vellafen.Drawings.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Vellafen.Drawings.Execution
{
#nullable enable
/// <summary>
/// Resolve a wrapper intent to its pinned wrapper, for the
/// drawing executor. The gate admits confirmed AND confirmed_with_caveats; any other status
/// fails. A non-confirmed intent yields a structured skip, never a derived fallback.
/// </summary>
public sealed class WrapperResolver
{
    private readonly Dictionary<string, WrapperEntry> _byIntent;
    private readonly Dictionary<string, WrapperEntry> _byName;
    /// <summary>Creates a resolver over an in-memory manifest.</summary>
    public WrapperResolver(WrapperManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Intent keys ignore case and the first manifest entry wins when several share an intent;
        // entries without an intent cannot be found by intent.
        _byIntent = manifest.Wrappers.Where(w => !string.IsNullOrWhiteSpace(w.CreationIntent)).GroupBy(w => w.CreationIntent!, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Names also ignore case, and the first entry wins on a duplicate name.
        _byName = manifest.Wrappers.GroupBy(w => w.WrapperName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>Loads the shipped WrapperManifest.json embedded as a resource.</summary>
    public static WrapperResolver LoadEmbedded() => new(LoadEmbeddedManifest());
    /// <summary>The embedded, parsed wrapper manifest.</summary>
    public static WrapperManifest LoadEmbeddedManifest()
    {
        using Stream stream = typeof(WrapperResolver).Assembly.GetManifestResourceStream("Vellafen.Drawings.Execution.WrapperManifest.json") ?? throw new InvalidOperationException("Embedded wrapper manifest 'Vellafen.Drawings.Execution.WrapperManifest.json' not found.");
        using StreamReader reader = new(stream);
        // Property names match regardless of case, so manifest keys need not follow the C# casing.
        string json = reader.ReadToEnd();
        return JsonSerializer.Deserialize<WrapperManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Embedded wrapper manifest could not be parsed.");
    }
    /// <summary>Resolves the wrapper for an intent, or a skip when none is gate-admissible.</summary>
    public Resolution ResolveIntent(string? creationIntent)
    {
        // A blank or whitespace intent is a skip, not an error.
        if (string.IsNullOrWhiteSpace(creationIntent)) {
            return new Resolution { Supported = false, SkipReason = "view has no creation intent" };
        }
        // An unknown intent gives a skip with no Wrapper set, unlike an entry that is found but
        // not admitted.
        return !_byIntent.TryGetValue(creationIntent, out WrapperEntry? entry)
            ? new Resolution { Supported = false, SkipReason = $"no wrapper is registered for intent '{creationIntent}'" }
            : ToResolution(entry);
    }
    /// <summary>Resolves a wrapper by its manifest name.</summary>
    public Resolution ResolveByName(string wrapperName)
    {
        // A null name would throw from the dictionary lookup, since this parameter is not
        // nullable.
        return !_byName.TryGetValue(wrapperName, out WrapperEntry? entry)
            ? new Resolution { Supported = false, SkipReason = $"no wrapper named '{wrapperName}' in the manifest" }
            : ToResolution(entry);
    }
    private static Resolution ToResolution(WrapperEntry entry)
    {
        // Only these two statuses pass, compared without case; any other status, including null,
        // is refused.
        bool confirmed = string.Equals(entry.Status, "confirmed", StringComparison.OrdinalIgnoreCase);
        bool caveated = string.Equals(entry.Status, "confirmed_with_caveats", StringComparison.OrdinalIgnoreCase);
        // A refused entry still carries its Wrapper so the caller can report which candidate was
        // blocked.
        return !confirmed && !caveated
            ? new Resolution { Supported = false, Wrapper = entry, SkipReason = $"wrapper '{entry.WrapperName}' ({entry.CandidateApi}) is '{entry.Status}' — not probe-confirmed on this baseline" }
            : new Resolution { Supported = true, Wrapper = entry, Caveat = caveated ? $"wrapper '{entry.WrapperName}' is confirmed with caveats: {entry.Notes ?? "(no caveat note recorded)"}" : null };
    }
    /// <summary>The outcome of resolving a wrapper.</summary>
    public sealed class Resolution
    {
        /// <summary>Whether the wrapper is gate-admissible on this baseline.</summary>
        public bool Supported { get; init; }
        /// <summary>The resolved wrapper, when one matched.</summary>
        public WrapperEntry? Wrapper { get; init; }
        /// <summary>The risk-disclosure caveat, when the wrapper is admitted with one.</summary>
        public string? Caveat { get; init; }
        /// <summary>Why no wrapper was resolved (set when Supported is false).</summary>
        public string? SkipReason { get; init; }
    }
}
}
