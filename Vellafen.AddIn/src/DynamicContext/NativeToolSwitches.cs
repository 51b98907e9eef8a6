using System;
using System.Collections.Generic;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Operator-flippable kill-switches for state-recovery heuristics. Each tool named here
    /// has an env var override; setting it to a falsey value disables the tool, so a
    /// misbehaving tool can be turned off without a rebuild.
    /// </summary>
    /// <remarks>
    /// State in this class is deliberately static — these are global operator switches, not
    /// per-conversation state.
    /// </remarks>
    public static class NativeToolSwitches
    {
        /// <summary>
        /// Tool name → env var that can turn it off. Unknown tools default to enabled.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> OffSwitchesByTool =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["mirror_component"]       = "VELLAFEN_MIRROR_COMPONENT",
                ["edit_sheet_metal_bends"] = "VELLAFEN_SHEETMETAL_BEND_EDIT"
            };

        /// <summary>
        /// Returns true when the named tool is enabled. Returns true (enabled) for any tool
        /// name that's not registered in the switch table; otherwise the tool is enabled
        /// unless its env var holds a falsey value.
        /// </summary>
        public static bool IsEnabled(string toolName)
        {
            // Only registered names have a switch; any other name, including a misspelt one, stays
            // enabled and ignores every environment setting.
            if (!OffSwitchesByTool.TryGetValue(toolName, out var envName)) return true;
            // An unset variable yields null, so the tool stays on unless EnvFlags.IsFalsy treats
            // null as falsy; trimming lets padded values such as " 0 " still switch it off.
            var raw = Environment.GetEnvironmentVariable(envName)?.Trim();
            return !EnvFlags.IsFalsy(raw);
        }
    }
}
