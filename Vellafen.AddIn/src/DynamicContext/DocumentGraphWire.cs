using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The serializer options shared by document_graph's reads.
/// </summary>
internal static class DocumentGraphWire {
  /// <summary>
  /// camelCase property names on the wire.
  /// </summary>
  internal static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
