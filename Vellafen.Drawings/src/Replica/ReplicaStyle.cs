using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Replays the reference's drawing style into the replica: the base drafting standard, the unit system,
/// the preference groups, the dimension types and the text formats, then reads the whole style back
/// through <see cref="DocumentStyleReplayer"/>.
/// </summary>
public static class ReplicaStyle
{
    internal static ReplicaElement Element { get; } = new("sheet", StyleElement, Build, 1);

    private const string Phase = "sheet";
    private const string StyleElement = "document style";
    private const string StandardElement = "drafting standard";
    /// <summary>
    /// Compared case-insensitively at the end of the phase; it is never written directly, because
    /// the base standard and its replayed modifications stand in for it.
    /// </summary>
    private const string StandardNameElement = "drafting standard name";
    private const string UnitSystemElement = "unit system";
    public const string TextFormatsElement = "text formats";
    public const string UnreplayedElement = "sheet behaviour preferences";
    private const string TrailingZerosElement = "trailing zeros";
    public const string ReadBackElement = "whole style read back";

    /// <summary>
    /// The option argument given where a preference takes no option, and the recorded value for smart
    /// trailing zeros.
    /// </summary>
    private const int NoOption = 0;

    /// <summary>
    /// Differing entries that are listed in a report, after which the remainder are counted rather than
    /// listed.
    /// </summary>
    private const int ShownMismatches = 3;

    /// <summary>
    /// The display name labels the log entry; the key is the storage prefix a recorded property
    /// name must start with to belong to the group.
    /// </summary>
    private static readonly (string Display, string Key)[] Groups =
    [
        ("units", IUserPreferenceStorage.swUnits),
        ("detailing", IUserPreferenceStorage.swDetailing),
        ("line fonts", IUserPreferenceStorage.swLineFont)
    ];

    private static void Build(ReplicaContext context)
    {
        var reference = context.Reference.Document;

        // The base standard is set first, because setting it would overwrite every preference
        // replayed after it.
        ReplicaGuard.Run(context, Phase, StandardElement, () => Standard(context, reference));
        ReplicaGuard.Run(context, Phase, UnitSystemElement, () => UnitSystem(context, reference));

        var held = new DocumentStyle();
        foreach ((var display, var storage) in Groups)
        {
            var style = PreferencesOf(reference, storage);
            // Only what read back after the write is held, so the read-back at the end compares
            // against values the replica once took, not against values it refused.
            ReplicaGuard.Run(context, Phase, display, () => Hold(held, style, Replay(context, display, style)));
        }

        // Runs after the groups and before the text formats, adding its own held values to the
        // same style.
        ReplicaGuard.Run(context, Phase, "dimension types", () => ReplicaDimensionTypeStyle.Hold(context, held));

        // Text formats go after the preference groups, because a text format can share its stored
        // value with a preference and must be written last to keep the reference's value.
        var formats = TextFormatsOf(reference);
        ReplicaGuard.Run(context, Phase, TextFormatsElement,
            () => Hold(held, formats, Replay(context, TextFormatsElement, formats)));

        // Runs after the text formats, so a format write cannot undo the removed-trailing-zeros
        // substitute.
        ReplicaGuard.Run(context, Phase, TrailingZerosElement, () => SmartTrailingZeros(context, reference));
        // Reads back only the held values; a later write may have reset one of the earlier ones.
        ReplicaGuard.Run(context, Phase, ReadBackElement, () => ReadBack(context, held));
        // Only logs, and only through the phase log, so it is not guarded.
        Unreplayed(context, reference);
        // Last, because the name read from the replica reflects every write before it.
        ReplicaGuard.Run(context, Phase, StandardNameElement, () => StandardName(context, reference));
    }

    /// <summary>
    /// The whole reference style, ready to be replayed by any path of this phase.
    /// </summary>
    /// <remarks>
    /// The base drafting standard is taken first, then the preferences of the three groups.
    /// </remarks>
    /// <param name="reference">The reference's drawing record.</param>
    /// <returns>The preferences and the text formats the record holds.</returns>
    public static DocumentStyle StyleOf(DdmDocument reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        var style = TextFormatsOf(reference);

        // The base standard goes in ahead of the groups; the groups leave out both standard keys,
        // so a group can never overwrite it.
        if (reference.Preferences.TryGetValue(BaseDraftingStandard.Key, out var baseName))
            style.Preferences[BaseDraftingStandard.Key] = baseName;

        foreach (var (_, storage) in Groups)
        foreach (var (key, value) in PreferencesOf(reference, storage).Preferences)
            style.Preferences[key] = value;

        // Null where every preference was read, so an empty list never means "nothing was read".
        style.UnreadPreferences = reference.PreferenceReadFailures.Count == 0
            ? null
            : [.. reference.PreferenceReadFailures.Select(PreferenceKey.KeyOfReadFailure)];

        return style;
    }

