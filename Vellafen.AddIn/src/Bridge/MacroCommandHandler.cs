/*
 * Reply shapes for a macro command: one for success, one for failure that also carries an error
 * text.
 */
using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.Bridge;

internal sealed record MacroSuccessResponsePayload(string Text, bool Success, bool ChangeVerified);
/// <summary>
/// Error is written to JSON even when null, whatever ignore condition the serializer options set.
/// </summary>
internal sealed record MacroErrorResponsePayload(
    string Text,
    bool Success,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string Error,
    bool ChangeVerified);
