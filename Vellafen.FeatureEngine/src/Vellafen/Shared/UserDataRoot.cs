namespace Vellafen.Shared;

/// <summary>The folder root user data is kept under.</summary>
public enum UserDataRoot
{
    Roaming,
    Local,
    Temp,
    Transient = Temp,
}
