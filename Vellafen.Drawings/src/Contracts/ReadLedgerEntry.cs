namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One question the model tried to answer, and the measured/estimated/unread/
/// unsupported outcome of that attempt.
/// </summary>
public sealed record ReadLedgerEntry(string Subject, string Source, ComReadStatus Status, string? Diagnostic);
