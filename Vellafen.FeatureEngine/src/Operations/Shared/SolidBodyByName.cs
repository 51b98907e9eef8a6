using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Resolves solid bodies by name. COM gives us `object[]`; we OfType and compare
/// case-insensitively after trimming. Returns the bodies found, the names not
/// found and the names available so callers can surface a precise diagnostic.
/// </summary>
public readonly record struct SolidBodyLookup(
    IReadOnlyList<IBody2> Found,
    IReadOnlyList<string> NotFound,
    IReadOnlyList<string> Available);

/// <summary>
/// Every COM failure here degrades to an empty result instead of throwing, so callers see missing
/// names rather than exceptions.
/// </summary>
public static class SolidBodyByName
{
    public static IReadOnlyList<IBody2> All(IPartDoc? part)
    {
        if (part is null) return Array.Empty<IBody2>();
        try
        {
            // Only solid bodies are asked for; a null or non-array result means the part has none.
            if (part.GetBodies2((int)swBodyType_e.swSolidBody, false) is not object[] arr)
                return Array.Empty<IBody2>();
            return arr.OfType<IBody2>().ToArray();
        }
        catch
        {
            return Array.Empty<IBody2>();
        }
    }

    public static SolidBodyLookup Resolve(IPartDoc? part, IReadOnlyList<string> names)
    {
        var all = All(part);
        // Bodies whose name is empty or unreadable are kept for matching but left out of the
        // diagnostic list.
        var available = all.Select(NameOf).Where(n => n.Length > 0).ToArray();

        var found = new List<IBody2>();
        var missing = new List<string>();
        foreach (var wanted in names)
        {
            // The first body whose name matches wins; a duplicate wanted name adds the same body
            // twice.
            var hit = all.FirstOrDefault(body =>
                string.Equals(NameOf(body), wanted?.Trim(), StringComparison.OrdinalIgnoreCase));
            // A null wanted name is reported missing as an empty string.
            if (hit is not null) found.Add(hit);
            else missing.Add(wanted?.Trim() ?? string.Empty);
        }

        return new SolidBodyLookup(found, missing, available);
    }

    private static string NameOf(IBody2 body)
    {
        try { return body.Name ?? string.Empty; }
        catch { return string.Empty; }
    }
}
