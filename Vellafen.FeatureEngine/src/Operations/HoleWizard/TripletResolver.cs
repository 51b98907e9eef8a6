using System.Globalization;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

public static class TripletResolver
{
    // Toolbox's own standard indices:
    // 0 = ANSI Inch, 1 = ANSI Metric, 8 = ISO, 13 = GB.
    private static class Std
    {
        public const int AnsiInch = 0;
        public const int AnsiMetric = 1;
        public const int Iso = 8;
        public const int Gb = 13;
    }

    /// <summary>
    /// Toolbox's own fastener-type indices.
    /// </summary>
    private static class Ft
    {
        public const int IsoDrillSizes        = 143;
        public const int IsoScrewClearances   = 144;
        public const int IsoSocketHeadCap     = 139;
        public const int IsoCtskFlatHead      = 141;
        public const int IsoSocketCtskFlat    = 140;
        public const int IsoTaperedPipeTap    = 148;
        public const int IsoTappedHole        = 147;
        public const int AnsiMetricTappedHole = 43;
        public const int GbTappedHole         = 359;
        public const int AnsiInchTappedHole   = 27;
        public const int AnsiMetricDrillSizes = 39;
        public const int AnsiMetricScrewClearances = 40;
        public const int AnsiMetricSocketHeadCap   = 33;
        public const int AnsiInchTaperedPipeTap = 25;
        public const int DinTaperedPipeTap   = 77;
        public const int DinStraightPipeTapped = 250;
        public const int BsiTaperedPipeTap   = 59;
        public const int JisTaperedPipeTap   = 165;
        public const int GbTaperedPipeTap   = 360;
    }

    /// <summary>
    /// A Toolbox row named as (standard, fastener type, size).
    /// </summary>
    public sealed record Triplet(int StandardIndex, int FastenerTypeIndex, string? Size);

    /// <summary>
    /// The (standard, fastener type) pairs whose tapped-hole rows are swept for a metric thread:
    /// ISO, ANSI Metric and GB.
    /// </summary>
    private static readonly (int standard, int fastenerType)[] MetricTapStandards =
    [
        (Std.Iso, Ft.IsoTappedHole),
        (Std.AnsiMetric, Ft.AnsiMetricTappedHole),
        (Std.Gb, Ft.GbTappedHole),
    ];

    /// <summary>
    /// The (standard, fastener type) pair whose tapped-hole rows are swept for an inch thread.
    /// </summary>
    private static readonly (int standard, int fastenerType)[] InchTapStandards =
    [
        (Std.AnsiInch, Ft.AnsiInchTappedHole),
    ];

