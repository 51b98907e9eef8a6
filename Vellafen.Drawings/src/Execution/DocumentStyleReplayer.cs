using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The document's Document Properties, carried from the reference and put onto the document.
/// Only the replayable part of a style is written; each written property and text format is
/// read back and compared, and what the host does not hold is named.
/// </summary>
public static class DocumentStyleReplayer
{
    // No option specified.
    private const int NoOption = 0;
    private const double DoubleTolerance = 1e-9;

    /// <summary>
    /// A key must parse, be listed as replayed and not be the standard's name key.
    /// </summary>
    public static bool IsReplayable(string key)
        => PreferenceKey.Parse(key).HasValue
           && DocumentPreferenceKeys.IsReplayed(key)
           // The standard's name is not replayed as a preference.
           && key != BaseDraftingStandard.NameKey;

    /// <summary>
    /// Only the replayable part of the style, or null when nothing of it is replayable.
    /// </summary>
    public static DocumentStyle WritablePart(DocumentStyle style)
    {
        if (style is null) return null;
        var writable = new DocumentStyle { RuleId = style.RuleId, References = style.References };
        foreach (var (name, value) in style.Preferences.Where(entry => IsReplayable(entry.Key)))
            writable.Preferences[name] = value;
        foreach (var (name, format) in style.TextFormats.Where(entry => IsTextFormat(entry.Key)))
            writable.TextFormats[name] = format;
        // Null rather than an empty style, so callers can tell that nothing is left to write.
        return writable.Preferences.Count > 0 || writable.TextFormats.Count > 0 ? writable : null;
    }

    /// <summary>How many properties <c>Apply</c> will attempt.</summary>
    public static int Writable(DocumentStyle style)
    {
        DocumentStyle writable = WritablePart(style);
        return writable is null ? 0 : writable.Preferences.Count + writable.TextFormats.Count;
    }

    /// <summary>
    /// What of this reference document's carried style the document holds now. Every replayed
    /// property and text format the host no longer holds is named.
    /// </summary>
    public static StyleReadReport Read(IModelDoc2 doc, DocumentStyle style)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var drift = new List<StyleDrift>();
        var formatDrift = new List<StyleDrift>();
        // With no style or no extension, the report shows nothing tested and nothing held.
        if (style is null || doc.Extension is not { } ext) return new StyleReadReport(0, 0, drift, formatDrift);
        int tested = 0, held = 0;
        foreach (var (name, value) in style.Preferences)
        {
            // Read checks the same keys Apply writes, so keys that are not replayable are never
            // reported as drift.
            if (!IsReplayable(name)) continue;
            if (PreferenceKey.Parse(name) is not { } key) continue;
            var shown = key.ToString();
            int option = (int)key.Option;
            try
            {
                switch (key.Kind)
                {
                    case "int" when SolidWorks2020Constants.Of<swUserPreferenceIntegerValue_e>().TryGetValue(key.Name, out int id) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int expect):
                        tested++;
                        if (ext.GetUserPreferenceInteger(id, option) == expect) held++; else drift.Add(new StyleDrift(name, $"{shown}: {ext.GetUserPreferenceInteger(id, option)} not {expect}"));
                        break;
                    case "dbl" when SolidWorks2020Constants.Of<swUserPreferenceDoubleValue_e>().TryGetValue(key.Name, out int id) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double expect):
                        tested++; double got = ext.GetUserPreferenceDouble(id, option);
                        // A relative tolerance of one part in a million, with a floor of 1e-9 near
                        // zero; an expected 2.5 holds for anything read back within 2.5e-6 of it.
                        if (Math.Abs(got - expect) <= Math.Max(DoubleTolerance, Math.Abs(expect) * 1e-6)) held++;
                        else drift.Add(new StyleDrift(name, $"{shown}: {got.ToString("R", CultureInfo.InvariantCulture)} not {expect.ToString("R", CultureInfo.InvariantCulture)}"));
                        break;
                    case "tog" when SolidWorks2020Constants.Of<swUserPreferenceToggle_e>().TryGetValue(key.Name, out int id) && bool.TryParse(value, out bool expect):
                        tested++; bool found = ext.GetUserPreferenceToggle(id, option);
                        if (found == expect) held++; else drift.Add(new StyleDrift(name, $"{shown}: {found} not {expect}"));
                        break;
                    case "str" when SolidWorks2020Constants.Of<swUserPreferenceStringValue_e>().TryGetValue(key.Name, out int id):
                        tested++; string text = ext.GetUserPreferenceString(id, option);
                        if (string.Equals(text, value, StringComparison.Ordinal)) held++; else drift.Add(new StyleDrift(name, $"{shown}: '{text}' not '{value}'"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // A read-back that throws says nothing about what the table held; the key it
                // threw on is named instead.
                drift.Add(new StyleDrift(name, FaultedOnReadBack(shown, ex)));
            }
        }
        foreach (var (name, format) in style.TextFormats)
        {
            // Text format names the host's enum does not know are skipped and count as neither
            // tested nor held.
            if (!SolidWorks2020Constants.Of<swUserPreferenceTextFormat_e>().TryGetValue(name, out int id)) continue;
            tested++;
            if (FormatDrift(ext, id, name, format) is { } drifted) formatDrift.Add(drifted);
            else held++;
        }
        return new StyleReadReport(tested, held, drift, formatDrift);
    }

