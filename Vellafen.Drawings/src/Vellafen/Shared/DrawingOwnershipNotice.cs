using System.Linq;
using System.Text.RegularExpressions;

namespace Vellafen.Shared;

/// <summary>
/// Reads the company a drawing's ownership notice names, and tells whether that company is the organisation's own.
/// </summary>
public static class DrawingOwnershipNotice
{
    /// <summary>Longest name a company notice is taken to name.</summary>
    public const int MaxCompanyNameLength = 60;

    /// <summary>The company a note names, or null when it names none.</summary>
    /// <remarks>
    /// Only the name is taken: everything after <c>"SOLE PROPERTY OF"</c> up to the end of its sentence or of the text,
    /// with its whitespace collapsed.
    /// </remarks>
    public static string? CompanyNamedIn(string? noteText)
    {
        // Null, empty or blank text names no company.
        if (string.IsNullOrWhiteSpace(noteText)) return null;

        // Only the first "SOLE PROPERTY OF" in the note is read, and its case is ignored.
        var match = SolePropertyOf.Match(noteText);
        if (!match.Success) return null;

        // Runs of whitespace become one space, so a name wrapped over lines reads as if typed on
        // one line. For example, "ACME\n  TOOLS" becomes "ACME TOOLS".
        var company = Whitespace.Replace(match.Groups["company"].Value, " ").Trim();
        // A name that is empty after trimming, or longer than MaxCompanyNameLength, counts as no
        // name.
        return company.Length is > 0 and <= MaxCompanyNameLength ? company : null;
    }

    /// <summary>
    /// Whether a company a notice names is the organisation holding the Library — the two names compared with their
    /// case, punctuation and legal suffixes taken off, either one containing the other.
    /// </summary>
    public static bool NamesTheSameCompany(string? company, string? organizationName)
    {
        // A blank name on either side canonicalises to "", which the length check below turns into
        // false.
        var named = Canonical(company);
        var named_by = Canonical(organizationName);
        // Both names must keep at least three characters after canonicalising, so a short fragment
        // cannot sit inside every name. For example, "Acme Tools, Inc." and "ACME TOOLS" both
        // become "ACMETOOLS" and match.
        return named.Length >= 3 && named_by.Length >= 3
            && (named.Contains(named_by, System.StringComparison.Ordinal)
                || named_by.Contains(named, System.StringComparison.Ordinal));
    }

    /// <summary>A name with its case, punctuation and company suffix taken off — what every spelling of it shares.</summary>
    private static string Canonical(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";

        // Upper-casing comes first so the pattern needs only A-Z. Every other character, including
        // any non-ASCII letter, becomes a space.
        var flattened = NotLetterOrDigit.Replace(name.ToUpperInvariant(), " ");
        // Tokens are joined with no separator, so "ACME TOOLS" and "ACMETOOLS" compare equal.
        return string.Concat(Whitespace.Split(flattened)
            .Where(token => token.Length > 0 && !LegalSuffixes.Contains(token)));
    }

    /// <summary>
    /// The lazy group stops at the first ". " or at whitespace running to the end, and it cannot
    /// cross a semicolon.
    /// </summary>
    private static readonly Regex SolePropertyOf = new(
        // Ends at the end of its sentence (". ") or of the text.
        @"SOLE\s+PROPERTY\s+OF\b(?<company>[^;]+?)(?=\.\s|\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex NotLetterOrDigit = new(@"[^A-Z0-9 ]", RegexOptions.Compiled);

    /// <summary>
    /// Tokens a company name may carry that every company carries, so they neither name one nor keep two apart.
    /// </summary>
    private static readonly string[] LegalSuffixes =
    {
        "INC", "INCORPORATED", "LLC", "LTD", "LIMITED", "CORP", "CORPORATION", "CO", "COMPANY", "GMBH", "PLC", "SA", "PTY",
    };
}
