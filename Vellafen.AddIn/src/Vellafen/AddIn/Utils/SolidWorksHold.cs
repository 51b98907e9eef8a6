namespace Vellafen.AddIn.Utils;

/// <summary>How SolidWorks is holding up a call made to it.</summary>
public enum SolidWorksHold
{
    StillResponding,
    StillWorking,
    Busy = StillWorking,
    StoppedAnswering,
    NoContact,
}
