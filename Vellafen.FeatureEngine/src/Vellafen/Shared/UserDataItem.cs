namespace Vellafen.Shared;

/// <summary>One file or folder the add-in keeps for a user</summary>
/// <remarks>
/// <paramref name="Name"/> is the last path component under the folder that
/// <paramref name="Root"/> names; <paramref name="IsDirectory"/> tells a folder from a file.
/// </remarks>
public sealed record UserDataItem(string Name, UserDataRoot Root, UserDataScope Scope, bool IsDirectory);
