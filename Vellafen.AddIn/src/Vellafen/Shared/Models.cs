using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Vellafen.Shared
{
    /// <summary>
    /// A lineup that is refused, carrying the reason it was refused.
    /// </summary>
    /// <param name="reason">Why the lineup is refused.</param>
    /// <param name="inner">The failure behind the refusal, if any.</param>
    public class LineupRefused(string reason, Exception? inner = null)
        : InvalidOperationException(reason, inner)
    {
        /// <summary>
        /// Why the lineup was refused.
        /// </summary>
        public string Reason { get; } = reason;
    }

    /// <summary>
    /// Writing a wire that will not carry a model lineup is refused rather than
    /// skipped. The registry is the wire's structural guarantee: a level that resolves
    /// to no row must fail where composition needs it, at the wire - not be filtered
    /// out of the picker for the rest of the add-in's life. A silent skip left every
    /// level the wire cannot serve refusing at the gateway after the picker had already
    /// offered it and the turn been composed on it.
    /// </summary>
    /// <param name="origin">What does not carry the lineup.</param>
    /// <param name="reason">The decode failure, there.</param>
    /// <param name="inner">The decode failure itself.</param>
    public sealed class LineupWireFault(string origin, string reason, Exception? inner = null)
        : LineupRefused(
            $"{origin} does not carry a readable model lineup: {reason}. The lineup is refused rather than " +
            "partially applied, because a level the gateway cannot resolve is a turn that fails at the wire " +
            "instead of a level the picker never offers.",
            inner);
}
