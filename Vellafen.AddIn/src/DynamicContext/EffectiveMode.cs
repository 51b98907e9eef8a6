namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The mode a turn runs in.</summary>
public enum EffectiveMode
{
    Ask,
    Agent,
    Drawings,
}
