using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The general-tolerance block a standard writes into the title block: which of the planned notes
/// would only say again what the block's rows already carry.
/// </summary>
internal static class ToleranceBlockWriter
{
    private static readonly Regex Number = new(@"\d*\.?\d+", RegexOptions.Compiled);

    /// <summary>
    /// Whether a note speaks of tolerances (a tolerance word or a ± sign) and every number it states
    /// is one the block's rows (names or limits) already show; a note with no number says nothing
    /// the block could carry and is kept.
    /// </summary>
    public static bool StatesOnlyWhatTheBlockAlreadyShows(string? noteText, IReadOnlyDictionary<string, string> written)
    {
        if (string.IsNullOrWhiteSpace(noteText) || written.Count == 0) return false;
        if (noteText.IndexOf("toleranc", StringComparison.OrdinalIgnoreCase) < 0 && !noteText.Contains('±')) return false;
        var stated = NumbersIn(noteText).ToList();
        if (stated.Count == 0) return false;
        var shown = written.SelectMany(row => NumbersIn(row.Key).Concat(NumbersIn(row.Value))).ToList();
        return stated.All(value => shown.Any(other => Math.Abs(other - value) < 1e-9));
    }

    private static IEnumerable<double> NumbersIn(string? text) =>
        Number.Matches(text ?? "").Cast<Match>()
            .Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture));
}
