namespace Vellafen.Shared;

/// <summary>What kind of user data an item is.</summary>
public enum UserDataScope
{
    Content,
    Cache,
    Credential,
}
