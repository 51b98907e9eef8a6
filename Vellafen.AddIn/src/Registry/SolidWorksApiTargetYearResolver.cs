using System;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Utils;
using Vellafen.Shared; // NumberTokens
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// Resolves which SolidWorks **documentation year** (BasicMacro / registry slice) to use.
    ///
    /// Vellafen treats Samples\Whats New\2020\SolidWorksMacros\BasicMacro.swp as the **canonical**
    /// VBA shipped in this repo — it already exercises every registry tool rerun to date.
    ///
    /// **Policy:** always document and export against that 2020 line. No prompt memory,
    /// no session cache, no per-user API year, and no selection of
    /// newer samples (2025, etc.). Re-run QA against BasicMacro when API semantics change.
    /// </summary>
    public static class SolidWorksApiTargetYearResolver
    {
        /// <summary>Documentation / verification line for all tools (registry + export templates).</summary>
        public const int DefaultYear = 2020;

        /// <summary>
        /// Reads VELLAFEN_API_TARGET_YEAR. Only <see cref="DefaultYear"/> is honoured;
        /// any other value yields null so sessions can't vary the QA target (2025 isn't verified).
        /// </summary>
        public static int? EnvironmentOverrideYear
        {
            get
            {
                // A missing, unparsable or non-2020 value all give null, so the property never
                // reports a year other than DefaultYear.
                if (!NumberTokens.TryReadCount(Environment.GetEnvironmentVariable("VELLAFEN_API_TARGET_YEAR"), out int year) ||
                    year != DefaultYear)
                    return null;

                return year;
            }
        }

        /// <summary>
        /// Always returns <see cref="DefaultYear"/>. Payload/PromptMemory signals are ignored
        /// so ad-hoc sessions cannot switch registry slices (e.g. toward unverified 2025).
        /// </summary>
        public static int Resolve(JObject payload, ISldWorks swApp)
        {
            // Both arguments are ignored and may be null; callers get the same year whatever the
            // payload or running application says.
            return DefaultYear;
        }

        /// <summary>
        /// Map installed SOLIDWORKS major year to a documentation year.
        /// Still exposed for diagnostics — retrieval/merge always uses <see cref="DefaultYear"/>.
        /// </summary>
        public static int MapSolidWorksInstallYearToDocumentationYear(int solidWorksInstallYear)
        {
            // The install year argument has no effect; every input, including zero or negative
            // values, maps to DefaultYear.
            return DefaultYear;
        }

        /// <summary>
        /// Best-effort installed major year (revision string / component version).
        /// Diagnostics only; does not change retrieval target.
        /// </summary>
        public static int? TryDetectMajorYearFromSolidWorks(ISldWorks swApp)
        {
            if (swApp == null)
                return null;

            // Any failure from the COM call or parsing is swallowed and reported as null, since
            // the year is only used for diagnostics.
            try
            {
                string revision = swApp.RevisionNumber();
                if (string.IsNullOrWhiteSpace(revision))
                    return null;

                // The pattern only matches 2000 to 2029 as a whole word, so a revision reporting a
                // 2030s year yields null.
                var match = Regex.Match(revision, @"\b(20[0-2][0-9])\b");
                // The 2000 to 2100 check never rejects anything the regex lets through; it only
                // applies if the pattern is widened.
                if (match.Success && NumberTokens.TryReadCount(match.Groups[1].Value, out int yr) &&
                    yr >= 2000 && yr <= 2100)
                {
                    return yr;
                }
            }
            catch { /* caller has no explicit installed-year need */ }

            return null;
        }
    }
}
