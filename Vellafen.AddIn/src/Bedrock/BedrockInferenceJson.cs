using Amazon.BedrockRuntime.Model;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>The JSON body a converse request is posted to the hosted API with.</summary>
internal static class BedrockInferenceJson
{
    /// <summary>The request written with the client's settings (camelCase, nulls left out, documents and streams converted).</summary>
    public static string SerializeConverseRequest(ConverseRequest request, JsonSerializerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(request);
        return JsonConvert.SerializeObject(request, settings);
    }

    /// <summary>The streamed form's body: the same fields, written the same way.</summary>
    public static string SerializeConverseRequest(ConverseStreamRequest request, JsonSerializerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(request);
        return JsonConvert.SerializeObject(request, settings);
    }
}
