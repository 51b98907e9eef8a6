using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A key for a set of referenced entities that does not depend on the scope or order they were read in:
/// the owner component's persistent reference plus the members' persistent references (and digests, when
/// given), each list sorted ordinally, hashed together. Two reads of the same mate give the same key.
/// </summary>
internal static class EntitySignatureCanonicalizer
{
    internal sealed record ComparableKeyInput(
        string OwnerComponentPersistentRef,
        IReadOnlyList<string> MemberPersistentRefs,
        IReadOnlyList<string>? MemberDigests);

    internal static string ComparableKey(ComparableKeyInput input)
    {
        var text = new StringBuilder();
        Append(text, input.OwnerComponentPersistentRef ?? "");
        foreach (var member in (input.MemberPersistentRefs ?? Array.Empty<string>()).OrderBy(m => m, StringComparer.Ordinal))
            Append(text, member);
        text.Append('#');
        foreach (var digest in (input.MemberDigests ?? Array.Empty<string>()).OrderBy(d => d, StringComparer.Ordinal))
            Append(text, digest);

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }

    // Each part carries its length, so no two different lists join into the same text.
    private static void Append(StringBuilder text, string part) => text.Append(part.Length).Append(':').Append(part).Append('|');
}
