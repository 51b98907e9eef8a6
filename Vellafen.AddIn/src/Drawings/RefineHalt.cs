namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// A refine pass that could not be completed, and why.
    /// </summary>
    /// <param name="Kind">What the pass could not do.</param>
    /// <param name="Rounds">How long the pass went before it gave up, where giving up is what counted.</param>
    public sealed record RefineHalt(RefineHaltKind Kind, int Rounds = 0)
    {
        /// <summary>The line that tells the user why the pass stopped.</summary>
        public string Said => Kind switch
        {
            RefineHaltKind.TimedOut => "Stopped early: the model did not answer in time.",

            RefineHaltKind.ModelUnreachable =>
                "Stopped early: the model could not be reached.",

            RefineHaltKind.AnswerCutOff => "Stopped early: the model's answer was cut off.",

            RefineHaltKind.SheetStoppedChanging =>
                $"Stopped after {Rounds} rounds in a row changed nothing on the sheet.",

            RefineHaltKind.IssuesStoppedChanging =>
                $"Stopped after {Rounds} rounds in a row left the same problems on the sheet.",

            RefineHaltKind.LayoutGotWorse => "Stopped because the layout was getting worse.",

            RefineHaltKind.NoEditWorked =>
                $"Stopped after {Rounds} rounds in a row in which no edit worked.",

            RefineHaltKind.EditsRepeated =>
                "Stopped because the same edits were being tried again.",

            RefineHaltKind.NothingTried =>
                $"Stopped after {Rounds} rounds in a row in which no edit was tried.",

            _ => $"Stopped after {Rounds} rounds, the most one request gets.",
        };
    }
}
