using System.Text;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Matches a requester's part names onto an assembly's unique parts — the deterministic half of
/// "draw part A and part B in this assembly". The model names what was asked; this decides which of
/// the assembly's own parts that names, and says plainly which could not be matched so the drawing
/// is never silently a different one. No SolidWorks here: it is pure string arithmetic over the
/// component file paths.
/// </summary>
public static class AssemblyBatchPartSelector
{
    /// <summary>
    /// Tokens shorter than this never match as fragments, so a short name cannot sweep in every
    /// part whose filename happens to contain it.
    /// </summary>
    public const int MinimumSubstringTokenLength = 6;

    /// <summary>
    /// Returns the selected part paths with no duplicates compared case-insensitively.
    /// unmatchedTokens holds each token that neither a list number, an exact filename nor a
    /// fragment reached.
    /// </summary>
    public static IReadOnlyList<string> FilterParts(
        IReadOnlyList<string> uniquePartPaths,
        AssemblyBatchSelection selection,
        out IReadOnlyList<string> unmatchedTokens,
        IReadOnlyList<string>? indexBasis = null,
        IReadOnlyDictionary<string, string>? provenTypes = null)
    {
        ArgumentNullException.ThrowIfNull(uniquePartPaths);
        // A null selection means every part is drawn.
        selection ??= AssemblyBatchSelection.AllParts(true);

        // Selecting by PartType chooses parts by what each one PROVES it is — a lookup, never a
        // guess from its name — so the caller must read the proof first. Demanding it here keeps a
        // caller that skipped the read from silently drawing no parts at all.
        if (selection.PartTypes.Count > 0 && provenTypes is null)
        {
            throw new ArgumentException(
                "A part type is selected by the type each part proves, and none were read.",
                nameof(provenTypes));
        }

        // With parts excluded, nothing is drawn and no token counts as unmatched, even when tokens
        // or types were given.
        if (!selection.IncludeParts)
        {
            unmatchedTokens = Array.Empty<string>();
            return Array.Empty<string>();
        }

        // With no filter, the input list itself is returned, in the caller's order.
        if (!selection.HasPartFilter)
        {
            unmatchedTokens = Array.Empty<string>();
            return uniquePartPaths;
        }

        // Numbers are 1-based positions in the requested ordering, the one the request window and
        // the filenames both use — so a number resolving into the OTHER ordering would draw a
        // different part with no sign. The caller passes the ordering a number was authored against.
        IReadOnlyList<string> indexed = indexBasis is { Count: > 0 } basis ? basis : uniquePartPaths;
        var matched = new List<string>();
        var unmatched = new List<string>();
        foreach (string token in selection.NamedPartTokens)
        {
            // A list number always wins over a filename. A token such as "12" is read as position
            // 12 whenever 1..Count holds it, even if a part is named "12".
            if (TryMatchIndex(indexed, token, out string? indexedPath))
            {
                // The same part may be reached by several tokens, such as "3" and its filename.
                // Only its first appearance is kept.
                if (!matched.Any(m => string.Equals(m, indexedPath, StringComparison.OrdinalIgnoreCase)))
                {
                    matched.Add(indexedPath!);
                }

                continue;
            }

            // A requester names a part by its FILENAME, and an assembly legitimately holds several
            // files spelling that name alike — two serial-numbered copies, or a versioned
            // "10 - safety outlet assembly.sldprt" beside the exact "10 - safety outlet assembly.SLDPRT":
            // every file counts as named. Substring fragments stay longest-token-only (a short name
            // inside many unrelated part names must not sweep them in).
            List<string> hits = NamedExactly(uniquePartPaths, token);
            if (hits.Count == 0)
            {
                // The fragment search runs only when no exact name matched. An exact hit therefore
                // stops a longer filename that contains the token from being swept in too.
                hits = uniquePartPaths.Where(p => HoldsTheFragment(p, token)).ToList();
            }

            if (hits.Count == 0)
            {
                unmatched.Add(token);
            }
            else
            {
                foreach (string hit in hits)
                {
                    if (!matched.Any(m => string.Equals(m, hit, StringComparison.OrdinalIgnoreCase)))
                    {
                        matched.Add(hit);
                    }
                }
            }
        }

        // Unmatched tokens are still reported when PartTypes supply the result, so the requester
        // learns which names went nowhere.
        unmatchedTokens = unmatched;

        // Stable order: the named parts as matched, then the parts the lookup proved of a selected
        // type that were not already named. A PartType selection may be the selection's only
        // content (every name unmatched + "--parts bolt nut").
        IEnumerable<string> typed = selection.PartTypes.Count > 0
            ? OfTheTypes(uniquePartPaths, selection.PartTypes, provenTypes ?? NoProvenTypes)
            : Array.Empty<string>();
        // A part both named and typed keeps its named position. Its typed entry is dropped
        // case-insensitively.
        return matched.Concat(typed.Where(typed => !matched.Contains(typed, StringComparer.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Whether a requester's names reach this file — shared by the first view and every sheet after
    /// it, so a sheet naming its part still finds it once the interactive window has rotated past.
    /// </summary>
    public static bool Names(AssemblyBatchSelection selection, string partPath)
        => selection.NamedPartTokens.Any(token => IsNamed(partPath, token) || HoldsTheFragment(partPath, token));

    /// <summary>
    /// Type names compare ordinally and case-sensitively. A part missing from provenTypes is never
    /// chosen by type.
    /// </summary>
    private static IEnumerable<string> OfTheTypes(
        IReadOnlyList<string> partPaths,
        IReadOnlyList<string> partTypes,
        IReadOnlyDictionary<string, string> provenTypes)
        => partPaths.Where(path => provenTypes.TryGetValue(path, out string? type)
                                    && partTypes.Contains(type, StringComparer.Ordinal));

    /// <summary>
    /// The numbered list of unique parts, for asking before a drawing is fixed. Tiny part sets
    /// still get asked — counting 3 steel parts beats guessing which 3 they'd pick.
    /// </summary>
    public static string FormatPartPickList(IReadOnlyList<string> uniquePartPaths, bool includeAssembly = true)
    {
        // A null list is treated like an empty one.
        if (uniquePartPaths is null || uniquePartPaths.Count == 0)
        {
            return includeAssembly
                ? "This assembly has no unique part files I can draw (components may be suppressed or virtual). I can still draw just the assembly — say so if you want that."
                : "This assembly has no unique part files I can draw (components may be suppressed or virtual).";
        }

        var sb = new StringBuilder();
        sb.Append(includeAssembly
            ? "Which parts should I include with the assembly drawing"
            : "Which parts should I draw");

        sb.AppendLine("? Reply with part numbers, filenames, or the list numbers:");
        sb.AppendLine();
        // Numbers are printed 1-based, matching TryMatchIndex, which reads "1" as the first path.
        for (int i = 0; i < uniquePartPaths.Count; i++)
        {
            string fileName = Path.GetFileNameWithoutExtension(uniquePartPaths[i]) ?? uniquePartPaths[i];
            sb.Append(i + 1).Append(". `").Append(fileName).AppendLine("`");
        }

        sb.AppendLine();
        sb.Append("Example: `1, 3, 7` or `")
            .Append(Path.GetFileNameWithoutExtension(uniquePartPaths[0]) ?? "part-name")
            .Append('`');

        // A second filename is shown only when one exists, e.g. one part gives "Example: `1, 3, 7`
        // or `A`."
        if (uniquePartPaths.Count > 1)
        {
            sb.Append(", `")
                .Append(Path.GetFileNameWithoutExtension(uniquePartPaths[1]))
                .Append('`');
        }

        sb.Append('.');
        return sb.ToString();
    }

    private static bool TryMatchIndex(IReadOnlyList<string> paths, string token, out string? path)
    {
        path = null;
        // Zero, negatives, out-of-range numbers and non-integers fall through to name matching.
        if (!int.TryParse(token, out int n) || n < 1 || n > paths.Count)
        {
            return false;
        }

        path = paths[n - 1];
        return true;
    }

    /// <summary>
    /// Assembly files the run did NOT draw that line up with what the requester named — for saying
    /// "give me this one only" plainly instead of silently publishing the whole set. The match is
    /// deliberately wider than <see cref="FilterParts"/>: a named fragment shared by several
    /// undrawn parts means there is no single right answer to guess, so the caller is told rather
    /// than handed one of them.
    /// </summary>
    public static IReadOnlyList<string> NearMisses(
        IReadOnlyList<string> candidatePaths,
        IReadOnlyList<string> drawnPaths,
        IReadOnlyList<string> namedTokens)
    {
        var drawn = new HashSet<string>(drawnPaths, StringComparer.OrdinalIgnoreCase);
        // Tokens with no letters, such as bare list numbers, are dropped. Otherwise "3" would
        // match every file whose name holds the word 3.
        List<HashSet<string>> named = namedTokens
            .Select(token => WordsOf(WithoutModelExtension(token)))
            .Where(words => words.Any(word => word.Any(char.IsLetter)))
            .ToList();

        return candidatePaths
            .Where(path => !drawn.Contains(path))
            .Select(path => Path.GetFileNameWithoutExtension(path) ?? path)
            .Where(stem => named.Any(words => WordsOf(stem).IsSupersetOf(words)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static HashSet<string> WordsOf(string name)
        => new(Regex.Split(name, @"[^\p{L}\p{N}]+").Where(word => word.Length > 0),
            StringComparer.OrdinalIgnoreCase);

    private static string WithoutModelExtension(string token)
        => new[] { ".sldprt", ".sldasm" }.FirstOrDefault(extension => token.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) is { } ext
            ? token[..^ext.Length]
            : token;

    private static List<string> NamedExactly(IReadOnlyList<string> partPaths, string token)
        => partPaths.Where(path => IsNamed(path, token)).ToList();

    private static bool IsNamed(string partPath, string token)
    {
        string stem = Path.GetFileNameWithoutExtension(partPath) ?? "";
        string file = Path.GetFileName(partPath) ?? "";
        // The third test lets a token without an extension name a .sldprt file. It has no effect
        // when the extension is already present.
        return stem.Equals(token, StringComparison.OrdinalIgnoreCase)
               || file.Equals(token, StringComparison.OrdinalIgnoreCase)
               || file.Equals(token + ".sldprt", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HoldsTheFragment(string partPath, string token)
    {
        if (token.Length < MinimumSubstringTokenLength)
        {
            return false;
        }

        string stem = Path.GetFileNameWithoutExtension(partPath) ?? "";
        return stem.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static readonly IReadOnlyDictionary<string, string> NoProvenTypes
        = new Dictionary<string, string>();
}
