namespace Vellafen.Shared;

/// <summary>
///   What one model does with each of the conversation's request features: what it accepts on the wire, how it
///   reasons, and how it caches and reads its input.
/// </summary>
/// <param name="ContextWindowTokens">The input the model accepts.</param>
/// <param name="MaxOutputTokens">The largest single response.</param>
/// <param name="EffortFloor">The lowest reasoning effort the model takes, if it declares one.</param>
/// <param name="EffortCeiling">The highest reasoning effort the model takes, if it declares one.</param>
/// <param name="MaxTools">0 where no tool reaches the model.</param>
/// <param name="ExtendedCacheTtl">Whether the model's cache boundaries can be held for an extended interval.</param>
/// <param name="SearchesDeferredTools">Whether the model searches tools that were deferred.</param>
/// <param name="ImagesPerRequest">
///   How many images one request may carry; <see cref="ImagesPerRequestWhenUndeclared" /> where the model has not
///   declared a number.
/// </param>
/// <param name="ImagesVoidTrailingCheckpoint">Whether an image placed after the last cache checkpoint voids it.</param>
/// <param name="PrewarmShortensFirstToken">
///   Whether a warm-up request shortens the time to the first token of the request that follows it.
/// </param>
/// <param name="RequestTokenCeiling">
///   A request size that trimming must respect where it lies below the context window; see
///   <see cref="UsableContextTokens" />.
/// </param>
public sealed record ModelCapabilities(
  int ContextWindowTokens,
  int MaxOutputTokens,
  ReasoningControl Reasoning,
  string? EffortFloor,
  string? EffortCeiling,
  CachingControl Caching,
  DocumentSupport Documents,
  bool Images,
  bool ParallelToolCalls,
  bool NativeStructuredOutput,
  bool ServerSideWebSearch,
  bool DefersColdTools,
  int MaxTools,
  bool ExtendedCacheTtl = false,
  bool SearchesDeferredTools = false,
  int ImagesPerRequest = ModelCapabilities.ImagesPerRequestWhenUndeclared,
  bool ImagesVoidTrailingCheckpoint = false,
  bool PrewarmShortensFirstToken = false,
  int? RequestTokenCeiling = null) {
  /// <summary>An image tool is still an image tool before the model has said, in the catalogue, how many fit on one.</summary>
  public const int ImagesPerRequestWhenUndeclared = 20;

  /// <summary>Whether tools reach this model at all.</summary>
  public bool CallsTools => MaxTools >= 1;

  /// <summary>
  ///   Where trimming should put the trimmed request: the model's window, or the request ceiling where one is
  ///   declared below it — <c>min(window, ceiling)</c>.
  /// </summary>
  public int UsableContextTokens =>
    RequestTokenCeiling is { } ceiling && ceiling < ContextWindowTokens
      ? ceiling
      : ContextWindowTokens;

  /// <summary>Whether the model takes OpenAI's <c>reasoning</c> block.</summary>
  public bool TakesReasoningParameters => Reasoning == ReasoningControl.OpenAiEffort;

  /// <summary>Whether the model marks its own cache boundaries.</summary>
  public bool MarksItsOwnCacheBoundary => Caching == CachingControl.ExplicitCachePoints;

  /// <summary>Whether the model caches a prompt at all under any mechanism — <see cref="CachingControl" /> said as one verb.</summary>
  public bool CachesPrompts => Caching != CachingControl.None;

  /// <summary>Whether the model's cache boundary is held for an extended interval — marked explicitly and declared so.</summary>
  public bool CachesForAnHour => MarksItsOwnCacheBoundary && ExtendedCacheTtl;

  /// <summary>Whether the model reads a PDF as a document rather than as text it has to extract.</summary>
  public bool ReadsDocumentsNatively => Documents == DocumentSupport.Native;
}
