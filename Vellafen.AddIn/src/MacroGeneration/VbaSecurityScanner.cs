using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.MacroGeneration;

/// <summary>
/// Blocks LLM-generated VBA macros that reach outside the modeling domain.
///
/// <para>
/// AI-generated macros are a screened execution surface: a hallucinated or hostile
/// script could otherwise call <c>Shell</c> or write the registry. VELLAFEN dispatches
/// the script through SolidWorks' own VBA interpreter, where nothing else inspects
/// generated code, so refusal must happen here — before the macro is ever run.
/// </para>
///
/// <para><b>Deterministic and local.</b> No LLM in this path; this is pure pattern
/// matching over the generated text.</para>
/// </summary>
public static class VbaSecurityScanner
{
    /// <summary>
    /// A doubled quote inside a literal stays in the literal: "a""b" is one match.
    /// </summary>
    private const string StringLiteral = "\"(?:[^\"]|\"\")*\"";
    private const string FileSystemObjectAccess = "FileSystemObject (arbitrary file access)";

    /// <summary>
    /// Scans a macro and lists every forbidden construct it carries, each once.
    /// </summary>
    public static ScanResult Scan(string vbaCode)
    {
        var result = new ScanResult();
        // Null, empty or whitespace-only code returns no violations, so it is not blocked.
        if (string.IsNullOrWhiteSpace(vbaCode))
            return result;

        // The reassignment means every later rule, literal stripping and the CreateObject check
        // all read the normalized text.
        vbaCode = AsVbaReadsIt(vbaCode);

        foreach (Rule rule in Rules)
        {
            if (rule.Pattern.IsMatch(vbaCode))
                result.Violations.Add(rule.Reason);
        }

        // File writes and hangs are judged on the code alone, so text inside a
        // literal cannot trip them.
        string withoutLiterals = StripStringLiterals(vbaCode);
        // These rules read the text with its literals emptied, so "Save report" inside a string
        // does not count as a save.
        foreach (Rule rule in FileWriteRules.Concat(HangRules))
        {
            if (rule.Pattern.IsMatch(withoutLiterals))
                result.Violations.Add(rule.Reason);
        }

        // A bare Do and a bare Loop count as a hang only when the code contains no Exit Do
        // anywhere, even one inside a different loop.
        if (BareDo.IsMatch(withoutLiterals) && BareLoop.IsMatch(withoutLiterals) && !ExitDo.IsMatch(withoutLiterals))
            result.Violations.Add("bare Do ... Loop with no exit condition (non-terminating loop — hangs the host)");

        // This reads the text with its literals intact, because the ProgId is the literal.
        foreach (Match call in CreateOrGetObjectCall.Matches(vbaCode))
        {
            string function = call.Groups["fn"].Value;
            Match literal = FirstProgIdLiteral.Match(call.Groups["args"].Value);
            // A call whose first argument is not quoted text, such as CreateObject(progVar), is always
            // refused.
            if (!literal.Success)
            {
                result.Violations.Add($"{function}(...) with a computed/dynamic ProgId (only the SolidWorks application object is permitted)");
                continue;
            }

            // Only leading and trailing spaces are trimmed before the prefix check.
            string progId = literal.Groups["prog"].Value.Trim();
            if (!IsAllowedProgId(progId))
                result.Violations.Add($"{function}(\"{progId}\") (only the SolidWorks application object is permitted)");
        }

        // Two rules share the FileSystemObject reason, so the list is made distinct without regard
        // to case and keeps first-seen order.
        List<string> distinct = result.Violations.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        result.Violations.Clear();
        result.Violations.AddRange(distinct);
        return result;
    }

    /// <summary>
    /// The code as VBA reads it: comments removed, continued lines joined, and a
    /// bracketed name turned back into the bare name. VBA is case-blind, and so are
    /// the rules that read this text.
    /// </summary>
    public static string AsVbaReadsIt(string vbaCode)
    {
        // Null gives an empty string, which lets StringLiterals be called on null and yield
        // nothing.
        if (string.IsNullOrEmpty(vbaCode))
            return "";

        // Comments first: a comment ending in '_' must not fuse with the line
        // after it.
        string code = StripVbaComments(vbaCode);
        // A continuation needs at least one space or tab before the underscore; "a_\n" is left
        // alone.
        code = LineContinuation.Replace(code, " ");

        // A text literal is kept whole; a bracketed name becomes the name.
        return StringOrBracketedName.Replace(code, m =>
            m.Groups["name"].Success ? m.Groups["name"].Value : m.Value);
    }

