using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts.Program;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The standards switches that decide whether a dimension prints in two unit systems at
/// once, and holding a sheet to the reference it was followed from on them.
/// </summary>
public static class DualDimensionDisplay
{
    /// <summary>The label of the document-wide switch (option <c>0</c>).</summary>
    private const string DocumentLabel = "document";

    private const string Dual = "dual";

    private const string Single = "single";

    /// <summary>The word a switch is printed as when it was not read.</summary>
    private const string Unread = "unread";

    /// <summary>The fixed prefix of a switch's enum member name, dropped from its label.</summary>
    private const string OptionPrefix = "swDetailing";

    /// <summary>See <see cref="OptionPrefix"/>.</summary>
    private const string OptionSuffix = "Dimension";

    /// <summary>
    /// Every switch a document's dual-display state is read from: the document's own
    /// (<c>swDetailingNoOptionSpecified</c>) followed by one per dimension type.
    /// </summary>
    public static readonly IReadOnlyList<PreferenceKey> Switches =
        PreferenceKey.DimensionTypes.Prepend(swUserPreferenceOption_e.swDetailingNoOptionSpecified)
            .Select(option => new PreferenceKey("tog", "swDetailingDualDimensions", option))
            .ToList();

    /// <summary>
    /// The dual-display state of every switch of <see cref="Switches"/> as
    /// <paramref name="reference"/> records it; a switch it does not record takes the
    /// document-wide value. <c>null</c> when there is no reference or it does not record
    /// the document-wide switch.
    /// </summary>
    /// <param name="reference">The style the sheet is being followed from, or null.</param>
    public static IReadOnlyDictionary<string, bool>? AsTheReferenceShowsIt(DocumentStyle? reference)
    {
        // The document-wide switch is the fallback for every other switch, so a reference without
        // it yields no comparison at all.
        if (reference is null || !TryRead(reference, Switches[0].ToString(), out var document)) return null;
        return Switches.ToDictionary(
            key => key.ToString(), key => TryRead(reference, key.ToString(), out var shown) ? shown : document,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// The labels of the switches that show dual units in <paramref name="shown"/> but not
    /// in <paramref name="reference"/>.
    /// </summary>
    public static IReadOnlyList<string> PrintedWhereTheReferenceIsSingle(IReadOnlyDictionary<string, bool> reference, IReadOnlyDictionary<string, bool> shown)
    {
        // A key missing from either dictionary reads as false, so an unread switch is never listed
        // as printed dual.
        return Switches.Where(key => shown.GetValueOrDefault(key.ToString()) && !reference.GetValueOrDefault(key.ToString()))
            .Select(Label).ToList();
    }

    /// <summary>One log line: every switch's value, a switch that was not read shown
    /// as <c>unread</c>.</summary>
    public static string Describe(IReadOnlyDictionary<string, bool>? shown)
        => shown is null ? Unread : string.Join(" ", Switches.Select(key =>
            Label(key) + "=" + (shown.TryGetValue(key.ToString(), out var value) ? value ? Dual : Single : Unread)));

    /// <summary>Whether every switch of <paramref name="shown"/> was actually read.</summary>
    public static bool ReadsEverySwitch(IReadOnlyDictionary<string, bool> shown)
        => Switches.All(key => shown.ContainsKey(key.ToString()));

    /// <summary>The switches' current toggle states as the document's extension reads them back;
    /// a switch that cannot be read is left out.</summary>
    public static IReadOnlyDictionary<string, bool>? Read(IModelDoc2 doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // A document with no extension cannot be read at all, which is told apart from an empty
        // reading by returning null.
        if (doc.Extension is not { } extension) return null;
        var shown = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var key in Switches)
        {
            try
            {
                // The option is passed as a plain int because the extension takes the dimension
                // type as its second argument.
                shown[key.ToString()] = extension.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swDetailingDualDimensions, (int)key.Option);
            }
            catch (Exception) { }
        }
        // May be partial or empty; ReadsEverySwitch tells the caller whether every switch was
        // actually read.
        return shown;
    }

