namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Why a save is held back.</summary>
public enum SaveBlock
{
    StartUnknown,
    EarlierChanges,
    MayHoldEarlierChanges,
    Unreported,
}
