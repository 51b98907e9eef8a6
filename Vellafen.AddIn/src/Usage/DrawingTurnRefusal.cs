namespace Vellafen.AddIn.Core.Usage
{
    /// <summary>Why <see cref="DrawingTurnGate"/> refuses a drawings turn, or <see cref="None"/> when it may run.</summary>
    public enum DrawingTurnRefusal
    {
        None,
        OverLimit,
        NotEntitled,
        AccountUnconfirmed,
    }
}
