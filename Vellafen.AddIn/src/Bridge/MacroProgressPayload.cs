/*
 * Immutable record holding a phase and message, with error, routing mode and concept count
 * defaulting to null.
 */
namespace Vellafen.AddIn.Core.Bridge;

internal sealed record MacroProgressPayload(
    string Phase,
    string Message,
    string? Error = null,
    string? RoutingMode = null,
    int? ConceptCount = null);
