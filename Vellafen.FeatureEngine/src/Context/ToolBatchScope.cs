using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Remembers, for the life of one all-or-nothing tool call, which sketches that call created and why the first
/// refused sketch creation was refused, so a later step can name the one sketch the same call made instead of
/// guessing it by name.
/// </summary>
public static class ToolBatchScope
{
  private static readonly object Gate = new();

  private static List<string>? _createdSketches;
  private static string? _failedSketchCreation;

  /// <summary>Which batch owns the current memo; each <see cref="Begin"/> takes a new number.</summary>
  private static int _generation;

  /// <summary>
  /// Opens a memo for one all-or-nothing tool call. Dispose exactly once, after the body run inside the batch has
  /// returned.
  /// </summary>
  public static IDisposable Begin()
  {
    int owned;
    lock (Gate)
    {
      _createdSketches = new List<string>();
      _failedSketchCreation = null;
      // A new generation means a Batch handle from an earlier Begin can no longer clear this memo
      // when it is disposed.
      owned = ++_generation;
    }

    BatchBaselineMemo.BeginBatch();
    return new Batch(owned);
  }

  /// <summary>Records the name a sketch-creating step produced.</summary>
  /// <remarks>Ignored when no batch is open or the name is blank; a name already recorded is not added twice.</remarks>
  public static void RecordCreatedSketch(string? sketchName)
  {
    if (string.IsNullOrWhiteSpace(sketchName))
      return;

    lock (Gate)
      if (_createdSketches is not null && !_createdSketches.Contains(sketchName, StringComparer.OrdinalIgnoreCase))
        _createdSketches.Add(sketchName);
  }

  /// <summary>Notes why a sketch creation failed, and hands the outcome back unchanged.</summary>
  public static IOperationResult NoteSketchCreationOutcome(IOperationResult outcome)
  {
    if (outcome.Success)
      return outcome;

    lock (Gate)
    {
      // No open batch means there is nowhere to keep the reason; the outcome still passes through
      // unchanged.
      if (_createdSketches is null)
        return outcome;

      // Only the first refused creation in the batch is kept.
      _failedSketchCreation ??= string.IsNullOrWhiteSpace(outcome.UserFacingMessage) ? "no reason was reported" : outcome.UserFacingMessage.Trim();
    }

    return outcome;
  }

  /// <summary>Why the first refused sketch creation in the current apply was refused, or <c>null</c> when none has happened.</summary>
  public static string? FailedSketchCreationThisBatch
  {
    get { lock (Gate) return _failedSketchCreation; }
  }

  /// <summary>The one sketch among <paramref name="candidates"/> that the current apply call created, or <c>null</c> when that is not true.</summary>
  /// <remarks>Null whenever more than one of the candidates was created this call: guessing between two sketch names is not done.</remarks>
  public static string? SoleSketchCreatedThisBatch(IReadOnlyList<string> candidates)
  {
    IReadOnlyList<string> created = CreatedSketches;
    // With nothing created or nothing to match, there can be no sole hit.
    if (created.Count == 0 || candidates.Count == 0)
      return null;

    string? hit = null;
    foreach (string candidate in candidates)
    {
      if (!created.Contains(candidate, StringComparer.OrdinalIgnoreCase))
        continue;
      // A second match means the answer is ambiguous, so null is returned instead of either name.
      if (hit is not null)
        return null;
      hit = candidate;
    }

    return hit;
  }

  public static IReadOnlyList<string> CreatedSketches
  {
    // A copy is returned, so callers can go through it without holding the lock while other steps
    // record sketches.
    get { lock (Gate) return _createdSketches is null ? Array.Empty<string>() : _createdSketches.ToArray(); }
  }

  private sealed class Batch : IDisposable
  {
    private readonly int _owned;

    internal Batch(int generation)
      => _owned = generation;

    public void Dispose()
    {
      bool current;
      lock (Gate)
      {
        // A handle whose batch has been replaced by a later Begin does nothing, so it cannot end
        // that newer batch or clear its memo.
        current = _generation == _owned;
        if (current)
        {
          _createdSketches = null;
          _failedSketchCreation = null;
        }
      }

      if (current)
        BatchBaselineMemo.EndBatch();
    }
  }
}
