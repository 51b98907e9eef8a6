using System.Text.RegularExpressions;

namespace Vellafen.FeatureEngine.Audit;

/// <summary>
/// Redacts machine-specific identifiers and secrets from log text. One place that
/// bug-report logs, evidence bundles, and the local metrics sink all call, so
/// "safe to attach to an issue" means the same thing in every output.
/// </summary>
public static class LogRedactor
{
    // Anything that could identify the operator or a confidential design.

    // A drive root or a UNC share, which starts every embedded path.
    private const string Root = @"(?:[A-Za-z]:[\\/]|\\\\[A-Za-z0-9._$-]+\\)";

    // A path character, or a space that still has a separator ahead of it in the same
    // path, so a directory name with spaces in it stays part of the match.
    private const string PathChar = @"(?:[^\s""'<>|,;)\]}\\]|\\(?!""))";
    /// <summary>
    /// The lookahead admits the space only when a later separator closes the same run of path
    /// characters, so "C:\My Docs\a" stays one match while "C:\a then text" stops at the space.
    /// </summary>
    private const string SpaceBeforeASeparator = @"\x20(?=(?:[^\s""'<>|,;)\]}\\]|\\(?!""))*[\\/])";

    // A space inside the file's own name, so "Bolt Plate.SLDPRT" is caught only when
    // an extension follows it. The extension is what keeps a plain sentence,
    // "Thin Part. Some other text", out of the redaction.
    private const string SpaceInsideAFileName = @"\x20(?=[^""'<>|\r\n\\/]*?\.[A-Za-z][A-Za-z0-9_]{0,7}(?![A-Za-z0-9]))";

    /// <summary>
    /// The lookbehind keeps a drive letter glued to a preceding word ("xC:\") from starting a
    /// match. Each step takes a path character or one of the two space forms, so a trailing
    /// sentence is left alone.
    /// </summary>
    private static readonly Regex EmbeddedPath = new Regex(
        @"(?<![A-Za-z0-9])" + Root + @"(?:" + PathChar + "|" + SpaceBeforeASeparator + "|" + SpaceInsideAFileName + @")*",
        RegexOptions.Compiled);

    // A design's own name, which identifies a project too and may contain spaces.
    // The first character is a word character rather than a letter, so a name that
    // opens with a digit ("7_gear.SLDPRT") is caught.
    private static readonly string DocumentExtensions = string.Join(
        "|", Shared.CadFileExtensions.All.Append(".pdf").Select(extension => Regex.Escape(extension.TrimStart('.'))));

