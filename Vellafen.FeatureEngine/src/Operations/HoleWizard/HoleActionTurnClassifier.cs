/*
 * Sorts tool names into hole-create and hole-edit groups by case-insensitive comparison against
 * fixed names, and the combined check is true when either group matches. A null name matches
 * neither group, so all three checks return false for it.
 */
using System;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Turn intent for holes — classify once, execute many times.
/// </summary>
public static class HoleActionTurnClassifier
{
    public static bool IsAtomicHoleCreateTool(string? toolName)
        => string.Equals(toolName, "create_hole_wizard", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "create_bolt_circle", StringComparison.OrdinalIgnoreCase);

    public static bool IsAtomicHoleEditTool(string? toolName)
        => string.Equals(toolName, "edit_hole_wizard", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "set_hole_diameter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "edit_hole_batch", StringComparison.OrdinalIgnoreCase);

    public static bool IsAtomicHoleActionTool(string? toolName)
        => IsAtomicHoleCreateTool(toolName) || IsAtomicHoleEditTool(toolName);
}
