namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Whether a turn may change the model.</summary>
public enum MutationAuthorization
{
    Denied,
    Authorized,
}
