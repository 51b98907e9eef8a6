using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>The product of reading a tool's arguments: either a spec to execute or the reason they were refused.</summary>
public readonly record struct NormalizedToolInput(object? Spec, IOperationResult? Error)
{
    /// <summary>
    /// Both conditions are needed: a Parse that returns neither spec nor error leaves this false,
    /// so a missing spec is never treated as accepted.
    /// </summary>
    public bool Accepted => Error is null && Spec is not null;
}

/// <summary>
/// Base for feature tools that read their raw arguments into a spec, or a refusal, before running the spec
/// against a document.
/// </summary>
public abstract class NativeFeatureTool<TSpec> : INativeFeatureTool
    where TSpec : class
{
    /// <summary>
    /// The tool's wire name; it also appears in the refusal text built when Parse returns neither
    /// spec nor error.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Describes the tool's accepted arguments.
    /// </summary>
    public abstract NativeToolContract Contract { get; }

    /// <summary>Read the arguments into a spec, or name why they cannot be one.</summary>
    /// <remarks>
    /// Both <see cref="Normalize"/> and <see cref="NormalizeAndExecute"/> call this — it is the single point that decides whether
    /// arguments are acceptable, so validation and execution cannot observe different contracts.
    /// </remarks>
    protected abstract (TSpec? Spec, IOperationResult? Error) Parse(string inputJson);

    /// <summary>Run an accepted spec against <paramref name="doc"/>.</summary>
    protected abstract IOperationResult Execute(IModelDoc2 doc, TSpec spec);

    /// <summary>Read the arguments without touching any document.</summary>
    public NormalizedToolInput Normalize(string inputJson)
    {
        // Parsing runs inside the invariant wire culture, the same as NormalizeAndExecute, so a
        // number reads the same way in both paths whatever the host culture.
        using var invariantWire = InvariantWireCulture.Enter();
        // Spec and error are passed through as Parse gave them; Accepted decides later whether the
        // pair counts as usable.
        var (spec, error) = Parse(inputJson);
        return new NormalizedToolInput(spec, error);
    }

    /// <summary>
    /// Reads and runs in one call, so the arguments checked are exactly the ones executed.
    /// </summary>
    public IOperationResult NormalizeAndExecute(IModelDoc2 doc, string inputJson)
    {
        // The culture scope covers Execute as well as Parse, so values formatted while running
        // also use the invariant culture.
        using var invariantWire = InvariantWireCulture.Enter();

        var (spec, error) = Parse(inputJson);
        // A refusal from Parse wins even when a spec came back with it, and then Execute is never
        // reached.
        if (error is not null)
            return Complete(error);
        // Parse returned neither spec nor error; this is reported as an error instead of running
        // Execute with a null spec.
        if (spec is null)
            return Complete(OperationResult.Error(NeitherSpecNorError, 0));
        return Complete(Execute(doc, spec));
    }

    /// <summary>
    /// Built from Name each time it is read, so an overriding Name shows up in the text.
    /// </summary>
    private string NeitherSpecNorError => $"{Name} read its arguments and returned neither a normalized input nor a reason for refusing them.";

    /// <summary>Applied to every outcome before it is returned. The base returns it unchanged.</summary>
    protected virtual IOperationResult Complete(IOperationResult outcome) => outcome;
}