    /// <summary>
    /// The name must be followed by its own opening quote, optionally after escaped backslashes, so
    /// a JSON-escaped value such as "\"Bolt.SLDPRT\\\"" still matches; only the name is hashed and
    /// the quote is put back.
    /// </summary>
    private static readonly Regex QuotedDocumentName = new Regex(
        @"(?<quote>['""])(?<name>\w[^'""\r\n\\/<>|:*?]*?\.(?:" + DocumentExtensions + @"))(?=\\*\k<quote>)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The lookbehind refuses a start just after a separator, colon or dot, so a name already
    /// inside a path or a digest is not matched a second time.
    /// </summary>
    private static readonly Regex BareDocumentName = new Regex(
        @"(?<![\w.\-\\/:$])\w[\w.\-]*\.(?:" + DocumentExtensions + @")(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Whole-value forms, with no quotes or sentence around them: a single value that is
    // a path or a document name. The anchored path form ends at the first character
    // that cannot appear in a referenced file name (a quote, a newline, a tab, <>|*?).
    private static readonly Regex WholeRootedPath = new Regex(
        "^" + Root + @"[^""<>|\r\n\t*?]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// A colon is excluded here, so a drive-rooted value never matches as a bare name and falls to
    /// the rooted-path check.
    /// </summary>
    private static readonly Regex WholeDocumentName = new Regex(
        @"^\w[^\\/""<>|\r\n\t*?:]*\.(?:" + DocumentExtensions + @")$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // What separates a real file name from a sentence that merely ends in a period: a
    // letter-led extension of at most eight characters.
    private static readonly Regex EndsInAFileExtension = new Regex(
        @"\.[A-Za-z][A-Za-z0-9_]{0,7}$",
        RegexOptions.Compiled);

    // The longest path Windows accepts in its extended-length form. A longer value is
    // never taken as one whole reference and falls through to the embedded pass.
    private const int MaxWholeReferenceChars = 32767;

    // The separators that end a path's directories, used to recover the document's
    // own name from a whole reference.
    private static readonly char[] Separators = { '\\', '/' };
    /// <summary>
    /// Characters stripped from a reference's end before hashing: "C:\a\b.SLDPRT." and
    /// "C:\a\b.SLDPRT" give the same digest.
    /// </summary>
    private static readonly char[] ReferenceTail = { '.', ' ', '\\', '/' };
    /// <summary>
    /// The lookbehind keeps a leading run intact, so a UNC "\\server" prefix is not collapsed into
    /// one backslash.
    /// </summary>
    private static readonly Regex SeparatorRun = new Regex(@"(?<!^)[\\/]+", RegexOptions.Compiled);

    // Email addresses, which are personally identifying on their own.
    private static readonly Regex Email = new Regex(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Credentials that can land in a log. The name must stay immediately adjacent to
    // the assignment.
    private static readonly (Regex Pattern, string Replacement)[] Secrets =
    {
        // The header is a name and a value, so this is the one place a space is wanted
        // inside a secret's name.
        (new Regex(@"(?i)(bearer\s+)[^\s,;""']+", RegexOptions.Compiled), "$1" + SecretMarker),
        (new Regex(@"(?i)((?:token|secret|password|pwd|api[_-]?key)\s*[:=]\s*)[^\s,;""']+", RegexOptions.Compiled), "$1" + SecretMarker),
        (new Regex(@"(?i)\b(?:sk|pk-lf|ghp|xoxb)-[a-z0-9_-]{8,}\b", RegexOptions.Compiled), SecretMarker)
    };

    /// <summary>
    /// Must not itself look like a secret or a path, since the marker text survives every later
    /// pass unchanged.
    /// </summary>
    private const string SecretMarker = "[redacted]";

    /// <summary>
    /// Replaces the paths, document names, and email addresses in the text with their
    /// digests, and masks credentials.
    /// </summary>
    public static string Scrub(string? text)
    {
        // Null comes back as an empty string and an empty string as itself, so callers never
        // receive null.
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // Only the whole-reference check sees the trimmed form; every embedded pass runs on the
        // untrimmed text so surrounding whitespace is preserved.
        string trimmed = text.Trim();

        // One whole document reference, anchored at both ends, is hashed as a single
        // name rather than one embedded match at a time.
        if (IsWholeDocumentReference(trimmed))
            return DocumentToken(trimmed);

        // Paths go first: after they become digests, the document-name passes cannot hash the file
        // name inside a path a second time.
        string scrubbed = EmbeddedPath.Replace(text, match => HashKeepingTheTail(match.Value));

        scrubbed = QuotedDocumentName.Replace(
            scrubbed,
            match => match.Groups["quote"].Value + DocumentToken(match.Groups["name"].Value));
        // Runs after the quoted pass, whose digests carry no document extension and so are never
        // rematched.
        scrubbed = BareDocumentName.Replace(scrubbed, match => DocumentToken(match.Value));
        // Emails are hashed after paths and names so an address's domain cannot be mistaken for
        // part of a file reference.
        scrubbed = Email.Replace(scrubbed, match => PathHasher.HashEmail(match.Value));

        // Secrets are masked last so a token written inside a path is hashed with the path rather
        // than masked separately.
        return ScrubSecrets(scrubbed);
    }

    /// <summary>
    /// Removes every embedded path from the text outright instead of hashing it.
    /// </summary>
    public static string WithoutPaths(string? text) =>
        EmbeddedPath.Replace(text!, string.Empty);

    /// <summary>
    /// Masks only the credential forms, for text that has already been hashed by the
    /// caller and would double-hash under another pass.
    /// </summary>
    public static string ScrubSecrets(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // Patterns run in order; once the bearer form has masked a value, the marker contains none
        // of the later patterns' trigger words.
        foreach (var (pattern, replacement) in Secrets)
            text = pattern.Replace(text, replacement);

        return text;
    }

    // Trailing dots, spaces, and separators are dropped and each run of separators after
    // the first character becomes one backslash, so two spellings of the same reference
    // hash the same.
    public static string DocumentToken(string reference)
    {
        string trimmed = reference.Trim();
        // "C:\a//b\\c.SLDPRT" becomes "C:\a\b\c.SLDPRT" before hashing.
        string candidate = SeparatorRun.Replace(trimmed.TrimEnd(ReferenceTail), @"\");
        return PathHasher.Hash(candidate);
    }

    // A value longer than any path is never one document reference.
    private static bool IsWholeDocumentReference(string trimmed)
    {
        // An empty or overlong value always goes through the embedded passes instead.
        if (trimmed.Length == 0 || trimmed.Length > MaxWholeReferenceChars)
            return false;

        if (WholeDocumentName.IsMatch(trimmed))
            return true;

        if (!WholeRootedPath.IsMatch(trimmed))
            return false;

        // A space is a file-name character, so "C:\Users\a b" is one file. But an
        // unquoted path may also run into a sentence after it, so a space in the last
        // segment is only allowed once that segment ends in an extension.
        return !trimmed[(trimmed.LastIndexOfAny(Separators) + 1)..].Contains(' ')
               || EndsInAFileExtension.IsMatch(trimmed[(trimmed.LastIndexOfAny(Separators) + 1)..]);
    }

    /// <summary>
    /// Hashes the path without its trailing dots, spaces or separators and re-appends them, so
    /// "C:\a\b.SLDPRT." keeps its sentence-ending period.
    /// </summary>
    private static string HashKeepingTheTail(string match)
    {
        string candidate = match.TrimEnd(ReferenceTail);
        return DocumentToken(candidate) + match[candidate.Length..];
    }
}
