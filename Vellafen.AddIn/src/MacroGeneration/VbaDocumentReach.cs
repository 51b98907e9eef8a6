using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.MacroGeneration;

/// <summary>
/// Calls that reach a SolidWorks document other than the active one, or that
/// close, reload or enumerate documents.
///
/// A document opened or fetched by one of these calls never passes through the
/// host's own document route, so a macro carrying one is reported by name.
/// </summary>
public static class VbaDocumentReach
{
    // The member followed by any of the spellings SolidWorks reports for it,
    // typed interface included: the reach is in the spelling, not in the prefix.
    private static readonly Regex AnotherDocument = new(
        @"\.\s*(?<member>" +
            @"I?(?:" +
                // Opening or activating another document.
                @"OpenDoc\w*|OpenModelConfiguration|ActivateDoc\w*|GetOpenDocument\w*|" +
                // Enumeration is reach even when no document is named here.
                @"GetDocuments|GetFirstDocument\d*|GetNext|EnumDocuments\d*|" +
                @"GetModelDoc\d*|LoadFile\d*|" +
                @"GetEditTarget\d*|ModelDoc|ReferencedDocument|AccessBeltPart|" +
                // Closing, reopening or reloading a document.
                @"CloseDoc|QuitDoc|CloseAllDocuments|CloseAndReopen\d*|" +
                @"ReloadOrReplace|(?:Get)?ModelWindows|ShowModelWindow" +
            @")" +
        @")\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The name of the call in <paramref name="code"/> that reaches another
    /// document, or <c>null</c>. VBA need not match case, so the code is read as
    /// VBA reads it.
    /// </summary>
    public static string? CallIn(string code)
    {
        // Only the first matching call is reported, even when the macro carries several.
        var hit = AnotherDocument.Match(code);
        return hit.Success ? hit.Groups["member"].Value : null;
    }
}
