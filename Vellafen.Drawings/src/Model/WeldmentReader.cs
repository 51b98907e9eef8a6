using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Model;

/// <summary>
/// Reads what a weldment IS from the feature tree – configurations, structural members, corners, and cut-lists – so
/// the drawing contract can say "this is a weldment" instead of reporting it as a part nobody can resolve.
///
/// Features inside cut-list and solid-body folders are reached by descending into those folders, so members and
/// cut items filed there are read as well.
/// </summary>
public static class WeldmentReader
{
    /// <summary>Cap on the feature walk. A weldment tree is shallow; this only protects against a pathological one.</summary>
    public const int FeatureWalkCap = 400;

    private const string LengthProperty = "LENGTH";
    private const string Angle1Property = "ANGLE1";
    private const string Angle2Property = "ANGLE2";
    private const string DescriptionProperty = "Description";
    private const string MaterialProperty = "MATERIAL";

    public static WeldmentProfile Read(IModelDoc2 model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var profile = new WeldmentProfile();

        ReadConfigurations(model, profile);
        WalkFeatures(model, profile);

        return profile;
    }

    /// <summary>
    /// Flat, because the tree is flat to list: top-level features followed by the sub-features of any solid-body
    /// or cut-list folder, both reached by SolidWorks' own next-pointers rather than a recursive descent that can
    /// loop on a cyclic tree.
    /// </summary>
    private static void WalkFeatures(IModelDoc2 model, WeldmentProfile profile)
    {
        IFeature? feature;
        try
        {
            feature = model.FirstFeature() as IFeature;
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"the feature tree could not be opened — {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // One set holds all three kinds, each key prefixed with its type name, so a member and a
        // corner that share a name are both counted.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var visited = 0;
        // visited is incremented by sub-feature walks too, so the cap covers the whole walk,
        // folders included.
        while (feature is not null && visited < FeatureWalkCap)
        {
            visited++;
            var typeName = TypeNameOf(feature, profile);
            ReadFeature(feature, typeName, seen, profile);

            if (ModelFeatureTypes.Is(typeName, "SolidBodyFolder")
                || ModelFeatureTypes.Is(typeName, "CutListFolder"))
            {
                // A folder is read as a feature on its own before its contents, so a cut-list
                // folder at top level becomes a cut-list item and its members are read as well.
                visited += ReadSubFeatures(feature, seen, profile, FeatureWalkCap - visited);
            }

            try
            {
                feature = feature.GetNextFeature() as IFeature;
            }
            catch (Exception ex)
            {
                profile.Unread.Add($"the feature walk stopped early — {ex.GetType().Name}: {ex.Message}");
                return;
            }
        }

        // Reaching this point with a feature still in hand means the cap ended the walk, not the
        // end of the tree.
        if (feature is not null)
        {
            // A tree longer than the cap is reported rather than silently truncated.
            profile.Unread.Add($"features past the first {FeatureWalkCap} of the tree");
        }
    }

    /// <summary>
    /// Descends into one folder and reads every feature inside it through
    /// <c>GetFirstSubFeature → GetNextSubFeature</c>. Returns how many it visited, charged against the caller's
    /// remaining allowance so the walk keeps its cap.
    /// </summary>
    private static int ReadSubFeatures(IFeature folder, HashSet<string> seen, WeldmentProfile profile, int allowance)
    {
        IFeature? sub;
        try
        {
            sub = folder.GetFirstSubFeature() as IFeature;
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"a folder's sub-features could not be opened — {ex.GetType().Name}: {ex.Message}");
            return 0;
        }

        var visited = 0;
        while (sub is not null && visited < allowance)
        {
            visited++;
            ReadFeature(sub, TypeNameOf(sub, profile), seen, profile);

            try
            {
                sub = sub.GetNextSubFeature() as IFeature;
            }
            catch (Exception ex)
            {
                profile.Unread.Add($"a folder's sub-feature walk stopped early — {ex.GetType().Name}: {ex.Message}");
                // A failed step still returns the count so far, so the caller's cap stays
                // accurate.
                return visited;
            }
        }

        return visited;
    }

    private static void ReadFeature(IFeature feature, string? typeName, HashSet<string> seen, WeldmentProfile profile)
    {
        if (ModelFeatureTypes.Is(typeName, "WeldCornerFeat"))
        {
            // A feature reached both at top level and inside a folder is counted once, because it
            // carries the same name each time.
            if (seen.Add(CornerKey(feature, profile)))
            {
                profile.Corners++;
            }
            return;
        }

        if (ModelFeatureTypes.Is(typeName, "CutListFolder"))
        {
            // Keyed by the folder's OWN FEATURE NAME, never its position.
            var folderName = NameOf(feature, profile);
            // Every folder whose name could not be read shares the key built from an empty name,
            // so only the first of them is recorded.
            if (seen.Add($"CutListFolder{folderName}"))
            {
                profile.CutList.Add(ReadCutListItem(feature, folderName, profile));
            }
            return;
        }

        if (!ModelFeatureTypes.Is(typeName, "WeldMemberFeat"))
        {
            return;
        }

        var member = NameOf(feature, profile);
        if (seen.Add($"WeldMemberFeat{member}"))
        {
            profile.Members.Add(ReadMember(feature, member, profile));
        }
    }

