/*
 * Holds an Exploded flag with an optional note; both presets leave Exploded false and differ only
 * in the note.
 */
namespace Vellafen.Drawings.Execution;

public sealed record ExplodedModelPrepResult(bool Exploded, AssemblyNote? Note)
{
    public static readonly ExplodedModelPrepResult NotNeeded = new(false, null);
    public static ExplodedModelPrepResult Unavailable(AssemblyNote note) => new(false, note);
}
