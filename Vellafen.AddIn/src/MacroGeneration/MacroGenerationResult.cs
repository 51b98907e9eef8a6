// Core/MacroGeneration/MacroGenerationResult.cs

using System;

namespace Vellafen.AddIn.Core.MacroGeneration
{
    /// <summary>
    /// Plain data holder; nothing here sets Success, so ErrorMessage and Success are whatever the
    /// producer assigns.
    /// </summary>
    public class MacroGenerationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// String properties default to empty rather than null.
        /// </summary>
        public string UserRequest { get; set; } = string.Empty;
        public string ActiveDocType { get; set; } = string.Empty;

        // Parsed macro code
        public string GeneratedVbaCode { get; set; } = string.Empty;

        // Raw LLM response for debugging
        public string RawResponse { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// A settable property not computed from StartTime and EndTime, so it stays zero unless the
        /// producer sets it.
        /// </summary>
        public TimeSpan Duration { get; set; }
    }
}
