using System;
using System.Text;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// Renders the drawing instructions block that tells the model how the instructions are to be read.
    /// </summary>
    public static class DrawingInstructionsBlock
    {
        /// <summary>The block's heading line.</summary>
        public const string Heading = "=== Drawing instructions ===";

        /// <summary>Which instructions outrank which.</summary>
        public const string Precedence =
            "Standing drawing instructions from the customer's settings apply to every drawing; " +
            "instructions for this chat apply to this chat; " +
            "the latest message overrides both for this drawing.";

        /// <summary>How the instructions are to be read.</summary>
        public const string Reading =
            "An instruction that does not fit this part or drawing type changes nothing. " +
            "An instruction to show something asks for it. One about which dimensions to show or leave out " +
            "never removes the part's overall sizes, its thickness or its hole size callouts unless it names them. " +
            "What an instruction asked for stays, even when a sheet check calls it a duplicate. " +
            "Never print an instruction on the drawing unless it gives the note's text. A request to change one thing changes only that thing.";

        /// <summary>The label above the standing instructions.</summary>
        public const string StandingLabel = "Standing instructions (Settings):";

        /// <summary>The label above this chat's instructions.</summary>
        public const string ForThisChatLabel = "Instructions for this chat:";

        /// <summary>What a run of three or more "=" in the typed text is shortened to, so it cannot open a section.</summary>
        private const string SectionRule = "==";

        /// <summary>
        /// The whole block: the heading, the precedence, how to read the instructions, then each
        /// field under its label. Empty when nothing applies.
        /// </summary>
        public static string Render(string standing, string forThisChat)
        {
            // Both fields blank or null gives an empty string, so WithRequest and the refine pass
            // see nothing to add.
            if (!DrawingInstructions.HasText(standing) && !DrawingInstructions.HasText(forThisChat))
            {
                return string.Empty;
            }

            // Order matters: the heading first, then precedence and reading rules, so the model
            // reads how to weigh the instructions before it sees any of them.
            var block = new StringBuilder();
            block.AppendLine(Heading);
            block.AppendLine(Precedence);
            block.AppendLine(Reading);
            Append(block, StandingLabel, standing);
            Append(block, ForThisChatLabel, forThisChat);
            // TrimEnd drops the last AppendLine's newline, so WithRequest ends on the instruction
            // text rather than a blank line.
            return block.ToString().TrimEnd();
        }

        /// <summary>
        /// One field under its label, trimmed, with section rules broken up and sanitized to at
        /// most 8,000 characters.
        /// </summary>
        private static void Append(StringBuilder sb, string label, string text)
        {
            // A blank field gets no label at all, so the block never shows an empty section.
            if (text is null || !DrawingInstructions.HasText(text))
            {
                return;
            }

            sb.AppendLine(label);
            // Runs of "=" are cut to "==" before sanitizing, so typed text such as "=====" cannot
            // look like a new "===" heading; each field is capped at 8,000 characters.
            sb.AppendLine(PromptSanitizer.SanitizeRetrievedContext(SectionRuleRun.Replace(text.Trim(), SectionRule), 8000));
        }

        /// <summary>A run of three or more "=" characters.</summary>
        private static readonly Regex SectionRuleRun = new Regex(@"={3,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
