// Contracts/Program/ProgramModel.cs
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Contracts;

public sealed record OpTarget(OpTargetKind Kind, string Argument)
{
    /// <summary>
    /// Each target kind maps to the DDM element of the same name; any other kind throws
    /// ArgumentOutOfRangeException, so callers must only ask for kinds that have an element.
    /// </summary>
    public DdmElementKind Element => Kind switch
    {
        OpTargetKind.View => DdmElementKind.View,
        OpTargetKind.Dimension => DdmElementKind.Dimension,
        OpTargetKind.Note => DdmElementKind.Note,
        OpTargetKind.Table => DdmElementKind.Table,
        OpTargetKind.Sheet => DdmElementKind.Sheet,
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "an op target kind with no DDM element"),
    };
}

public sealed record OperandBinding(string IdArgument, IReadOnlyDictionary<string, string> Semantics)
{
    public string LeadArgument { get; init; }

    /// <summary>
    /// Yields the id argument, then the lead argument, then each semantic value, and
    /// OfType&lt;string&gt; drops any that are null, so an unset LeadArgument is skipped.
    /// </summary>
    public IEnumerable<string> Arguments() => new[] { IdArgument, LeadArgument }
        .Concat(Semantics.Values).OfType<string>();

    /// <summary>
    /// Anchored is always offered; Described is added after it only when Semantics has at least one
    /// entry.
    /// </summary>
    public IReadOnlyList<OperandTier> Tiers() => Semantics.Count == 0
        ? new[] { OperandTier.Anchored }
        : new[] { OperandTier.Anchored, OperandTier.Described };
}
