namespace Vellafen.FeatureEngine.Context;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using System.Runtime.InteropServices;

/// <summary>
/// The one durable fact VELLAFEN can put inside a SolidWorks drawing: that VELLAFEN herself made it.
/// A drawing is SolidWorks's own format, so the drawing's custom properties are the document-level
/// slot the host offers, and the name says what the value is.
/// </summary>
public static class DrawingAuthorship
{
    /// <summary>The custom property that records that VELLAFEN made a drawing.</summary>
    public const string StampProperty = "VellafenGenerated";

    /// <summary>The document-wide custom-property scope (no configuration).</summary>
    private const string DocumentScope = "";

    /// <summary>Whether a property name is the VELLAFEN ownership stamp, matched the host's way.</summary>
    public static bool IsStampProperty(string? propertyName)
        => string.Equals(propertyName?.Trim(), StampProperty, StringComparison.OrdinalIgnoreCase);

    /// <summary>The refusal text for a tool that would set the VELLAFEN stamp, or null when the write may proceed.</summary>
    /// <remarks>
    /// The stamp is the one property a tool may READ and never WRITE: set it and VELLAFEN will
    /// then claim any sheet that carries it.
    /// </remarks>
    public static string? RefusalForWritingProperty(string? propertyName)
        => IsStampProperty(propertyName)
            ? "'" + StampProperty + "' is the property VELLAFEN reads to prove it made a drawing, so no " +
              "tool writes it"
            : null;

    /// <summary>
    /// Whether <paramref name="doc"/> is a drawing VELLAFEN herself produced AND that VELLAFEN
    /// recorded doing so.
    /// </summary>
    /// <remarks>
    /// Both conditions, never either: the name tells us VELLAFEN is the file's last known author,
    /// and the stamp is the durable record that it actually was. A drawing with the right name
    /// and no stamp is not ours; a drawing with the stamp and another name is a renamed file.
    /// </remarks>
    public static bool MadeByVellafen(IModelDoc2? doc)
        => doc is IDrawingDoc
            && VellafenDrawingNames.IsVellafenName(PathOf(doc))
            && StampOf(doc) is not null;

    /// <summary>
    /// The refusal text for a save in place onto <paramref name="doc"/>, or null when VELLAFEN
    /// made it or it is not a drawing, and the write may proceed.
    /// </summary>
    public static string? RefusalForSavingInPlace(IModelDoc2? doc)
        => doc is IDrawingDoc && !MadeByVellafen(doc)
            ? CannotShowItMade(NameOf(doc))
            : null;

    /// <summary>The refusal text for a save-as onto <paramref name="path"/>, or null when writing it is allowed.</summary>
    /// <remarks>
    /// A drawing path that does not carry a VELLAFEN name is refused; every other path may be written.
    /// </remarks>
    public static string? RefusalForSavingUnopened(string path)
        => CadFileHandling.NativeDocumentType(path) is swDocumentTypes_e.swDocDRAWING
            && !VellafenDrawingNames.IsVellafenName(path)
            ? CannotShowItMade(Path.GetFileName(path))
            : null;

    /// <summary>
    /// The drawing name may be null when both path and title reads failed; concatenation then
    /// leaves an empty quoted name instead of throwing.
    /// </summary>
    private static string CannotShowItMade(string drawingName)
        => "VELLAFEN can't show it made '" + drawingName + "', so VELLAFEN does not save over it";

    /// <summary>
    /// The name for the refusal message: the file's name when there is one, else SolidWorks's
    /// title (<c>"Drawing1.SLDDRW"</c> for a sheet nobody saved).
    /// </summary>
    private static string NameOf(IModelDoc2 doc)
    {
        var path = PathOf(doc);
        // An unsaved document returns an empty path, not null, so both cases fall back to the
        // title.
        return path is not null && path.Length > 0 ? Path.GetFileName(path) : TitleOf(doc);
    }

    private static string? TitleOf(IModelDoc2 doc)
    {
        try
        {
            return doc.GetTitle();
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// A COM failure yields null, which IsVellafenName receives for an unsaved or unreachable
    /// drawing.
    /// </summary>
    private static string? PathOf(IModelDoc2 doc)
    {
        try
        {
            return doc.GetPathName();
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// The stamp value, or null when the document carries none. The stored text when there is any,
    /// else the resolved value read through <see cref="CustomPropertyRead.Current"/>.
    /// </summary>
    public static string? StampOf(IModelDoc2 doc)
    {
        try
        {
            // An empty configuration name selects the document-level property set, so a stamp
            // stored only on a configuration is not found.
            var properties = doc.Extension?.get_CustomPropertyManager(DocumentScope);
            if (properties is null)
            {
                return null;
            }

            var held = CustomPropertyRead.Current(properties, StampProperty);
            // Whitespace-only text in either field counts as no stamp, so an emptied property
            // cannot prove authorship.
            return !string.IsNullOrWhiteSpace(held.Stored) ? held.Stored
                : !string.IsNullOrWhiteSpace(held.Resolved) ? held.Resolved
                : null;
        }
        catch (COMException)
        {
            // An unreadable property manager is treated as no stamp, which makes MadeByVellafen
            // false and the save refused.
            return null;
        }
    }
}
