using System.Runtime.InteropServices;
using System.Text;

using Vellafen.FeatureEngine.Operations.Equation;

using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>The model's full equation set, already analysed.</summary>
/// <remarks>
/// <para>
/// Two things make this more than a list. First, it names an owner for every
/// <c>LhsName</c>: <c>d12@Boss-Extrude2</c> DRIVES THE FEATURE NAMED <c>Boss-Extrude2</c> --
/// same identifier the feature manager tree shows. Second, it records every <c>@owner</c> an
/// expression body READS, so a feature's upstream dependencies are one membership test away.
/// </para>
/// </remarks>
public sealed record EquationGraph(IReadOnlyList<EquationRelation> Relations) {
    /// <summary>
    /// Indices (0-based, the SolidWorks equation-manager index) that could not
    /// be read -- SolidWorks raised on the specific call rather than returning malformed data.
    /// </summary>
    public IReadOnlyList<int> UnreadableIndexes { get; init; } = Array.Empty<int>();

    /// <summary>Declared equation count (<c>EquationMgr.GetCount</c>).</summary>
    public int DeclaredCount { get; init; }

    /// <summary>
    /// The references of every equation assigning to <paramref name="name"/> -- what it
    /// DEPENDS ON. Matches a full LhsName, case-insensitive. Distinct.
    /// </summary>
    public IReadOnlyList<string> DrivenBy(string name) {
        // Blank input short-circuits to an empty list; a blank name never matches an equation's
        // LhsName.
        if (string.IsNullOrWhiteSpace(name)) {
            return Array.Empty<string>();
        }

        // Several equations may assign the same LhsName. Their references are merged and
        // de-duplicated case-insensitively, keeping first-seen order.
        return Relations
            .Where(r => string.Equals(r.Lhs, name.Trim(), StringComparison.OrdinalIgnoreCase))
            .SelectMany(r => r.References)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The LhsNames of the equations that REFERENCE <paramref name="name"/> -- what it drives
    /// downstream. Distinct.
    /// </summary>
    public IReadOnlyList<string> Drives(string name) {
        if (string.IsNullOrWhiteSpace(name)) {
            return Array.Empty<string>();
        }

        // This is an exact, case-insensitive match against each reference as the lexer reported
        // it, so "d1@Sketch1" does not match a bare "Sketch1". Owner-level matching lives in
        // EquationsReferencing.
        return Relations.Where(r => r.References.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase))
                        .Select(r => r.Lhs)
                        .Where(lhs => !string.IsNullOrWhiteSpace(lhs))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
    }

