using System.Globalization;
using System.Text.RegularExpressions;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The names VELLAFEN gives the drawings it writes, beside the model (or the drawing) they stand
/// for: "bracket (VELLAFEN).SLDDRW", then "bracket (VELLAFEN 2).SLDDRW" up to the last slot. A
/// drawing of one configuration carries it in brackets: "bracket [Long] (VELLAFEN).SLDDRW". The
/// part before the marker is the drawing's base: the number it stands for.
/// </summary>
public static class VellafenDrawingNames
{
    /// <summary>Slots per base: the first and the numbered ones after it.</summary>
    public const int SlotCount = 9;

    private const string DrawingExtension = ".SLDDRW";

    private static readonly Regex Marker = new(@" \(VELLAFEN(?: (?<n>[2-9]))?\)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ConfigurationPart = new(@" \[[^\]]+\]$", RegexOptions.CultureInvariant);

    /// <summary>The first VELLAFEN slot for a model or drawing path.</summary>
    public static string First(string path) => Slot(path, 1);

    /// <summary>The slot after this one, or null when this is the last.</summary>
    public static string? Next(string path)
    {
        int slot = SlotOf(path) ?? 0;
        return slot >= SlotCount ? null : Slot(path, slot + 1);
    }

    /// <summary>Every VELLAFEN slot beside the path, first to last.</summary>
    public static IEnumerable<string> Family(string path) =>
        Enumerable.Range(1, SlotCount).Select(slot => Slot(path, slot));

    /// <summary>The drawing SolidWorks itself would name after the model.</summary>
    public static string NamedLikeTheModel(string modelPath) =>
        Path.Combine(DirectoryOf(modelPath), BaseOf(modelPath) + DrawingExtension);

    /// <summary>The model path with the configuration carried in its name, or the path itself when none is given.</summary>
    public static string ForConfiguration(string modelPath, string? configuration) =>
        string.IsNullOrWhiteSpace(configuration)
            ? modelPath
            : Path.Combine(DirectoryOf(modelPath),
                BaseOf(modelPath) + " [" + configuration!.Trim() + "]" + Path.GetExtension(modelPath));

    /// <summary>The file name without extension and without a VELLAFEN marker.</summary>
    public static string BaseOf(string path) =>
        Marker.Replace(Path.GetFileNameWithoutExtension(path ?? ""), "");

    /// <summary>True for a drawing file carrying a VELLAFEN marker.</summary>
    public static bool IsVellafenName(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && string.Equals(Path.GetExtension(path), DrawingExtension, StringComparison.OrdinalIgnoreCase)
        && Marker.IsMatch(Path.GetFileNameWithoutExtension(path));

    /// <summary>True when the drawing's base is the model's, with or without a configuration in brackets.</summary>
    public static bool IsNamedFor(string drawingName, string modelName)
    {
        var drawingBase = BaseOf(drawingName);
        var modelBase = BaseOf(modelName);
        return modelBase.Length > 0
            && (string.Equals(drawingBase, modelBase, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ConfigurationPart.Replace(drawingBase, ""), modelBase, StringComparison.OrdinalIgnoreCase)
                   && ConfigurationPart.IsMatch(drawingBase));
    }

    /// <summary>True for a drawing beside the model that is named for one of its configurations.</summary>
    public static bool IsOfAConfigurationOf(string path, string modelPath)
    {
        var drawingBase = BaseOf(path);
        return string.Equals(Path.GetExtension(path), DrawingExtension, StringComparison.OrdinalIgnoreCase)
            && ConfigurationPart.IsMatch(drawingBase)
            && string.Equals(ConfigurationPart.Replace(drawingBase, ""), BaseOf(modelPath), StringComparison.OrdinalIgnoreCase)
            && string.Equals(DirectoryOf(path), DirectoryOf(modelPath), StringComparison.OrdinalIgnoreCase);
    }

    private static int? SlotOf(string path)
    {
        var match = Marker.Match(Path.GetFileNameWithoutExtension(path ?? ""));
        if (!match.Success) return null;
        return match.Groups["n"].Success ? int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture) : 1;
    }

    private static string Slot(string path, int slot) =>
        Path.Combine(DirectoryOf(path),
            BaseOf(path) + (slot == 1 ? " (VELLAFEN)" : $" (VELLAFEN {slot.ToString(CultureInfo.InvariantCulture)})") + DrawingExtension);

    private static string DirectoryOf(string path) => Path.GetDirectoryName(path ?? "") ?? "";
}