    /// <summary>Holds a document to the dual-display switches <paramref name="reference"/>
    /// shows: every switch that differs is written back through
    /// <see cref="DocumentStyleReplayer.Apply"/> and a warning names them and whether the
    /// write read back.</summary>
    /// <param name="moment">Where the hold happens, for the warning —
    /// <see cref="BeforeAnyViewIsDrawn"/> or <see cref="WhenTheSheetIsFinished"/>.</param>
    public static void Hold(IModelDoc2 doc, DocumentStyle? reference, List<string> warnings, string moment)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(warnings);
        if (AsTheReferenceShowsIt(reference) is not { } held || Read(doc) is not { } shown) return;
        var printed = PrintedWhereTheReferenceIsSingle(held, shown);
        // A switch missing from the read (it threw on read) counts as drifted too, so it is
        // rewritten rather than skipped.
        var drifted = held.Where(entry => !shown.TryGetValue(entry.Key, out var value) || value != entry.Value).ToList();
        // Nothing is written and no warning is added when every switch already matches the
        // reference.
        if (drifted.Count == 0) return;
        var style = new DocumentStyle();
        foreach (var (key, value) in drifted)
            style.Preferences[key] = value ? bool.TrueString : bool.FalseString;
        // The replayer's own warnings go to a throwaway list; only this method's single summary
        // warning reaches the caller.
        var report = DocumentStyleReplayer.Apply(doc, style, new List<string>());
        warnings.Add("dual dimensions: " + Shown(drifted.Select(entry => entry.Key)) + " did not match the followed reference "
            + (printed.Count > 0 ? "(dual units printed on " + string.Join(", ", printed) + ") " : "")
            + moment + "; "
            + (report.Verified == drifted.Count
                ? "set back to the reference's and read back"
                : $"{drifted.Count - report.Verified} of {drifted.Count} did not read back as written ({string.Join("; ", report.Mismatches)}) — the sheet may still print units the reference does not use"));
    }

    /// <summary>
    /// <paramref name="keys"/> in the operator's own words.
    /// </summary>
    private static string Shown(IEnumerable<string> keys) => string.Join(", ", keys.Select(PreferenceKey.Parse).OfType<PreferenceKey>().Select(Label));

    private static bool TryRead(DocumentStyle style, string key, out bool value)
    {
        // The out value must be assigned on every path; false is only a placeholder when the key
        // is absent or does not parse.
        value = false;
        // Values are stored as bool.TrueString or bool.FalseString, the same form Hold writes them
        // in.
        return style.Preferences.TryGetValue(key, out var state) && bool.TryParse(state, out value);
    }

    /// <summary>The operator's name for a switch:
    /// <c>swDetailingLinearDimension</c> → <c>linear</c>.</summary>
    private static string Label(PreferenceKey key)
    {
        // Option 0 is swDetailingNoOptionSpecified, the document-wide switch, which has no type
        // name to shorten.
        if (key.Option == 0) return DocumentLabel;
        var switchName = key.Option.ToString();
        // For example swDetailingLinearDimension is cut to Linear and lowered to linear; an
        // angularRunning-style name would gain a space before each inner capital first.
        return Regex.Replace(
            switchName.StartsWith(OptionPrefix, StringComparison.Ordinal)
                && switchName.EndsWith(OptionSuffix, StringComparison.Ordinal)
                ? switchName[OptionPrefix.Length..^OptionSuffix.Length] : switchName,
            "(?<=[a-z])(?=[A-Z])", " ").ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>The moment named when the hold happens before any view is drawn.</summary>
    public const string BeforeAnyViewIsDrawn = "once the reference's document style was written";

    /// <summary>The moment named when the hold happens once the sheet is finished.</summary>
    public const string WhenTheSheetIsFinished = "when the sheet was finished";
}

/// <summary>
/// Follows a document's <see cref="DualDimensionDisplay"/> reading across the stages of a
/// run, so its log names the stage during which the value changes.
/// </summary>
public sealed class DualDisplayWatch(Action<string> trace)
{
    private readonly Action<string> _trace = trace;
    private IModelDoc2? _doc;
    private string? _shown;
    private string _since = "";

    /// <summary>Watches <paramref name="doc"/> from now, reading its switches at
    /// <paramref name="stage"/>.</summary>
    public void Watch(IModelDoc2 doc, string stage)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        After(stage);
    }

    /// <summary>Reads the watched document now, and logs the stage when the value changed
    /// since the last one.</summary>
    public void After(string stage)
    {
        // A watch built with a null trace, or not yet given a document, reads nothing.
        if (_trace is null || _doc is null) return;
        var shown = DualDimensionDisplay.Describe(DualDimensionDisplay.Read(_doc));
        // The reading is compared as its log text, so an unread switch becoming read counts as a
        // change.
        if (shown != _shown)
            _trace(_shown is null ? $"[DualDisplay] after {stage}: {shown}" : $"[DualDisplay] changed between '{_since}' and '{stage}': {_shown} -> {shown}");
        _shown = shown;
        // The stage is remembered even when nothing changed, so a later change is pinned to the
        // narrowest span between two readings.
        _since = stage;
    }

    /// <summary>Reads the watched document once more and logs its final reading
    /// unconditionally.</summary>
    public void Settled(string stage)
    {
        After(stage);
        // Logs even when After found no change, so the final state always appears once.
        if (_trace is not null && _doc is not null)
            _trace($"[DualDisplay] after {stage}, the last stage watched: {_shown}");
    }

    /// <summary>Wraps <paramref name="onStep"/> so the document is read before every step.</summary>
    public Action<PipelineStep>? Around(Action<PipelineStep>? onStep)
    {
        // Without a trace the step callback is handed back unwrapped, saving a document read per
        // step.
        if (_trace is null) return onStep;
        return step =>
        {
            // Reading before the step lets a change be attributed to the step that preceded it.
            After($"before {step}");
            onStep?.Invoke(step);
        };
    }
}
