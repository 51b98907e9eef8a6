namespace Vellafen.Drawings.Execution;

/// <summary>
/// One permission the drawing intent granted this document, and what came of it.
/// </summary>
public sealed record AuthoredIntent(
    string IntentId,
    string? View,
    string? Annotation,
    double? ReadMm,
    string Outcome,
    string Reason);
