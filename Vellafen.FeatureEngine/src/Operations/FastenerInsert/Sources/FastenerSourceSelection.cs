using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources
{
    // Where a fastener comes from. Each source is an IFastenerSource; the selector tries
    // them in priority order and takes the first that can provide. Which kinds were tried
    // and declined, and why, is kept for the receipt.
    public sealed record FastenerSourceSelection(
        FastenerProvision? Provision,
        IReadOnlyList<string> Declined);

    public static class FastenerSourceSelector
    {
        // The default source sort by priority, with `requested` (a setting override)
        // promoted to the front.
        public static IReadOnlyList<IFastenerSource> BuildAttemptOrder(
            IReadOnlyList<IFastenerSource> sources, FastenerSourceKind? requested)
        {
            // OrderBy is a stable sort, so sources with equal Priority keep their input order; the
            // caller's list is never reordered.
            var ordered = sources.OrderBy(s => s.Priority).ToList();
            if (requested is null) return ordered;

            // Only the first source of the requested kind is promoted; if no source has that kind,
            // the default order is used unchanged.
            var promoted = ordered.FirstOrDefault(s => s.Kind == requested.Value);
            if (promoted is null) return ordered;

            // Every other source of the requested kind is dropped, so each kind appears at most
            // once after a promotion.
            return new List<IFastenerSource> { promoted }
                .Concat(ordered.Where(s => s.Kind != requested.Value))
                .ToList();
        }

        // The first source that can supply the fastener; declined sources are recorded
        // for the receipt (a source that throws counts as a decline, not a crash); when
        // none supplies, the provision is null.
        public static FastenerSourceSelection Provide(
            IReadOnlyList<IFastenerSource> sources,
            FastenerSourceContext context,
            FastenerSourceKind? requested)
        {
            var declined = new List<string>();
            foreach (var source in BuildAttemptOrder(sources, requested))
            {
                FastenerSourceOutcome outcome;
                // Any exception from one source becomes a decline with its message, so the
                // remaining sources are still tried.
                try { outcome = source.TryProvide(context); }
                catch (System.Exception ex) { outcome = FastenerSourceOutcome.Declined($"threw: {ex.Message}"); }

                // A non-null Provision alone means success; Reason is not checked, and sources
                // after the winner are never called.
                if (outcome.Provision is not null)
                    return new FastenerSourceSelection(outcome.Provision, declined);

                // Each entry reads as "kind — reason", e.g. "catalog — no size for 6.6 mm".
                declined.Add($"{Label(source.Kind)} — {outcome.Reason}");
            }

            // An empty source list gives a null provision and an empty declined list.
            return new FastenerSourceSelection(null, declined);
        }

        public static string Label(FastenerSourceKind kind) => kind.ToString().ToLowerInvariant();
    }
}
