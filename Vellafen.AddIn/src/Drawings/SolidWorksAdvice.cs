using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a designer is told when SolidWorks stops answering: one kind per cause, worded by what this
/// server knows.
/// </summary>
internal static class SolidWorksAdvice
{
    /// <summary>
    /// What one hold is told: the kind for the hold, with the advice the connection's health gives for it.
    /// </summary>
    public static LocalizedText For(SolidWorksHold hold) => new(
        CodeOf(hold),
        DynamicContext.SolidWorksComHealth.AdviceFor(hold));

    /// <summary>
    /// Any SolidWorks stop met in the pipeline, by the kind the stop carries: an unanswered hold by its
    /// hold, a graphics-object quota stop as its own kind, anything else as a failed request.
    /// </summary>
    public static LocalizedText Stopped(SolidWorksStopException stopped) => stopped switch
    {
        SolidWorksUnansweredException unanswered => Answering(unanswered),
        SolidWorksOutOfGraphicsObjectsException starved => OutOfGraphics(starved),
        _ => new LocalizedText("drawings.requestFailed", stopped.Message, LocalizedPayload.Detail(stopped.Message)),
    };

    /// <summary>
    /// The same SolidWorks stop, by the batch kind: an unanswered hold gets the advice for its hold.
    /// </summary>
    public static LocalizedText ForBatch(SolidWorksStopException stopped) => stopped switch
    {
        SolidWorksUnansweredException unanswered => For(unanswered.Hold),
        _ => Stopped(stopped),
    };

    private static LocalizedText Answering(SolidWorksUnansweredException unanswered)
    {
        // A default hold carries no cause to word by, so it falls back to the failed-request kind
        // with the message as detail.
        if (unanswered.Hold != default(SolidWorksHold))
            return new LocalizedText(CodeOf(unanswered.Hold), unanswered.Message, LocalizedPayload.Detail(unanswered.Unfinished));

        return new LocalizedText("drawings.requestFailed", unanswered.Message, LocalizedPayload.Detail(unanswered.Message));
    }

    private static LocalizedText OutOfGraphics(SolidWorksOutOfGraphicsObjectsException starved)
    {
        // The quota numbers go into the payload so the message can state how many objects were in
        // use against the limit.
        var detail = LocalizedPayload.Detail(starved.Unfinished);

        detail["count"] = starved.Use.InUse;
        detail["max"] = starved.Use.Quota;
        detail["kind"] = starved.Use.Label;

        return new LocalizedText("drawings.solidWorksOutOfGraphicsObjects", starved.Message, detail);
    }

    /// <summary>
    /// One kind per cause: StillWorking, StillResponding, and any other hold as stopped answering.
    /// </summary>
    private static string CodeOf(SolidWorksHold hold) => hold switch
    {
        SolidWorksHold.StillResponding => "drawings.solidWorksStillResponding",
        SolidWorksHold.StillWorking => "drawings.solidWorksStillWorking",
        _ => "drawings.batchSolidWorksStoppedAnswering",
    };
}
