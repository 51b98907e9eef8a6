using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Walks an assembly's MateGroup to enumerate mate features, including the mates
/// held by its sub-assemblies.
/// </summary>
public static class MateTreeWalker
{
    private const string MateGroupTypeName = "MateGroup";

    /// <summary>
    /// A mate's name-match key: its local name qualified by the component the mate
    /// belongs to (<c>"Component/Name"</c>).
    ///
    /// A mate's name is component-local, so two sub-assemblies can each hold a mate
    /// with the same name. Qualifying the name with the containing component tells
    /// them apart. A mate without an owning component keeps its raw name.
    /// </summary>
    public static string QualifiedMateName(string owningComponent, string rawName)
    {
        if (!string.IsNullOrEmpty(owningComponent) && !string.IsNullOrEmpty(rawName))
        {
            return owningComponent + "/" + rawName;
        }

        return rawName ?? "";
    }

    /// <summary>Reverses <see cref="QualifiedMateName"/>: the raw name of a qualified key.</summary>
    public static string RawMateName(string qualifiedName)
    {
        // Only the text after the last slash is kept, so "Sub1/Mate2" gives "Mate2"; a name with
        // no slash comes back unchanged.
        var slash = qualifiedName.LastIndexOf('/');
        return slash >= 0 ? qualifiedName[(slash + 1)..] : qualifiedName;
    }

