using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// Mate measurements taken around one AddMate, and the comparison that decides whether the mate
/// just made the assembly not solvable.
/// </summary>
/// <remarks>
/// <para>
/// Nothing in this type consults SOLIDWORKS' "Mate is in conflict" error. That error appears whenever
/// a mate is over-defined *by itself*, which a mate fitting a gap between two pre-positioned bodies is
/// by design — the part with no mates of its own floats into place wherever it is posed. Treating it as
/// an error refuses every well-constrained assembly. The signals kept here are the reliable ones:
/// </para>
/// <list type="bullet">
///   <item>
///     <description>
///     <b>A component whose <c>DisplayLockedPositionDiagnostic</c> now reports
///     <c>CannotBeSolved</c>.</b> That is SOLIDWORKS identifying the actual offending constraint's
///     entities as "Cannot be solved: <c>{component}</c> (<c>{constraint}</c>)". It is entity-specific,
///     it fires once the solver has been told to evaluate, and it does not false-positive on free
///     bodies the way a broadened error scan does.
///     </description></item>
///   <item>
///     <description>
///     <b>A mate that was solving cleanly and is not any more</b> — error code 0 before, non-zero after,
///     for a mate other than the one just added. That is the cascade case: the new mate left two
///     components with no room for an existing one. It needs no component to resolve, which is why it
///     backs up rather than replaces the per-component diagnostic.
///     </description></item>
/// </list>
/// </remarks>
public static class MateOverDefinition
{
    // === Measuring ===

    /// <summary>
    /// Error code of every named mate in the assembly, keyed by feature name.
    /// Blank-named features cannot be re-identified after a recompile shifts the tree, so they are
    /// skipped — a mate without a name could not be reported as the one that broke anyway.
    /// </summary>
    public static IReadOnlyDictionary<string, int> MateErrorCodes(IModelDoc2 doc)
    {
        // Keys compare case-insensitively, matching how Compare and MatesHolding match names
        // against this map.
        Dictionary<string, int> codes = new(StringComparer.OrdinalIgnoreCase);

        foreach (IFeature feature in MateTreeWalker.AllMates(doc))
        {
            string name;
            try { name = feature.Name ?? string.Empty; }
            catch (Exception) { continue; }

            if (name.Length == 0)
                continue;

            // A mate whose error code cannot be read is left out of the map entirely, so Compare
            // treats it as having no before value rather than as a 0.
            try { codes[name] = feature.GetErrorCode2(out _); }
            catch (Exception) { }
        }

        return codes;
    }

    /// <summary>
    /// The component instances one mate references, deduplicated by instance name. Empty when the
    /// feature is not a mate or its entities cannot be read.
    /// </summary>
    public static IReadOnlyList<IComponent2> MatedComponents(IFeature mateFeature)
    {
        List<IComponent2> components = [];

        // A null feature, or one that is not a mate, gives an empty list instead of throwing.
        if (mateFeature?.GetSpecificFeature2() is not IMate2 mate)
            return components;

        int entityCount;
        try { entityCount = mate.GetMateEntityCount(); }
        catch (Exception) { return components; }

        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entityCount; i++)
        {
            IComponent2 component = null;
            try { component = ((IMateEntity2)mate.MateEntity(i))?.ReferenceComponent; }
            catch (Exception) { }
            if (component == null)
                continue;

            string name;
            try { name = component.Name2 ?? string.Empty; }
            catch (Exception) { continue; }

            // Two entities on the same instance yield one entry; instances with blank names are
            // dropped because they cannot be matched later by name.
            if (name.Length > 0 && seen.Add(name))
                components.Add(component);
        }

