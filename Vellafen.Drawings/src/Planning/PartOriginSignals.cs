namespace Vellafen.Drawings.Planning;

using System.Collections.Concurrent;

/// <summary>
/// What was observed about one model component, in plain strings, so the classifier can be
/// reasoned about and tested without opening a part. <see cref="Path"/> may be empty for a
/// part not yet saved.
/// </summary>
/// <param name="ToolboxPartType">
/// The part's Toolbox part type, if known. Only 1 (standard) and 2 (copied) mark the part as
/// Toolbox hardware.
/// </param>
/// <param name="PathUnderToolbox">
/// True when the part lives under the SOLIDWORKS Toolbox library on disk, whatever its own
/// properties say — see <see cref="ManufacturedPartClassifier.IsUnderToolboxRoot"/>.
/// </param>
/// <param name="PurchasedProperty">
/// The document's <c>Purchased</c> custom property, raw.
/// </param>
/// <param name="MakeOrBuyProperty">
/// <c>Make or Buy</c>, raw.
/// </param>
/// <param name="DescriptionProperty">
/// <c>Description</c>, raw; read together with the file name for hardware recognition.
/// </param>
public sealed record PartOriginSignals(
    string Path,
    int? ToolboxPartType,
    bool PathUnderToolbox,
    string PurchasedProperty,
    string MakeOrBuyProperty,
    string DescriptionProperty)
{
    /// <summary>The bare file name; the only part of the path the name tokens read.</summary>
    public string Stem => System.IO.Path.GetFileNameWithoutExtension(Path) ?? Path;
}
