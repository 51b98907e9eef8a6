using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// The outcome of comparing an operation's published measurements with an
    /// independent read of the model.
    /// </summary>
    internal readonly record struct StructuralReading(bool Compared, bool? Agrees, string Expected, string Summary);

    /// <summary>
    /// What an independent read of the model says about the measurements an
    /// operation published. One reader, one decision, so the consumers do not
    /// each redo this arithmetic or word it differently.
    /// </summary>
    /// <remarks>
    /// The reading is whole-model, and what it compares is recorded next to
    /// the comparison in <see cref="Expected"/>.
    /// </remarks>
    internal static class StructuralAgreement
    {
        /// <summary>
        /// A volume read contradicts the claim when it is further from the
        /// claimed after-state than this share of the claimed change. Equality
        /// within 1e-12 m³ (round-off at model scale) agrees outright.
        /// </summary>
        private const double ShareOfTheClaimedChangeThatContradicts = 0.5;

        internal static StructuralReading Read(ExecutorGeometryClaim claim, JsonElement probe)
        {
            // Without a claimed count or volume there is nothing to hold the read against, so the
            // reading is marked as not compared.
            if (!claim.CanBeCompared)
            {
                return new StructuralReading(Compared: false, Agrees: null, Expected: null,
                    Summary: "The model read back intact, but the operation published no body count or volume to compare, so this reading does not verify the change.");
            }

            var read = new List<Comparison>(capacity: 2);

            // A count is compared only when both sides have one; a missing side drops that
            // comparison rather than failing it.
            if (claim.BodiesAfter is { } claimedBodies && ReadInt(probe, "solidBodyCount") is { } bodies)
            {
                read.Add(CompareBodies(claimedBodies, bodies));
            }

            if (claim.VolumeAfterM3 is { } claimedVolume && ReadDouble(probe, "volumeM3") is { } volume)
            {
                read.Add(CompareVolume(claimedVolume, claim.VolumeDeltaM3, volume));
            }

            // A claim existed but the probe offered nothing matching, so the outcome is
            // unconfirmed, not contradicted.
            if (read.Count == 0)
            {
                return new StructuralReading(Compared: false, Agrees: null, Expected: null,
                    Summary: $"This probe carries neither a solid body count nor a volume, so the operation's claim of {Expected(claim)} is unconfirmed.");
            }

            // One contradiction is enough to say so; endorsement needs every read to agree.
            foreach (var comparison in read)
            {
                if (comparison.Agrees is false)
                {
                    return new StructuralReading(Compared: true, Agrees: false, Expected: Expected(claim), Summary: comparison.Summary);
                }
            }

            // No contradiction, but an inconclusive read withholds endorsement and leaves Expected
            // null.
            foreach (var comparison in read)
            {
                if (comparison.Agrees is null)
                {
                    return new StructuralReading(Compared: true, Agrees: null, Expected: null, Summary: comparison.Summary);
                }
            }

            // Reaching here means every comparison agreed, and their short summaries are joined
            // into one sentence.
            return new StructuralReading(
                Compared: true,
                Agrees: true,
                Expected: Expected(claim),
                Summary: $"An independent read of the model agrees with what the operation said it left: {string.Join("; ", read.ConvertAll(static c => c.Summary))}.");
        }

        private readonly record struct Comparison(bool? Agrees, string Summary);

        /// <summary>Equal is the expected after-state; nothing else here is.</summary>
        private static Comparison CompareBodies(int claimed, int read)
            => read != claimed
                ? new Comparison(false, $"An independent read counts {read} solid bodies; the operation said it would leave {claimed}. The model does not match what the operation reported.")
                : new Comparison(true, $"{read} solid bod{(read == 1 ? "y" : "ies")}");

        /// <summary>
        /// A volume can be the after-state, the before-state, or any value in
        /// between. The receipt's own difference is the scale for that
        /// ambiguity; without a change there is only the distance.
        /// </summary>
        private static Comparison CompareVolume(double claimedAfter, double? claimedDelta, double read)
        {
            var distanceToAfter = Math.Abs(read - claimedAfter);
            // Exact agreement, within round-off, is checked first so a zero or missing delta
            // cannot turn it into doubt.
            if (distanceToAfter <= 1e-12)
            {
                return new Comparison(true, $"volume {Mm3(read)} mm³");
            }

            // A missing delta counts as zero change, which leaves only the agree or inconclusive
            // outcomes; contradiction needs a real claimed change.
            var change = Math.Abs(claimedDelta ?? 0);
            // Example: claimed after 10e-6 m³, delta 4e-6 m³; a read more than 2e-6 m³ away
            // contradicts, so 7e-6 contradicts but 9e-6 is inconclusive.
            if (change > 1e-12 && distanceToAfter > change * ShareOfTheClaimedChangeThatContradicts)
            {
                return new Comparison(false,
                    $"An independent read measures {Mm3(read)} mm³; the operation said the model would hold {Mm3(claimedAfter)} mm³ after changing it by {Mm3(claimedDelta!.Value)} mm³. The model is closer "
                    + "to its state before the change than to the state the operation reported.");
            }

            // Off by more than round-off but within half the claimed change, so neither outcome
            // can be stated.
            return new Comparison(null, $"An independent read measures {Mm3(read)} mm³ against the {Mm3(claimedAfter)} mm³ the operation "
                                        + "reported, too far apart to confirm it and too close to contradict it.");
        }

        /// <summary>The claim as the model would report it.</summary>
        private static string Expected(ExecutorGeometryClaim claim)
        {
            var parts = new List<string>(capacity: 2);
            if (claim.BodiesAfter is { } bodies)
            {
                parts.Add($"{bodies} solid bod{(bodies == 1 ? "y" : "ies")}");
            }

            if (claim.VolumeAfterM3 is { } volume)
            {
                parts.Add(Mm3(volume) + " mm³");
            }

            // Null only when the claim holds neither field, which callers rule out through
            // CanBeCompared first.
            return parts.Count == 0 ? null : string.Join(" and ", parts);
        }

        private static string Mm3(double cubicMetres)
            => MeasurementPrecision.VolumeMm3FromCubicMeters(cubicMetres).ToString("0.###", CultureInfo.InvariantCulture);

        private static int? ReadInt(JsonElement owner, string name)
            => owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

        private static double? ReadDouble(JsonElement owner, string name)
            => owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
    }
}
