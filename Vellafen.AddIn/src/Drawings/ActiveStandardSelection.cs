using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The drawing standard the session stands on: the stored standard, the same
    /// standard when it was learned from references, the standard id in force and
    /// the id that holds the templates. Clears are expressed as
    /// `with { … = null }` at the call site.
    /// </summary>
    internal sealed record ActiveStandardSelection(
        CompanyDrawingStandard? Stored,
        CompanyDrawingStandard? Learned,
        string? StandardId,
        string? TemplatesHeldBy)
    {
        /// <summary>
        /// Built from the stored standard JSON and the listed standard rows. The id is
        /// the stored standard's, else the listing's in-force id. When nothing is
        /// stored and the listing is readable but holds no standards, the templates
        /// are held by the defaults.
        /// </summary>
        public static ActiveStandardSelection Of(string? standardJson, DrawingStandardClient.ActiveStandardRows? listed)
        {
            CompanyDrawingStandard? stored = ActiveDrawingStandardCache.Parse(standardJson);
            // Learned is either the stored instance itself or null, so FamilyOf answers only when
            // the stored standard was learned from references.
            CompanyDrawingStandard? learned = stored?.LearnedFromReferences() == true ? stored : null;

            // A stored id that is missing or whitespace falls back to the listing's in-force id,
            // which may itself be null.
            string? standardId = stored?.StandardId is not { } pointed || string.IsNullOrWhiteSpace(pointed)
                ? listed?.InForceId
                : pointed;

            // The defaults only apply when the listing was read and found empty; an unreadable or
            // missing listing leaves the templates with the standard id.
            bool defaults = stored is null && listed is { Readable: true, StandardIds.Count: 0 };

            return new ActiveStandardSelection(stored, learned, standardId,
                defaults ? "std-defaults-templates" : standardId);
        }

        /// <summary>
        /// The family a readiness verdict is for, and null when no learned standard
        /// is selected.
        /// </summary>
        public string? FamilyOf(StandardReadiness? readiness) => Learned is not null ? readiness?.Family : null;
    }
}
