using System;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// What a sheet has printed as one dimension, reduced to the facts a
    /// reading is worth against its envelope: the kind, its magnitude in
    /// millimetres, and whether the printed text reads as a diameter.
    /// </summary>
    internal readonly record struct PrintedSize(string Type, double ValueMm, string? Text = null)
    {
        /// <summary>
        /// True for the type "diameter" or for text carrying the diameter modifier, matched
        /// whatever its case.
        /// </summary>
        public bool PrintsADiameter
        {
            get
            {
                // The text is copied into a local because a struct member cannot be captured by
                // the lambda.
                string? text = Text;
                // The text is checked only when the type is not already "diameter".
                return PrintsAsADiameter(Type == "diameter", () => text);
            }
        }

        /// <summary>
        /// Whether a size prints as a diameter — either because the engine said
        /// the dimension measures one, or because its own printed text carries
        /// the symbol behind <c>&lt;MOD-DIAM&gt;</c>.
        /// </summary>
        public static bool PrintsAsADiameter(bool measuresADiameter, Func<string?> printedText) =>
            measuresADiameter
            || (printedText()?.Contains("<MOD-DIAM>", StringComparison.OrdinalIgnoreCase) ?? false);
    }
}