    /// <summary>
    /// Key = the corner feature's own FEATURE NAME, never its position in the tree. The same corner can be reached
    /// in more than one place in the tree; a feature carries exactly one name, so the name counts it once.
    /// </summary>
    private static string CornerKey(IFeature feature, WeldmentProfile profile)
        => $"WeldCornerFeat{NameOf(feature, profile)}";

    /// <summary>
    /// Body count plus the five custom properties the cut list reports.
    /// </summary>
    private static CutListItem ReadCutListItem(IFeature feature, string name, WeldmentProfile profile)
    {
        var item = new CutListItem { Name = name };

        // Null when the folder exposes no body folder.
        try
        {
            // Failing here records nothing on the item and still goes on to read its properties.
            item.Bodies = (feature.GetSpecificFeature2() as IBodyFolder)?.GetBodyCount();
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"'{name}' body count — {ex.GetType().Name}: {ex.Message}");
        }

        ICustomPropertyManager? properties;
        try
        {
            properties = feature.CustomPropertyManager;
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"'{name}' custom properties — {ex.GetType().Name}: {ex.Message}");
            return item;
        }

        if (properties is null)
        {
            profile.Unread.Add($"'{name}' exposes no custom property manager");
            return item;
        }

        // Each property fails on its own, so one unreadable property leaves the rest filled in.
        item.Length = Property(properties, LengthProperty, name, profile);
        item.Angle1 = Property(properties, Angle1Property, name, profile);
        item.Angle2 = Property(properties, Angle2Property, name, profile);
        item.Description = Property(properties, DescriptionProperty, name, profile);
        item.Material = Property(properties, MaterialProperty, name, profile);
        return item;
    }

    private static string? Property(
        ICustomPropertyManager properties, string property, string owner, WeldmentProfile profile)
    {
        try
        {
            // The evaluated value wins; a blank one falls back to the raw value field.
            properties.Get6(property, false, out var value, out var evaluated, out _, out _);
            var text = string.IsNullOrWhiteSpace(evaluated) ? value : evaluated;
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"'{owner}' property {property} — {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static StructuralMemberInfo ReadMember(IFeature feature, string name, WeldmentProfile profile)
    {
        var member = new StructuralMemberInfo { FeatureName = name };

        IStructuralMemberFeatureData? data;
        try
        {
            data = feature.GetDefinition() as IStructuralMemberFeatureData;
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"'{name}' structural member data — {ex.GetType().Name}: {ex.Message}");
            // Failures return a member carrying only its name, so it still counts toward the
            // weldment.
            return member;
        }

        if (data is null)
        {
            profile.Unread.Add($"'{name}' exposes no IStructuralMemberFeatureData");
            return member;
        }

        try
        {
            var path = data.WeldmentProfilePath;
            member.ProfilePath = string.IsNullOrWhiteSpace(path) ? null : path;
            if (member.ProfilePath is null)
            {
                profile.Unread.Add($"'{name}' reports no weldment profile path");
            }
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"'{name}' weldment profile path — {ex.GetType().Name}: {ex.Message}");
        }

        try
        {
            member.Groups = data.GetGroupsCount();
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"'{name}' group count — {ex.GetType().Name}: {ex.Message}");
        }

        return member;
    }

    /// <summary>
    /// Configuration names, blanks dropped — many weldments carry several.
    /// </summary>
    private static void ReadConfigurations(IModelDoc2 model, WeldmentProfile profile)
    {
        try
        {
            // A result that is not a string array becomes an empty list instead of an error.
            profile.Configurations = ((model.GetConfigurationNames() as string[]) ?? [])
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"the configuration names could not be read — {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string? TypeNameOf(IFeature feature, WeldmentProfile profile)
    {
        try
        {
            return feature.GetTypeName2();
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"a feature type name could not be read — {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static string NameOf(IFeature feature, WeldmentProfile profile)
    {
        try
        {
            // A null name becomes empty, so keys stay buildable, though all nameless features of
            // one type then share a key.
            return feature.Name ?? "";
        }
        catch (Exception ex)
        {
            profile.Unread.Add($"a feature name could not be read — {ex.GetType().Name}: {ex.Message}");
            return "";
        }
    }
}
