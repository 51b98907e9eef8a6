/*
 * Contract for turning one extracted feature-tree document, together with its org, project,
 * document id and type, into a list of chunks.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Processing;

public interface IChunkingService
{
    List<VellafenChunk> Chunkify(FeatureTreeDocument doc, string orgId, string projectId, string docId, string docType);
}