    private static readonly IReadOnlyDictionary<string, string> NptSizeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["1/8"] = "1/8-27 NPT",
        ["3/16"] = "3/16-18 NPT",
        ["1/4"] = "1/4-18 NPT",
        ["3/8"] = "3/8-18 NPT",
        ["1/2"] = "1/2-14 NPT",
        ["3/4"] = "3/4-14 NPT",
        ["1"] = "1-11.5 NPT",
        ["1 1/4"] = "1 1/4-11.5 NPT",
        ["1 1/2"] = "1 1/2-11.5 NPT",
        ["2"] = "2-11.5 NPT",
        ["2 1/2"] = "2 1/2-8 NPT",
        ["3"] = "3-8 NPT",
        ["4"] = "4-8 NPT",
    };

    private static readonly IReadOnlyDictionary<string, string> IsoGSizeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["1/8"] = "G1/8",
        ["1/4"] = "G1/4",
        ["3/8"] = "G3/8",
        ["1/2"] = "G1/2",
        ["3/4"] = "G3/4",
        ["1"] = "G1",
        ["1 1/4"] = "G1 1/4",
        ["1 1/2"] = "G1 1/2",
        ["2"] = "G2",
    };

    private static readonly IReadOnlyDictionary<string, string> IsoRcSizeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["1/8"] = "Rc1/8",
        ["1/4"] = "Rc1/4",
        ["3/8"] = "Rc3/8",
        ["1/2"] = "Rc1/2",
        ["3/4"] = "Rc3/4",
        ["1"] = "Rc1",
        ["1 1/4"] = "Rc1 1/4",
        ["1 1/2"] = "Rc1 1/2",
        ["2"] = "Rc2",
    };

    /// <summary>
    /// Only the Simple family gets the custom drill/clearance triplets.
    /// </summary>
    public static bool HasCustomTripletCandidate(HoleFamily family) =>
        family is HoleFamily.Simple;

    /// <summary>
    /// Hard ceiling on the candidate list for every family except taps.
    /// </summary>
    public const int MaxCandidates = 50;

    /// <summary>
    /// Hard ceiling on the candidate list for a tap.
    /// </summary>
    public const int MaxTapCandidates = 12;

    /// <summary>
    /// Returns the nominal pipe size a designation names, either the nominal itself or its
    /// full NPT designation; null when it names neither.
    /// </summary>
    public static string? PipeNominalOf(string? size)
    {
        // A null size is treated as empty and returns null.
        string designation = (size ?? "").Trim();
        if (designation.Length == 0)
        {
            return null;
        }

        // Bare nominals are matched first. Then full designations like "1/8-27 NPT" are matched
        // against the map values, giving back the key "1/8".
        if (NptSizeMap.ContainsKey(designation))
        {
            return designation;
        }

        foreach (KeyValuePair<string, string> entry in NptSizeMap)
        {
            if (string.Equals(entry.Value, designation, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// A metric tap designation split into its major diameter and pitch, with the size spellings
    /// to try under the supplied triplet (Candidates) and under each tapped-hole standard
    /// (SweepSizes). CoarsePitch is the standard pitch of the major diameter.
    /// </summary>
    public sealed record MetricTapSizeSet(
        string Major,
        string? RequestedPitch,
        string? CoarsePitch,
        string? RequestedPitchSize,
        string? CoarsePitchSize,
        IReadOnlyList<string> Candidates,
        IReadOnlyList<string> SweepSizes);

    public static IReadOnlyList<string> MetricTapSizeCandidates(string size)
    {
        return MetricTapSizes(size).Candidates;
    }

    /// <summary>
    /// Splits on a single 'x' or 'X' only. For "M8x1": Major "M8", pitch "1". When the split does
    /// not give exactly two parts, the whole designation stays as Major and no pitch is recorded.
    /// </summary>
    public static MetricTapSizeSet MetricTapSizes(string size)
    {
        string designation = size.Trim();
        string major = designation, pitch = "";
        if (designation.Contains('x', StringComparison.OrdinalIgnoreCase))
        {
            string[] parts = designation.Split('x', 'X');
            if (parts.Length == 2) { major = parts[0].Trim(); pitch = parts[1].Trim(); }
        }

        // The coarse pitch of the major diameter; used whenever no pitch was written.
        string? coarsePitch = Context.MetricThread.TryParse(major, out Context.MetricThreadSize threadSpec)
            ? threadSpec.PitchMm.ToString("0.0#", CultureInfo.InvariantCulture)
            : null;
        // A written pitch wins. Without one, the coarse pitch stands in, and if even that is
        // unknown the requested pitch stays empty, so no requested-pitch spellings are made.
        string requestedPitch = pitch.Length > 0 ? pitch : coarsePitch ?? "";
        // Both pitches go through the "0.0#" format so they compare equal however they were typed.
        // "1" becomes "1.0", "1.25" stays "1.25", and "1.00" becomes "1.0".
        string? requestedDotted = DottedPitch(requestedPitch);
        string? coarseDotted = DottedPitch(coarsePitch ?? "");
        string? requestedPitchSize = requestedDotted is null ? null : major + "x" + requestedDotted;
        string? coarsePitchSize = coarseDotted is null ? null : major + "x" + coarseDotted;

        // Worked example for "M8x1", if the coarse pitch for M8 is 1.25. Candidates are "M8x1.0",
        // "M8x1", "M8 x 1.0", "M8 x 1", "M8x1.25", "M8". The designation itself drops out as a
        // duplicate of "M8x1". Sweep sizes are "M8x1.0", "M8x1", "M8x1.25".
        List<string> result = [];
        List<string> sweepSizes = [];
        if (requestedPitchSize is not null)
        {
            // Requested-pitch spellings come before the coarse one, so a fine-pitch row is always
            // tried before the coarse fallback.
            Append(result, requestedPitchSize);
            Append(result, major + "x" + requestedPitch);
            Append(result, major + " x " + requestedDotted);
            Append(result, major + " x " + requestedPitch);
        }

        Append(result, designation);
        Append(result, coarsePitchSize);
        Append(result, major);

        Append(sweepSizes, requestedPitchSize);
        // The undotted spelling goes into the sweep only when the pitch was actually written.
        // Otherwise it would just repeat the coarse pitch in another form.
        if (pitch.Length > 0)
        {
            Append(sweepSizes, major + "x" + pitch);
        }
        Append(sweepSizes, coarsePitchSize);
        // When neither pitch could be worked out, the sweep still tries the designation as written
        // rather than nothing.
        if (sweepSizes.Count == 0)
        {
            Append(sweepSizes, designation);
        }

        return new MetricTapSizeSet(
            major,
            pitch.Length > 0 ? pitch : null,
            coarsePitch,
            requestedPitchSize,
            coarsePitchSize,
            result,
            sweepSizes);
    }

    /// <summary>
    /// Describes a tap that was built at the coarse pitch although a different pitch was requested.
    /// </summary>
    public static bool TryDescribeCoarsePitchSubstitution(HoleFamily family, string requestedSize, string builtSize, out string note)
    {
        note = "";
        if (family is not HoleFamily.Tap)
        {
            return false;
        }

        // Each check below rules out one case. It returns true only for a tap whose written pitch
        // differs from the coarse pitch and whose built size is exactly the coarse spelling. Any
        // other built size means the requested pitch, or some other row, was used.
        MetricTapSizeSet tapSize = MetricTapSizes(requestedSize);
        if (tapSize.RequestedPitch is null || tapSize.CoarsePitchSize is null)
        {
            return false;
        }

        // With no pitch written, or the coarse pitch written out, the two sizes are equal and
        // nothing was substituted.
        if (string.Equals(tapSize.RequestedPitchSize, tapSize.CoarsePitchSize, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(builtSize, tapSize.CoarsePitchSize, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        note =
            $"'{requestedSize}' matched no Toolbox row, so this thread was built as {tapSize.CoarsePitchSize} — " +
            $"the ISO coarse pitch for {tapSize.Major}. Its pitch is {tapSize.CoarsePitch} mm, NOT the {tapSize.RequestedPitch} mm that was asked for, so a fastener with the requested pitch will not " +
            "engage. Install the fine-pitch Toolbox standard, or state the coarse thread in the design.";
        return true;
    }

    /// <summary>
    /// The explanation appended when every candidate failed.
    /// </summary>
    public static string SweepExhaustedNote(HoleFamily family, string size)
    {
        if (family is not HoleFamily.Tap)
        {
            return " Verify that the selected face is a valid Hole Wizard target and that the size string matches a Toolbox entry.";
        }

        MetricTapSizeSet tapSize = MetricTapSizes(size);
        // The coarse-pitch sentence is added only when the coarse size differs from the requested
        // one. Otherwise it would repeat a size already named.
        string coarseSweep = tapSize.CoarsePitchSize is not null && !string.Equals(tapSize.CoarsePitchSize, tapSize.RequestedPitchSize, StringComparison.OrdinalIgnoreCase)
            ? $" The ISO coarse pitch {tapSize.CoarsePitchSize} was tried as well and matched nothing."
            : "";
        return $" No Toolbox tapped-hole row matched '{size}' among the standards this machine reports, so this tap is not expressible here.{coarseSweep} Do NOT reissue the same size — every candidate derivable from the installed standards has already been tried. Install the missing metric tapped-hole standard (Tools → Options → Hole Wizard/Toolbox), pass an explicit (standardIndex, fastenerTypeIndex, size) triplet read from the Hole Wizard dialog, or drill the tap-drill diameter with holeFamily=\"Simple\" and call out the thread separately.";
    }

    /// <summary>
    /// The comparison is case-insensitive, so "m8x1" and "M8x1" count as the same row. Null and
    /// empty values are silently skipped.
    /// </summary>
    private static void Append(List<string> into, string? value)
    {
        if (!string.IsNullOrEmpty(value) && !into.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            into.Add(value);
        }
    }

    private static string? DottedPitch(string pitch)
    {
        if (pitch.Length == 0)
        {
            return null;
        }

        // Parsed and formatted with the invariant culture so a decimal-comma locale cannot misread the pitch.
        return double.TryParse(pitch, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value.ToString("0.0#", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// The supplied size first, then every family-specific variant of it, without duplicates.
    /// </summary>
    public static IReadOnlyList<string> ExistingFeatureSizeCandidates(HoleFamily family, int standardIndex, int fastenerTypeIndex, string size)
    {
        // The trimmed supplied size always stays first. Variants keep their own order, and null or
        // case-insensitive duplicates are skipped.
        List<string> candidates = [size.Trim()];
        foreach (string? variant in SizeVariants(family, size.Trim()))
        {
            if (variant is not null && !candidates.Contains(variant, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(variant);
            }
        }

        return candidates;
    }

    public static IReadOnlyList<string> InchTapSizeCandidates(string size)
    {
        string s = size.Trim();
        List<string> result = [];

        void AddCandidate(string value)
        {
            if (value.Length > 0 && !result.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(value);
            }
        }

        AddCandidate(s);
        // A string that does not split into major and threads is returned as the only candidate.
        if (!Context.InchThread.TrySplitDesignation(s, out string majorSpec, out string threads))
        {
            return result;
        }

        // This rebuilds the designation from its split parts, which normalises spacing around the
        // dash. When it is identical to the input, the duplicate is skipped.
        AddCandidate(majorSpec + "-" + threads);

        // A whole-inch diameter that is also a size number gets its "#" spelling as well.
        if (Context.InchThread.AmbiguousWholeInchDiameter(s) is not null)
        {
            AddCandidate("#" + majorSpec + "-" + threads);
        }

        // A supplied "#" spelling also gets the bare form.
        if (majorSpec.StartsWith('#'))
        {
            AddCandidate(majorSpec.Substring(1).TrimStart() + "-" + threads);
        }

        // Mixed fractions are tried with a space and with a dash between whole and fraction.
        foreach (char sep in new[] { ' ', '-' })
        {
            // Both separators are tried, so a mixed fraction is written both as "1 1/4-..." and as
            // "1-1/4-...". Whichever matches the input is dropped as a duplicate.
            string? rewritten = Context.InchThread.MixedFractionRewrittenWith(majorSpec, sep);
            if (rewritten is not null)
            {
                AddCandidate(rewritten + "-" + threads);
            }
        }

        return result;
    }

    public static IReadOnlyList<string> TapSizeCandidates(string size)
    {
        // Anything not recognised as an inch thread is handled as metric, including strings that
        // are neither.
        if (!Context.InchThread.DesignatesAnInchThread(size))
        {
            return MetricTapSizeCandidates(size);
        }

        return InchTapSizeCandidates(size);
    }

    private static IReadOnlyList<(int standard, int fastenerType)> TapStandardsFor(string size) =>
        Context.InchThread.DesignatesAnInchThread(size) ? InchTapStandards : MetricTapStandards;

    /// <summary>
    /// Alternate size spellings for the given hole family.
    /// </summary>
    private static IReadOnlyList<string?> SizeVariants(HoleFamily family, string s) => family switch
    {
        HoleFamily.Tap => TapSizeCandidates(s),
        HoleFamily.Simple or HoleFamily.Legacy => BuildSimpleDrillSizeVariants(s),
        HoleFamily.Counterbore or HoleFamily.Countersink => BuildMetricBoreVariants(s),
        HoleFamily.PipeTap => BuildNptSizeVariants(s).Concat(BuildIsoGSizeVariants(s)).Concat(BuildIsoRcSizeVariants(s)).ToList(),
        _ => new[] { s },
    };

    /// <summary>
    /// Builds the candidate (standard, fastener type, size) list: the supplied triplet first, then the
    /// family's own triplets and sweeps, de-duplicated in order and cut to the family's ceiling.
    /// </summary>
    public static IReadOnlyList<Triplet> Resolve(HoleFamily family, int standardIndex, int fastenerTypeIndex, string size)
    {
        string s = size.Trim();
        List<Triplet> candidates = [];
        // The supplied triplet is always first, so an explicit choice from the caller is tried
        // before any guess.
        candidates.Add(new Triplet(standardIndex, fastenerTypeIndex, s));

        if (family is HoleFamily.Tap)
        {
            // Every spelling of the designation under the supplied triplet, then the sweep sizes
            // under each tapped-hole standard.
            MetricTapSizeSet tapSize = MetricTapSizes(s);
            foreach (string? candidateSize in TapSizeCandidates(s))
            {
                candidates.Add(new Triplet(standardIndex, fastenerTypeIndex, candidateSize));
            }

            // The standards are the outer loop, so every sweep size is tried under one standard
            // before the next standard starts.
            foreach ((int sweepStandard, int sweepType) in TapStandardsFor(s))
            {
                foreach (string? sweepSize in Context.InchThread.DesignatesAnInchThread(s) ? InchTapSizeCandidates(s) : tapSize.SweepSizes)
                {
                    candidates.Add(new Triplet(sweepStandard, sweepType, sweepSize));
                }
            }
        }

        // Exact rows for each size come first, then the neighbouring fastener-type indices.
        // Without this order, the cap could cut off the exact rows.
        if (HasCustomTripletCandidate(family))
        {
            IReadOnlyList<string?> drillVariants = BuildSimpleDrillSizeVariants(s);
            foreach (string? size2 in drillVariants)
            {
                candidates.Add(new Triplet(Std.Iso, Ft.IsoDrillSizes, size2));
                candidates.Add(new Triplet(Std.Iso, Ft.IsoScrewClearances, size2));
                candidates.Add(new Triplet(Std.AnsiMetric, Ft.AnsiMetricDrillSizes, size2));
                candidates.Add(new Triplet(Std.AnsiMetric, Ft.AnsiMetricScrewClearances, size2));
            }

            // Around(143, 4) yields 143, 142, 144, 141, 145, 140, 146, 139, 147: the nearest
            // indices first, and the lower one first on a tie.
            AddSweep(candidates, Std.Iso, Around(Ft.IsoDrillSizes, 4), drillVariants);
            AddSweep(candidates, Std.Iso, Around(Ft.IsoScrewClearances, 4), drillVariants);
            AddSweep(candidates, Std.AnsiMetric, Around(Ft.AnsiMetricDrillSizes, 4), drillVariants);
            AddSweep(candidates, Std.AnsiMetric, Around(Ft.AnsiMetricScrewClearances, 4), drillVariants);
        }

        if (family is HoleFamily.Counterbore)
        {
            IReadOnlyList<string?> boreVariants = BuildMetricBoreVariants(s);
            foreach (string? size2 in boreVariants)
            {
                candidates.Add(new Triplet(Std.Iso, Ft.IsoSocketHeadCap, size2));
                candidates.Add(new Triplet(Std.Iso, 144, size2));
                candidates.Add(new Triplet(Std.AnsiMetric, Ft.AnsiMetricSocketHeadCap, size2));
                candidates.Add(new Triplet(Std.AnsiMetric, Ft.AnsiMetricScrewClearances, size2));
            }

            AddSweep(candidates, Std.Iso, Around(Ft.IsoSocketHeadCap, 6), boreVariants);
            AddSweep(candidates, Std.AnsiMetric, Around(33, 8), boreVariants);
        }

        if (family is HoleFamily.Countersink)
        {
            IReadOnlyList<string?> csinkVariants = BuildMetricBoreVariants(s);
            foreach (string? size2 in csinkVariants)
            {
                candidates.Add(new Triplet(Std.Iso, Ft.IsoCtskFlatHead, size2));
                candidates.Add(new Triplet(Std.Iso, Ft.IsoSocketCtskFlat, size2));
                candidates.Add(new Triplet(Std.AnsiMetric, Ft.AnsiMetricScrewClearances, size2));
            }

            AddSweep(candidates, Std.Iso, Around(Ft.IsoCtskFlatHead, 6), csinkVariants);
            AddSweep(candidates, Std.AnsiMetric, Around(33, 8), csinkVariants);
        }

        if (family is HoleFamily.PipeTap)
        {
            AddPipeTapCandidates(candidates, standardIndex, fastenerTypeIndex, s);
        }

        // Taps stop at 12. With three metric standards and up to three sweep sizes, plus up to
        // seven spellings under the supplied triplet, the cap can be reached before the last
        // sweeps.
        int cap = family is HoleFamily.Tap ? MaxTapCandidates : MaxCandidates;

        // De-duplicate case-insensitively while preserving order, then stop at the cap.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<Triplet> result = new(cap);
        foreach (Triplet candidate in candidates)
        {
            string key = $"{candidate.StandardIndex}:{candidate.FastenerTypeIndex}:{candidate.Size}";
            if (seen.Add(key))
            {
                result.Add(candidate);
                // The loop stops as soon as the cap is reached, so later candidates are never
                // looked at. Whatever is added first therefore has priority.
                if (result.Count >= cap)
                {
                    break;
                }
            }
        }

        return result;
    }

    private static void AddPipeTapCandidates(List<Triplet> candidates, int standardIndex, int fastenerTypeIndex, string s)
    {
        IReadOnlyList<string?> nptVariants = BuildNptSizeVariants(s);
        IReadOnlyList<string?> isoGVariants = BuildIsoGSizeVariants(s);
        IReadOnlyList<string?> isoRcVariants = BuildIsoRcSizeVariants(s);

        // A caller's own fastener type is swept first when the standard matches, but only for a
        // positive index.
        if (standardIndex == Std.AnsiInch && fastenerTypeIndex > 0)
        {
            AddSweep(candidates, Std.AnsiInch, [fastenerTypeIndex], nptVariants);
        }

        if (standardIndex == Std.Iso
            && fastenerTypeIndex > 0)
        {
            AddSweep(candidates, Std.Iso, [fastenerTypeIndex], isoGVariants);
        }

        // The explicit list is swept first. The anchored range after it repeats some of these
        // indices, and those repeats are removed by the de-duplication in Resolve.
        int[] ansiPipeTypes = [Ft.AnsiInchTaperedPipeTap, 28, 3, 4, 5, 6, 7, 8];
        AddSweep(candidates, Std.AnsiInch, ansiPipeTypes, nptVariants);

        int[] metricPipeTypes = [Ft.IsoTaperedPipeTap];
        AddSweep(candidates, Std.Iso, metricPipeTypes, isoRcVariants);
        AddSweep(candidates, Std.Iso, metricPipeTypes, isoGVariants);

        // Around(25, 9) covers 16 to 34, ordered by distance from 25.
        int[] anchoredAnsiPipe = Around(Ft.AnsiInchTaperedPipeTap, 9);
        AddSweep(candidates, Std.AnsiInch, anchoredAnsiPipe, nptVariants);

        AddSweep(candidates, 4, [Ft.DinTaperedPipeTap, Ft.DinStraightPipeTapped], isoRcVariants);
        AddSweep(candidates, 2, [Ft.BsiTaperedPipeTap], isoGVariants);
        AddSweep(candidates, 9, [Ft.JisTaperedPipeTap], isoRcVariants);
        AddSweep(candidates, Std.Gb, [Ft.GbTaperedPipeTap], isoRcVariants);
    }

    // The non-negative indices within span of the anchor, nearest first.
    private static int[] Around(int anchor, int span)
    {
        // Indices below zero are dropped, so near an anchor of 0 the range is one-sided and
        // shorter than 2*span+1.
        return Enumerable.Range(anchor - span, span * 2 + 1).Where(i => i >= 0).OrderBy(i => Math.Abs(i - anchor)).ToArray();
    }

    /// <summary>
    /// Size-major sweep: every fastener type in the range for each size in turn.
    /// </summary>
    private static void AddSweep(List<Triplet> candidates, int std, int[] ftRange, IReadOnlyList<string?> sizes)
    {
        // Sizes are the outer loop, so the first size is tried with every type before the second
        // size. Under a cap this favours the primary spelling.
        foreach (string? size in sizes)
        {
            foreach (int ft in ftRange)
            {
                candidates.Add(new Triplet(std, ft, size));
            }
        }
    }

    /// <summary>
    /// Simple-drill size variants. The supplied string is the primary; then the bare numeric
    /// part, its one-decimal spelling and its M-prefixed spelling, each only when lossless.
    /// </summary>
    private static IReadOnlyList<string?> BuildSimpleDrillSizeVariants(string s)
    {
        List<string?> sizes = [];
        if (!string.IsNullOrEmpty(s))
        {
            sizes.Add(s);
        }

        // Every leading 'M' or 'm' is trimmed, the string is cut at the first lowercase 'x', and
        // "mm" is removed. "M6x1" gives "6", and "6.5mm" gives "6.5".
        string numeric = s.TrimStart('M', 'm').Split('x')[0].Replace("mm", "").Trim();
        // The numeric part is added only when it differs from the input, so a plain "6" does not
        // appear twice.
        if (!string.IsNullOrEmpty(numeric) && numeric != s && !sizes.Contains(numeric, StringComparer.OrdinalIgnoreCase))
        {
            sizes.Add(numeric);
        }

        if (double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out double mmValue))
        {
            // For 6 this adds "6.0" and "M6". For 6.25, both "6.3" and "M6.3" parse back to 6.3,
            // not 6.25, so both are rejected.
            string asDecimal = mmValue.ToString("0.0", CultureInfo.InvariantCulture);
            string asM = "M" + mmValue.ToString("0.#", CultureInfo.InvariantCulture);
            AddIfLossless(sizes, asDecimal, mmValue);
            AddIfLossless(sizes, asM, mmValue);
        }

        return sizes;
    }

    /// <summary>
    /// Adds a numeric variant only when it is LOSSLESS — it must parse back to the very same
    /// value.
    /// </summary>
    private static void AddIfLossless(List<string?> sizes, string variant, double value)
    {
        // The 1e-9 tolerance absorbs floating-point noise in the round trip but rejects any real
        // rounding by the format.
        if (!double.TryParse(variant.TrimStart('M', 'm'), NumberStyles.Float, CultureInfo.InvariantCulture, out double reparsed)
            || Math.Abs(reparsed - value) > 1e-9)
        {
            return;
        }

        if (!sizes.Contains(variant, StringComparer.OrdinalIgnoreCase))
        {
            sizes.Add(variant);
        }
    }

    /// <summary>
    /// Bore sizes: the major diameter before any "x" pitch first, then the full designation.
    /// </summary>
    private static IReadOnlyList<string?> BuildMetricBoreVariants(string s)
    {
        List<string?> sizes = [];
        string mPart = s;
        // Requiring xIdx > 0 means a leading 'x' does not produce an empty major. The match is
        // case-insensitive, so "M8X1" also splits.
        int xIdx = s.IndexOf('x', StringComparison.OrdinalIgnoreCase);
        if (xIdx > 0)
        {
            // "M8x1.25" yields "M8" first and then "M8x1.25". A plain "M8" yields only itself.
            mPart = s.Substring(0, xIdx).Trim();
        }

        if (!string.IsNullOrEmpty(mPart))
        {
            sizes.Add(mPart);
        }

        if (!string.IsNullOrEmpty(s) && !sizes.Contains(s, StringComparer.OrdinalIgnoreCase))
        {
            sizes.Add(s);
        }

        return sizes;
    }

    /// <summary>
    /// NPT size variants: the bare fraction first, then the full NPT designation, its NPTF
    /// spelling and its suffix-free spelling, then the supplied string.
    /// </summary>
    private static IReadOnlyList<string?> BuildNptSizeVariants(string s)
    {
        List<string?> sizes = [];

        // The fraction before the dash is used when there is one. Otherwise the trimmed input
        // itself is tried as the bare fraction, for example "1/4".
        string bareFraction = ExtractNptBareFraction(s);
        if (string.IsNullOrEmpty(bareFraction))
        {
            bareFraction = NormaliseBareFraction(s);
        }

        // Keys are matched case-insensitively. A string with no entry gets no NPT, NPTF or
        // suffix-free spellings, only itself and its bare form.
        NptSizeMap.TryGetValue(bareFraction, out string? canonical);
        if (!string.IsNullOrEmpty(bareFraction))
        {
            sizes.Add(bareFraction);
        }

        if (canonical is not null)
        {
            sizes.Add(canonical);
            // "1/8-27 NPT" gives "1/8-27 NPTF" and then the suffix-free form "1/8-27".
            sizes.Add(canonical.Replace(" NPT", " NPTF"));
            string withoutSuffix = canonical.Replace(" NPT", "").Replace(" NPTF", "");
            if (!sizes.Contains(withoutSuffix, StringComparer.OrdinalIgnoreCase))
            {
                sizes.Add(withoutSuffix);
            }
        }

        // The untrimmed supplied string comes last so an exact catalog spelling still gets a
        // chance.
        if (!sizes.Contains(s, StringComparer.OrdinalIgnoreCase))
        {
            sizes.Add(s);
        }

        return sizes;
    }

    private static IReadOnlyList<string?> BuildIsoGSizeVariants(string s)
    {
        List<string?> sizes = [];
        // A size already written as G is kept as given, with a spaced form added: "G1/4" gives
        // "G1/4" and "G 1/4". A size written "G 1/4" is kept as the only form.
        if (s.StartsWith("G", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("Rc", StringComparison.OrdinalIgnoreCase))
        {
            sizes.Add(s);
            if (s.Length > 1 && s[1] != ' ')
            {
                sizes.Add("G " + s.Substring(1));
            }

            return sizes;
        }

        string baseSize = NormaliseBareFraction(s);
        // Nominals missing from the G map yield no G variants at all.
        if (IsoGSizeMap.TryGetValue(baseSize, out string? g))
        {
            sizes.Add(g);
            sizes.Add("G " + g.Substring(1));
        }

        return sizes;
    }

    private static IReadOnlyList<string?> BuildIsoRcSizeVariants(string s)
    {
        List<string?> sizes = [];
        // A size already written as Rc is passed through alone, with no other spellings.
        if (s.StartsWith("Rc", StringComparison.OrdinalIgnoreCase))
        {
            sizes.Add(s);
            return sizes;
        }

        string baseSize = NormaliseBareFraction(s);
        if (IsoRcSizeMap.TryGetValue(baseSize, out string? rc))
        {
            sizes.Add(rc);
        }

        return sizes;
    }

    /// <summary>
    /// Strips everything from the first dash, so "1/8-27 NPT" becomes "1/8".
    /// </summary>
    private static string NormaliseBareFraction(string s)
    {
        s = s.Trim();
        int dashIdx = s.IndexOf('-');
        // A dash at index 0 is kept, so "-1/8" is returned whole rather than becoming empty.
        if (dashIdx > 0)
        {
            s = s.Substring(0, dashIdx).Trim();
        }

        return s;
    }

    /// <summary>
    /// Extracts the bare-fraction prefix from an NPT size such as "1/8-27 NPT"; empty when
    /// there is no dash after the first character.
    /// </summary>
    private static string ExtractNptBareFraction(string nptString)
    {
        int dashIndex = nptString.IndexOf('-');
        // A dash at the first character, or no dash at all, returns empty. The caller then falls
        // back to the whole trimmed string.
        if (dashIndex <= 0)
        {
            return string.Empty;
        }

        return nptString.Substring(0, dashIndex).Trim();
    }
}
