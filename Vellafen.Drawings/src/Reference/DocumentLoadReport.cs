using System.Collections.Generic;

namespace Vellafen.Drawings.Reference
{
    /// <summary>The plain words behind a load's SolidWorks error and warning bit sets.</summary>
    /// <remarks>
    /// POLICY — RE-DECIDE WHEN SolidWorks ADVANCES. The bit sets are part of the
    /// API: <c>swFileLoadError_e</c> and <c>swFileLoadWarning_e</c> gain members
    /// in new releases, and <see cref="SwEnumNames.Flags{T}"/> names whatever it
    /// is handed, so new members read out without code — but the refusal rules
    /// read NAMED members, so a new drawing error with a new meaning stays
    /// invisible to them until someone gives it one.
    /// </remarks>
    public static class DocumentLoadReport
    {
        const string NothingReported = "none";

        /// <summary>A load's two bit sets, in the words a caller reads.</summary>
        public static string Of(int errors, int warnings)
        {
            return $"load errors: {Named(SwEnumNames.Flags<SolidWorks.Interop.swconst.swFileLoadError_e>(errors))}; " +
                   $"load warnings: {Named(SwEnumNames.Flags<SolidWorks.Interop.swconst.swFileLoadWarning_e>(warnings))}";
        }

        /// <summary>The drawing reader's error string for a failed load: a file
        /// from a newer SolidWorks, a namesake already open, otherwise the
        /// caller's own word for the failure.</summary>
        public static string RefusalOf(int errors, string unopened)
        {
            // The newer-version check runs first, so a failed load from a newer release never
            // reports as a namesake clash even when both bits are set.
            if ((errors & (int)SolidWorks.Interop.swconst.swFileLoadError_e.swFutureVersion) != 0)
            {
                return "newer_solidworks";
            }
            // Any failure that is neither future version nor namesake falls back to the caller's
            // own refusal word, passed through unchanged.
            return Execution.NamesakeRefusal.Reported(errors) ? "namesake_open" : unopened;
        }

        static string Named(IReadOnlyList<string> flags)
        {
            // An empty flag list reads as "none", so each half of the report always carries a
            // value.
            return flags.Count == 0 ? NothingReported : string.Join(", ", flags);
        }
    }
}