    /// <summary>
    /// The contents of every string literal in the macro, as VBA reads it, with
    /// doubled quotes turned back into one.
    /// </summary>
    public static IEnumerable<string> StringLiterals(string vbaCode)
    {
        // Literals are taken from the normalized text, so a quote inside a comment never yields a
        // literal.
        foreach (Match literal in VbaStringLiteral.Matches(AsVbaReadsIt(vbaCode)))
        {
            string text = literal.Value;
            // The outer quotes are dropped and each doubled quote becomes one, e.g. "say ""hi"""
            // yields say "hi".
            yield return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
        }
    }

    private static string StripVbaComments(string code)
    {
        var sb = new StringBuilder(code.Length);

        // Splitting on '\n' alone leaves any '\r' at the end of each line, and the join below uses
        // '\n' only.
        foreach (string raw in code.Split('\n'))
        {
            string line = raw;

            // A whole-line Rem comment, recognised before the quote scan so an
            // apostrophe inside its own text cannot change how the line is read.
            string trimmed = line.TrimStart();
            // Rem is recognised only at the start of a line; a Rem after a colon is not removed.
            if (trimmed.StartsWith("Rem ", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("Rem", StringComparison.OrdinalIgnoreCase))
            {
                // An empty line is kept in place so that the line count stays the same.
                sb.Append('\n');
                continue;
            }

            // An apostrophe only opens a comment outside a string literal; scan
            // once, tracking literal state, rather than blanking literal content
            // (which corrupts embedded file paths).
            bool inString = false;
            int commentStart = -1;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Toggling on each quote handles doubled quotes as well, since "" flips the state
                // twice.
                if (c == '"')
                    inString = !inString;
                else if (c == '\'' && !inString)
                {
                    commentStart = i;
                    break;
                }
            }

            if (commentStart >= 0)
                line = line[..commentStart];

            sb.Append(line).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Empties every string literal, so text inside one is never judged as code.
    /// </summary>
    private static string StripStringLiterals(string code)
    {
        // Each literal becomes "", so the code around it keeps its shape and rules anchored on its
        // position still apply.
        return VbaStringLiteral.Replace(code, "\"\"");
    }

    /// <summary>
    /// Comma-separated list of the forbidden constructs, used by the Layer-2 repair
    /// prompt so the model is told exactly which concepts to avoid.
    /// </summary>
    public static string ForbiddenSummary => _forbiddenSummary.Value;

    /// <summary>
    /// Built on first use after all the rule arrays are initialised; reasons that name the same
    /// thing appear once.
    /// </summary>
    private static readonly Lazy<string> _forbiddenSummary = new(() =>
        string.Join(", ", Rules.Concat(FileWriteRules).Concat(HangRules).Select(rule => Named(rule.Reason)).Distinct(StringComparer.Ordinal)));

    /// <summary>The object a violation reason names (conditional text after it).</summary>
    private static string Named(string reason)
    {
        // A cut at position 0 is ignored, so a reason that begins with " (" is kept whole.
        int cut = reason.IndexOf(" (", StringComparison.Ordinal);
        return cut > 0 ? reason[..cut] : reason;
    }

    /// <summary>A VBA string literal, doubled quotes included.</summary>
    private static readonly Regex VbaStringLiteral = new(StringLiteral, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A string literal, or a bracketed name whose bare name is captured.</summary>
    private static readonly Regex StringOrBracketedName = new(
        StringLiteral + "|" +
        // Not across a literal or a line break.
        @"\[(?<name>[^\]\r\n""]*)\]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Line continuations: a statement split with " _" reads as one line.</summary>
    private static readonly Regex LineContinuation = new(
        @"[ \t]+_[ \t]*\r?\n[ \t]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// CreateObject(...)/GetObject(...) call: the function, maximal non-terminating
    /// argument capture (a literal opening the arguments, or following an omitted first one
    /// as in GetObject(, "..."), decides the ProgId).
    /// </summary>
    private static readonly Regex CreateOrGetObjectCall = new(
        @"(?<![\w.])(?:VBA\.)?(?:Interaction\.)?(?<fn>CreateObject|GetObject)\s*\(\s*(?<args>[^)\r\n]*)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Quoted (single- or double-quoted) literal opening a captured
    /// argument block or following its omitted first argument — the ProgId when present; a
    /// variable ProgId contributes no literal and remains blocked.</summary>
    private static readonly Regex FirstProgIdLiteral = new(
        @"^(?:,\s*)?(?<q>[""'])(?<prog>[^""']*)\k<q>", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A ProgId is allowed only when it refers to the SolidWorks application object
    /// (<c>SldWorks.Application</c>) as its leading segment (optionally followed by a
    /// revision suffix such as <c>.35</c> or <c>.31</c>). Any other ProgId — shell,
    /// WScript, FileSystemObject, etc. — remains blocked.
    /// </summary>
    private static bool IsAllowedProgId(string progId)
    {
        // An empty or blank literal, such as CreateObject(""), is refused.
        if (string.IsNullOrWhiteSpace(progId))
            return false;

        // Only the start is compared, so any text after SldWorks.Application is accepted along
        // with it.
        return progId.StartsWith("SldWorks.Application", StringComparison.OrdinalIgnoreCase);
    }

    // Each rule: human-readable reason + case-insensitive regex. \b boundaries keep
    // common prose words from false-positiving (e.g. "ShellCut", "Killer").
    //
    // The CreateObject(...)/GetObject(...) check is NOT a flat pattern: the call is
    // allowed only when its ProgId argument refers to SldWorks.Application.
    private static readonly Rule[] Rules =
    {
        new(@"(?<![\w.])(?:VBA\.)?(?:Interaction\.)?Shell\b", "process execution via Shell()"),
        new(@"WScript\.Shell", "WScript.Shell (process/registry execution)"),
        new(@"Shell\.Application", "Shell.Application (process/file execution)"),
        new(@"(?<![\w.])SendKeys\s*[(""']", "SendKeys (input injection)"),
        new(@"(?<![\w.])AppActivate\b", "AppActivate (window/input automation)"),
        // Arbitrary file/process access beyond SolidWorks.
        new(@"Scripting\.FileSystemObject", FileSystemObjectAccess),
        new(@"(?<![\w.])FileSystemObject\b", FileSystemObjectAccess),
        new(@"(?<![\w.])Kill\b", "Kill (file deletion)"),
        new(@"(?<![\w.])RmDir\b", "RmDir (directory deletion)"),
        new(@"(?<![\w.])SetAttr\s+", "SetAttr (file attribute change)"),
        new(@"ADODB\.Stream", "ADODB.Stream (binary file write)"),
        new(@"(?<![\w.])FileCopy\b", "VBA FileCopy (file copy)"),
        new(@"(?<![\w.])MkDir\b", "VBA MkDir (directory creation)"),
        new(@"(?<![\w.])ChDir\b", "VBA ChDir (change directory)"),
        new(@"(?<![\w.])ChDrive\b", "VBA ChDrive (change drive)"),
        new(@"MSXML2", "MSXML2 (network request)"),
        new(@"(?<![\w.])XMLHTTP", "XMLHTTP (network request)"),
        new(@"WinHttp", "WinHttp (network request)"),
        new(@"ServerXMLHTTP", "ServerXMLHTTP (network request)"),
        new(@"URLDownloadToFile", "URLDownloadToFile (remote download)"),
        new(@"InternetExplorer\.Application", "InternetExplorer.Application (network/automation)"),
        // Win32 P/Invoke via VBA Declare.
        new(@"(?<![\w.])Declare\s+(PtrSafe\s+)?(Function|Sub)\b", "Declare ... Lib (Win32 P/Invoke)"),
        // Registry mutation via the Shell object.
        new(@"\.RegWrite\b", "registry write (RegWrite)"),
        new(@"\.RegDelete\b", "registry delete (RegDelete)"),
        // Meta-execution: runs SolidWorks macros/commands this regex scan does not
        // inspect — they escape it, so the dispatch refuses them outright.
        new(@"\.\s*Run(?:Macro\d*|AttachedMacro)\b", "RunMacro2/RunMacro/RunAttachedMacro (runs macro code this scan never sees)"),
        new(@"\.\s*Run(?:Command|JournalCmd|XMLCommand)\b", "RunCommand/RunJournalCmd/RunXMLCommand (arbitrary SolidWorks command dispatch)"),
        new(@"(?<![\w.])CallByName\b", "CallByName (dispatch by a computed member name — escapes this scan)"),
        // Any reference to the property VELLAFEN uses to recognise drawings it made.
        new(Regex.Escape("VellafenGenerated"), "VellafenGenerated (the property VELLAFEN reads to prove it made a drawing; no macro writes it)"),
        // Closes or reloads documents behind the user's back, discarding unsaved work.
        new(@"\.\s*(?:CloseDoc|CloseAllDocuments|CloseAndReopen|QuitDoc|ExitApp|ReloadOrReplace|Close|Quit)\b",
            "CloseDoc/CloseAllDocuments/CloseAndReopen/QuitDoc/ExitApp/Close/Quit/ReloadOrReplace (closes or reloads documents and throws away their unsaved work)"),
    };

    /// <summary>
    /// File writes. A generated macro must not save or export documents itself, nor
    /// write files through VBA's own file statements; these are matched on the code
    /// with its string literals emptied.
    /// </summary>
    private static readonly Rule[] FileWriteRules =
    {
        // Any member beginning with a document-write prefix, or named as a
        // document-write member, with or without the typed-interface I prefix.
        new(@"\.\s*I?(?:" + string.Join("|",
                SolidWorksDocumentWrites.Prefixes.Select(prefix => prefix + @"\w*")
                    .Concat(SolidWorksDocumentWrites.Members)) + @")\b",
             string.Join("/", SolidWorksDocumentWrites.Prefixes.Select(prefix => prefix + "*")
                .Concat(SolidWorksDocumentWrites.Members)) + " (writes a document or file; save with save_or_export)"),
        new(@"(?<![\w.])Open\s+[^\r\n]*?\bFor\s+(?:Output|Append|Binary|Random)\b", "VBA Open ... For Output/Append/Binary/Random (file write)"),
        new(@"(?<![\w.])(?:Print|Write)\s*#|(?<![\w.])(?<!Property\s+)Put\s+#?[^,\r\n]+,", "VBA Print #/Write #/Put # (file write)"),
        // Renames/moves a file (anchored at a statement start so a Type member
        // `Name As String` does not match).
        new(@"(?m)(?:^|:|\bThen\b|\bElse\b)[ \t]*Name[ \t]+(?!As\b)(?!=)[^\r\n:]*?[ \t]As[ \t]+\S", "VBA Name ... As (renames or moves a file)"),
    };

    /// <summary>
    /// Constructs that would make the macro hang or prompt for input in the headless
    /// SolidWorks host: modal dialogs, busy-waits, loops whose condition never
    /// changes, and For loops with an enormous fixed bound (nine digits or more).
    /// </summary>
    private static readonly Rule[] HangRules =
    {
        new(@"(?<![\w.])(?:VBA\.)?(?:Interaction\.)?(?:MsgBox|InputBox)\b|\.\s*(?:SendMsgToUser\d*|GetOpenFileName\d*|PropertySheet)\b", "MsgBox/InputBox/SendMsgToUser/GetOpenFileName/PropertySheet (modal dialog — hangs the headless SolidWorks host)"),
        new(@"(?<![\w.])(?:VBA\.)?DoEvents\b", "DoEvents (busy-wait — spins/hangs the headless SolidWorks host)"),
        new(@"(?<![\w.])Do\s+While\s*\(?\s*(?:True|1\s*=\s*1)\b", "Do While True/1=1 (non-terminating loop — hangs the host)"),
        new(@"(?<![\w.])Do\s+Until\s*\(?\s*(?:False|0\s*=\s*1)\b", "Do Until False/0=1 (non-terminating loop — hangs the host)"),
        new(@"(?<![\w.])While\s*\(?\s*True\b", "While True (non-terminating loop — hangs the host)"),
        new(@"(?<![\w.])Loop\s+While\s*\(?\s*(?:True|1\s*=\s*1)\b", "Loop While True/1=1 (non-terminating loop — hangs the host)"),
        new(@"(?<![\w.])Loop\s+Until\s*\(?\s*(?:False|0\s*=\s*1)\b", "Loop Until False/0=1 (non-terminating loop — hangs the host)"),
        new(@"(?<![\w.])For\s+\w+\s*=\s*-?\d+\s+To\s+\d{9,}\b", "For loop with an enormous fixed bound (effectively non-terminating — hangs the host)"),
    };

    /// <summary>
    /// Multiline mode lets $ match before \n, but a '\r' left by the split stops a match, so CRLF
    /// input relies on the \r?\n branch.
    /// </summary>
    private static readonly Regex BareDo = new(@"(?<![\w.])Do[ \t]*(?:\r?\n|:|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex BareLoop = new(@"(?<![\w.])Loop[ \t]*(?:\r?\n|:|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ExitDo = new(@"(?<![\w.])Exit[ \t]+Do\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Outcome of a scan: zero violations means the macro may be dispatched.</summary>
    public sealed class ScanResult
    {
        /// <summary>
        /// Scan writes straight into this list and then rewrites it deduplicated before returning.
        /// </summary>
        public List<string> Violations { get; } = new();
        /// <summary>
        /// Blocked exactly when at least one violation was recorded.
        /// </summary>
        public bool IsBlocked => Violations.Count > 0;
    }

    private sealed class Rule
    {
        public Regex Pattern { get; }
        public string Reason { get; }

        public Rule(string pattern, string reason)
        {
            // Every rule is case-blind and compiled once, because the arrays are static.
            Pattern = new Regex(pattern,
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            Reason = reason;
        }
    }
}
