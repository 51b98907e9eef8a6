using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Shared;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Which template tier a drawing's sheet belongs to, decided in one place so
/// that the target and the check that grades it cannot disagree.
/// </summary>
internal static class TemplateTier
{
    /// <summary>
    /// Whether the named template is the customer's own standard.
    /// </summary>
    public static bool IsCustomerFormat(string templateSource) =>
        string.Equals(templateSource, "customer_template", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the choice is a built-in template: not the customer's own, and
    /// with a template path.
    /// </summary>
    public static bool IsBuiltInTemplate(string templateSource, string templatePath) =>
        !IsCustomerFormat(templateSource) && !string.IsNullOrWhiteSpace(templatePath);

    /// <summary>
    /// The sheet size to state for a built-in template, and <c>null</c> for any
    /// other.
    /// </summary>
    public static string? BuiltInSheetSize(string templateSource, string templatePath) =>
        !IsBuiltInTemplate(templateSource, templatePath) ? null : "B";

    /// <summary>
    /// Whether the attached sheet format is the file the reference's own
    /// document style was copied from.
    /// </summary>
    public static bool CarriesTheCopiedReferenceFormat(DrawingPlan plan, string? attachedFormat)
    {
        // A blank format on either side never counts as a match, even against another blank.
        string? copied = plan.CopiedDocumentStyle?.SheetFormatFile;
        return copied is not null
            && copied.Length > 0
            && attachedFormat is not null
            && attachedFormat.Length > 0
            && string.Equals(PathKey(copied), PathKey(attachedFormat), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the sheet is the default choice on a built-in template.
    /// </summary>
    public static bool HoldsItsOwnSheet(string choice, string templateSource, string templatePath) =>
        choice == "default" &&
        BuiltInSheetSize(templateSource, templatePath) is not null;

    /// <summary>Whether the chosen template outranks the reference's and has a
    /// path.</summary>
    public static bool IsTheChosenTemplate(DrawingPlan plan)
    {
        // Tolerates a null plan or meta and returns false, unlike the other checks here, which
        // read plan.Meta directly.
        DrawingMeta? meta = plan?.Meta;
        return meta is not null
            && DrawingTemplateChoices.OutranksTheReferences(meta.TemplateChoice)
            && !string.IsNullOrWhiteSpace(meta.TemplatePath);
    }

    /// <summary>
    /// Whether the sheet VELLAFEN began from is one whose format the customer
    /// chose: their own template, the reference's format, or the chosen
    /// template.
    /// </summary>
    public static bool DrawsOnAFormatTheCustomerChose(DrawingPlan plan) =>
        IsCustomerFormat(plan.Meta.TemplateSource) ||
        plan.CarriesTheReferencesFormat ||
        IsTheChosenTemplate(plan);

    /// <summary>Whether the drawing gets a projection-angle symbol: on
    /// VELLAFEN's own template or the template the defaults draw on, unless the
    /// reference's format is carried or the reference is replayed exactly.</summary>
    public static bool DrawsTheProjectionSymbol(DrawingPlan plan, string? createdFromTemplate) =>
        (IsVellafens(plan, createdFromTemplate) || IsTheOneTheDefaultsDrawOn(plan, createdFromTemplate))
        && !plan.CarriesTheReferencesFormat
        // Not where the reference is reproduced exactly: it already has one.
        && plan.Program?.Replay is not { Exact: true };

    /// <summary>
    /// Being VELLAFEN's shipped file is not enough: a customer-format choice overrides it.
    /// </summary>
    private static bool IsVellafens(DrawingPlan plan, string? createdFromTemplate) =>
        ShippedDrawingTemplate.IsItsFile(createdFromTemplate)
        && !IsCustomerFormat(plan.Meta.TemplateSource);

    /// <summary>
    /// All five must hold: defaults arranged the sheet, the source is customer_template, both paths
    /// are non-empty and they match after separator normalising.
    /// </summary>
    private static bool IsTheOneTheDefaultsDrawOn(DrawingPlan plan, string? createdFromTemplate) =>
        plan.Meta.ArrangedByDefaults &&
        IsCustomerFormat(plan.Meta.TemplateSource) &&
        createdFromTemplate is { Length: > 0 } &&
        plan.Meta.TemplatePath is { Length: > 0 } &&
        string.Equals(PathKey(createdFromTemplate), PathKey(plan.Meta.TemplatePath), StringComparison.OrdinalIgnoreCase);

    /// <summary>The warning a generic-tier sheet earns — or none where the
    /// customer's own format was drawn on.</summary>
    public static string? GenericTierWarning(DrawingPlan plan) =>
        DrawsOnAFormatTheCustomerChose(plan) ? null
            : !string.IsNullOrWhiteSpace(plan.Meta.TemplatePath)
            ? "the VELLAFEN drawing template is in use — emulating the learned standard as closely as possible; the sheet format is not the customer's own"
            : "host default drawing template in use — no border or title block on the sheet; " +
              "stage a template in %APPDATA%\\Vellafen\\Templates or provide the customer's template for sheet-format fidelity";

    // '/' and '\' are interchangeable in paths, but ordinal compare does not know it —
    // so normalise both sides before matching.
    private static string PathKey(string path) =>
        path.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
}
