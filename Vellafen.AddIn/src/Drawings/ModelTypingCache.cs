using System.Collections.Concurrent;

using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Remembers the typing of each model file; the file is typed once and that typing is
/// reused while the file is unchanged.</summary>
public sealed class ModelTypingCache
{
    /// <summary>
    /// Past this count the whole cache is cleared rather than trimmed, so memory stays bounded at
    /// the cost of retyping.
    /// </summary>
    private const int MaxModels = 512;

    /// <summary>What the machine sees of a model's content.</summary>
    /// <remarks>The path is upper-cased, since Windows treats paths that differ only in case as
    /// one file. The write time and the length change when the model does, so an unchanged file
    /// keeps its key.</remarks>
    private readonly record struct ModelFile(string Path, DateTime WrittenUtc, long Length);

    /// <summary>The cache shared for the session.</summary>
    public static ModelTypingCache Session { get; } = new();

    /// <summary>The model's typing saved earlier, when the file is the one that was typed;
    /// otherwise <see langword="null" />, and the typing is determined anew.</summary>
    /// <remarks>Each caller is given its own copy of the saved decision.</remarks>
    public PartTypeDecision TypeOf(string modelPath)
    {
        // An unreadable file goes to the read rather than here, so a refusal to type it carries
        // the reason SolidWorks gives.
        return FileOf(modelPath) is { } file && _typed.TryGetValue(file, out var decision) ? decision.Copy() : null;
    }

    /// <summary>Saves the typing the read determined, for as long as the machine sees it
    /// unchanged.</summary>
    public void Remember(string modelPath, PartTypeDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);

        if (FileOf(modelPath) is not { } file) return;

        // Clearing and adding are separate steps, so concurrent callers may briefly exceed the
        // bound; each entry is still whole.
        if (_typed.Count >= MaxModels) _typed.Clear();
        // A copy is stored, so later changes to the caller's decision do not reach the cache.
        _typed[file] = decision.Copy();
    }

    private static ModelFile? FileOf(string modelPath)
    {
        try
        {
            var file = new FileInfo(modelPath);
            // A missing file gives no key, so nothing is cached or reused for it; a changed time
            // or length gives a new key and the old entry is simply never matched.
            return file.Exists ? new ModelFile(file.FullName.ToUpperInvariant(), file.LastWriteTimeUtc, file.Length) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the errors a bad or unreadable path raises are swallowed; others propagate.
            return null;
        }
    }

    private readonly ConcurrentDictionary<ModelFile, PartTypeDecision> _typed = new();
}
