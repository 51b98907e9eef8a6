using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox.Verification;

namespace Vellafen.Drawings.Contracts
{
    /// <summary>
    /// What one opcode declares about itself; every field has a reader:
    /// <list type="bullet">
    /// <item><see cref="UseWhen"/>/<see cref="UseNot"/>/<see cref="Example"/> feed the
    ///   handbook and the spec "name — guidance" lines;</item>
    /// <item><see cref="Target"/>/<see cref="Operands"/>/<see cref="Attach"/>/
    ///   <see cref="PlacementArgument"/> name the argument registers the opcode's
    ///   operands ride in and what they may already name — the shape the spec's
    ///   resolver preconditions are generated from, and the <see cref="OperandTier"/>/
    ///   <see cref="PlacementTier"/> disciplines the artifact version's
    ///   <c>controlled_reference_resolution</c> section is generated from
    ///   (:gsiResolveConformTarget);</item>
    /// <item><see cref="AutoPlaced"/> marks an opcode whose ordinary spelling names no
    ///   placement argument because the program supplies the on-sheet origin itself —
    ///   a <see cref="PlacementTier.DerivedPoint"/> class the placement_tiers vocabulary
    ///   must name;</item>
    /// <item><see cref="Delta"/> is the session-side fact VerifyDelta consumes;
    ///   <see cref="HostArguments"/> names every argument the host reads (so the
    ///   program-side unknown-name check in DrawingProgram.cs (LowerProgram) can reject
    ///   unknown names without parsing host code) and <see cref="SwitchesSheet"/> marks
    ///   an opcode that must not be issued inside a BeginEdgeSub window.</item>
    /// </list>
    /// </summary>
    public sealed record OpContract(string Id, string UseWhen, string UseNot, string Example,
        OpAuthors Authors, OpDelta Delta)
    {
        /// <summary>
        /// A placeholder row with empty strings, Host authorship and an unobservable delta, for
        /// lookups that find no declared contract; it has no target, operands or placement.
        /// </summary>
        public static OpContract Undeclared { get; } =
            new("", "", "", "", OpAuthors.Host, OpDelta.Unobservable("it is not an op contract row"));

        /// <summary>
        /// A null Target drops its argument from RoleArguments; OfType skips the null rather than
        /// yielding it.
        /// </summary>
        public OpTarget? Target { get; init; }
        public OperandBinding? Operands { get; init; }
        /// <summary>
        /// Attach contributes its tiers and argument names after Operands, so OperandTiers and
        /// RoleArguments list Operands first.
        /// </summary>
        public OperandBinding? Attach { get; init; }
        /// <summary>
        /// Null means the opcode's spelling carries no placement operand, so PlacementTiers adds
        /// neither LocatingGeometry nor NamedPoint.
        /// </summary>
        public string? PlacementArgument { get; init; }
        /// <summary>
        /// AutoPlaced and PlacementArgument are independent: setting both makes PlacementTiers
        /// yield DerivedPoint followed by LocatingGeometry and NamedPoint.
        /// </summary>
        public bool AutoPlaced { get; init; }
        public bool SwitchesSheet { get; init; }
        /// <summary>
        /// Defaults to an empty array rather than null, so readers can enumerate it without a null
        /// check when no host argument is declared.
        /// </summary>
        public IReadOnlyList<string> HostArguments { get; init; } = Array.Empty<string>();

        /// <summary>The disciplines this opcode's operands are bound under — one per
        /// distinct <see cref="OperandTier"/> across <see cref="Operands"/> and
        /// <see cref="Attach"/>. This IS the opcode's contribution to the vocabulary's
        /// operand_reference_tiers: the generator unions these over every opcode, so the
        /// declared discipline set cannot drift from the opcode universe.</summary>
        public IReadOnlyList<OperandTier> OperandTiers =>
            new[] { Operands, Attach }.OfType<OperandBinding>()
                .SelectMany(binding => binding.Tiers()).Distinct().ToList();

        /// <summary>The disciplines the veto clause for this opcode's placement operand
        /// names — <see cref="PlacementTier.DerivedPoint"/> when the program supplies the
        /// point itself (<see cref="AutoPlaced"/>), <see cref="PlacementTier.LocatingGeometry"/>
        /// and <see cref="PlacementTier.NamedPoint"/> when the opcode's ordinary spelling
        /// carries a placement-argument operand. The generator unions these over the opcode
        /// universe exactly as it does <see cref="OperandTiers"/> — the veto vocabulary
        /// cannot drift either.</summary>
        public IReadOnlyList<PlacementTier> PlacementTiers =>
            (AutoPlaced ? new[] { PlacementTier.DerivedPoint } : Array.Empty<PlacementTier>())
                .Concat(PlacementArgument is null
                    ? Array.Empty<PlacementTier>()
                    : new[] { PlacementTier.LocatingGeometry, PlacementTier.NamedPoint })
                .ToList();

        /// <summary>Every register name this opcode places, in bind order — what the
        /// argument checker pins nothing on.</summary>
        public IEnumerable<string> RoleArguments() =>
            new[] { Target?.Argument, PlacementArgument }.OfType<string>()
                .Concat(Operands?.Arguments() ?? Enumerable.Empty<string>())
                .Concat(Attach?.Arguments() ?? Enumerable.Empty<string>());
    }

    /// <summary>A SCOPED selection of DDM tree elements — a scope, a closed set of element
    /// kinds and an optional filter, which compose independently. An empty kind list
    /// selects every kind.</summary>
    public sealed record DdmSelector(DdmScope Scope, IReadOnlyList<DdmElementKind> Kinds)
    {
        /// <summary>
        /// Defaults to the enum's zero value when not set; Covers ignores it, so filtering composes
        /// separately from the kind check.
        /// </summary>
        public DdmFilter Filter { get; init; }
        /// <summary>
        /// Not consulted by Covers; ownership inclusion is a separate flag from the kind set.
        /// </summary>
        public bool WithOwned { get; init; }

        /// <summary>Named facts this declaration DEPENDS ON, so the EMITTED program carries
        /// the same precondition the coordinator declares.</summary>
        public RequestedValue? Reads { get; init; }

        /// <summary>Does this selector cover a concrete element of this kind? An empty
        /// kind list is the tree's universal kind list, so every kind is covered.</summary>
        public bool Covers(DdmElementKind kind) => Kinds.Count == 0 || Kinds.Contains(kind);
    }

    /// <summary>
    /// Pairs a selector with the change it explains; Where decides which elements the cascade
    /// reaches, via Covers.
    /// </summary>
    public sealed record OpCascade(
        DdmSelector Where, ExplainedChange Changes,
        // Fields: the demanded fields, distinct from Changes (the residual the execution
        // did not account for).
        IReadOnlyList<DdmField> Fields);

    /// <summary>A REQUIREMENT an opcode declares about the fields it touches; each
    /// alternative is its own record.</summary>
    public abstract record OpRequirement;

    /// <summary>A requested value for one field.</summary>
    public sealed record FieldValue(DdmField Field, RequestedValue Value);

    /// <summary>An opcode's DECLARED FIELD DEMANDS — the values it sets on each
    /// named field.</summary>
    public sealed record SetsFields(IReadOnlyList<FieldValue> Values) : OpRequirement;

    /// <summary>A REDUCTION claim — <c>Count_Result ≤ Count_Seen</c> for the named
    /// field.</summary>
    public sealed record ShrinksField(DdmField Field) : OpRequirement;
}