    /// <summary>
    /// The recorded value of an integer preference, or <c>null</c> where the record holds none or one that
    /// does not read as one.
    /// </summary>
    /// <param name="reference">The reference's drawing record.</param>
    /// <param name="preference">The preference named in the record's metadata.</param>
    /// <returns>The recorded value, or <c>null</c>.</returns>
    public static int? ReferenceInteger(DdmDocument reference, swUserPreferenceIntegerValue_e preference)
    {
        return reference.Preferences.TryGetValue(DocumentKey("int", preference.ToString()), out var text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The recorded value of a toggle.
    /// </summary>
    /// <param name="reference">The reference's drawing record.</param>
    /// <param name="preference">The preference named in the record's metadata.</param>
    /// <returns>The recorded value, or <c>null</c>.</returns>
    public static bool? ReferenceToggle(DdmDocument reference, swUserPreferenceToggle_e preference)
    {
        return reference.Preferences.TryGetValue(DocumentKey("tog", preference.ToString()), out var text)
            && bool.TryParse(text, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The recorded value of a numeric preference.
    /// </summary>
    /// <param name="reference">The reference's drawing record.</param>
    /// <param name="preference">The preference named in the record's metadata.</param>
    /// <returns>The recorded value, or <c>null</c>.</returns>
    public static double? ReferenceDouble(DdmDocument reference, swUserPreferenceDoubleValue_e preference)
    {
        return reference.Preferences.TryGetValue(DocumentKey("dbl", preference.ToString()), out var text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private static void Standard(ReplicaContext context, DdmDocument reference)
    {
        var recorded = BaseDraftingStandard.Of(reference.Preferences);
        // Nothing is written in this case, so the replica keeps whatever standard it started with.
        if (recorded is not { } reference_standard)
        {
            context.Log.Missed(Phase, StandardElement, "the reference records no base drafting standard");
            return;
        }

        var write = BaseDraftingStandard.Write(context.Doc.Extension, reference_standard);

        // Rewriting a standard that is already in place would reset whatever was replayed over it,
        // so an equal standard is left alone.
        if (!write.Written)
        {
            context.Log.Done(
                Phase,
                StandardElement,
                $"{reference_standard} already, so it was not re-applied over the style");
            return;
        }

        if (write.Held)
        {
            context.Log.Done(
                Phase,
                StandardElement,
                $"{reference_standard}, written and read back before the style is replayed");
            return;
        }

        context.Log.Missed(
            Phase,
            StandardElement,
            $"{reference_standard} was written and reads back {(swDetailingStandard_e)write.Read}");
    }

    private static void SmartTrailingZeros(ReplicaContext context, DdmDocument reference)
    {
        var extension = context.Doc.Extension;
        var recorded = ReferenceInteger(reference, swUserPreferenceIntegerValue_e.swDetailingDimTrailingZero);
        // Acts only where the reference records smart trailing zeros (the zero option) and the
        // replica reads something else; the API will not take that value, so the nearest one is
        // written instead.
        if (recorded != NoOption || extension.GetUserPreferenceInteger(
            (int)swUserPreferenceIntegerValue_e.swDetailingDimTrailingZero,
            NoOption) == NoOption)
        {
            return;
        }

        var set = extension.SetUserPreferenceInteger(
            (int)swUserPreferenceIntegerValue_e.swDetailingDimTrailingZero,
            NoOption,
            (int)swDetailingDimTrailingZero_e.swDimRemoveTrailingZeroes);
        var read = extension.GetUserPreferenceInteger(
            (int)swUserPreferenceIntegerValue_e.swDetailingDimTrailingZero,
            NoOption);

        if (set && read == (int)swDetailingDimTrailingZero_e.swDimRemoveTrailingZeroes)
        {
            context.Log.Approximate(
                Phase,
                TrailingZerosElement,
                "SOLIDWORKS refuses smart trailing zeros through its API, so they are removed, which reads "
                + "the same wherever a dimension shows at most one decimal");
            return;
        }

        context.Log.Missed(
            Phase,
            TrailingZerosElement,
            $"neither smart nor removed trailing zeros could be written; the setting reads "
            + $"{(swDetailingDimTrailingZero_e)read}");
    }

    /// <summary>
    /// Reads the whole replayed style back and writes again whatever a later write had reset, so that the
    /// report states what the replica holds rather than what the last write left.
    /// </summary>
    private static void ReadBack(ReplicaContext context, DocumentStyle replayed)
    {
        var drifted = DocumentStyleReplayer.Read(context.Doc, replayed).AllDiffering.ToList();

        if (drifted.Count == 0)
        {
            context.Log.Done(
                Phase,
                ReadBackElement,
                $"all {replayed.Preferences.Count} preference(s) and {replayed.TextFormats.Count} text "
                + "format(s) written and read back still read the reference's values");
            return;
        }

        // The rewrite writes the drifted preferences again, then every text format.
        var rewritten = WriteAgain(context, replayed, drifted);
        var now = DocumentStyleReplayer.Read(context.Doc, replayed);
        // A drift that is still there on a key whose own rewrite read back means a text format
        // wrote over it afterwards; these are reported as shared values, not as failures.
        var overwritten = now.Differing.Where(drift => rewritten.Contains(drift.Key)).ToList();
        // Whatever is left is a drift that neither its own rewrite nor a format explains.
        var unresolved = now.AllDiffering.Except(overwritten).ToList();

        // Shows at most three keys; the count covers them all.
        var summary = $"{drifted.Count} preference(s) or text format(s) a later write had reset were written "
            + $"again, the text formats last: {string.Join(", ", drifted.Take(ShownMismatches).Select(d => d.Key))}"
            + (overwritten.Count == 0
                ? ""
                : "; " + string.Join(", ", overwritten.Select(d => d.Key))
                    + " share their stored value with a text format, which keeps the reference's");

        if (unresolved.Count == 0)
        {
            context.Log.Done(Phase, ReadBackElement, summary);
            return;
        }

        context.Log.Approximate(
            Phase,
            ReadBackElement,
            $"{summary}; {unresolved.Count} no longer read the reference's value once the whole style is "
            + $"written: {string.Join("; ", unresolved.Take(ShownMismatches))}");
    }

    /// <summary>
    /// Writes again the drifted preferences, then all text formats last so no preference write runs after
    /// a text format that shares its stored value.
    /// </summary>
    /// <returns>The preferences whose rewrite read back.</returns>
    private static IReadOnlyList<string> WriteAgain(
        ReplicaContext context,
        DocumentStyle replayed,
        IEnumerable<StyleDrift> drifted)
    {
        var differing = new DocumentStyle();
        foreach (var drift in drifted)
        {
            // A drift without a held preference is a text format, and it is rewritten by the
            // second apply below.
            if (replayed.Preferences.TryGetValue(drift.Key, out var value))
                differing.Preferences[drift.Key] = value;
        }

        var failures = new List<string>();
        var report = DocumentStyleReplayer.Apply(context.Doc, differing, failures);
        // The failures of this call are collected but never returned; only preference verification
        // decides what counts as overwritten.
        DocumentStyleReplayer.Apply(
            context.Doc,
            new DocumentStyle { TextFormats = replayed.TextFormats },
            failures);
        return report.VerifiedPreferences;
    }

    private static void UnitSystem(ReplicaContext context, DdmDocument reference)
    {
        if (!Enum.TryParse<swUnitSystem_e>(reference.UnitSystem, out var system))
        {
            context.Log.Missed(
                Phase,
                UnitSystemElement,
                $"'{reference.UnitSystem}' names no unit system");
            return;
        }

        var extension = context.Doc.Extension;
        const int option = (int)swUserPreferenceIntegerValue_e.swUnitSystem;
        // The write result is ignored; only the read-back decides whether this is done or missed.
        extension.SetUserPreferenceInteger(option, NoOption, (int)system);

        var read = extension.GetUserPreferenceInteger(option, NoOption);
        if (read == (int)system)
            context.Log.Done(Phase, UnitSystemElement, system.ToString());
        else
            context.Log.Missed(
                Phase,
                UnitSystemElement,
                $"{system} was written and reads back {(swUnitSystem_e)read}");
    }

    /// <summary>
    /// Replays one style and logs how much of it was written and read back.
    /// </summary>
    private static StyleReplayReport? Replay(ReplicaContext context, string group, DocumentStyle style)
    {
        // Returns null here, and Hold then keeps nothing for this group.
        if (style.Preferences.Count == 0 && style.TextFormats.Count == 0)
        {
            context.Log.Missed(Phase, group, "the reference records none");
            return null;
        }

        var failures = new List<string>();
        var report = DocumentStyleReplayer.Apply(context.Doc, style, failures);

        var detail = $"{report.Verified} of {report.Applied} written read back, {report.Refused} refused"
            + (report.Skipped == 0 ? "" : $", {report.Skipped} recorded value(s) never written (no write was attempted)")
            + (failures.Count == 0 ? "" : "; " + string.Join("; ", failures));

        // Missed where nothing was written; Done only where every write read back with no refusal,
        // mismatch or skip; anything else is Approximate.
        if (report.Applied == 0)
            context.Log.Missed(Phase, group, detail);
        else if (report.Refused == 0 && report.Mismatches.Count == 0 && report.Skipped == 0)
            context.Log.Done(Phase, group, detail);
        else
            context.Log.Approximate(Phase, group, detail);

        return report;
    }

    private static void Hold(DocumentStyle held, DocumentStyle written, StyleReplayReport? verified)
    {
        if (verified is null)
            return;

        // Every verified key comes from the written style, so the indexer cannot miss.
        foreach (var key in verified.VerifiedPreferences)
            held.Preferences[key] = written.Preferences[key];

        foreach (var format in verified.VerifiedFormats)
            held.TextFormats[format] = written.TextFormats[format];
    }

    /// <summary>
    /// The reference's per-property preferences in one group, chosen by the prefix of the property name.
    /// </summary>
    private static DocumentStyle PreferencesOf(DdmDocument reference, string prefix)
    {
        var style = new DocumentStyle();

        foreach (var (key, value) in reference.Preferences)
        {
            // A key that does not parse has a null name and is left out.
            if (NameOf(key)?.StartsWith(prefix, StringComparison.Ordinal) is not true)
                continue;

            // Both standard keys are kept out of every group, so the standard is written only
            // once, at the start.
            if (key == BaseDraftingStandard.Key || key == BaseDraftingStandard.NameKey)
                continue;

            style.Preferences[key] = value;
        }

        return style;
    }

    private static DocumentStyle TextFormatsOf(DdmDocument reference)
    {
        var style = new DocumentStyle();
        foreach (var (key, format) in reference.TextFormats)
            style.TextFormats[key] = format;
        return style;
    }

    /// <summary>
    /// Reports the recorded preferences that no replay path writes, rather than writing them.
    /// </summary>
    private static void Unreplayed(ReplicaContext context, DdmDocument reference)
    {
        // Leaves out keys that another replica element governs, and the standard name, which
        // StandardName reports instead.
        var unreplayed = reference.Preferences.Keys
            .Where(key => !DocumentStyleReplayer.IsReplayable(key))
            .Where(key => !DrawingReferenceGeometryVisibility.Governs(key))
            .Where(key => key != BaseDraftingStandard.NameKey)
            .ToList();

        if (unreplayed.Count == 0)
            return;

        context.Log.Approximate(
            Phase,
            UnreplayedElement,
            $"{unreplayed.Count} sheet and view behaviour preference(s) are not replayed, e.g. "
            + string.Join(", ", unreplayed.Take(ShownMismatches).Select(NameOf)));
    }

    private static void StandardName(ReplicaContext context, DdmDocument reference)
    {
        // A null read becomes empty, so the comparison below never gets a null.
        var actual = context.Doc.Extension.GetUserPreferenceString(
            (int)swUserPreferenceStringValue_e.swDetailingDimensionStandardName,
            NoOption) ?? "";

        if (string.Equals(actual, reference.DraftingStandardName, StringComparison.OrdinalIgnoreCase))
        {
            context.Log.Done(Phase, StandardNameElement, actual);
            return;
        }

        context.Log.Approximate(
            Phase,
            StandardNameElement,
            $"reads '{actual}' where the reference reads '{reference.DraftingStandardName}'; the base standard is set "
            + "and its modifications were replayed property by property");
    }

    private static string DocumentKey(string kind, string name)
    {
        // Every document-level key carries the no-option value, so lookups match keys recorded
        // without an option.
        return new PreferenceKey(kind, name, swUserPreferenceOption_e.swDetailingNoOptionSpecified).ToString();
    }

    /// <summary>
    /// The property name held behind a key's storage prefix, or <c>null</c> where the key carries none.
    /// </summary>
    private static string? NameOf(string key)
    {
        return PreferenceKey.Parse(key)?.Name;
    }
}
