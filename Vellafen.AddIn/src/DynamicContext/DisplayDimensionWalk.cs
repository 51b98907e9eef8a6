/*
 * Lazily walks a model's feature tree and yields each display dimension once, tagged with the
 * feature it belongs to. Each top-level feature is grouped with its sub-features, and the
 * dimensions of every group member are listed. Each selection name's owner segment is then matched
 * against that group. FromDocument also applies an optional scope, and it dedupes selection names
 * across the whole document. COM failures are swallowed so that one bad feature shortens the walk
 * instead of throwing. Because these are iterators, the document is only touched when the caller
 * enumerates, and a new enumeration walks the document again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// OwnerTypeName is null when the owner could not be matched to a walked feature or its type name
/// could not be read.
/// </summary>
internal readonly record struct DisplayDimensionEntry(
    string SelectionName,
    string OwnerName,
    string? OwnerTypeName,
    IDisplayDimension Display);

/// <summary>
/// Enumerates the model's live <see cref="IDisplayDimension"/> objects.
/// </summary>
internal static class DisplayDimensionWalk
{
    internal const int MaxFeaturesWalked = 5000;

    /// <summary>
    /// A feature is in scope when the top-level feature's name matches, compared without regard to
    /// case. An out-of-scope feature still contributes entries whose resolved owner matches the
    /// scope. The post-increment caps the walk at MaxFeaturesWalked top-level features. If
    /// FirstFeature fails, nothing is yielded.
    /// </summary>
    public static IEnumerable<DisplayDimensionEntry> FromDocument(
        IModelDoc2 doc,
        string? featureScope = null)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IFeature? feature = null;
        try { feature = doc.FirstFeature() as IFeature; } catch { }

        int walked = 0;
        while (feature is not null && walked++ < MaxFeaturesWalked)
        {
            var members = MembersOf(feature);
            // members[0] is always the top-level feature, because MembersOf adds it first.
            bool featureInScope = featureScope is null || Names(members[0], featureScope);
            foreach (var entry in Attributed(members, new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
            {
                // The per-feature set inside Attributed removes repeats within one feature. This
                // document-wide set then drops names already yielded by an earlier feature.
                if ((featureInScope || entry.OwnerName.Equals(featureScope, StringComparison.OrdinalIgnoreCase))
                    && yielded.Add(entry.SelectionName))
                {
                    yield return entry;
                }
            }

            // A failure advancing the walk ends it, keeping whatever was already yielded.
            try { feature = feature.GetNextFeature() as IFeature; } catch { break; }
        }
    }

    /// <summary>
    /// Unlike FromDocument, this uses no scope and dedupes only within this one feature.
    /// </summary>
    public static IEnumerable<DisplayDimensionEntry> FromFeature(IFeature feature)
        => Attributed(MembersOf(feature), new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Blank selection names are skipped. A name is claimed in the set before its owner is
    /// resolved, so the first member that displays it wins.
    /// </summary>
    private static IEnumerable<DisplayDimensionEntry> Attributed(
        List<Member> members,
        ISet<string> yielded)
    {
        foreach (var displaying in members)
        {
            foreach (var display in DisplayDimensionsOf(displaying.Feature))
            {
                string name = SelectionReader.NameOf(display).Trim();
                if (name.Length == 0 || !yielded.Add(name))
                {
                    continue;
                }
                var (owner, ownerType) = OwnerOf(members, displaying, name);
                yield return new DisplayDimensionEntry(name, owner, ownerType, display);
            }
        }
    }

    /// <summary>
    /// Without an owner segment, the member that displays the dimension is the owner. Otherwise the
    /// named member is looked up among the feature and its sub-features, and the member's own name
    /// casing is returned.
    /// </summary>
    private static (string Name, string? TypeName) OwnerOf(
        List<Member> members,
        Member displaying,
        string selectionName)
    {
        string? owner = DimensionSelectionName.OwnerOf(selectionName);
        if (owner is null)
        {
            return (displaying.Name, displaying.TypeName);
        }
        foreach (var member in members)
        {
            if (Names(member, owner))
            {
                return (member.Name, member.TypeName);
            }
        }
        // A selection name can outlive the feature that raised it; fall back to the
        // name it carries rather than dropping the entry.
        return (owner, null);
    }

    private static bool Names(Member member, string name)
        => member.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If enumerating sub-features throws, the members gathered up to that point are still
    /// returned.
    /// </summary>
    private static List<Member> MembersOf(IFeature feature)
    {
        var members = new List<Member> { MemberOf(feature) };
        try
        {
            for (var sub = feature.GetFirstSubFeature() as IFeature; sub is not null; sub = sub.GetNextSubFeature() as IFeature)
            {
                members.Add(MemberOf(sub));
            }
        }
        catch { }
        return members;
    }

    /// <summary>
    /// A COM failure partway through keeps the dimensions listed before it.
    /// </summary>
    private static List<IDisplayDimension> DisplayDimensionsOf(IFeature feature)
    {
        var dimensions = new List<IDisplayDimension>();
        try
        {
            for (var display = feature.GetFirstDisplayDimension() as IDisplayDimension; display is not null; display = feature.GetNextDisplayDimension(display) as IDisplayDimension)
            {
                dimensions.Add(display);
            }
        }
        catch { }
        return dimensions;
    }

    private readonly record struct Member(IFeature Feature, string Name, string? TypeName);

    private static Member MemberOf(IFeature feature)
        => new(feature, SafeName(feature), SafeTypeName(feature));

    /// <summary>
    /// Unreadable or null names become "". Names then never matches a real owner for that member,
    /// though Attributed can still use it as a fallback owner.
    /// </summary>
    private static string SafeName(IFeature feature)
    {
        try { return feature.Name ?? ""; } catch { return ""; }
    }

    private static string? SafeTypeName(IFeature feature)
    {
        try { return feature.GetTypeName2(); } catch { return null; }
    }
}
