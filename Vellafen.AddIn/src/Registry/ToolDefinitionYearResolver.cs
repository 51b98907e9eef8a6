/*
 * ResolveForYear deep-copies a tool definition through a Json.NET round trip, then looks up the
 * ApiByYear entry for the target year. If an entry exists, each non-null section in it is merged
 * into the copy field by field: the slice value wins where it is set, and the base value is kept
 * otherwise. HasYearSlice uses the same string-keyed lookup, so both methods agree on whether a
 * year has an override. ObsoleteHintsFor2020 is a fixed keyword-to-hint list that neither method
 * reads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// Merges a shipped per-year SolidWorks override slice onto a copy of the registry definition, leaving the source untouched.
    /// </summary>
    public static class ToolDefinitionYearResolver
    {
        /// <summary>Obsolete SolidWorks 2020 API keywords, each with a replacement hint.</summary>
        public static readonly IReadOnlyList<(string Keyword, string Hint)> ObsoleteHintsFor2020 = new List<(string, string)>
        {
            ("NewSheet3", "NewSheet3 is obsolete; use NewSheet4 for drawings on SW 2020."),
            ("SetupSheet5", "SetupSheet5 is obsolete; use SetupSheet6."),
            ("SetDisplayMode4", "Prefer later SetDisplayMode overloads documented for your year."),
            ("AutoDimension2", "IModelDocExtension.AutoDimension2 may be unavailable or discouraged; confirm 2020 API help.")
        };

        /// <summary>
        /// Always returns a fresh copy, even when no slice exists, so callers may change the result
        /// without touching the registry's definition.
        /// </summary>
        public static ToolDefinition ResolveForYear(ToolDefinition source, int apiTargetYear)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Year slices are keyed by the year's decimal text, so 2020 looks up "2020". A key
            // such as "SW2020" would never match.
            var key = apiTargetYear.ToString();
            // The copy is taken before merging so that no merge step ever writes back into source.
            var merged = Clone(source);
            // When the key is missing or its entry is null, the unmodified copy is returned.
            if (source.ApiByYear != null && source.ApiByYear.TryGetValue(key, out var slice) && slice != null)
            {
                // A section the slice leaves null keeps the base section as it is.
                if (slice.SolidWorks != null)
                    merged.SolidWorks = MergeSolidWorks(merged.SolidWorks, slice.SolidWorks);
                if (slice.Api != null)
                    merged.Api = MergeApi(merged.Api, slice.Api);
                if (slice.Preconditions != null)
                    merged.Preconditions = MergePreconditions(merged.Preconditions, slice.Preconditions);
                if (slice.Validation != null)
                    merged.Validation = MergeValidation(merged.Validation, slice.Validation);
                if (slice.Purpose != null)
                    merged.Purpose = MergePurpose(merged.Purpose, slice.Purpose);
                if (slice.ErrorHandling != null)
                    merged.ErrorHandling = MergeErrorHandling(merged.ErrorHandling, slice.ErrorHandling);
                // Examples is replaced as a whole, not merged. A non-empty slice list supersedes
                // the base list, while an empty one keeps the base examples.
                if (slice.Examples != null && slice.Examples.Count > 0)
                    merged.Examples = slice.Examples;
            }

            return merged;
        }

        /// <summary>
        /// Only what Json.NET writes and reads back is carried into the copy. A null result is
        /// turned into an exception rather than returned.
        /// </summary>
        private static ToolDefinition Clone(ToolDefinition t) =>
            JsonConvert.DeserializeObject<ToolDefinition>(JsonConvert.SerializeObject(t))
            ?? throw new InvalidOperationException("A serialized ToolDefinition round-tripped to null.");

        /// <summary>
        /// Here b is the base and o is the override. A null base becomes an empty object so the
        /// override's values apply over defaults. ApiYear 0 counts as unset: if o.ApiYear is 0 and
        /// b.ApiYear is 2022, the result is 2022.
        /// </summary>
        private static SolidWorksInfo MergeSolidWorks(SolidWorksInfo b, SolidWorksInfo o)
        {
            if (b == null)
                b = new SolidWorksInfo();
            return new SolidWorksInfo
            {
                DocTypes = o.DocTypes ?? b.DocTypes,
                ApiYear = o.ApiYear != 0 ? o.ApiYear : b.ApiYear,
                Units = o.Units ?? b.Units,
                MinVersion = o.MinVersion ?? b.MinVersion
            };
        }

        /// <summary>
        /// String fields go through Nz, so a blank override keeps the base text. Verified is OR'd:
        /// if the base is true and the override is false, the result is true, so a slice can mark a
        /// method verified but never unmark it.
        /// </summary>
        private static ApiInfo MergeApi(ApiInfo b, ApiInfo o)
        {
            if (b == null)
                b = new ApiInfo();
            return new ApiInfo
            {
                CanonicalMethod = Nz(o.CanonicalMethod, b.CanonicalMethod),
                CallSignature = Nz(o.CallSignature, b.CallSignature),
                PropertySignature = Nz(o.PropertySignature, b.PropertySignature),
                Verified = o.Verified || b.Verified,
                VerifiedDate = Nz(o.VerifiedDate, b.VerifiedDate),
                VerifiedSource = Nz(o.VerifiedSource, b.VerifiedSource),
                DefaultCallVector = o.DefaultCallVector ?? b.DefaultCallVector,
                ParameterMapping = o.ParameterMapping ?? b.ParameterMapping,
                VbaExample = Nz(o.VbaExample, b.VbaExample),
                Note = Nz(o.Note, b.Note)
            };
        }

        /// <summary>
        /// List fields take the override whenever it is non-null, even when it is empty. This
        /// differs from how Examples is handled.
        /// </summary>
        private static PreconditionsInfo MergePreconditions(PreconditionsInfo b, PreconditionsInfo o)
        {
            if (b == null)
                b = new PreconditionsInfo();
            return new PreconditionsInfo
            {
                MustBeTrue = o.MustBeTrue ?? b.MustBeTrue,
                RecommendedChecks = o.RecommendedChecks ?? b.RecommendedChecks
            };
        }

        private static ValidationInfo MergeValidation(ValidationInfo b, ValidationInfo o)
        {
            if (b == null)
                b = new ValidationInfo();
            return new ValidationInfo
            {
                SignatureChecks = o.SignatureChecks ?? b.SignatureChecks,
                PreconditionChecks = o.PreconditionChecks ?? b.PreconditionChecks,
                ParameterRanges = o.ParameterRanges ?? b.ParameterRanges
            };
        }

        /// <summary>
        /// OneLiner ignores a blank override, but TypicalUse takes any non-null override.
        /// </summary>
        private static PurposeInfo MergePurpose(PurposeInfo b, PurposeInfo o)
        {
            if (b == null)
                b = new PurposeInfo();
            return new PurposeInfo
            {
                OneLiner = Nz(o.OneLiner, b.OneLiner),
                TypicalUse = o.TypicalUse ?? b.TypicalUse
            };
        }

        private static ErrorHandlingInfo MergeErrorHandling(ErrorHandlingInfo b, ErrorHandlingInfo o)
        {
            if (b == null)
                b = new ErrorHandlingInfo();
            return new ErrorHandlingInfo
            {
                CommonErrors = o.CommonErrors ?? b.CommonErrors
            };
        }

        /// <summary>
        /// Returns fallback when preferred is null, empty or whitespace. For example, Nz("  ", "x")
        /// gives "x". The fallback itself may be null.
        /// </summary>
        private static string Nz(string preferred, string fallback) =>
            string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;

        /// <summary>Returns true when a shipped <c>ApiByYear</c> slice exists for <paramref name="apiTargetYear"/>.</summary>
        public static bool HasYearSlice(ToolDefinition source, int apiTargetYear) =>
            source?.ApiByYear != null
            && source.ApiByYear.TryGetValue(apiTargetYear.ToString(), out var slice)
            && slice != null;
    }
}
