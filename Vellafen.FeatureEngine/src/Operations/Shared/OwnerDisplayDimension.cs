// File: OwnerDisplayDimension.cs
//
// Purpose:
//   Locates the display dimension through which SOLIDWORKS' feature UI names and
//   shows one dimension.
//
// Identification is by the dimension's selection name ("E133"), never by
// IDisplayDimension::UniqueId.
//
// Ownership: the returned display dimension is feature-owned and not
// cleanup-eligible, exactly as GetFirstDisplayDimension's is.
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Resolves a feature-owned dimension to its own live display dimension.
/// </summary>
public static class OwnerDisplayDimension
{
    /// <summary>
    /// The feature's own display dimension for <paramref name="dimension"/>, or
    /// null when the feature does not name it.
    /// </summary>
    public static IDisplayDimension? Of(IDimension dimension)
    {
        // Read before the owner so an empty name can short-circuit after the owner call; an empty
        // name would otherwise never match anything.
        var name = SelectionName(dimension);
        IFeature? owner;
        try
        {
            owner = dimension.GetFeatureOwner() as IFeature;
        }
        catch
        {
            return null;
        }

        // A dimension with no owning feature or no selection name cannot be matched, so there is
        // no display to return.
        if (owner is null || name.Length == 0)
        {
            return null;
        }

        foreach (var (display, _, candidateName) in Read(owner))
        {
            // Selection names are compared ignoring case; the first match in chain order wins if
            // two share a name.
            if (string.Equals(candidateName, name, StringComparison.OrdinalIgnoreCase))
            {
                return display;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks one feature's own display-dimension chain.
    /// </summary>
    public static List<(IDisplayDimension Display, IDimension Dimension, string Name)> Read(IFeature feature)
    {
        var found = new List<(IDisplayDimension, IDimension, string)>();
        try
        {
            var current = (object?)feature.GetFirstDisplayDimension();
            while (current is IDisplayDimension display)
            {
                try
                {
                    // Only the first dimension of each display is considered; displays without one
                    // are skipped but the walk continues.
                    var dimension = display.GetDimension2(0) as IDimension;
                    if (dimension is not null)
                    {
                        var name = dimension.GetNameForSelection();
                        if (name is { Length: > 0 })
                        {
                            found.Add((display, dimension, name));
                        }
                    }
                }
                catch
                {
                    // The display has no readable dimension; it is still part of
                    // the chain and must not truncate the walk.
                }

                try
                {
                    // A failing next-step ends the walk with what has been found so far, rather
                    // than discarding it.
                    current = feature.GetNextDisplayDimension(display);
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // A dead owner reference returns what the walk had.
        }

        return found;
    }

    private static string SelectionName(IDimension dimension)
    {
        try
        {
            return dimension.GetNameForSelection() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
