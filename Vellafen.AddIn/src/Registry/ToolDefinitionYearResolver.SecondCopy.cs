/*
 * Builds a year-specific view of a registry tool by picking its api_by_year entry for that year
 * and merging it onto the base definition. The merge is shallow: each section the entry sets
 * replaces the whole base section, and absent sections are inherited. A key that does not read as
 * a number counts as the tool's own solidworks.api_year. HasYearSlice uses the same key rule to
 * report whether such an entry exists without merging.
 */
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// Merges optional <see cref="ToolDefinition.ApiByYear"/> bucket entries onto the base row
    /// whenever <c>solidworks.api_year</c> (or <c>documentation_target_api_year</c> framing) changes.
    /// Shallow merge: only sections present in the slice replace base keys.
    /// </summary>
    public static class ToolDefinitionYearResolver
    {
        public static ToolDefinition ResolveForYear(ToolDefinition baseDefinition, int year)
        {
            // A tool with no year map is returned as-is, so callers can resolve every tool without
            // checking first.
            if (baseDefinition?.ApiByYear == null || baseDefinition.ApiByYear.Count == 0)
                return baseDefinition;

            foreach (var kv in baseDefinition.ApiByYear)
            {
                // For example, a key of "2026" gives bucket 2026, while a non-numeric key on a
                // tool whose api_year is 2020 gives 2020.
                int bucket = ParseBucketYearOrDefaultApiYear(kv.Key, baseDefinition);
                if (bucket != year)
                    continue;

                // The first matching key in enumeration order is used. A null entry under that key
                // returns the base row and no later key is tried.
                var slice = kv.Value;
                if (slice == null)
                    return baseDefinition;

                Vellafen.AddIn.Utils.Logger.Debug(
                    $"[ToolDefinitionYearResolver] tool '{baseDefinition.ToolId}' api_by_year[\"{kv.Key}\"] merged before output");

                // ToolId, UiLabel and Category always come from the base, because a slice has no
                // fields for them.
                return MergeSlice(baseDefinition, slice);
            }

            return baseDefinition;
        }

        /// <summary>True when <c>api_by_year</c> contains a bucket whose key parses to <paramref name="year"/>.</summary>
        public static bool HasYearSlice(ToolDefinition baseDefinition, int year)
        {
            if (baseDefinition?.ApiByYear == null || baseDefinition.ApiByYear.Count == 0)
                return false;

            // This uses the same key parsing as ResolveForYear, so the two always agree on whether
            // a match exists.
            foreach (var kv in baseDefinition.ApiByYear)
            {
                if (ParseBucketYearOrDefaultApiYear(kv.Key, baseDefinition) == year)
                    return true;
            }

            return false;
        }

        private static int ParseBucketYearOrDefaultApiYear(string bucketKey, ToolDefinition baseDefinition)
        {
            if (NumberTokens.TryReadCount(bucketKey, out int y))
                return y;

            // A tool with no solidworks section maps non-numeric keys to 0, which no real year
            // requested will match.
            return baseDefinition.SolidWorks?.ApiYear ?? 0;
        }

        private static ToolDefinition MergeSlice(ToolDefinition baseDef, ToolDefinitionYearSlice slice)
        {
            // ApiByYear is cleared so the result carries no slices. Resolving it again returns it
            // unchanged, and HasYearSlice on it reports false.
            return new ToolDefinition
            {
                ToolId = baseDef.ToolId,
                UiLabel = baseDef.UiLabel,
                Category = baseDef.Category,
                SolidWorks = slice.SolidWorks ?? baseDef.SolidWorks,
                Purpose = slice.Purpose ?? baseDef.Purpose,
                Preconditions = slice.Preconditions ?? baseDef.Preconditions,
                Api = slice.Api ?? baseDef.Api,
                Validation = slice.Validation ?? baseDef.Validation,
                Examples = slice.Examples ?? baseDef.Examples,
                ErrorHandling = slice.ErrorHandling ?? baseDef.ErrorHandling,
                ApiByYear = null
            };
        }
    }
}
