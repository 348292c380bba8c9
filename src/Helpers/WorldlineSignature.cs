/*
 * Builds the canonical request string for the v1HMAC scheme, signs it with HMAC-SHA256 and formats
 * the Authorization header, and also checks webhook signatures. BuildAuthorization feeds
 * BuildDataToSign, which uses UriPath and NormalizeHeaderValue, into Sign. IsWebhookSignatureValid
 * reuses the byte overload of Sign on the raw body. While signing, a null content type, date,
 * header value, secret or data is treated as empty, while a blank HTTP method or a null uri
 * throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Helpers;

/// <summary>
/// Computes and verifies Worldline's v1HMAC request signatures:
/// HMAC-SHA256(apiSecret, httpMethod LF contentType LF requestDate LF x-gcs-* headers LF uriPath-of-url LF),
/// base64-encoded, sent as Authorization: GCS v1HMAC:&lt;apiKey&gt;:&lt;signature&gt;.
/// </summary>
public static class WorldlineSignature
{
    public const string AuthorizationType = "v1HMAC";

    /// <summary>
    /// Matches CRLF as a single break, then a lone LF or CR, so "a\r\nb" becomes "a b" with a
    /// single space.
    /// </summary>
    private static readonly Regex LineBreaks = new(@"\r?\n|\r", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static string NormalizeHeaderValue(string value)
    {
        // Null header values sign as empty; trimming after the replace also removes breaks at
        // either end.
        return LineBreaks.Replace(value ?? "", " ").Trim();
    }

    /// <summary>
    /// The url path followed by the unescaped query string.
    /// </summary>
    private static string UriPath(Uri uri)
    {
        // LocalPath is already unescaped, and the query, including its leading "?", is unescaped
        // too, so "/v2/m/payments?a=b%20c" is signed as "/v2/m/payments?a=b c".
        var path = new StringBuilder(uri.LocalPath);
        if (!string.IsNullOrEmpty(uri.Query))
        {
            path.Append(Uri.UnescapeDataString(uri.Query));
        }

        return path.ToString();
    }

    /// <summary>
    /// The string that gets signed. Only <c>x-gcs-*</c> headers participate; they are lower-cased,
    /// sorted, and re-emitted with header-value line breaks collapsed to spaces.
    /// </summary>
    public static string BuildDataToSign(string httpMethod, string contentType, string date, IEnumerable<KeyValuePair<string, string>> headers, Uri uri)
    {
        if (string.IsNullOrWhiteSpace(httpMethod))
        {
            throw new ArgumentException("HTTP method is required.", nameof(httpMethod));
        }

        if (uri == null)
        {
            throw new ArgumentNullException(nameof(uri));
        }

        // Keys are lower-cased before the ordinal sort, so "X-GCS-ServerMetaInfo" and
        // "x-gcs-ClientMetaInfo" sign as "x-gcs-clientmetainfo" first, then
        // "x-gcs-servermetainfo"; duplicate keys both stay, in input order, because OrderBy is
        // stable.
        var gcsHeaders = (headers ?? Enumerable.Empty<KeyValuePair<string, string>>())
            .Where(header => !string.IsNullOrEmpty(header.Key) && header.Key.StartsWith("x-gcs-", StringComparison.OrdinalIgnoreCase))
            .Select(header => new KeyValuePair<string, string>(header.Key.ToLowerInvariant(), NormalizeHeaderValue(header.Value)))
            .OrderBy(header => header.Key, StringComparer.Ordinal)
            .ToList();

        var dataToSign = new StringBuilder();
        // Every field ends with LF, including the last one, and a null content type or date still
        // leaves its empty line in place.
        dataToSign.Append(httpMethod.ToUpperInvariant()).Append('\n');
        dataToSign.Append(contentType ?? "").Append('\n');
        dataToSign.Append(date ?? "").Append('\n');
        foreach (var header in gcsHeaders)
        {
            dataToSign.Append(header.Key).Append(':').Append(header.Value).Append('\n');
        }

        dataToSign.Append(UriPath(uri)).Append('\n');
        return dataToSign.ToString();
    }

    public static string Sign(byte[] data, string secret)
    {
        // A null secret keys the HMAC with zero bytes instead of throwing.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""));
        return Convert.ToBase64String(hmac.ComputeHash(data ?? Array.Empty<byte>()));
    }

    public static string Sign(string data, string secret)
    {
        return Sign(Encoding.UTF8.GetBytes(data ?? ""), secret);
    }

    public static string BuildAuthorization(string apiKey, string apiSecret, string httpMethod, string contentType, string date, IEnumerable<KeyValuePair<string, string>> headers, Uri uri)
    {
        var signature = Sign(BuildDataToSign(httpMethod, contentType, date, headers, uri), apiSecret);
        // The result looks like "GCS v1HMAC:key:base64signature"; the API key is trimmed here, but
        // the secret passed to Sign is not.
        return $"GCS {AuthorizationType}:{(apiKey ?? "").Trim()}:{signature}";
    }

    /// <summary>
    /// Checks an <c>X-GCS-Signature</c> header value: base64(HMAC-SHA256(webhookSecret, body)).
    /// </summary>
    public static bool IsWebhookSignatureValid(byte[] body, string signature, string webhookSecret)
    {
        // A blank header or secret returns false instead of comparing against a signature made
        // with an empty key.
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(webhookSecret))
        {
            return false;
        }

        // The check compares the base64 text as UTF-8 bytes. FixedTimeEquals returns false when
        // the lengths differ, and otherwise takes the same time wherever the bytes differ.
        var expected = Encoding.UTF8.GetBytes(Sign(body, webhookSecret.Trim()));
        var provided = Encoding.UTF8.GetBytes(signature.Trim());
        return CryptographicOperations.FixedTimeEquals(expected, provided);
    }
}
