using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A lapformátum-szövegben maradt kitöltetlen gyári helyőrzők (<c>&lt;INSERT …&gt;</c>)
/// felismerése, valamint a rajz tulajdonos cégének meghatározása és beírása.
/// </summary>
public static class SheetFormatPlaceholders
{
    /// <summary>A cégnév-helyőrző a gyári formátumban, szó szerint.</summary>
    public const string CompanyPlaceholder = "<INSERT COMPANY NAME HERE>";

    /// <summary>A tulajdonos megnevezése, ha nincs megadott cégnév.</summary>
    public const string UnnamedOwner = "THE OWNER OF THIS DRAWING";

    /// <summary>A kitöltetlen helyőrző nyitó része.</summary>
    private const string UnfilledOpening = "<INSERT";

    /// <summary>A kitöltetlen helyőrző záró karaktere.</summary>
    private const char UnfilledClosing = '>';

    /// <summary>A záró karakter nélküli, csonka helyőrző jelölése.</summary>
    private const string ElidedPlaceholder = "<INSERT …>";

    /// <summary>A cégnév megengedett legnagyobb hossza karakterben.</summary>
    public const int MaxCompanyNameLength = 60;

    /// <summary>
    /// A szöveg első kitöltetlen helyőrzője, ha van. Ha a nyitó részt nem követi záró
    /// karakter, a <see cref="ElidedPlaceholder"/> jelölést adja; helyőrző nélkül null.
    /// </summary>
    public static string UnfilledPlaceholderIn(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // The opening is found case-insensitively, so "<insert" counts as unfilled too.
        var start = text.IndexOf(UnfilledOpening, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        // The closing search starts at the opening, so a '>' earlier in the text is ignored.
        var end = text.IndexOf(UnfilledClosing, start);
        // No '>' after the opening: the marker is returned instead of a substring running to the
        // end of the text.
        if (end <= start)
        {
            return ElidedPlaceholder;
        }

        // Length includes the closing '>', e.g. start 4, end 10 gives 7 characters.
        return text.Substring(start, end - start + 1);
    }

    /// <summary>
    /// A szöveg még a gyári cégnév-helyőrzőt (<see cref="CompanyPlaceholder"/>) hordozza.
    /// </summary>
    public static bool StillCarriesTheCompanyPlaceholder(string text) =>
        text != null && text.Contains(CompanyPlaceholder, StringComparison.Ordinal);

    /// <summary>
    /// Az első tervezett megjegyzés, amelynek szövege kitöltött cégnevet nevez meg, a céggel együtt.
    /// </summary>
    public static (PlannedNote Note, string Company)? FindProprietaryNote(
        IEnumerable<PlannedNote> notes)
    {
        // Null notes and null note entries are tolerated; only the first note naming a filled
        // company wins.
        foreach (var note in notes ?? Enumerable.Empty<PlannedNote>())
        {
            var company = CompanyIn(note?.Text);
            if (company != null)
            {
                return (note, company);
            }
        }

        return null;
    }

    /// <summary>
    /// Az első megjegyzés-szövegben megnevezett, kitöltött cégnév, vagy null.
    /// </summary>
    public static string CompanyFromNoteTexts(IEnumerable<string> noteTexts)
    {
        foreach (var text in noteTexts ?? Enumerable.Empty<string>())
        {
            var company = CompanyIn(text);
            if (company != null)
            {
                return company;
            }
        }

        return null;
    }

    /// <summary>
    /// A szövegben megnevezett cég, ha a név maga nem kitöltetlen helyőrző.
    /// </summary>
    private static string CompanyIn(string noteText)
    {
        var company = DrawingOwnershipNotice.CompanyNamedIn(noteText);
        // A name that is itself an unfilled placeholder, such as the stock company placeholder, is
        // rejected so it is never written back as the owner.
        return company != null && UnfilledPlaceholderIn(company) == null ? company : null;
    }

    /// <summary>
    /// A terv cégneve: elsőként a terv saját megjegyzéseiben megnevezett cég, ennek
    /// hiányában a fejlécben megadott cégnév (levágva), egyébként null.
    /// </summary>
    public static string ResolveCompanyName(DrawingPlan plan)
    {
        if (plan != null)
        {
            // Company names in custom notes take precedence over the title-block company field.
            var noted = CompanyFromNoteTexts(plan.AnnotationPolicy?.CustomNotes?.Select(note => note?.Text));
            if (noted != null)
            {
                return noted;
            }

            // Trim follows Supplied.Text, so the returned name has no surrounding whitespace.
            var declared = Supplied.Text(plan.TitleBlock?.Company)?.Trim();
            if (declared != null)
            {
                return declared;
            }
        }

        return null;
    }

    /// <summary>
    /// A megadott cégnév levágva, vagy ennek hiányában az <see cref="UnnamedOwner"/>.
    /// </summary>
    public static string OwnerOr(string companyName) =>
        Supplied.Text(companyName)?.Trim() ?? UnnamedOwner;

    /// <summary>
    /// A cégnév-helyőrző cseréje a cégnévre. Ponttal végződő cégnévnél a helyőrzőt követő
    /// mondatvégi pontot is a név veszi át, hogy ne kerüljön két pont egymás után.
    /// </summary>
    public static string ApplyCompany(string noteText, string companyName)
    {
        // Throws on a null companyName; callers must resolve one first, e.g. through OwnerOr.
        var company = companyName.Trim();
        // Example: company "Acme Inc." with text "<INSERT COMPANY NAME HERE>." gives "Acme Inc."
        // rather than "Acme Inc..".
        if (company.EndsWith(".", StringComparison.Ordinal))
        {
            // This replacement must run before the plain one, or the plain one would consume the
            // placeholder and leave the extra period.
            noteText = noteText.Replace(CompanyPlaceholder + ".", company);
        }

        // Replacement is ordinal and case-sensitive, matching StillCarriesTheCompanyPlaceholder.
        return noteText.Replace(CompanyPlaceholder, company);
    }
}
