using System;
using System.Collections.Generic;
using System.Text;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Pure helpers for persisting a turn that ended because the user pressed Stop.
    /// The run result is often null on cancellation, so partial text is recovered
    /// from the UI's display text and from the model history of the turn.
    /// </summary>
    public static class AgentStopPersistence
    {
        public const string StoppedBeforeResponseText = "(Stopped before a response was produced.)";

        /// <summary>
        /// Persist the turn when the model history already holds this turn's request.
        /// A pre-flight cancel leaves history untouched and should not append a turn.
        /// </summary>
        public static bool ShouldPersistPartialTurn(bool persistHistory, int messageCount, int turnStartMessageCount)
        {
            // Equal counts fail, so a turn is persisted only when something was appended after its
            // start.
            return persistHistory && messageCount > turnStartMessageCount;
        }

        /// <summary>
        /// The assistant text recorded from <paramref name="turnStartIndex"/> on, one
        /// paragraph per assistant message, with consecutive repeats dropped. Null when
        /// the range is empty or holds no assistant text.
        /// </summary>
        public static string? BuildDisplayTextFromMessages(IReadOnlyList<ModelMessage>? messages, int turnStartIndex)
        {
            // A start index at or past the end means this turn recorded nothing, giving null
            // rather than an empty string.
            if (messages == null || turnStartIndex < 0 || turnStartIndex >= messages.Count)
            {
                return null;
            }

            var unique = new List<string>();
            for (var i = turnStartIndex; i < messages.Count; i++)
            {
                var message = messages[i];
                if (message.Role != ModelRole.Assistant)
                {
                    continue;
                }

                var text = ExtractPlainText(message);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                text = text.Trim();
                // Only adjacent duplicates are dropped; the same text recurring later is kept. For
                // A, A, B, A the result is A, B, A.
                if (unique.Count == 0 || !unique[unique.Count - 1].Equals(text, StringComparison.Ordinal))
                {
                    unique.Add(text);
                }
            }

            if (unique.Count == 0)
            {
                return null;
            }

            // Separate by paragraph so one statement's end and the next one's start stay visible.
            var joined = string.Join("\n\n", unique).Trim();
            return joined.Length == 0 ? null : joined;
        }

        /// <summary>
        /// Picks the richer of two display strings when both exist. Null/whitespace loses.
        /// </summary>
        public static string ResolveDisplayText(string? uiDisplayText, string? historyDisplayText)
        {
            var ui = string.IsNullOrWhiteSpace(uiDisplayText) ? null : uiDisplayText.Trim();
            var history = string.IsNullOrWhiteSpace(historyDisplayText) ? null : historyDisplayText.Trim();

            if (ui == null)
            {
                // With neither source, the fixed placeholder is saved so the stopped turn never
                // persists as empty.
                return history ?? StoppedBeforeResponseText;
            }

            if (history == null)
            {
                return ui;
            }

            // Longer trimmed text wins, and a tie goes to the UI text. A 40-character UI text
            // beats a 30-character history text.
            return ui.Length >= history.Length ? ui : history;
        }

        /// <summary>The text parts of a message joined by newlines, or null when there are none.</summary>
        private static string? ExtractPlainText(ModelMessage? message)
        {
            if (message?.Parts == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            foreach (var part in message.Parts)
            {
                // Parts without text, such as tool calls, add nothing and leave no blank line.
                if (part?.Text == null)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }

                builder.Append(part.Text);
            }

            return builder.Length == 0 ? null : builder.ToString();
        }
    }
}
