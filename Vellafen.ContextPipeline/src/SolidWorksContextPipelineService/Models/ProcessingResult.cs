/*
 * Outcome of processing one document: a success flag, extraction type, path, modification time,
 * duration and changed count.
 */
using System;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class ProcessingResult
{
    public bool Success { get; set; }
    public string ExtractionType { get; set; } = "";
    public string DocumentPath { get; set; } = "";
    public DateTime? ModifiedTime { get; set; }
    public TimeSpan Duration { get; set; }
    public int ChangedCount { get; set; }

    /// <summary>
    /// Cancelled and Skipped each build a new instance that sets only Success to false and leaves
    /// every other field at its default.
    /// </summary>
    public static ProcessingResult Cancelled => new ProcessingResult { Success = false };
            public static ProcessingResult Skipped => new ProcessingResult { Success = false };

}