    /// <summary>What one held text format leaves differing, or null when none.</summary>
    private static StyleDrift FormatDrift(IModelDocExtension ext, int key, string name, DdmTextFormat format)
    {
        try
        {
            string drift = DdmTextFormats.Differs(ext.GetUserPreferenceTextFormat(key, NoOption), format);
            return drift is null ? null : new StyleDrift(name, $"{name}: {drift}");
        }
        catch (Exception ex)
        {
            // The host named the format it threw on, and the drift says which.
            return new StyleDrift(name, FaultedOnReadBack(name, ex));
        }
    }

    private static bool IsTextFormat(string name)
        => SolidWorks2020Constants.Of<swUserPreferenceTextFormat_e>().ContainsKey(name);

    public static StyleReplayReport Apply(IModelDoc2 doc, DocumentStyle style, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(warnings);
        var mismatches = new List<string>();
        var held = new List<string>();
        var heldFormats = new List<string>();
        if (style is null || doc.Extension is not { } ext) return new StyleReplayReport(0, 0, 0, 0, mismatches, held, heldFormats);
        int replayed = 0;
        int refusedCount = 0;
        int skipped = 0;
        var refusedNames = new List<string>();
        // The drafting standard first, since writing it resets other properties.
        foreach (var (name, value) in style.Preferences.OrderBy(entry => BaseDraftingStandard.WriteRank(entry.Key)))
        {
            if (!IsReplayable(name) || PreferenceKey.Parse(name) is not { } key) { skipped++; continue; }
            string shown = key.ToString();
            int option = (int)key.Option;
            try
            {
                switch (key.Kind)
                {
                    // The standard goes through BaseDraftingStandard.Write rather than a plain
                    // integer set, and is replayed only when the style yields a parseable
                    // standard. Otherwise the next case skips it.
                    case "int" when name == BaseDraftingStandard.Key && BaseDraftingStandard.Of(style.Preferences) is { } standard:
                        replayed++;
                        var read = BaseDraftingStandard.Write(ext, standard);
                        if (read.Held) held.Add(name);
                        else mismatches.Add($"{shown}: wrote {(int)standard}, read back {read.Read}");
                        break;
                    case "int" when name == BaseDraftingStandard.Key:
                        skipped++;
                        break;
                    case "int" when SolidWorks2020Constants.Of<swUserPreferenceIntegerValue_e>().TryGetValue(key.Name, out int id) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted):
                        // A set that returns false is counted as refused and never read back, so
                        // replayed counts only values the host accepted.
                        if (!ext.SetUserPreferenceInteger(id, option, wanted))
                        {
                            refusedCount++; refusedNames.Add(shown); break;
                        }
                        replayed++;
                        if (ext.GetUserPreferenceInteger(id, option) == wanted) held.Add(name); else mismatches.Add($"{shown}: wrote {wanted}, read back {ext.GetUserPreferenceInteger(id, option)}");
                        break;
                    case "dbl" when SolidWorks2020Constants.Of<swUserPreferenceDoubleValue_e>().TryGetValue(key.Name, out int id) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double wanted):
                        if (!ext.SetUserPreferenceDouble(id, option, wanted)) { refusedCount++; refusedNames.Add(shown); break; }
                        replayed++; double got = ext.GetUserPreferenceDouble(id, option);
                        if (Math.Abs(got - wanted) <= Math.Max(DoubleTolerance, Math.Abs(wanted) * 1e-6)) held.Add(name);
                        else mismatches.Add($"{shown}: wrote {wanted.ToString("R", CultureInfo.InvariantCulture)}, read back {got.ToString("R", CultureInfo.InvariantCulture)}");
                        break;
                    case "tog" when SolidWorks2020Constants.Of<swUserPreferenceToggle_e>().TryGetValue(key.Name, out int id) && bool.TryParse(value, out bool wanted):
                        ext.SetUserPreferenceToggle(id, option, wanted);
                        replayed++;
                        // The toggle's set result is not checked, so a refused toggle shows up
                        // here as a mismatch rather than being counted as refused.
                        if (ext.GetUserPreferenceToggle(id, option) == wanted) held.Add(name); else mismatches.Add($"{shown}: wrote {wanted}, read back {!wanted}");
                        break;
                    case "str" when SolidWorks2020Constants.Of<swUserPreferenceStringValue_e>().TryGetValue(key.Name, out int id):
                        if (!ext.SetUserPreferenceString(id, option, value)) { refusedCount++; refusedNames.Add(shown); break; }
                        replayed++; string text = ext.GetUserPreferenceString(id, option);
                        if (string.Equals(text, value, StringComparison.Ordinal)) held.Add(name); else mismatches.Add($"{shown}: wrote '{value}', read back '{text}'");
                        break;
                    default:
                        skipped++;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A preference the host throws on names itself in the report rather than
                // aborting the rest of the replay.
                refusedCount++;
                refusedNames.Add(shown);
                mismatches.Add(Faulted(shown, ex));
            }
        }
        foreach (var (name, format) in style.TextFormats)
        {
            if (!SolidWorks2020Constants.Of<swUserPreferenceTextFormat_e>().TryGetValue(name, out int key)) { skipped++; continue; }
            try
            {
                // A null here means there was no record at this key or the save was refused, which
                // counts as a refusal, not a mismatch.
                if (Written(ext, key, format) is not { } read) { refusedCount++; refusedNames.Add(name); continue; }
                replayed++;
                if (DdmTextFormats.NotHeld(read, ext.GetUserPreferenceTextFormat(key, NoOption), format) is { } short_) mismatches.Add($"{name}: {short_}");
                else heldFormats.Add(name);
            }
            catch (Exception ex)
            {
                refusedCount++;
                mismatches.Add(Faulted(name, ex));
            }
        }
        // Formats written earlier can be disturbed by later format writes, so the held formats are
        // checked again after the whole pass.
        Settle(ext, style.TextFormats, heldFormats, mismatches);
        if (mismatches.Count > 0)
            warnings.Add($"document style: {mismatches.Count} of {replayed} copied properties read back differently ({string.Join("; ", mismatches.Take(5))})");
        if (refusedCount > 0)
            warnings.Add($"document style: the host refused {refusedCount} copied propert{(refusedCount == 1 ? "y" : "ies")} ({string.Join(", ", refusedNames.Take(12))}{(refusedNames.Count > 12 ? ", …" : "")})");
        return new StyleReplayReport(replayed, held.Count + heldFormats.Count, refusedCount, skipped, mismatches, held, heldFormats);
    }

    /// <summary>Writes a format onto the host's record and saves it; returns what the write reports, or null when the host has no record at this key or refuses the save.</summary>
    private static IReadOnlyList<string> Written(IModelDocExtension ext, int key, DdmTextFormat format)
    {
        if (ext.GetUserPreferenceTextFormat(key, NoOption) is not { } record) return null;
        var wrote = DdmTextFormats.Write(record, format);
        // The record read from the host is changed in place and then saved back. Fields that
        // DdmTextFormats.Write leaves alone keep the host's values.
        return ext.SetUserPreferenceTextFormat(key, NoOption, (TextFormat)record) ? wrote : null;
    }

    /// <summary>
    /// Re-writes each held format that still drifts, for as long as the number drifting keeps falling;
    /// what still drifts at the end is no longer counted as held and is reported.
    /// </summary>
    private static void Settle(IModelDocExtension ext, IReadOnlyDictionary<string, DdmTextFormat> formats, List<string> held, List<string> mismatches)
    {
        var drifted = Drifted(ext, formats, held);
        // The loop stops once a pass fails to lower the drift count, so two formats that keep
        // resetting each other cannot cycle forever. With 3 drifting, then 1, then 1, exactly two
        // passes run.
        for (int last = int.MaxValue; drifted.Count > 0 && drifted.Count < last; drifted = Drifted(ext, formats, held))
        {
            last = drifted.Count;
            foreach (var drift in drifted) WrittenAgain(ext, drift.Key, formats[drift.Key], held, mismatches);
        }
        // Whatever still drifts after the last pass leaves the held list and is reported, so held
        // and mismatched never both name one format.
        foreach (var drift in drifted)
        {
            held.Remove(drift.Key);
            mismatches.Add(drift.Detail);
        }
    }

    /// <summary>One re-write of a single format, under the same refusal handling the pass used.</summary>
    private static void WrittenAgain(IModelDocExtension ext, string name, DdmTextFormat format, List<string> held, List<string> mismatches)
    {
        try { Written(ext, SolidWorks2020Constants.Of<swUserPreferenceTextFormat_e>()[name], format); }
        catch (Exception ex)
        {
            held.Remove(name);
            mismatches.Add(Faulted(name, ex));
        }
    }

    /// <summary>What each held format still differs by, read back now.</summary>
    private static List<StyleDrift> Drifted(IModelDocExtension ext, IReadOnlyDictionary<string, DdmTextFormat> formats, IEnumerable<string> held)
        => held.Select(name => FormatDrift(ext, SolidWorks2020Constants.Of<swUserPreferenceTextFormat_e>()[name], name, formats[name])).OfType<StyleDrift>().ToList();

    /// <summary>
    /// A host call that threw, named by the key it threw on.
    /// </summary>
    private static string Faulted(string name, Exception ex) => $"{name}: {ex.GetType().Name} {ex.Message}";

    private static string FaultedOnReadBack(string name, Exception ex) => name + ": " + ex.GetType().Name + " on the read-back";
}
