using System.Collections.Generic;
using System.Globalization;
using Vellafen.Drawings.Contracts.Program;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What one write of the base drafting standard did: the standard wanted, the one the document reads
/// afterwards, whether a write was needed at all (a document already on it is left alone), and
/// whether the document holds the wanted one now.
/// </summary>
public readonly record struct BaseStandardWrite(swDetailingStandard_e Wanted, int Read, bool Written, bool Held);

/// <summary>
/// The document's base drafting standard, the one preference whose write resets the others: its
/// keys in a recorded style, the standard a style records, and writing it with a read-back.
/// </summary>
public static class BaseDraftingStandard
{
    /// <summary>The recorded key of the standard itself.</summary>
    public static readonly string Key = PreferenceKey.OfInteger(swUserPreferenceIntegerValue_e.swDetailingDimensionStandard).ToString();

    /// <summary>The recorded key of the standard's name, which is reported but never replayed.</summary>
    public static readonly string NameKey = new PreferenceKey(
        PreferenceKey.Text, nameof(swUserPreferenceStringValue_e.swDetailingDimensionStandardName), PreferenceKey.Document).ToString();

    /// <summary>The standard a style records; null where it records none, or none SolidWorks knows.</summary>
    public static swDetailingStandard_e? Of(DocumentStyle? style) => style is null ? null : Of(style.Preferences);

    /// <summary>The standard recorded preferences hold; null where they hold none, or none SolidWorks knows.</summary>
    public static swDetailingStandard_e? Of(IReadOnlyDictionary<string, string>? preferences) =>
        preferences is not null
        && preferences.TryGetValue(Key, out var text)
        && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
        && System.Enum.IsDefined(typeof(swDetailingStandard_e), value)
            ? (swDetailingStandard_e)value
            : null;

    /// <summary>The standard as the plan names standards (ASME, ISO, DIN, JIS, GB).</summary>
    public static string Token(swDetailingStandard_e standard) => standard switch
    {
        swDetailingStandard_e.swDetailingStandardANSI => "ASME",
        swDetailingStandard_e.swDetailingStandardISO => "ISO",
        swDetailingStandard_e.swDetailingStandardDIN => "DIN",
        swDetailingStandard_e.swDetailingStandardJIS => "JIS",
        swDetailingStandard_e.swDetailingStandardGB => "GB",
        _ => standard.ToString(),
    };

    /// <summary>The order a style's preferences are written in: the standard first, since writing it resets the rest.</summary>
    public static int WriteRank(string key) => key == Key ? 0 : 1;

    /// <summary>Whether a recorded key is the standard or its name, whatever option it carries.</summary>
    public static bool IsAStandard(string key) =>
        key == NameKey
        || (PreferenceKey.Parse(key) is { } parsed
            && parsed.Kind == PreferenceKey.Integer
            && parsed.Name == nameof(swUserPreferenceIntegerValue_e.swDetailingDimensionStandard));

    /// <summary>
    /// Puts the document on <paramref name="standard"/> and reads back where it stands. A document
    /// already on it is not written again, since the write would reset what was set over it.
    /// </summary>
    public static BaseStandardWrite Write(IModelDocExtension extension, swDetailingStandard_e standard)
    {
        const int preference = (int)swUserPreferenceIntegerValue_e.swDetailingDimensionStandard;
        const int option = (int)PreferenceKey.Document;
        int before = extension.GetUserPreferenceInteger(preference, option);
        if (before == (int)standard)
        {
            return new BaseStandardWrite(standard, before, Written: false, Held: true);
        }
        extension.SetUserPreferenceInteger(preference, option, (int)standard);
        int after = extension.GetUserPreferenceInteger(preference, option);
        return new BaseStandardWrite(standard, after, Written: true, Held: after == (int)standard);
    }
}
