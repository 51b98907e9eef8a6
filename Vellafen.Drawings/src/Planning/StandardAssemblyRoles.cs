using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// A standard or template's assembly holdings, read off the rules it holds.
/// </summary>
/// <remarks>
/// <para>
/// Two answers, both about how an assembly should be drawn:
/// </para>
/// <list type="bullet">
///   <item>
///   <description>
///   Whether the holdings carry an exploded assembly.
///   </description>
///   </item>
///   <item>
///   <description>
///   The first reference that draws the assembly on a plain, not exploded, sheet.
///   </description>
///   </item>
/// </list>
/// <para>
/// Nothing else about a standard is read here.
/// </para>
/// </remarks>
public sealed record StandardAssemblyRoles(bool DrawsExploded, string? PlainReference)
{
    /// <summary>
    /// The holdings when nothing is known: drawn plain, with no plain reference.
    /// </summary>
    public static readonly StandardAssemblyRoles None = new(false, null);

    /// <summary>
    /// The holdings a template computed itself, read through the rows it already holds.
    /// </summary>
    public static StandardAssemblyRoles Of(
        IReadOnlyList<PartTypeReadiness> byPartType,
        Func<ReferenceCandidate, bool> learned) =>
        new(
            DrawingStandardAskPolicy.HeldAs(byPartType, "assembly/exploded", learned).Count > 0,
            DrawingStandardAskPolicy.HeldAs(byPartType, "assembly", learned)
                .Select(candidate => candidate.DisplayName).FirstOrDefault());

    /// <summary>Read off the standard the chat built.</summary>
    public static StandardAssemblyRoles Of(CompanyDrawingStandard chatStandard)
    {
        // A null standard throws here rather than reading as None.
        ArgumentNullException.ThrowIfNull(chatStandard);

        // Failed patterns are dropped before either answer is read, so a failed exploded pattern
        // never makes the standard draw exploded.
        var patterns = chatStandard.SourcePatterns.Where(pattern => !PatternAccumulator.IsFailed(pattern)).ToList();
        // The plain reference is the first qualifying pattern in source order; with none it stays
        // null.
        return new(
            patterns.Any(pattern => RuleScopes.IsExploded(pattern.PartType)),
            patterns.Where(IsAPlainAssemblySheet)
                .Select(pattern => pattern.Reference)
                .FirstOrDefault());
    }

    // A pattern with no sheet still counts when its part type is the plain assembly.
    private static bool IsAPlainAssemblySheet(ExtractedDrawingPattern pattern) =>
        !RuleScopes.IsExploded(pattern.PartType) &&
        (string.Equals(pattern.PartType, "assembly", StringComparison.Ordinal) ||
         (pattern.Sheet is not null && pattern.PartType?.StartsWith("assembly/", StringComparison.Ordinal) == true));
}
