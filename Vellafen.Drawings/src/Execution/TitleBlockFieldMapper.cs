namespace Vellafen.Drawings.Execution;

/// <summary>
/// Maps a document-property name or a title-block caption ("DRAWN BY:", "DWG. NO.") to the
/// <see cref="TitleBlockSlot"/> it stands for, and names the property each slot is written under.
/// </summary>
public static class TitleBlockFieldMapper
{
    /// <summary>
    /// Each slot with the spellings that name it, compared with case, spaces and punctuation
    /// removed; slots are tried in the title block's first-match order.
    /// </summary>
    private static readonly (TitleBlockSlot Slot, string Property, string[] Spellings)[] Slots =
    [
        (TitleBlockSlot.PartNumber, "PartNumber", ["partnumber", "partno", "partnum", "pn", "itemnumber", "itemno"]),
        (TitleBlockSlot.Description, "Description", ["description", "desc", "title"]),
        (TitleBlockSlot.Material, "Material", ["material", "matl", "mat"]),
        (TitleBlockSlot.Weight, "Weight", ["weight", "mass", "wt"]),
        (TitleBlockSlot.Revision, "Revision", ["revision", "rev", "revno", "revlevel"]),
        (TitleBlockSlot.DrawnBy, "DrawnBy", ["drawnby", "drawn", "draftsman", "drafter", "author"]),
        (TitleBlockSlot.DrawingNumber, "DrawingNumber", ["drawingnumber", "drawingno", "dwgno", "dwgnumber", "documentnumber", "docno"]),
        (TitleBlockSlot.Finish, "Finish", ["finish", "surfacefinish", "coating", "treatment"]),
        (TitleBlockSlot.Date, "Date", ["date", "drawndate", "drawingdate", "datedrawn"]),
        (TitleBlockSlot.Company, "Company", ["company", "companyname", "organisation", "organization"]),
        (TitleBlockSlot.StockSize, "StockSize", ["stocksize", "stock", "blanksize", "rawsize"]),
        (TitleBlockSlot.OverallSize, "OverallSize", ["overallsize", "overalldimensions", "envelope"]),
        (TitleBlockSlot.Scale, "Scale", ["scale"]),
        (TitleBlockSlot.SheetSize, "SheetSize", ["sheetsize", "papersize"]),
    ];

    /// <summary>The slot a property name or caption stands for; <see cref="TitleBlockSlot.Unknown"/> when none.</summary>
    public static TitleBlockSlot Map(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return TitleBlockSlot.Unknown;
        var key = new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        foreach (var (slot, _, spellings) in Slots)
        {
            if (spellings.Contains(key, StringComparer.Ordinal)) return slot;
        }

        return TitleBlockSlot.Unknown;
    }

    /// <summary>The property a slot is written under; empty for an unknown slot.</summary>
    public static string PropertyNamed(TitleBlockSlot slot) => CanonicalPropertyName(slot) ?? "";

    /// <summary>The property a slot is written under; null for an unknown slot.</summary>
    public static string? CanonicalPropertyName(TitleBlockSlot slot) =>
        Slots.Where(entry => entry.Slot == slot).Select(entry => entry.Property).FirstOrDefault();

    /// <summary>Slots the sheet itself resolves (its scale and size) rather than a property.</summary>
    public static bool IsSheetOwnedSlot(TitleBlockSlot slot) => slot is TitleBlockSlot.Scale or TitleBlockSlot.SheetSize;

    /// <summary>Slots whose value is measured from the part rather than authored.</summary>
    public static bool IsMeasuredFromThePart(TitleBlockSlot slot) =>
        slot is TitleBlockSlot.Weight or TitleBlockSlot.OverallSize or TitleBlockSlot.StockSize;

    /// <summary>Slots that hold the company's own convention, kept as the format prints them.</summary>
    public static bool IsCompanyConvention(TitleBlockSlot slot) => slot is TitleBlockSlot.Company;

    /// <summary>Slots written only where a sheet-format note links them, as no standard format shows them.</summary>
    public static bool IsWrittenOnlyWhereLinked(TitleBlockSlot slot) => slot is TitleBlockSlot.Finish or TitleBlockSlot.Company;
}
