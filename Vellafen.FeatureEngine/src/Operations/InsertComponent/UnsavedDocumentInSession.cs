using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// Open documents that have never been saved — working copies that have no file on disk
/// to insert — and the note that points an agent at them.
///
/// <para>A document counts as unsaved while SolidWorks answers <c>GetPathName</c> with an
/// empty path.</para>
/// </summary>
public static class UnsavedDocumentInSession
{
    /// <summary>
    /// Caps how many titles a note lists, so a session with many working copies keeps the message
    /// short.
    /// </summary>
    private const int TitlesNamed = 8;

    /// <summary>Titles of every open document with no file on disk behind it.</summary>
    public static IReadOnlyList<string> Titles(ISldWorks? app)
        => Unsaved(app)
            .Select(DocumentNaming.TitleOf)
            .OfType<string>()
            .Where(title => title.Length > 0)
            .ToList();

    /// <summary>The open working copy whose title names the same part <paramref name="name"/> does, or null — requires an open session, so a null app never matches.</summary>
    public static IModelDoc2? Named(ISldWorks? app, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // Directory and native extension are dropped so "Bracket", "Bracket.SLDPRT" and
        // "C:\x\Bracket.sldprt" all look for the same title.
        var wanted = CadFileHandling.StripNativeExtension(Path.GetFileName(name.Trim()));
        if (wanted.Length == 0)
            return null;
        // First match wins; two working copies with the same title return whichever comes first in
        // the list.
        return Unsaved(app).FirstOrDefault(open =>
            string.Equals(CadFileHandling.StripNativeExtension(DocumentNaming.TitleOf(open)?.Trim() ?? string.Empty),
                wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The redirect sentence for an insertion failure, or null when there is no open working copy
    /// to point at. Names up to eight titles and counts the rest.
    /// </summary>
    public static string? Note(IReadOnlyList<string> unsavedTitles)
    {
        if (unsavedTitles.Count == 0)
            return null;
        var listed = string.Join(", ", unsavedTitles.Take(TitlesNamed));
        // With 11 titles, eight are named and " and 3 more" is appended.
        var rest = unsavedTitles.Count > TitlesNamed ? $" and {unsavedTitles.Count - TitlesNamed} more" : "";
        return "Open documents with no file yet: " + listed + rest +
               ". Pass one of those titles as filePath and the host saves it beside the assembly before inserting it.";
    }

    private static IEnumerable<IModelDoc2> Unsaved(ISldWorks? app)
        => app == null ? [] : OpenDocument.All(app).Where(open => !HasBeenWritten(open));

    private static bool HasBeenWritten(IModelDoc2 doc)
    {
        try
        {
            // Whitespace-only paths count as unsaved, matching the empty-path rule above.
            return !string.IsNullOrWhiteSpace(doc.GetPathName());
        }
        catch (System.Exception)
        {
            // A failed query is not evidence the document is unsaved, so it is not listed as
            // one.
            return true;
        }
    }
}
