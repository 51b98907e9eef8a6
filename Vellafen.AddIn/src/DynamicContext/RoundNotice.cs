/*
 * Describes one notice about a round step: its kind, wait and optional attempt.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

public readonly record struct RoundNotice(int Step, RoundNoticeKind Kind, TimeSpan Wait, int? Attempt = null);
