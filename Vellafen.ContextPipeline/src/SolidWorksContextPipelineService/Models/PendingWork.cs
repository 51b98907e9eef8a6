/*
 * Immutable record that pairs a SolidWorks document with its path, modification time and
 * modification flag.
 */
using System;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models
{
    public sealed record PendingWork(IModelDoc2 Doc, bool IsModification, string DocumentPath, DateTime? ModifiedTime);
}
