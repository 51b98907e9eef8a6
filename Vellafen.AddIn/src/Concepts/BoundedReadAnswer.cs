namespace Vellafen.AddIn.Core.Concepts;

/// What a bounded, in-turn read returned. `ArgumentsJson` is the toolbox's own return text.
/// `Failure` is a refusal code or a thrown message, `null` on success. `ElapsedMs` is how long
/// the work ran.
internal sealed record BoundedReadAnswer(string ArgumentsJson, string? Failure, long ElapsedMs);
