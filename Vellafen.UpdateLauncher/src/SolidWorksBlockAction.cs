namespace Vellafen.UpdateLauncher;

/// <summary>What to do about the SolidWorks instances still alive.</summary>
internal enum SolidWorksBlockAction
{
    /// <summary>Nothing of ours is left.</summary>
    Proceed,
    /// <summary>Keep waiting.</summary>
    Wait,
    /// <summary>End the windowless processes that are ours.</summary>
    EndLeftovers,
    /// <summary>Ask the user to close the windows.</summary>
    AskToClose,
    /// <summary>Ask the user to close a hung window.</summary>
    AskToCloseHung,
    /// <summary>Offer the user to end a hung window.</summary>
    OfferToEndHung,
    /// <summary>Offer the user to end the remaining processes.</summary>
    OfferToEnd,
}
