using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A tool result that carries only its error, serialized as <c>{"error": ...}</c>: the member
/// <see cref="ToolCallOutcome"/> reads a failure from.
/// </summary>
internal sealed record ErrorEnvelope<T>([property: JsonPropertyName("error")] T Error);
