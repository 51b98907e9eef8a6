namespace Vellafen.UpdateLauncher;

/// <summary>
/// What the wait for SLDWORKS.exe does next, and which running instances that concerns.
/// </summary>
sealed record SolidWorksBlock(SolidWorksBlockAction Action, IReadOnlyList<SolidWorksInstance> Subjects)
{
    public static SolidWorksBlock Proceed { get; } = new(SolidWorksBlockAction.Proceed, Array.Empty<SolidWorksInstance>());

    public static SolidWorksBlock Wait { get; } = new(SolidWorksBlockAction.Wait, Array.Empty<SolidWorksInstance>());

    /// <summary>
    /// Whether the same set is shown, so it is logged and told to the user once.
    /// </summary>
    public bool SameAs(SolidWorksBlock other) =>
        Action == other.Action && Subjects.Select(static s => s.Pid).SequenceEqual(other.Subjects.Select(static s => s.Pid));

    /// <summary>
    /// What it is, for the log.
    /// </summary>
    public string Describe() =>
        Subjects.Count == 0 ? Action.ToString() : $"{Action} pid {string.Join(", ", Subjects.Select(static s => s.Pid))}";
}

/// <summary>
/// The decision, from what is running.
/// </summary>
static class SolidWorksBlockPolicy
{
    public static SolidWorksBlock Decide(IReadOnlyList<SolidWorksInstance> instances, SolidWorksWaitTiming timing, bool endLeftovers)
    {
        // Nothing running means the install may go ahead straight away, whatever the timing.
        if (instances.Count == 0)
        {
            return SolidWorksBlock.Proceed;
        }

        // Only leftovers that have been watched for the leftover exit time count, so one about to
        // exit by itself is given the chance; with Default that is 30 seconds.
        var leftovers = instances.Where(i => i.Role == SolidWorksRole.Leftover && Expired(i)).ToList();
        if (endLeftovers && leftovers.Count > 0)
        {
            return new SolidWorksBlock(SolidWorksBlockAction.EndLeftovers, leftovers);
        }

        var windows = instances.Where(i => i.Role == SolidWorksRole.Window).ToList();
        // A window counts here only once it has been hung for HungBeforeEnding, so a brief stall
        // is not offered for ending.
        var hungWindows = windows.Where(w => w.IsHung && w.HungFor >= timing.HungBeforeEnding).ToList();
        if (hungWindows.Count > 0)
        {
            return new SolidWorksBlock(SolidWorksBlockAction.OfferToEndHung, hungWindows);
        }

        if (windows.Count > 0)
        {
            // Windows are left alone until at least one has been seen for BeforeAsking, 10 seconds
            // with Default.
            if (!windows.Any(Expired))
            {
                return SolidWorksBlock.Wait;
            }

            return windows.Any(w => w.IsHung)
                ? new SolidWorksBlock(SolidWorksBlockAction.AskToCloseHung, windows)
                : new SolidWorksBlock(SolidWorksBlockAction.AskToClose, windows);
        }

        // Without windows, only background instances and leftovers that are not ended
        // automatically remain; ending is offered only once every one of them has expired.
        return instances.All(Expired)
            ? new SolidWorksBlock(SolidWorksBlockAction.OfferToEnd, instances)
            : SolidWorksBlock.Wait;

        bool Expired(SolidWorksInstance instance) => instance.InState >= timing.For(instance.Role);
    }
}
