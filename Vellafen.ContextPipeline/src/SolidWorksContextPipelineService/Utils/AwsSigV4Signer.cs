/*
 * Produces an AWS Signature Version 4 Authorization header for an HttpRequestMessage. SignAsync
 * gathers the keys and body bytes and passes them to Sign with the current UTC time. Sign takes
 * everything as arguments, so the same inputs always give the same headers. It hashes the body,
 * writes the date, payload-hash and optional token headers, and builds the canonical request from
 * the method, path, query and signed headers. It then hashes that into the string to sign and
 * signs it with a key derived from the secret through the date, region and service.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utils;

/// <summary>
/// Signs an HTTP request with AWS Signature Version 4 using the default AWS credential chain
/// (environment, profile, instance role). The request must be complete (content attached).
/// </summary>
public static class AwsSigV4Signer
{
    public static async Task SignAsync(HttpRequestMessage request, string region, string service)
    {
        AWSCredentials credentials = await DefaultAWSCredentialsIdentityResolver.GetCredentialsAsync(null).ConfigureAwait(false);
        ImmutableCredentials keys = await credentials.GetCredentialsAsync().ConfigureAwait(false);
        // The whole body is read into memory to hash it; a request without content is signed over
        // the hash of zero bytes.
        byte[] body = request.Content == null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        // The session token is passed only when the credentials use one.
        Sign(request, body, region, service, keys.AccessKey, keys.SecretKey, keys.UseToken ? keys.Token : null, DateTime.UtcNow);
    }

    internal static void Sign(HttpRequestMessage request, byte[] body, string region, string service,
        string accessKey, string secretKey, string? sessionToken, DateTime utcNow)
    {
        Uri uri = request.RequestUri!;
        // amzDate is UTC in the yyyyMMddTHHmmssZ form, and dateStamp is its first eight
        // characters, which go into the scope.
        string amzDate = utcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string dateStamp = utcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string payloadHash = Hex(SHA256.HashData(body));

        // Removed first so signing the same request again replaces these headers instead of adding
        // second values.
        request.Headers.Remove("x-amz-date");
        request.Headers.Remove("x-amz-content-sha256");
        request.Headers.Remove("x-amz-security-token");
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        if (!string.IsNullOrEmpty(sessionToken))
        {
            request.Headers.TryAddWithoutValidation("x-amz-security-token", sessionToken);
        }

        // Ordinal sorting of lower-case names gives the header order the canonical form needs. The
        // host value carries the port only when it is not the scheme's default, so port 8443 is
        // signed as the host followed by :8443.
        SortedDictionary<string, string> headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture),
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = amzDate,
        };
        if (!string.IsNullOrEmpty(sessionToken))
        {
            headers["x-amz-security-token"] = sessionToken!;
        }
        if (request.Content?.Headers.ContentType != null)
        {
            headers["content-type"] = request.Content.Headers.ContentType.ToString();
        }

        string signedHeaders = string.Join(";", headers.Keys);
        // Every header line ends in a newline, so after the join a blank line separates the
        // headers from the signed-header list, as the canonical form requires.
        string canonicalHeaders = string.Concat(headers.Select(h => h.Key + ":" + h.Value.Trim() + "\n"));
        string canonicalRequest = string.Join("\n",
            request.Method.Method.ToUpperInvariant(),
            CanonicalPath(uri),
            CanonicalQuery(uri),
            canonicalHeaders,
            signedHeaders,
            payloadHash);

        string scope = dateStamp + "/" + region + "/" + service + "/aws4_request";
        string stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));

        // The signing key is an HMAC chain over the date, region, service and the fixed
        // terminator, so it differs per day, region and service.
        byte[] key = Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
        key = Hmac(key, region);
        key = Hmac(key, service);
        key = Hmac(key, "aws4_request");
        string signature = Hex(Hmac(key, stringToSign));

        request.Headers.TryAddWithoutValidation("Authorization",
            "AWS4-HMAC-SHA256 Credential=" + accessKey + "/" + scope + ", SignedHeaders=" + signedHeaders + ", Signature=" + signature);
    }

    private static string CanonicalPath(Uri uri)
    {
        string path = uri.AbsolutePath;
        if (string.IsNullOrEmpty(path))
        {
            return "/";
        }
        // Each segment is decoded and re-encoded, so an already escaped %20 is not escaped twice.
        // The empty segment before the leading slash keeps the slashes, so /a%20b/c stays
        // /a%20b/c.
        return string.Join("/", path.Split('/').Select(segment => Uri.EscapeDataString(Uri.UnescapeDataString(segment))));
    }

    private static string CanonicalQuery(Uri uri)
    {
        string query = uri.Query.TrimStart('?');
        if (query.Length == 0)
        {
            return string.Empty;
        }
        // Empty pairs from doubled ampersands are skipped, and a name with no equals sign gets an
        // empty value.
        IEnumerable<(string Key, string Value)> pairs = query.Split('&').Where(p => p.Length > 0).Select(p =>
        {
            int eq = p.IndexOf('=');
            string k = eq < 0 ? p : p.Substring(0, eq);
            string v = eq < 0 ? string.Empty : p.Substring(eq + 1);
            return (Uri.EscapeDataString(Uri.UnescapeDataString(k)), Uri.EscapeDataString(Uri.UnescapeDataString(v)));
        });
        // Pairs are sorted by name, then by value, ordinally, so b=2&a=1&a=0 becomes a=0&a=1&b=2.
        return string.Join("&", pairs.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
    }

    private static byte[] Hmac(byte[] key, string data)
    {
        using HMACSHA256 hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// Lower-case hex, as the signature format uses.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
