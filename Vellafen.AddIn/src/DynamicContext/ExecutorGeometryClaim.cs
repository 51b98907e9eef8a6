using System;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// The measurements an operation itself published about what it left: the
    /// solid body count and the whole-model volume from its own closing
    /// measurement (<c>FeatureOperatorBase.GeometryOutcome</c>).
    /// </summary>
    internal sealed record ExecutorGeometryClaim(int? BodiesAfter, double? VolumeAfterM3, double? VolumeDeltaM3)
    {
        /// <summary>
        /// One shared empty claim; it can never be compared, so every rejection path returns it.
        /// </summary>
        private static readonly ExecutorGeometryClaim None = new(null, null, null);

        /// <summary>
        /// Enough for an agreement comparison: a count or a volume.
        /// </summary>
        internal bool CanBeCompared => BodiesAfter is not null || VolumeAfterM3 is not null;

        internal static ExecutorGeometryClaim Of(MutationReceipt mutation)
        {
            // A receipt with a component path describes a part inside an assembly, while the
            // independent read is whole-model, so such a claim is never offered for comparison.
            if (mutation is null || !string.IsNullOrWhiteSpace(mutation.ComponentPath))
            {
                return None;
            }

            foreach (var evidence in mutation.Verification.Evidence)
            {
                // Only the operation's own closing measurement counts; evidence from any other
                // source is skipped.
                if (!string.Equals(evidence.Source, "FeatureOperatorBase.GeometryOutcome", StringComparison.Ordinal))
                {
                    continue;
                }

                // Evidence holds compact JSON — parse its fields instead of coupling the summary to its serializer.
                var after = evidence.After;
                // An empty payload is passed over so a later matching entry can still supply the
                // claim.
                if (after is null || after.Length == 0)
                {
                    continue;
                }

                try
                {
                    using var document = JsonDocument.Parse(after);
                    // The first parseable matching entry wins; any later ones are never read.
                    return Read(document.RootElement);
                }
                catch (JsonException)
                {
                    // Malformed JSON ends the search with no claim rather than trying later
                    // entries.
                    return None;
                }
            }

            return None;
        }

        /// <summary>
        /// Each field is optional and read independently, so a claim may carry a volume without a
        /// count or the reverse.
        /// </summary>
        private static ExecutorGeometryClaim Read(JsonElement geometry)
        {
            // The count is meaningful only where the operation measured it (countsMeasured).
            int? bodies = geometry.TryGetProperty("countsMeasured", out var measured)
                          && measured.ValueKind == JsonValueKind.True
                          && geometry.TryGetProperty("bodiesAfter", out var bodiesAfter)
                          && bodiesAfter.TryGetInt32(out var count)
                ? count
                : null;

            return new ExecutorGeometryClaim(bodies, Number(geometry, "volumeAfterM3"), Number(geometry, "volumeDeltaM3"));
        }

        /// <summary>
        /// Only JSON numbers count; a numeric string or null leaves the field unset.
        /// </summary>
        private static double? Number(JsonElement owner, string name)
            => owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                ? value.GetDouble()
                : null;
    }
}
