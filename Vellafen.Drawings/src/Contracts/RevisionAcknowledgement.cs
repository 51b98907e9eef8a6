namespace Vellafen.Drawings.Contracts;

/// <summary>What a drawing got for a revision item it was asked about.</summary>
public static class RevisionAcknowledgement
{
    /// <summary>The drawing took no action on the item: it stands for a person to look at.</summary>
    public const string ActionTakenNothing = "nothing";
}