    /// <summary>
    /// True when a FeatureManager type name is a mate. The prefix "Mate" is matched
    /// case-insensitively, and two names that pass it are excluded: the
    /// <c>MateGroup</c> folder and <c>MateReference</c>, neither of which is a mate.
    /// </summary>
    public static bool IsMateType(string? typeName)
    {
        // Any type starting with "Mate" counts, so a new mate type is picked up without listing it
        // here.
        return !string.IsNullOrEmpty(typeName)
            && typeName.StartsWith("Mate", StringComparison.OrdinalIgnoreCase)
            && !typeName.Equals(MateGroupTypeName, StringComparison.OrdinalIgnoreCase)
            && !typeName.Equals("MateReference", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Find a mate by name. Names are matched case-insensitively against each mate's
    /// qualified key (<c>"Component/Name"</c>), so pass a qualified name to pick one of
    /// two mates that share a local name in different sub-assemblies. A bare name
    /// matches only a top-level mate. A MateGroup folder is never matched.
    /// Also returns every qualified name that was tried.
    /// </summary>
    public static (IFeature? Feature, List<string> namesTried) FindMate(IModelDoc2 doc, string targetName)
    {
        var found = FindMateInstance(doc, targetName);
        return (found.match?.Feature, found.namesTried);
    }

    /// <summary>
    /// Find a mate by name and return it along with the document it lives in.
    ///
    /// The first mate whose qualified key equals the name wins; failing that, the
    /// first top-level mate whose raw name equals it.
    /// </summary>
    public static (MateInstance? match, List<string> namesTried) FindMateInstance(IModelDoc2 doc, string targetName)
    {
        // The whole inventory is walked even after a match, because every tried name is reported
        // back to the caller.
        var inventory = AllMateInstances(doc);
        var leafNames = new List<string>(inventory.Mates.Count);
        MateInstance? byQualified = null;
        MateInstance? byBareName = null;

        foreach (var mate in inventory.Mates)
        {
            // Mates with an empty raw name are left out of both the match and the list of names
            // tried.
            if (mate.RawName.Length == 0) continue;

            leafNames.Add(mate.QualifiedName);
            // A qualified match beats a bare-name match even when the bare one comes earlier,
            // since the two are kept apart and only combined at the end.
            if (byQualified is null
                && string.Equals(mate.QualifiedName, targetName, StringComparison.OrdinalIgnoreCase))
            {
                byQualified = mate;
            }

            // Sub-assembly mates are kept out of bare-name matching, so a bare name never picks
            // one of two same-named mates in different sub-assemblies.
            if (byBareName is null
                && !mate.IsInSubAssembly
                && string.Equals(mate.RawName, targetName, StringComparison.OrdinalIgnoreCase))
            {
                byBareName = mate;
            }
        }

        return (byQualified ?? byBareName, leafNames);
    }

    public static List<string> AllMateNames(IModelDoc2 doc)
    {
        var names = new List<string>();
        foreach (var mate in AllMateInstances(doc).Mates)
        {
            if (mate.RawName.Length > 0) names.Add(mate.QualifiedName);
        }
        return names;
    }

    public static List<IFeature> AllMates(IModelDoc2 doc)
    {
        return AllMatesWithReach(doc).Mates;
    }

    /// <summary>
    /// The mates of the document's own tree, and whether the walk read the whole tree.
    ///
    /// A failed read is not the same as "no mates": an empty list proves nothing while
    /// the walk reports that it stopped short.
    /// </summary>
    public static MateWalk AllMatesWithReach(IModelDoc2? doc)
    {
        var mates = new List<IFeature>();
        // A null document counts as complete with no mates, so a caller doesn't treat it as a
        // failed read.
        bool complete = doc is null || CollectMateFeatures(doc, mates);
        return new MateWalk(mates, complete);
    }

    /// <summary>
    /// Every mate of the document's own tree plus the mates of every sub-assembly
    /// component, each recorded with the document it was found in and the name of
    /// its owning component. Sub-assemblies whose document could not be opened are
    /// listed as unread.
    /// </summary>
    public static MateInventory AllMateInstances(IModelDoc2? doc)
    {
        var mates = new List<MateInstance>();
        var unread = new List<string>();
        if (doc is null) return new MateInventory(mates, unread);

        foreach (var mate in AllMates(doc))
        {
            // An empty owning component leaves the key as the raw name, which is why top-level
            // mates match by bare name.
            mates.Add(new MateInstance(mate, doc, OwningComponent: ""));
        }

        if (doc is not IAssemblyDoc asm) return new MateInventory(mates, unread);

        // false — components at every level, not only the top one.
        object? raw = null;
        // A throwing GetComponents is handled the same as no components, so the top-level mates
        // are still returned.
        try { raw = asm.GetComponents(false) as object[]; } catch { }
        if (raw is not object[] components) return new MateInventory(mates, unread);

        foreach (object? entry in components)
        {
            if (entry is not IComponent2 component) continue;
            // Only assembly files can hold mates, so part components are skipped before opening
            // their documents.
            if (!ReferencesAssembly(component)) continue;

            // Qualify by the component's name.
            string ownerName = "";
            try { ownerName = component.Name2 ?? ""; } catch { }

            IModelDoc2? child = null;
            try { child = component.GetModelDoc2() as IModelDoc2; } catch { }

            // A sub-assembly with no document goes on the unread list, so its missing mates don't
            // look like "no mates".
            if (child is null)
            {
                unread.Add(ownerName.Length == 0
                    ? "(unnamed sub-assembly)"
                    : ownerName);
                continue;
            }

            var subMates = new List<IFeature>();
            // The sub-assembly's completeness flag is dropped here, so a partial read inside it is
            // not reported as unread.
            CollectMateFeatures(child, subMates);
            foreach (var mate in subMates)
            {
                mates.Add(new MateInstance(mate, child, ownerName));
            }
        }

        return new MateInventory(mates, unread);
    }

    /// <summary>
    /// True when a component references an assembly file (<c>.sldasm</c>).
    /// </summary>
    private static bool ReferencesAssembly(IComponent2 component)
    {
        try
        {
            var path = component.GetPathName();
            return !string.IsNullOrWhiteSpace(path)
                && path.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <returns><c>false</c> when the walk stopped before the end of the tree.</returns>
    private static bool CollectMateFeatures(IModelDoc2 doc, ICollection<IFeature> mates)
    {
        bool complete = true;
        try
        {
            var feature = doc.FirstFeature() as IFeature;
            while (feature is not null)
            {
                string? typeName = null;
                // A failed type read leaves typeName null, which matches no MateGroup, so the walk
                // moves on to the next feature.
                try { typeName = feature.GetTypeName2(); }
                catch (Exception) { complete = false; }

                if (string.Equals(typeName, MateGroupTypeName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var sub = feature.GetFirstSubFeature() as IFeature;
                        while (sub is not null)
                        {
                            string? subType = null;
                            try { subType = sub.GetTypeName2(); }
                            catch (Exception) { complete = false; }

                            // A null subtype becomes "", which IsMateType rejects, so an
                            // unreadable sub-feature is never added.
                            if (IsMateType(subType ?? ""))
                            {
                                mates.Add(sub);
                            }

                            try { sub = sub.GetNextSubFeature() as IFeature; }
                            catch (Exception) { complete = false; break; }
                        }
                    }
                    catch (Exception) { complete = false; }
                }
                // Keep going even if a subtree read failed — a clean top-level read must
                // not lose the mates that follow a damaged branch. The flag still tells
                // every caller the result is not one to act on.

                try { feature = feature.GetNextFeature() as IFeature; }
                catch (Exception) { complete = false; break; }
            }
        }
        catch (Exception)
        {
            complete = false;
        }
        return complete;
    }
}
