using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A relation's structural identity — its type and operand keys projected to a sortable string.
/// One definition, so equal relations always produce the same signature.
/// </summary>
internal static class SketchRelationSignature
{
    /// <summary>An operand no longer answering as a segment or point (a deleted reference).</summary>
    private const string OutsideTheSketch = "outside the sketch";

    internal static string Of(ISketchRelation relation)
    {
        try
        {
            // A null entity array counts as no operands, so the signature is just "type:".
            return Of(relation.GetRelationType(), relation.GetEntities() as object[] ?? Array.Empty<object>());
        }
        catch (Exception ex) when (ex is ExternalException or InvalidComObjectException)
        {
            // Only COM failures become null; any other exception propagates to the caller.
            return null; // the COM object failed mid-read — no signature
        }
    }

    internal static string Of(int type, object[] entities)
    {
        var operands = new List<string>(entities.Length);
        foreach (object entity in entities)
        {
            string operand = EntityKey(entity);
            // One unkeyable operand voids the whole signature, so a partial key can never match
            // another relation.
            if (operand is null)
            {
                return null; // an operand could not be keyed — no signature
            }

            operands.Add(operand);
        }

        // Sorting makes the signature independent of operand order. Coincident operands read as
        // (b, a) and (a, b) both give "9:a,b".
        operands.Sort(StringComparer.Ordinal);
        return type.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + string.Join(",", operands);
    }

    private static string EntityKey(object entity)
    {
        try
        {
            // Anything that is not a segment or point shares one fixed key. Two such relations of
            // the same type can therefore collide.
            return entity is ISketchSegment or ISketchPoint
                ? SketchEntityId.KeyOf(entity)
                : OutsideTheSketch;
        }
        catch (Exception ex) when (ex is ExternalException or InvalidComObjectException)
        {
            // The COM object failed mid-read — no key.
            return null;
        }
    }
}

/// <summary>
/// Per-signature positions of the relations in read order, used to place each
/// broken/dangling relation at its position in the full relation list.
/// </summary>
internal sealed class SketchRelationOrdinals
{
    private readonly Dictionary<string, List<int>> _bySignature =
        new(StringComparer.Ordinal);

    private int _next;

    /// <summary>Records one relation in read order; <paramref name="signature"/> null marks a position the reader could not key.</summary>
    internal void RecordNext(string signature)
    {
        // A null signature still advances _next, so later relations keep their true positions.
        if (signature is not null)
        {
            if (!_bySignature.TryGetValue(signature, out var ordinals))
            {
                _bySignature[signature] = ordinals = new List<int>();
            }

            ordinals.Add(_next);
        }

        _next++;
    }

    /// <summary>
    /// One ordinal per orphan, in orphan input order: the k-th occurrence of a signature is
    /// its k-th occurrence in the read. <c>-1</c> for a signature absent from the read or when
    /// the read and orphan counts of a signature differ — no guessed positions.
    /// </summary>
    internal IReadOnlyList<int> PositionsOf(IReadOnlyList<string> orphanedSignatures)
    {
        var orphanCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string signature in orphanedSignatures)
        {
            if (signature is not null)
            {
                // Null signatures are not counted; they get -1 in the second pass.
                orphanCounts[signature] = orphanCounts.GetValueOrDefault(signature) + 1;
            }
        }

        var taken = new Dictionary<string, int>(StringComparer.Ordinal);
        var positions = new List<int>(orphanedSignatures.Count);
        foreach (string signature in orphanedSignatures)
        {
            // Positions are only trusted when counts agree. If a signature appears twice in the
            // full read but once among orphans, it gets -1 rather than a guess.
            if (signature is null || !_bySignature.TryGetValue(signature, out var ordinals) || ordinals.Count != orphanCounts[signature])
            {
                positions.Add(-1);
                continue;
            }

            // The k-th orphan with a signature takes the k-th recorded ordinal. For example,
            // ordinals [2,5] for two orphans give 2, then 5.
            int used = taken.GetValueOrDefault(signature);
            taken[signature] = used + 1;
            positions.Add(ordinals[used]);
        }
        return positions;
    }
}
