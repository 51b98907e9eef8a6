/*
 * Splits dimension selection names on '@'. Settable keeps the first two segments, and OwnerOf
 * returns the second segment as the owning feature's name.
 */
using System;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class DimensionSelectionName
{
    private const char OwnerSeparator = '@';
    private const int SettableSegments = 2;
    private const int OwnerSegment = 1;

    /// <summary>
    /// Example: " D1@Sketch1@Part1 " becomes D1@Sketch1, and "D1" stays D1. Null or blank input
    /// gives null.
    /// </summary>
    public static string? Settable(string? selectionName)
    {
        if (string.IsNullOrWhiteSpace(selectionName))
        {
            return null;
        }
        string trimmed = selectionName.Trim();
        var parts = trimmed.Split(OwnerSeparator);
        if (parts.Length < SettableSegments)
        {
            return trimmed;
        }
        return string.Join(OwnerSeparator, parts, 0, SettableSegments);
    }

    /// <summary>
    /// The input must not be null, because there is no null check. "D1@" and "D1" both give null.
    /// </summary>
    public static string? OwnerOf(string selectionName)
    {
        var parts = selectionName.Trim().Split(OwnerSeparator);
        return parts.Length > OwnerSegment && parts[OwnerSegment].Length > 0
            ? parts[OwnerSegment]
            : null;
    }
}
