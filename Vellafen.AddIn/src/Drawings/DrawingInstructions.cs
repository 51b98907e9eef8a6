using System;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The drawing instructions that apply to a request: the standing ones from Settings and this chat's own.
    /// </summary>
    /// <param name="Standing">The standing instructions from Settings, applied to every drawing.</param>
    /// <param name="ForThisChat">The instructions given for this chat.</param>
    public sealed record DrawingInstructions(string Standing, string ForThisChat)
    {
        /// <summary>No instructions at all.</summary>
        public static readonly DrawingInstructions None = new DrawingInstructions(Standing: null, ForThisChat: null);

        /// <summary>True when either field holds text.</summary>
        public bool Apply => HasText(Standing) || HasText(ForThisChat);

        /// <summary>The rendered instructions block. Empty when nothing applies.</summary>
        public string Block => DrawingInstructionsBlock.Render(Standing, ForThisChat);

        /// <summary>The request, with the instructions block appended on a new line when any instructions apply.</summary>
        public string WithRequest(string request) => Apply ? request + Environment.NewLine + Block : request;

        /// <summary>Present and not blank.</summary>
        internal static bool HasText(string text) => !string.IsNullOrWhiteSpace(text);
    }
}
