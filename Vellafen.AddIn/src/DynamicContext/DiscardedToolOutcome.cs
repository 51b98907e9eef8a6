/*
 * Pairs the fate of a discarded tool call with a detail text.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

internal readonly record struct DiscardedToolOutcome(
    DiscardedToolFate Fate,
    string Detail);
