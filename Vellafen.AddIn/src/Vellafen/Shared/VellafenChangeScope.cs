namespace Vellafen.Shared;

/// <summary>How deep a change to the model goes.</summary>
public enum VellafenChangeScope
{
    Incremental,
    Structural,
}
