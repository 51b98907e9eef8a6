using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// How one batch of tool calls advances the build, separated so each phase can carry its
/// own progress counter.
/// </summary>
internal static class BuildStepClassifier
{
    internal static BuildStepKind Classify(IEnumerable<string> toolNames, bool verificationWasRequired)
    {
        // Blank names are dropped so they never count as a mutation or a probe.
        var names = toolNames.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name).ToList();
        // One mutating call makes the whole batch an Action, even if probes are in it too.
        if (names.Any(AgentToolRegistry.RequiresMutationAuthorization))
            return BuildStepKind.Action;
        // Probes count as mandatory verification only while the gate requires them; otherwise they
        // are just inspection.
        return !verificationWasRequired || !names.Any(BuildControlLoop.IsVerificationProbe)
            ? BuildStepKind.Inspection
            : BuildStepKind.MandatoryVerification;
    }
}
