/*
 * Defines a hierarchy of pipeline exceptions rooted at PipelineException, so a caller can catch
 * every pipeline failure with one handler or single out one stage by its subtype. Each subtype
 * adds optional read-only context that is set only in its constructors: a document path, a
 * collection or model name with an operation, a chunk key, or a snapshot id. Every type has a
 * message-only constructor and one that also keeps the inner exception. The context arguments
 * default to null, so handlers must expect missing values.
 */
namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Exceptions;

/// <summary>
/// Custom exception types for the Vellafen Context Pipeline
/// </summary>

public class PipelineException : Exception
{
    public PipelineException(string message) : base(message) { }
    public PipelineException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Raised with the path of the document being processed when the thrower passes one; DocumentPath
/// stays null otherwise.
/// </summary>
public class DocumentProcessingException : PipelineException
{
    public string? DocumentPath { get; }

    public DocumentProcessingException(string message, string? documentPath = null)
        : base(message)
    {
        DocumentPath = documentPath;
    }

    public DocumentProcessingException(string message, Exception innerException, string? documentPath = null)
        : base(message, innerException)
    {
        DocumentPath = documentPath;
    }
}

/// <summary>
/// Holds the same optional DocumentPath as DocumentProcessingException but is a separate type, so a
/// catch for one does not catch the other.
/// </summary>
public class ExtractionException : PipelineException
{
    public string? DocumentPath { get; }

    public ExtractionException(string message, string? documentPath = null)
        : base(message)
    {
        DocumentPath = documentPath;
    }

    public ExtractionException(string message, Exception innerException, string? documentPath = null)
        : base(message, innerException)
    {
        DocumentPath = documentPath;
    }
}

/// <summary>
/// CollectionName and Operation are set independently, so either can be null while the other is
/// filled in.
/// </summary>
public class QdrantException : PipelineException
{
    public string? CollectionName { get; }
    public string? Operation { get; }

    public QdrantException(string message, string? collectionName = null, string? operation = null)
        : base(message)
    {
        CollectionName = collectionName;
        Operation = operation;
    }

    public QdrantException(string message, Exception innerException, string? collectionName = null, string? operation = null)
        : base(message, innerException)
    {
        CollectionName = collectionName;
        Operation = operation;
    }
}

/// <summary>
/// Model and Operation follow the same independent, optional pattern as the two fields on
/// QdrantException.
/// </summary>
public class OpenAiException : PipelineException
{
    public string? Model { get; }
    public string? Operation { get; }

    public OpenAiException(string message, string? model = null, string? operation = null)
        : base(message)
    {
        Model = model;
        Operation = operation;
    }

    public OpenAiException(string message, Exception innerException, string? model = null, string? operation = null)
        : base(message, innerException)
    {
        Model = model;
        Operation = operation;
    }
}

/// <summary>
/// ChunkKey is whatever key the thrower supplies, or null when it is omitted.
/// </summary>
public class ChunkingException : PipelineException
{
    public string? ChunkKey { get; }

    public ChunkingException(string message, string? chunkKey = null)
        : base(message)
    {
        ChunkKey = chunkKey;
    }

    public ChunkingException(string message, Exception innerException, string? chunkKey = null)
        : base(message, innerException)
    {
        ChunkKey = chunkKey;
    }
}

/// <summary>
/// The only subtype carrying two identifiers; a snapshot id can be given without a path by passing
/// null for documentPath.
/// </summary>
public class SnapshotException : PipelineException
{
    public string? DocumentPath { get; }
    public string? SnapshotId { get; }

    public SnapshotException(string message, string? documentPath = null, string? snapshotId = null)
        : base(message)
    {
        DocumentPath = documentPath;
        SnapshotId = snapshotId;
    }

    public SnapshotException(string message, Exception innerException, string? documentPath = null, string? snapshotId = null)
        : base(message, innerException)
    {
        DocumentPath = documentPath;
        SnapshotId = snapshotId;
    }
}
