namespace Vellafen.AddIn.Core.DynamicContext
{
    using System.Globalization;

    /// <summary>
    /// Adapter over the one source that owns the contract text
    /// (AgentPromptLibrary.MultiStepBuildContract).
    /// </summary>
    internal static class BuildContract
    {
        // The section a multi-step part build gets.
        internal const string PlanSection = "plan";

        // A ratio rendered out of 1.0 as a percentage.
        private const double PercentPerShare = 100d;

        /// <summary>
        /// Evaluated on every access, so the host facts are rebuilt each time the contract is read.
        /// </summary>
        internal static string Full => AgentPromptLibrary.MultiStepBuildContract.AllSections(HostFacts());
        internal static string AfterPlan => AgentPromptLibrary.MultiStepBuildContract.SectionsWithout(PlanSection, HostFacts());

        /// <summary>
        /// Values are formatted with the invariant culture so the contract text never shows a comma
        /// decimal. The 0.02 share renders as 2.
        /// </summary>
        private static (string name, object value)[] HostFacts() => new[]
        {
            ("maxToolsPerRound", (object)BedrockToolAgentRunner.MaxToolsPerStep),
            ("jointClearanceMm",
                (object)2d.ToString(CultureInfo.InvariantCulture)),
            ("runningClearancePercent",
                (object)(0.02 * PercentPerShare)
                    .ToString(CultureInfo.InvariantCulture)),
        };
    }
}
