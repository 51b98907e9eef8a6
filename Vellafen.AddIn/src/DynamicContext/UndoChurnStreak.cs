namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Tracks consecutive *successful* native-model <c>undo_last_result</c> tool outcomes and whether the model has
/// already been warned during the current streak.
/// </summary>
internal sealed class UndoChurnStreak
{
    public int ConsecutiveUndoSuccesses { get; private set; }
    public bool ModelWarnedInThisStreak { get; private set; }

    public void RecordNativeToolSuccess(bool wasUndoTool)
    {
        // An undo success extends the streak without clearing the warning flag, so the model is
        // warned at most once per streak.
        if (wasUndoTool)
        {
            ConsecutiveUndoSuccesses++;
            return;
        }

        // Any other successful tool ends the streak and allows a new warning.
        ConsecutiveUndoSuccesses = 0;
        ModelWarnedInThisStreak = false;
    }

    public void RecordWarningDelivered() => ModelWarnedInThisStreak = true;
}
