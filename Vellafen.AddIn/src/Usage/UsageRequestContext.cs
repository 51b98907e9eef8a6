namespace Vellafen.AddIn.Core.Usage;

using System;
using System.Threading;

using Vellafen.Shared;

/// <summary>
/// Ambient per-request marker for "mode" analytics.
/// It carries no payload content, only trimmed tracking fields.
/// </summary>
public sealed record UsageRequestContext
{
    /// <summary>
    /// AsyncLocal flows the value into awaited continuations and child tasks, and a change made
    /// inside one async flow is not seen by its caller.
    /// </summary>
    private static readonly AsyncLocal<UsageRequestContext?> CurrentSlot = new();
    private static readonly UsageRequestContext Empty = new();

    /// <summary>Current response-flow marker, or null when unset.</summary>
    public static UsageRequestContext? Current => CurrentSlot.Value;

    /// <summary>Logical chat/flow mode.</summary>
    public string? Mode { get; init; }

    /// <summary>Identity of the chat the request belongs to.</summary>
    public string? ChatId { get; init; }

    /// <summary>The model/effort hop this request runs through.</summary>
    public ModelHop? ModelHop { get; init; }

    /// <summary>The reasoning effort this context's hop runs at for <paramref name="modelId"/>. Null when unset.</summary>
    public string? ReasoningEffortFor(string modelId) =>
        ModelHop is { } hop ? ModelRegistry.EffortFor(hop, modelId) : null;

    /// <summary>Drawing hop of the request. Null when unset.</summary>
    public string? DrawingHop { get; init; }

    /// <summary>Identity of the round the request belongs to.</summary>
    public string? RoundId { get; init; }

    /// <summary>True when the round is speculative.</summary>
    public bool Speculative { get; init; }

    /// <summary>Enters a request-scoped mode marker.</summary>
    public static IDisposable Enter(
        string? mode,
        string? chatId,
        ModelHop? hop = null) =>
        Push(new UsageRequestContext
        {
            Mode = Normalize(mode),
            ChatId = Normalize(chatId),
            ModelHop = hop
        });

    /// <summary>Enters a child scope with the given chat identity, keeping the other current fields.</summary>
    public static IDisposable EnterChat(string? chatId) =>
        Push(Inherited with { ChatId = Normalize(chatId) });

    /// <summary>Enters a child scope with the given model/effort hop, keeping the other current fields.</summary>
    public static IDisposable EnterModelHop(ModelHop hop) =>
        Push(Inherited with { ModelHop = hop });

    /// <summary>
    /// Enters a child scope with the given drawing hop, normalized through DrawingHops, keeping the
    /// other current fields.
    /// </summary>
    public static IDisposable EnterDrawingHop(string? hop) =>
        Push(Inherited with { DrawingHop = DrawingHops.Normalize(hop) });

    /// <summary>
    /// Enters a child scope for a round, which replaces both the round identity and the speculative
    /// flag.
    /// </summary>
    public static IDisposable EnterRound(string? roundId, bool speculative) =>
        Push(Inherited with { RoundId = Normalize(roundId), Speculative = speculative });

    private sealed class Scope : IDisposable
    {
        private readonly UsageRequestContext? _previous;
        private readonly IDisposable _lineup;
        private bool _disposed;

        public Scope(UsageRequestContext? previous, IDisposable lineup)
        {
            _previous = previous;
            _lineup = lineup;
        }

        public void Dispose()
        {
            // A second Dispose is ignored, so the slot is not reset twice and the pin is not
            // released twice.
            if (_disposed)
                return;
            _disposed = true;
            // Restores the marker that was current when this scope was entered rather than
            // clearing it, so nested scopes unwind one level at a time.
            CurrentSlot.Value = _previous;
            _lineup.Dispose();
        }
    }

    /// <summary>
    /// With no current scope, a child scope starts from a blank context, so fields other than the
    /// one set stay null and Speculative false.
    /// </summary>
    private static UsageRequestContext Inherited => CurrentSlot.Value ?? Empty;

    /// <summary>
    /// Every scope also pins the model registry to its current selection, and that pin is released
    /// when the scope is disposed.
    /// </summary>
    private static IDisposable Push(UsageRequestContext next)
    {
        var previous = CurrentSlot.Value;
        CurrentSlot.Value = next;
        return new Scope(previous, ModelRegistry.PinTo(ModelRegistry.Current));
    }

    /// <summary>
    /// Blank or whitespace-only values become null, and other values are trimmed, so " abc " and
    /// "abc" record the same.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
