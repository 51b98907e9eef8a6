using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>A question the assistant asks between its tools, and so must have answered before the
/// turn runs on.</summary>
internal abstract record DrawingsTurnChoice
{
    /// <summary>
    /// The private constructor keeps every case nested here, so a switch over these records sees
    /// only the three kinds below.
    /// </summary>
    private DrawingsTurnChoice()
    {
    }

    /// <summary>The drawing the file step would have written over already exists.</summary>
    public sealed record ConfirmOverwrite(
        PendingDrawingConsent.Overwrite Resume,
        string Message) : DrawingsTurnChoice
    {
        /// <summary>
        /// Only the file name is shown, not the full path held in the resume state.
        /// </summary>
        public string DrawingFileName => Path.GetFileName(Resume.DrawingPath);
    }

    /// <summary>The step needs consent to save the assembly before it runs on.</summary>
    public sealed record ConfirmAssemblySave(PendingDrawingConsent.AssemblySave Resume) : DrawingsTurnChoice;

    /// <summary>The drawing standard to use is left to the user's pick.</summary>
    public sealed record PickStandard(
        PendingDrawingStandardAsk Resume,
        string Message) : DrawingsTurnChoice;
}
