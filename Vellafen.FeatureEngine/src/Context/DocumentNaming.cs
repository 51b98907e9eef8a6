using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Titles of SolidWorks documents: reading them, applying them and checking them for collisions.
/// </summary>
public static class DocumentNaming
{
    /// <summary>
    /// The longest file name allowed, in characters, before the native extension is taken off.
    /// </summary>
    private const Int32 LongestFileName = 255;

    /// <summary>
    /// The longest title that still fits a file name once the longest native extension is appended.
    /// </summary>
    public static readonly Int32 LongestTitle =
        LongestFileName - Enumerable.Max(CadFileHandling.NativeExtensions, extension => extension.Length);

    /// <summary>
    /// Characters a file name cannot hold.
    /// </summary>
    private static readonly Char[] Unusable = Path.GetInvalidFileNameChars();

    /// <summary>
    /// A message when an open document already holds this title, otherwise null. SolidWorks holds
    /// at most one document per title in a session.
    /// </summary>
    public static String? CollisionWith(String title, IEnumerable<String> openTitles)
    {
        // Titles are compared without their extension, so "Part1.SLDPRT" collides with "part1".
        String wanted = Normalize(title);
        var holders = openTitles.Where(open => String.Equals(Normalize(open), wanted, StringComparison.OrdinalIgnoreCase)).ToList();

        // Every matching open title is listed, so the message can name more than one holder.
        return holders.Count == 0
            ? null
            : $"'{title}' is already the title of an open document ({String.Join(", ", holders)}). SolidWorks holds "
            + "at most one document per name in a session, so both would answer to it. Give this one a different name, or activate_document the one that is already open.";
    }

    /// <summary>
    /// Checks a requested document name: a blank one asks for no name (null, accepted); otherwise the
    /// name, trimmed and without a native extension, must be non-empty, hold no character a file name
    /// cannot hold, and fit <see cref="LongestTitle"/>.
    /// </summary>
    public static Boolean TryAccept(String? raw, out String? name, out String? error)
    {
        name = null;
        error = null;
        if (String.IsNullOrWhiteSpace(raw)) return true;

        String title = Normalize(raw);
        if (title.Length == 0)
        {
            error = $"'{raw}' is only an extension; give the document a name.";
            return false;
        }
        var unusable = title.Where(character => Unusable.Contains(character)).Distinct().ToList();
        if (unusable.Count > 0)
        {
            error = $"The name '{title}' holds characters a file name cannot hold: {Describe(unusable)}. Choose a name without them.";
            return false;
        }
        if (title.Length > LongestTitle)
        {
            error = $"The name is {title.Length} characters long; a document name can be at most {LongestTitle}.";
            return false;
        }
        name = title;
        return true;
    }

    public static String? TitleOf(IModelDoc2? doc)
    {
        if (doc is null) return null;
        // A title that cannot be read gives null, and Normalize then treats it as empty.
        try { return doc.GetTitle(); }
        catch (Exception) { return null; }
    }

    /// <summary>True when SolidWorks now names the document what was asked.</summary>
    public static Boolean Apply(IModelDoc2 doc, String title)
    {
        // The title is read back rather than trusting SetTitle2, because SolidWorks may change the
        // name it applies.
        try { doc.SetTitle2(title); }
        catch (Exception) { return false; }
        // The read-back title is compared without extension or case, so a title that gains a
        // native extension still counts as applied.
        return String.Equals(Normalize(TitleOf(doc)), Normalize(title), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The title without surrounding spaces or a native extension; titles are compared case-insensitively.
    /// </summary>
    private static String Normalize(String? raw) => CadFileHandling.StripNativeExtension((raw ?? String.Empty).Trim()).Trim();

    private static String Describe(IReadOnlyList<Char> unusable) =>
        String.Join(", ", unusable.Select(character => Char.IsControl(character) ? $"U+{(Int32)character:X4}" : $"'{character}'"));
}