        return components;
    }

    /// <summary>
    /// Names of every mate other than <paramref name="mateFeature"/> that references one of the same
    /// component instances. These are the mates that would hold the other end of any new constraint
    /// between those components.
    /// </summary>
    public static IReadOnlyList<string> MatesHolding(IModelDoc2 doc, IFeature mateFeature)
    {
        HashSet<string> components = MatedComponents(mateFeature)
            .Select(component => {
                try { return component.Name2 ?? string.Empty; }
                catch (Exception) { return string.Empty; }
            })
            .Where(name => name.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With no named components there is nothing to share, so every other mate would be
        // irrelevant.
        if (components.Count == 0)
            return Array.Empty<string>();

        string exclude;
        try { exclude = mateFeature?.Name ?? string.Empty; }
        catch (Exception) { exclude = string.Empty; }

        List<string> names = [];
        foreach (IFeature other in MateTreeWalker.AllMates(doc))
        {
            string name;
            try { name = other.Name ?? string.Empty; }
            catch (Exception) { continue; }

            // The mate under test never lists itself; if its name cannot be read, exclude is empty
            // and only blank-named mates are skipped, which they already are.
            if (name.Length == 0 || string.Equals(name, exclude, StringComparison.OrdinalIgnoreCase))
                continue;

            if (MatedComponents(other).Any(component => {
                    try { return components.Contains(component.Name2 ?? string.Empty); }
                    catch (Exception) { return false; }
                }))
                names.Add(name);
        }

        return names;
    }

    // === Deciding ===

    /// <summary>
    /// Compare the assembly's mate state before the add against its state now, which is one
    /// <c>EditRebuild3</c> and two measurements later. Returns <see cref="OverDefinitionVerdict.None"/>
    /// when neither signal fired.
    /// </summary>
    /// <param name="errorCodesBefore">
    /// <see cref="MateErrorCodes"/> read before the mate was added.
    /// </param>
    /// <param name="freedomBefore">
    /// Per-component freedom before the add, keyed by component name — supplied so a component that
    /// already reported <c>CannotBeSolved</c> before the add (a pre-existing problem, not this mate's)
    /// is not blamed on it.
    /// </param>
    public static OverDefinitionVerdict Compare(
        IModelDoc2 doc,
        string newMateName,
        IReadOnlyDictionary<string, int> errorCodesBefore,
        IReadOnlyDictionary<string, ComponentFreedom> freedomBefore,
        IReadOnlyList<ComponentFreedom> freedomAfter)
    {
        // Only a mate that read exactly 0 before the add counts; a mate absent from the before map
        // (new, renamed or blank-named) is never blamed, and neither is one already failing.
        IReadOnlyList<BrokenMate> broken = MateErrorCodes(doc)
            .Where(entry => !string.Equals(entry.Key, newMateName, StringComparison.OrdinalIgnoreCase))
            .Where(entry => entry.Value != 0)
            .Where(entry => errorCodesBefore.TryGetValue(entry.Key, out int before) && before == 0)
            .Select(entry => new BrokenMate(entry.Key, MateHealth.ErrorCodeName(entry.Value)))
            .OrderBy(broken => broken.Name, StringComparer.Ordinal)
            .ToList();

        // A component missing from the before map counts as newly unsolvable; one that was already
        // CannotBeSolved before the add is a pre-existing problem and is left out.
        List<ComponentFreedom> noSolution = freedomAfter
            .Where(reading => reading.CannotBeSolved)
            .Where(reading => !freedomBefore.TryGetValue(reading.Component, out ComponentFreedom before)
                              || !before.CannotBeSolved)
            .ToList();

        if (broken.Count == 0 && noSolution.Count == 0)
            return OverDefinitionVerdict.None;

        return new OverDefinitionVerdict(broken, noSolution);
    }

    /// <summary>
    /// One-line account of what went wrong, shaped for the <c>error_message</c> an agent reads.
    /// </summary>
    public static string Describe(OverDefinitionVerdict verdict, string mateType)
    {
        List<string> reasons = [];

        if (verdict.ComponentsWithNoSolution.Count > 0)
        {
            reasons.Add("the solver could no longer place " + string.Join(", ",
                verdict.ComponentsWithNoSolution.Select(reading => $"{reading.Component} ({reading.ConstraintName})")));
        }
        if (verdict.ConflictingMates.Count > 0)
        {
            // This concatenates BrokenMate records directly, so the text shown is whatever their
            // string form is.
            reasons.Add("it broke " + string.Join(", ", verdict.ConflictingMates)
                + ", which had been solving cleanly until this mate was added");
        }

        // Reasons join with "; and ", so with both signals the sentence reads "...could no longer
        // place A (c); and it broke m1, ...".
        return $"This {mateType} mate would over-define this assembly: {string.Join("; and ", reasons)}. "
             + $"The {mateType} mate was created, measured, and DELETED again — the MateGroup holds exactly "
             + "the mates it held before this call.";
    }

    /// <summary>The one-sentence resolution shown in the payload's <c>resolution</c> field.</summary>
    public static string Resolution(OverDefinitionVerdict verdict)
    {
        // The conflicting-mate advice wins whenever a cascade was seen, naming only the first mate
        // in ordinal name order.
        if (verdict.ConflictingMates.Count > 0)
        {
            return "The two constraints cannot both hold. Either delete_mate(mateName='"
                 + verdict.ConflictingMates[0].Name + "') and add this one, or express what you "
                 + "wanted with a mate that leaves the freedom the existing one takes — a distance "
                 + "instead of a coincident, an angle instead of a parallel.";
        }
        return "The components this mate touches have no remaining freedom for it to take. Call "
             + "validate_mates to see what already holds them, then either free one with delete_mate "
             + "or place the next component instead.";
    }
}
