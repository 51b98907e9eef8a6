namespace Vellafen.AddIn.Core.DynamicContext;

public static class PlanStepKind
{
    /// <summary>
    /// Every capability flag combined, minus a fixed mask, is what a Part step may build.
    /// </summary>
    private static readonly PlanCapability PartGeometry = Enum.GetValues<PlanCapability>()
        .Aggregate(PlanCapability.None, (all, kind) => all | kind)
        & ~(PlanCapability)0x760400;

    /// <summary>
    /// None and MutatingFeature are never offered as tokens, so TryRead cannot return them.
    /// </summary>
    private static readonly IReadOnlyList<(PlanCapability Kind, string Token)> Declarable = Enum.GetValues<PlanCapability>()
        .Where(kind => kind is not (PlanCapability.None or PlanCapability.MutatingFeature))
        .Select(kind => (kind, SnakeCase(kind.ToString())))
        .ToArray();

    public static IReadOnlyList<string> Tokens { get; } = Declarable.Select(entry => entry.Token).ToArray();

    public static bool TryRead(string? token, out PlanCapability kind)
    {
        foreach (var (candidate, spoken) in Declarable)
        {
            // Match ignores case and surrounding whitespace; a null token never matches.
            if (string.Equals(spoken, token?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                kind = candidate;
                return true;
            }
        }

        kind = PlanCapability.None;
        return false;
    }

    public static string TokenOf(PlanCapability kind) =>
        Declarable.FirstOrDefault(entry => entry.Kind == kind).Token;

    private const PlanCapability AssemblyWork = PlanCapability.Assembly | PlanCapability.Constraint;

    private const PlanCapability DocumentLevel = PlanCapability.MutatingFeature | PlanCapability.Document;

    /// <summary>What building a step of <paramref name="kind"/> means in a tree: its own targets, plus the ability to create that kind of document.</summary>
    public static PlanCapability WorkThatBuilds(PlanCapability kind) => kind switch
    {
        PlanCapability.Assembly => AssemblyWork | PlanCapability.Document,
        PlanCapability.Part => PartGeometry | PlanCapability.Document,
        _ => kind
    };

    /// <summary>True only when a committed feature is the work this step asked for, so "Assembly:" completes on an actual assembly.</summary>
    public static bool IsBuiltBy(PlanCapability kind, string toolName)
    {
        var done = PlanCapabilityVocabulary.OfTool(toolName);
        if (done == PlanCapability.None)
            return false;
        return kind switch
        {
            PlanCapability.Assembly => (done & AssemblyWork) != 0
                || ScopeOf(toolName) is ToolDocumentScope.AssemblyOnly
                || (done & ~DocumentLevel) == 0,
            PlanCapability.Part => ScopeOf(toolName) is not ToolDocumentScope.AssemblyOnly,
            _ => PlanCapabilityVocabulary.Agree(kind, done)
        };
    }

    /// <summary>True when the committed work names a document kind the step did not ask for: "Assembly:" cannot be backed by a part edit.</summary>
    public static bool Contradicts(PlanCapability kind, string toolName)
    {
        if (kind is not (PlanCapability.Assembly or PlanCapability.Part))
            return PlanCapabilityVocabulary.Contradict(kind, PlanCapabilityVocabulary.OfTool(toolName));
        // A tool with no capability never contradicts a Part or Assembly step.
        return PlanCapabilityVocabulary.OfTool(toolName) != PlanCapability.None && !IsBuiltBy(kind, toolName);
    }

    private static ToolDocumentScope? ScopeOf(string toolName)
        => string.IsNullOrWhiteSpace(toolName) ? null : AgentToolRegistry.Find(toolName)?.DocumentScope;

    private static string SnakeCase(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length + 4);
        foreach (var c in name)
        {
            // Each capital after the first starts a new word, e.g. "MutatingFeature" becomes
            // "mutating_feature".
            if (char.IsUpper(c) && builder.Length > 0)
                builder.Append('_');
            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }
}
