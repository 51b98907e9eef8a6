using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.MacroGeneration;

/// <summary>
/// SolidWorks methods that write a document or a file, in the spelling the macro
/// recorder uses.
///
/// <see cref="VbaSecurityScanner"/> builds its document-write rule from these lists.
/// </summary>
public static class SolidWorksDocumentWrites
{
    /// <summary>
    /// Members whose name begins with one of these, in the recorded spelling.
    /// </summary>
    public static readonly IReadOnlyList<string> Prefixes = new[]
    {
        "Save",
        "Export",
    };

    /// <summary>
    /// Members that write a file or a document without either prefix.
    /// </summary>
    public static readonly IReadOnlyList<string> Members = new[]
    {
        "CopyDocument",
        "MoveDocument",
        "ReplaceReferencedDocument",
        "RenameDocument",
    };

    /// <summary>
    /// True when the member named writes a file.
    ///
    /// Matching is on the member itself, not the text that appears before it, so
    /// <c>swModel.Save3(...)</c> and <c>swModel.SaveAs(...)</c> both resolve.
    ///
    /// The interface prefix is stripped, because a member recorded against a typed
    /// interface arrives as <c>ISldWorks.SaveAs3</c>.
    /// </summary>
    public static bool Names(string member)
    {
        // The interface prefix comes off before matching, so ISaveAs3 is judged as SaveAs3.
        string name = Bare(member);

        // Matching ignores case, as VBA does, so a member recorded as "save" in lower case also
        // matches here.
        return Prefixes.Any(prefix => name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            || Members.Contains(name, System.StringComparer.OrdinalIgnoreCase);
    }

    private static string Bare(string member)
    {
        return member.Length > 1 && member[0] == 'I' && char.IsUpper(member[1])
            ? member.Substring(1)
            : member;
    }
}
