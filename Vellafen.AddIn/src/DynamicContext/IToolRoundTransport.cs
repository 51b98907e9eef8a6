namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Runs one model round of a tool-using turn and returns what the model answered.</summary>
public interface IToolRoundTransport
{
    Task<StreamedConverseResult> ExecuteAsync(ToolRoundRequest request, CancellationToken cancellationToken);
}
