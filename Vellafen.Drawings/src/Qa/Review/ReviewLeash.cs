using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa.Review
{
    /// <summary>
    /// The decisions the leash's rules take from the caller: how released sheets are read, and
    /// whether a silent reference stands the cross checks down. One type so the options are
    /// chosen together, never field by field.
    /// </summary>
    public sealed record ReviewLeashOptions
    {
        /// <summary>
        /// Both options keep their enum defaults here, so Default means whichever member of each
        /// enum has the value zero.
        /// </summary>
        public static ReviewLeashOptions Default { get; } = new();

        /// <summary>How the released-sheet reading is scoped.</summary>
        public ReleasedSheetScope ReleasedSheetScope { get; init; }
        /// <summary>Whether an absent second reference stands cross_checks down.</summary>
        public ReferenceSilence ReferenceSilence { get; init; }
    }

    /// <summary>
    /// Drawing-side and reference-side packs, the relation between them, Vellafen's own authorship
    /// flag, and the caller's options — one bundle, so a rule sees exactly what it is allowed to read.
    /// </summary>
    public sealed record LeashInput(
        ReviewPack Drawing,
        ReviewPack? Reference,                 // null when there is no reference
        ReferenceRelation Relation,
        ReviewRules Rules,
        MeasuredFindings Measured,
        bool MadeByVellafen)
    {
        /// <summary>
        /// Default is one shared instance; because the record is init-only, no input can change it
        /// for another.
        /// </summary>
        public ReviewLeashOptions Options { get; init; } = ReviewLeashOptions.Default;

        /// <summary>A reference exists at all, whatever its fidelity.</summary>
        public bool HasReference => Relation is ReferenceRelation.OfOriginalDrawing or ReferenceRelation.AsDelivered or ReferenceRelation.ToBeShop or ReferenceRelation.OfPriorRevision;

        /// <summary>One the customer gave back.</summary>
        public bool IsADrawnCopy => Relation is ReferenceRelation.OfOriginalDrawing or ReferenceRelation.AsDelivered;

        /// <summary>The released-sheet condition, written once where several read it.</summary>
        public bool ReadAsReleased => ReviewLeash.ReadAsReleased(MadeByVellafen, Relation);
    }

    /// <summary>A candidate that survived the leash, with the category the report renders it under.</summary>
    /// <param name="OriginalKind">
    /// The finding's original kind when a leash rule rewrote it, carried so the rendering can say
    /// what was rewritten. Null when the leash left the finding's kind alone.
    /// </param>
    public sealed record ShownItem(ReviewItem Item, string Category, string? OriginalKind);

    /// <summary>A candidate the leash dropped. Kept, never discarded (R16): the rendering says what the tool withheld.</summary>
    /// <param name="OriginalKind">
    /// The finding's original kind when it was rewritten; null when it was raised under its own
    /// name. Carried so the rendering attributes the kind honestly.
    /// </param>
    public sealed record DroppedItem(ReviewItem Item, string Rule, IReadOnlyList<string> AlsoFiring, string? OriginalKind);

    /// <summary>Shown and dropped both kept (R16): the rendering lists the drops.</summary>
    public sealed record LeashResult(
        IReadOnlyList<ShownItem> Shown,
        IReadOnlyList<DroppedItem> Dropped);

    /// <summary>
    /// The leash's rule identifiers, and the one order used to pick a sole survivor. A surviving
    /// item's tag names the rule that fired; one place for the names keeps the number and the
    /// rule in step.
    /// </summary>
    public static class LeashRules
    {
        public const string R0        = "R0";
        public const string R1        = "R1";
        public const string R2        = "R2";
        /// <summary>
        /// The slash is part of the identifier, so Rank must be given the whole "R2/D9" string, not
        /// "R2", to find it.
        /// </summary>
        public const string R2Silence = "R2/D9";     // the reference-silence drop: cross_checks stood down
        public const string R2b       = "R2b";
        public const string R3        = "R3";
        public const string R4        = "R4";
        public const string R5        = "R5";
        public const string R6        = "R6";
        public const string R7        = "R7";
        public const string R8        = "R8";
        public const string R9        = "R9";
        public const string R11       = "R11";
        /// <summary>
        /// Being first in Order, R12 outranks every other rule that fires on the same candidate.
        /// </summary>
        public const string R12       = "R12";       // first in the order
        public const string R13       = "R13";
        public const string R14       = "R14";
        public const string R15       = "R15";
        public const string R16       = "R16";

        /// <summary>The position of a rule in <see cref="Order"/>; a rule not listed ranks after all listed ones.</summary>
        public static int Rank(string rule)
        {
            // A linear scan suffices because Order holds eighteen entries; each call walks it from
            // the start.
            for (var i = 0; i < Order.Count; i++)
            {
                // Ordinal match, so "r2" or a rule tag with extra spacing counts as unlisted.
                if (string.Equals(Order[i], rule, StringComparison.Ordinal)) return i;
            }
            // Returning Count rather than -1 ranks an unlisted rule after every listed one; two
            // unlisted rules tie at this rank.
            return Order.Count;
        }

        /// <summary>The order rules are ranked in, R12 first.</summary>
        public static readonly IReadOnlyList<string> Order =
            new[] { R12, R0, R15, R16, R1, R2, R2Silence, R2b, R3, R4, R5, R6, R7, R8, R9, R11, R13, R14 };
    }
}
