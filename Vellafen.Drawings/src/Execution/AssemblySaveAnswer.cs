using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The session floor's question about an assembly opened for the run — one stated
/// answer per assembly, asked once (never cached across runs):
/// "This assembly was opened to resolve sheet formats for {PartsList witnesses}.
/// Save the assembly reopened in its configuration after the run? [Save][Don't save]"
/// </summary>
public abstract record AssemblySaveAnswer
{
    /// <summary>
    /// The private constructor keeps the answer set closed to the nested records declared here.
    /// </summary>
    private AssemblySaveAnswer()
    {
    }

    /// <summary>No question pending, or the question is already answered for this run.</summary>
    public static AssemblySaveAnswer NotAsked { get; } = new Unasked();

    /// <summary>
    /// The parts the prompt must NAME (the exact <see cref="MissingParts"/>, never a
    /// partial report).
    /// </summary>
    public MissingParts OpenedWithout { get; init; } = MissingParts.None;

    /// <summary>True when this answer governs the given assembly — save or don't-save.</summary>
    public bool Answers(string assemblyPath) => this switch
    {
        Save s => DocumentPath.Same(s.AssemblyPath, assemblyPath),
        DontSave d => DocumentPath.Same(d.AssemblyPath, assemblyPath),
        _ => false,
    };

    /// <summary>Save the opened-for-resolution assembly reopened in its configuration after the run.</summary>
    public sealed record Save(string AssemblyPath) : AssemblySaveAnswer;

    /// <summary>Close the assembly as it was found after the run.</summary>
    public sealed record DontSave(string AssemblyPath) : AssemblySaveAnswer;

    /// <summary>
    /// Unasked is private, so callers reach it only through NotAsked and all share one instance.
    /// </summary>
    private sealed record Unasked : AssemblySaveAnswer;
}
