using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Names each drawing dimension through a closed identity ladder stronger than its free
/// annotation name: the annotation name, then <c>&lt;annotation&gt;@&lt;view&gt;</c>,
/// then its model full name, then the positional
/// <c>dim@&lt;owner&gt;#&lt;ordinal&gt;</c> identity.
///
/// The resolver itself is pure — it works on prepared candidates and opens no
/// SolidWorks session.
/// </summary>
public static class DimensionTargetResolver
{
    private const string PositionalIdentityPrefix = "dim@";
    private const string PositionalIdentityOrdinalMarker = "#";
    private const string SheetOwnerToken = "sheet";

    private const int NoMatchIndex = -1;

    /// <summary>
    /// The separator between an annotation name and its owner in a drawing-owned name.
    /// </summary>
    private const string DrawingOwnedSeparator = "@";

    /// <summary>
    /// The extension a drawing file's own-name suffix carries.
    /// </summary>
    private const string DrawingOwnedExtension = ".Drawing";

    private const string Forms =
        "its annotation name, <annotation name>@<view>, its model full name, or its positional id " +
        PositionalIdentityPrefix + "<view>" + PositionalIdentityOrdinalMarker + "<ordinal>";

    public static string PositionalIdentity(string ownerView, int ordinalInOwnerView)
        => PositionalIdentityPrefix +
           (string.IsNullOrWhiteSpace(ownerView) ? SheetOwnerToken : ownerView.Trim()) +
           PositionalIdentityOrdinalMarker +
           ordinalInOwnerView.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether <paramref name="handle"/> is a positional identity
    /// <see cref="PositionalIdentity"/> minted — a <see cref="PositionalIdentityPrefix"/>,
    /// a non-empty owner, then a final <see cref="PositionalIdentityOrdinalMarker"/> run
    /// of decimal digits.
    /// </summary>
    public static bool IsPositional(string handle)
    {
        // The prefix check ignores case, matching Resolve's case-insensitive comparisons, so
        // "DIM@" also counts.
        if (handle == null || !handle.StartsWith(PositionalIdentityPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The last marker is taken so an owner name that itself contains "#" still parses;
        // "dim@A#B#3" has owner "A#B" and ordinal 3.
        var marker = handle.LastIndexOf(PositionalIdentityOrdinalMarker, StringComparison.Ordinal);
        // The marker must come after at least one owner character and before at least one digit,
        // so "dim@#3" and "dim@A#" are refused.
        return marker > PositionalIdentityPrefix.Length
               && marker < handle.Length - 1
               && handle[(marker + PositionalIdentityOrdinalMarker.Length)..].All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Rehomes a resolved move handle from <paramref name="fromView"/> onto
    /// <paramref name="toView"/>: a positional identity keeps its ordinal and moves
    /// owners; a drawing-owned <c>AnnotationName@OldView</c> name rewrites only its owner
    /// part; any other handle, or one owned by another view, passes through unchanged.
    /// </summary>
    public static string Rehomed(string handle, string fromView, string toView)
    {
        if (handle == null)
        {
            return null;
        }
        if (IsPositional(handle))
        {
            var marker = handle.LastIndexOf(PositionalIdentityOrdinalMarker, StringComparison.Ordinal);
            // IsPositional has proven the tail to be ASCII digits, but a run too long for int
            // still throws here.
            var ordinal = int.Parse(
                handle[(marker + PositionalIdentityOrdinalMarker.Length)..],
                CultureInfo.InvariantCulture);
            var ownerHandle = handle[PositionalIdentityPrefix.Length..marker];
            // A positional identity owned by another view keeps its handle unchanged.
            return Match(fromView, ownerHandle) ? PositionalIdentity(toView, ordinal) : handle;
        }

        if (!OwnedNames.IsOwned(handle))
        {
            return handle;
        }
        // Only a name with exactly one separator is rewritten; an annotation name containing "@"
        // passes through.
        var parts = handle.Split(DrawingOwnedSeparator);
        return parts is [var annotationName, var ownerName] && Match(fromView, ownerName)
            ? OwnedNames.Of(annotationName, toView)
            : handle;
    }

    /// <summary>
    /// Rehomes a drawing-owned name from one drawing file onto another's suffix:
    /// recasts <c>AnnotationName@OldDrawing.Drawing</c> as
    /// <c>AnnotationName@NewDrawing.Drawing</c>. A name not ending in
    /// <paramref name="fromDrawing"/>'s suffix (case-insensitive) passes through
    /// unchanged.
    /// </summary>
    public static string MovedToDrawing(string name, string fromDrawing, string toDrawing)
    {
        var fromSuffix = DrawingOwnedSuffix(fromDrawing);
        return name != null && name.EndsWith(fromSuffix, StringComparison.OrdinalIgnoreCase)
            ? name[..^fromSuffix.Length] + DrawingOwnedSuffix(toDrawing)
            : name;
    }

    /// <summary>
    /// Whether <paramref name="fullName"/> ends with <see cref="DrawingOwnedExtension"/>.
    /// </summary>
    public static bool FiledInTheDrawing(string fullName)
        => fullName.EndsWith(DrawingOwnedExtension, StringComparison.Ordinal);

    /// <summary>
    /// The drawing-owned suffix — <see cref="DrawingOwnedSeparator"/>, the drawing
    /// file's own name, <see cref="DrawingOwnedExtension"/> — for
    /// <paramref name="drawingPath"/>.
    /// </summary>
    private static string DrawingOwnedSuffix(string drawingPath)
        => DrawingOwnedSeparator + Path.GetFileNameWithoutExtension(drawingPath) + DrawingOwnedExtension;

    /// <summary>
    /// Whether <paramref name="handle"/> names its owner: a positional identity or a
    /// drawing-owned <see cref="OwnedNames"/> name.
    /// </summary>
    public static bool NamesItsOwner(string handle) => IsPositional(handle) || OwnedNames.IsOwned(handle);

    /// <summary>
    /// Every candidate's positional identity, its ordinal counted per owner view.
    /// </summary>
    public static IReadOnlyList<string> PositionalIdentities(IReadOnlyList<Candidate> candidates)
    {
        if (candidates == null) throw new ArgumentNullException(nameof(candidates));
        var identities = new string[candidates.Count];
        var perView = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < candidates.Count; index++)
        {
            var owner = candidates[index].OwnerView;
            // Blank owners share the "sheet" key and owners are trimmed and compared
            // case-insensitively, so "View1" and " view1 " share one ordinal run.
            var viewKey = string.IsNullOrWhiteSpace(owner) ? SheetOwnerToken : owner.Trim();
            perView.TryGetValue(viewKey, out var ordinal);
            perView[viewKey] = ordinal + 1;
            // Ordinals start at zero and follow candidate order, so reordering candidates changes
            // every positional identity after the change.
            identities[index] = PositionalIdentity(viewKey, ordinal);
        }

        return identities;
    }

    /// <summary>
    /// Projects every candidate onto the first of its names — annotation name,
    /// drawing-owned name, model full name, positional identity — that resolves back
    /// to this same candidate through <see cref="Resolve"/>.
    /// </summary>
    public static IReadOnlyList<string> Handles(IReadOnlyList<Candidate> candidates)
        => Handles(candidates, _ => false);

    /// <summary>
    /// <see cref="Handles(IReadOnlyList{Candidate})"/>, except that a candidate for which
    /// <paramref name="mustNameItsOwner"/> returns <c>true</c> is only named by its
    /// drawing-owned name or its positional identity.
    /// </summary>
    public static IReadOnlyList<string> Handles(
        IReadOnlyList<Candidate> candidates,
        Func<int, bool> mustNameItsOwner)
    {
        ArgumentNullException.ThrowIfNull(mustNameItsOwner);
        var identities = PositionalIdentities(candidates);
        // A name is kept only if it resolves uniquely back to this candidate; a candidate none of
        // whose names do gets null.
        return candidates.Select((candidate, index) =>
            (mustNameItsOwner(index) ? OwnerNamesOf(candidate, identities[index]) : NamesOf(candidate, identities[index]))
            .FirstOrDefault(handle => !string.IsNullOrWhiteSpace(handle)
                && Resolve(candidates, handle, null, null).Index == index)).ToList();
    }

    /// <summary>
    /// Finds the one candidate that answers to <paramref name="annotationName"/>,
    /// optionally narrowed by <paramref name="modelFullName"/> and
    /// <paramref name="ownerView"/>; otherwise a diagnostic.
    /// </summary>
    public static Resolution Resolve(
        IReadOnlyList<Candidate> candidates, string annotationName, string modelFullName, string ownerView)
    {
        if (candidates == null) throw new ArgumentNullException(nameof(candidates));
        var identities = PositionalIdentities(candidates);
        var matches = new List<int>();
        for (var index = 0; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            // A blank model name or owner view does not narrow the search; a given one must equal
            // the candidate's, ignoring case.
            if (!MatchOptional(modelFullName, candidate.ModelFullName)) continue;
            if (!MatchOptional(ownerView, candidate.OwnerView)) continue;
            // All four name forms are tried, so one name equal to another candidate's owned name
            // or model name makes the target ambiguous.
            if (NamesOf(candidate, identities[index]).Any(name => Match(annotationName, name)))
                matches.Add(index);
        }

        if (matches.Count == 1)
            return new Resolution(true, false, candidates[matches[0]], null, matches[0]);
        // Ambiguity is reported separately from no match so a caller can ask for a stronger name.
        if (matches.Count > 1)
            return new Resolution(false, true, null,
                "dimension target '" + annotationName + "' matches " + matches.Count + " dimensions; name one by " +
                Forms, NoMatchIndex);
        return new Resolution(false, false, null,
            "no dimension answers to '" + annotationName + "'; a dimension is named by " + Forms, NoMatchIndex);
    }

    private static IEnumerable<string> NamesOf(Candidate candidate, string position)
        => new[] { candidate.AnnotationName, OwnedName(candidate), candidate.ModelFullName, position };

    private static IEnumerable<string> OwnerNamesOf(Candidate candidate, string position)
        => new[] { OwnedName(candidate), position };

    private static string OwnedName(Candidate candidate) => OwnedNames.Of(candidate.AnnotationName, candidate.OwnerView);

    /// <summary>
    /// A blank expected name never matches, so an empty target cannot select a candidate with an
    /// empty name.
    /// </summary>
    private static bool Match(string expected, string actual)
        => !string.IsNullOrWhiteSpace(expected) &&
           string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);

    private static bool MatchOptional(string expected, string actual)
        => string.IsNullOrWhiteSpace(expected) ||
           string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);

    public sealed record Candidate(string AnnotationName, string ModelFullName, string OwnerView);

    public sealed record Resolution(bool Success, bool Ambiguous, Candidate Target, string Error, int Index);
}
