/*
 * Mints chat ids as a fixed prefix plus a dashless GUID, and recognises any non-null id starting
 * with that prefix, compared ordinally.
 */
using System;

// ReSharper disable once CheckNamespace
#nullable enable
namespace Vellafen.AddIn.Core.Chat;

public static class LocalChat
{
    private const string IdPrefix = "local-";

    public static string Mint() => IdPrefix + Guid.NewGuid().ToString("N");

    public static bool Holds(string? chatId) => chatId is not null && chatId.StartsWith(IdPrefix, StringComparison.Ordinal);
}
