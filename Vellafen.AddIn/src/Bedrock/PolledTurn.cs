using System.Net.Http;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// An answer still in the carrier that settled it: the carrier lives exactly as long as the
/// handle, and disposing the handle disposes the carrier.
/// </summary>
internal sealed class PolledTurn : IDisposable
{
    public PolledTurn(ModelTurnAnswer answer, HttpResponseMessage carrier)
    {
        Answer = answer;
        Carrier = carrier;
    }

    public ModelTurnAnswer Answer { get; }

    public HttpResponseMessage Carrier { get; }

    /// <summary>
    /// The answer may still read from the carrier, so it must not be used after disposing the
    /// handle.
    /// </summary>
    public void Dispose() => Carrier.Dispose();
}
