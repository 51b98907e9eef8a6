using System;
using System.Threading;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Learning;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The listener a learn's steps are shown to as they land, and the stages that are told of them.
/// </summary>
/// <remarks>
/// The listener is wired when the step is answered (<see cref="Follow"/>), because the item it appends to is handed
/// to the chat window only then. It is wired from the thread the answer arrives on and read on the ones that report,
/// hence one that is published rather than a field.
/// </remarks>
public sealed class LearnProgress
{
    private readonly Action<LearnStep>? _stages;
    private Action<LocalizedText>? _listener;

    public LearnProgress(Action<LocalizedText>? listener = null, Action<LearnStep>? stages = null)
    {
        _listener = listener;
        _stages = stages;
    }

    /// <summary>
    /// Wired when the step is answered, because that is the moment the item it appends to exists. Called from the
    /// thread the answer arrives on and read from the ones that report, hence one that is published rather than a
    /// field.
    /// </summary>
    public void Follow(Action<LocalizedText>? listener) => Volatile.Write(ref _listener, listener);

    /// <summary>
    /// Each of the two is told on its own, so one that throws does not keep the step from the
    /// other.
    /// </summary>
    public void Report(LearnStep step)
    {
        // The listener first, then the stages.
        Tell(Volatile.Read(ref _listener), step.Said, step);
        // The stages are set once at construction, so they are read without the volatile read the
        // listener needs.
        Tell(_stages, step, step);
    }

    /// <remarks>
    /// Not <see cref="UserNotice.RunGuarded{T}"/> — that catches a host's own failure and would hide a programming
    /// error, while this is the one call that must never reach the reader that called it.
    /// </remarks>
    private static void Tell<T>(Action<T>? listener, T said, LearnStep step)
    {
        if (listener is null) return;
        // Any failure is logged and swallowed, so a listener's fault can never stop the learn that
        // reports to it.
        try { listener(said); }
        catch (Exception ex) { Logger.Warn($"[RefLearn] the step '{step.Said.Transcript}' was not delivered: {ex.Message}"); }
    }
}
