using System.IO;
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.MacroGeneration;

/// <summary>
/// Whether a macro may run, while the organisation's protected-path rules are
/// in force.
///
/// A macro names what it touches, so the check that the dispatcher makes for a
/// path typed in the prompt can be made here too — and it is the half that
/// stops a generated change from ending inside a protected folder.
/// </summary>
public static class VbaProtectedPathGate
{
    /// <summary>
    /// Words VBA builds text from one character at a time. A document's name
    /// rarely survives them, so a macro that carries them while the rules are
    /// in force is not allowed to run.
    /// </summary>
    private static readonly Regex BuildsTextFromCharacterCodes = new(
        @"(?<!\w)Chr[BW]?\$?\s*\(",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Why a macro may not run while the rules are in force, or null.
    /// </summary>
    public static string? RefusalForWhatTheMacroReaches(string vbaCode)
    {
        // This is read once, before any literal is examined, so the decision below uses a single
        // state of the rules.
        bool rulesInForce = ProtectedPathGuard.RefusesADocumentItCannotName();

        // Every literal that names a file is checked against the protected paths,
        // whether or not the stricter rules below are in force.
        foreach (string literal in VbaSecurityScanner.StringLiterals(vbaCode))
        {
            // Literals that carry no separator and no SolidWorks extension, such as "Sketch1", are
            // never sent to the path guard.
            if (!NamesAFile(literal))
                continue;

            // AbsentMeansRefused is passed, so a path whose status the guard cannot settle counts
            // against the macro.
            string? refusal = ProtectedPathGuard.RefusalForPath(literal, ProtectedPathStance.AbsentMeansRefused);
            if (refusal is not null)
                return refusal;
        }

        // When the rules are not in force, only the literal check above applies, and document
        // reach and Chr calls pass.
        if (!rulesInForce)
            return null;

        // The reach and Chr checks read the normalized text, so a comment cannot hide a call and a
        // call cannot escape as [OpenDoc6].
        string code = VbaSecurityScanner.AsVbaReadsIt(vbaCode);

        if (VbaDocumentReach.CallIn(code) is { } reach)
        {
            return Refused($"it calls {reach}, which can reach a document other than the active one");
        }

        // Matches Chr, ChrB, ChrW and their $ forms directly before an opening bracket; (?<!\w)
        // stops it from matching inside a longer name.
        if (BuildsTextFromCharacterCodes.Match(code) is { Success: true } built)
        {
            // The trailing bracket and space are trimmed, so "ChrW$ (" is reported as "ChrW$".
            return Refused($"it calls {built.Value.TrimEnd('(', ' ', '\t')}, which can assemble a file path one character at a time");
        }

        // With the rules in force, a literal that names a file refuses the macro even if the guard
        // approved its path.
        foreach (string literal in VbaSecurityScanner.StringLiterals(vbaCode))
        {
            if (NamesAFile(literal))
                return Refused($"it carries the text '{literal}', which can name a file");
        }

        return null;
    }

    private static bool NamesAFile(string literal)
    {
        // The volume separator is included, so "C:" alone counts as naming a file.
        if (literal.IndexOfAny(PathSeparators) >= 0)
            return true;

        foreach (string extension in DocumentExtensions)
        {
            // Only the three SolidWorks document extensions count, compared without regard to
            // case; "part.STEP" passes unless it contains a separator.
            if (literal.EndsWith(extension, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static readonly char[] PathSeparators =
    {
        Path.DirectorySeparatorChar,
        Path.AltDirectorySeparatorChar,
        Path.VolumeSeparatorChar,
    };

    /// <summary>
    /// The check is on the end of the string, so ".sldprt.bak" does not match.
    /// </summary>
    private static readonly string[] DocumentExtensions = { ".sldprt", ".sldasm", ".slddrw" };

    private static string Refused(string because)
    {
        return
            $"PROTECTED_PATH_NOT_APPROVED - this macro was not run because {because}. " +
            $"While the organisation's protected-path rules are in force, a macro may only change the document that is already active.";
    }
}
