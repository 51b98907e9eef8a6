using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// How far a general table may grow, and whether a cell belongs to one (odra 122).
/// </summary>
public static class DrawingGeneralTable
{
    /// <summary>The most rows a general table may have.</summary>
    public const int MaxRows = 200;

    /// <summary>The most columns a general table may have.</summary>
    public const int MaxColumns = 40;

    /// <summary>
    /// Whether both coordinates fall within the grid, zero-based.
    /// </summary>
    public static bool Holds(int rows, int columns, TableCellRequest cell) =>
        cell.Row >= 0 && cell.Row < rows && cell.Column >= 0 && cell.Column < columns;
}

/// <summary>
/// The hole kinds a wizard hole may request (odra 95). "unknown" stays the default.
/// </summary>
public static class DrawingHoleKinds
{
    /// <summary>
    /// The default kind. IsKnown treats it, and null, as not given; it is still listed in
    /// WizardKinds so a caller may send it.
    /// </summary>
    public const string Unknown = "unknown";
    /// <summary>
    /// Not listed in WizardKinds, so a caller may not request it, though it is a declared kind.
    /// </summary>
    public const string Bore = "bore";
    public const string Simple = "simple";
    public const string Tapered = "tapered";
    public const string Counterbore = "counterbore";
    /// <summary>
    /// Countersink counts as stepped in IsStepped, alongside the counterbore and counterdrill kinds
    /// and both stepped slots.
    /// </summary>
    public const string Countersink = "countersink";
    public const string Counterdrill = "counterdrill";
    public const string CounterboreSlot = "counterbore_slot";
    public const string CountersinkSlot = "countersink_slot";
    /// <summary>
    /// A plain slot is not in Stepped, unlike the counterbore and countersink slots.
    /// </summary>
    public const string Slot = "slot";
    /// <summary>
    /// Tapped and pipe-tapped kinds are not in Stepped, so IsStepped returns false for them.
    /// </summary>
    public const string Tapped = "tapped";
    public const string PipeTapped = "pipe_tapped";

    /// <summary>The kinds a caller may request.</summary>
    public static readonly IReadOnlyList<string> WizardKinds = new[]
    {
        Unknown, Simple, Tapered, Counterbore, Countersink, Counterdrill, CounterboreSlot, CountersinkSlot, Slot, Tapped, PipeTapped,
    };

    /// <summary>
    /// The wizard kinds that step the diameter (odra 113).
    /// </summary>
    public static readonly IReadOnlyList<string> Stepped = new[]
    {
        Counterbore, Countersink, Counterdrill, CounterboreSlot, CountersinkSlot,
    };

    /// <summary>Whether a kind steps the diameter (odra 113).</summary>
    public static bool IsStepped(string? kind) =>
        kind is not null && Stepped.Contains(kind, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a kind is given and is not "unknown" (odra 121).
    /// </summary>
    public static bool IsKnown(string? kind) =>
        kind is not null && !string.Equals(kind, Unknown, System.StringComparison.OrdinalIgnoreCase);
}