    /// <summary>
    /// True when an equation in this graph assigns to <paramref name="name"/> -- i.e. the name is
    /// driven. Case-insensitive on a trimmed name; <c>false</c> for null / blank / no match.
    /// </summary>
    /// <remarks>
    /// Determinism: total (no throw -- blank input -> <c>false</c>); pure (reads the in-RAM
    /// relation list, no disk/model access); idempotent. Plain membership, NOT a recognised-driver
    /// test: a driver may be any model name, including a user-named feature like <c>'hole-1=0.5'</c>,
    /// so an anchored recognizer would wrongly report such a driver as undriven.
    /// </remarks>
    public bool Declares(string name) => !string.IsNullOrWhiteSpace(name)
        && Relations.Any(r => string.Equals(r.Lhs, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The distinct owners of every feature whose dimensions would cascade if
    /// <paramref name="name"/> changed -- direct and indirect. Empty for a global name nothing drives.
    /// </summary>
    public IReadOnlyList<string> TransitivelyDrivenOwners(string name) {
        // Owners are kept in a list rather than a set so the result stays in discovery order,
        // nearest first, because the walk is breadth-first.
        List<string> owners = new();
        if (string.IsNullOrWhiteSpace(name)) {
            return owners;
        }

        // The visited set is what stops the walk on cyclic equations such as A reads B and B reads
        // A. Without it the queue would never drain.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        Queue<string> frontier = new();
        frontier.Enqueue(name.Trim());
        while (frontier.Count > 0) {
            string current = frontier.Dequeue();
            if (!visited.Add(current)) {
                continue;
            }

            // Each hop calls Drives, which rescans every relation. The walk costs about the number
            // of names reached times the number of relations.
            foreach (string driven in Drives(current)) {
                // A driven name with no @owner yields an empty owner, for example a global driving
                // another global. It is not recorded but is still enqueued so the cascade
                // continues through it.
                string owner = EquationName.Owner(driven);
                if (owner.Length > 0 && !owners.Contains(owner, StringComparer.OrdinalIgnoreCase)) {
                    owners.Add(owner);
                }

                // The full LhsName is queued, not the owner, because Drives matches whole
                // reference names.
                frontier.Enqueue(driven);
            }
        }

        return owners;
    }

    /// <summary>
    /// Every equation owned by <paramref name="featureName"/> — the equations that drive that
    /// feature's dimensions. "Owned" is <see cref="EquationRelation.Lhs"/>'s <c>@owner</c> suffix, not
    /// <see cref="EquationRelation.IsGlobal"/>.
    /// </summary>
    public IReadOnlyList<EquationRelation> EquationsDriving(string featureName) {
        // Blank input returns an empty list rather than matching equations with an empty owner.
        if (string.IsNullOrWhiteSpace(featureName)) {
            return Array.Empty<EquationRelation>();
        }

        return Relations.Where(r => EquationName.IsOwnedBy(r.Lhs, featureName)).ToList();
    }

    /// <summary>
    /// Equations whose expressions <em>reference</em> <paramref name="featureName"/> — i.e. the
    /// features whose dimensions depend on it. Direction: "these equations read from the feature", so
    /// the feature <em>propagates</em> a change to them.
    /// </summary>
    /// <remarks>
    /// Determinism: total (no throw -- blank input returns an empty list); pure (reads the existing <see cref="Relations"/> graph,
    /// no disk/model access); idempotent.
    /// </remarks>
    public IReadOnlyList<EquationRelation> EquationsReferencing(string featureName) {
        // Blank input returns an empty list; otherwise every relation with an empty owner would be
        // a candidate.
        if (string.IsNullOrWhiteSpace(featureName)) {
            return Array.Empty<EquationRelation>();
        }

        // A self-reference does NOT propagate a change elsewhere — exclude LHS-owned relations.
        return Relations
            .Where(r => !EquationName.IsOwnedBy(r.Lhs, featureName)
                        && r.ReferencedOwners.Contains(featureName.Trim(), StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Global equations that no other equation references. This is a heuristic for likely hand-edit
    /// orphans: if nothing reads the name, changing it may have no model-wide cascade.
    /// </summary>
    public IReadOnlyList<EquationRelation> GlobalsThatDriveNothing() {
        // This is built once, so the per-global test below is a set lookup instead of a rescan of
        // all relations.
        HashSet<string> referenced = new(
            Relations.SelectMany(relation => relation.References),
            StringComparer.OrdinalIgnoreCase);

        // Globals with an empty LhsName, for example when the raw text had no recognisable
        // assignment, are excluded rather than reported as orphans.
        return Relations
            .Where(relation => relation.IsGlobal)
            .Where(relation => relation.Lhs.Length > 0 && !referenced.Contains(relation.Lhs))
            .ToList();
    }

    /// <summary>
    /// Read every equation in <paramref name="doc"/>, in SolidWorks' own order. <see cref="Empty"/>
    /// (not a throw) when <paramref name="doc"/> is <c>null</c> or has no equation manager -- a
    /// freshly created part qualifies.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Per-index fault isolation.</b> Each <see cref="ReadRelation"/> call is wrapped on its own,
    /// so one equation SolidWorks refuses to report cannot discard the rest.
    /// The skipped index is recorded in <see cref="UnreadableIndexes"/>.
    /// </para>
    /// </remarks>
    public static EquationGraph Read(IModelDoc2? doc) {
        if (doc is null) {
            return Empty;
        }

        IEquationMgr mgr;
        try {
            // GetEquationMgr throwing is treated like a missing manager, so a document without
            // equations reads as Empty instead of failing.
            mgr = doc.GetEquationMgr();
        } catch {
            return Empty;
        }
        if (mgr is null) {
            return Empty;
        }

        int count;
        try {
            // Without a count there is no index range to walk, so the whole read falls back to
            // Empty.
            count = mgr.GetCount();
        } catch {
            return Empty;
        }

        // The capacity is the declared count. Relations can end up shorter when indexes are
        // skipped, so Relations.Count can be below DeclaredCount.
        List<EquationRelation> relations = new(count);
        List<int> unreadable = new();

        for (int i = 0; i < count; i++) {
            try {
                relations.Add(ReadRelation(mgr, i));
            } catch {
                // One equation SolidWorks refuses to report must not discard the others.
                unreadable.Add(i);
            }
        }

        // Relation indexes keep the manager's numbering even when some were skipped. Do not treat
        // a list position as an equation index.
        return new EquationGraph(relations) { UnreadableIndexes = unreadable, DeclaredCount = count };
    }

    private static EquationRelation ReadRelation(IEquationMgr mgr, int index) {
        // A null equation text becomes an empty string, giving an empty LhsName and body rather
        // than a throw.
        string raw = mgr.get_Equation(index) ?? "";
        bool isGlobal = mgr.get_GlobalVariable(index);
        double value = mgr.get_Value(index);

        string lhs = EquationInputNormalizer.ExtractLhsName(raw);
        // When the text does not split as an assignment, the body is empty, so the relation reads
        // nothing.
        string? body = EquationInputNormalizer.TrySplitAssignment(raw, out _, out string recognized) ? recognized : "";

        IReadOnlyList<string> refs = EquationExpressionLexer.ReferencedNames(body);
        // Only qualified names contribute an owner. Bare globals appear in refs but not in
        // ReferencedOwners.
        List<string> referencedOwners = refs
            .Select(n => EquationName.Owner(n))
            .Where(owner => owner.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The equation's own owner comes from its LhsName, so d12@Boss-Extrude2 gives
        // Boss-Extrude2.
        return new EquationRelation(index, raw, lhs, EquationName.Owner(lhs), value, isGlobal, refs) {
            ReferencedOwners = referencedOwners
        };
    }

    /// <summary>
    /// A single shared instance. Equality is by record value, and its Relations list is a
    /// reference, so compare emptiness by count, not by instance.
    /// </summary>
    public static EquationGraph Empty { get; } = new(Array.Empty<EquationRelation>());

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("EquationGraph");
        builder.Append(" { ");
        // PrintMembers reports whether it wrote anything, so the space before the closing brace
        // appears only when members were printed.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}
