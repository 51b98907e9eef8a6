using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Turns observed text styles into the typography a company standard would list.
/// </summary>
/// <remarks>
/// A manual does not say "notes use Arial 3 mm" in a sentence — it shows it on every sheet. The
/// honest equivalent here is counting: the style most often observed for a kind is that
/// reference's style, and across references the confidence is how unanimous they were. A style
/// that differs between references is reported as a variation rather than one silently picked.
/// </remarks>
public static class TypographyPolicyBuilder
{
    /// <summary>The <c>TextStyleObservation.Kind</c> of a general note body.</summary>
    public const string Note = "note";

    /// <summary>The <c>TextStyleObservation.Kind</c> of a dimension value.</summary>
    public const string Dimension = "dimension";

    /// <summary>The <c>TextStyleObservation.Kind</c> of an inline geometric tolerance value.</summary>
    public const string GeometricTolerance = "gtol";

    /// <summary>The <c>TextStyleObservation.Kind</c> of a datum tag or target letter.</summary>
    public const string DatumTag = "datum_tag";

    /// <summary>The <c>TextStyleObservation.Kind</c> of a surface-finish symbol value.</summary>
    public const string SurfaceFinish = "surface_finish";

    /// <summary>The <c>TextStyleObservation.Kind</c> of a weld-symbol value or arrow text.</summary>
    public const string WeldSymbol = "weld_symbol";

    /// <summary>
    /// The typography policy of one building reference, from its extracted text styles.
    /// </summary>
    /// <remarks>
    /// A single Kind can have several observations; the one observed most often is taken.
    /// </remarks>
    /// <param name="structure">The structure, or <c>null</c>.</param>
    /// <returns>The policy, or <c>null</c> when no usable style was observed.</returns>
    public static TypographyPolicy? FromStructure(DrawingStructure? structure)
    {
        var styles = structure?.TextStyles;
        // No styles gives no policy rather than an empty one.
        if (styles is null || styles.Count == 0)
        {
            return null;
        }

        var policy = new TypographyPolicy
        {
            NoteFont = DominantStyle(styles, Note, 1, true),
            DimensionFont = DominantStyle(styles, Dimension, 1, true),
            SourceCount = 1,
        };

        // A policy is only returned when at least one of the two kinds yielded a style.
        return policy.NoteFont is null && policy.DimensionFont is null ? null : policy;
    }

    /// <summary>
    /// The most often observed style for one kind that names a typeface or a height.
    /// </summary>
    private static TextStyleRule? DominantStyle(
        List<TextStyleObservation> styles,
        string kind,
        int refCount,
        bool singleRef)
    {
        // Observations naming neither typeface nor height carry nothing to adopt and are ignored.
        // The kind match ignores case.
        var ofKind = styles
            .Where(s => string.Equals(s.Kind, kind, StringComparison.OrdinalIgnoreCase)
                        && (s.TypeFace is not null || s.HeightMm is not null))
            .ToList();

        if (ofKind.Count == 0)
        {
            return null;
        }

        // On equal counts the first observation in list order wins, since the ordering is stable.
        var dominant = ofKind.OrderByDescending(s => s.Count).First();

        return new TextStyleRule
        {
            TypeFace = dominant.TypeFace,
            HeightMm = dominant.HeightMm,
            Bold = dominant.Bold,
            SourceCount = 1,
            Confidence = 0.8,
            Variability = singleRef ? "Unknown" : "Fixed",
        };
    }

    /// <summary>
    /// Merges several per-part-reference policies: styles that every reference agrees on are
    /// counted across references; a style that differs is Variable.
    /// </summary>
    /// <param name="policies">The per-reference policies.</param>
    /// <returns>The merged policy, or <c>null</c> when there are none.</returns>
    public static TypographyPolicy? Merge(IEnumerable<TypographyPolicy> policies)
    {
        // Null policies are skipped here, so refCount counts only usable references.
        var list = policies?.Where(p => p is not null).ToList();
        if (list is null || list.Count == 0)
        {
            return null;
        }

        var refCount = list.Count;

        return new TypographyPolicy
        {
            NoteFont = MergeStyle(list.Select(p => p.NoteFont), refCount),
            DimensionFont = MergeStyle(list.Select(p => p.DimensionFont), refCount),
            SourceCount = refCount,
        };
    }

    /// <summary>
    /// Merges one style across references, reporting how unanimous it was.
    /// </summary>
    private static TextStyleRule? MergeStyle(IEnumerable<TextStyleRule?> styles, int refCount)
    {
        var list = styles.Where(s => s is not null).Select(s => s!).ToList();
        if (list.Count == 0)
        {
            return null;
        }

        // Styles are grouped by typeface, height to three decimals, and boldness, ignoring case; a
        // missing typeface or height groups under its own key.
        var grouped = list
            .GroupBy(KeyOf, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count());
        var dominant = grouped.First();
        var count = dominant.Count();
        var representative = dominant.First();

        return new TextStyleRule
        {
            TypeFace = representative.TypeFace,
            HeightMm = representative.HeightMm,
            Bold = representative.Bold,
            SourceCount = count,
            Confidence = Math.Round((double)count / Math.Max(1, refCount), 2),
            Variability = refCount <= 1
                ? "Unknown"
                : count >= refCount ? "Fixed" : "Variable",
        };
    }

    private static string KeyOf(TextStyleRule s) =>
        $"{s.TypeFace ?? "?"}|{s.HeightMm?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "?"}|{(s.Bold == true ? "b" : "")}";
}
