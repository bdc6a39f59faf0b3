/*
 * Converts a set of key/value parameters to and from a shareable custom-scheme URI, and writes
 * such values into a "key : value" text file. BuildLink trims the keys and values, drops blank
 * keys and sorts by key case-insensitively. It then serializes a versioned JSON payload and puts
 * it, base64url-encoded, into the data query parameter. TryParseLink reverses this, checking
 * scheme, host, size, encoding, version and content, and returns a French message on the first
 * failure. ApplyUpdatesToParamsFile rewrites matching lines in place, keeping trailing # comments,
 * and appends keys it did not find, using TryParseParamLine as the line grammar.
 */
using System.Text.Json;

namespace SpotifyJukeboxAgent.Profiles;

public static class ParamsShareLinkCodec
{
    private const string ShareScheme = "pelrelor";
    private const string ShareHost = "params";
    private const int SharePayloadVersion = 1;
    /// <summary>
    /// Limits the data parameter before decoding; 120,000 base64 characters decode to at most
    /// 90,000 bytes.
    /// </summary>
    private const int MaxEncodedPayloadChars = 120_000;

    public static string BuildLink(IReadOnlyDictionary<string, string> values)
    {
        // Keys that differ only in case or surrounding spaces collapse into one entry. The indexer
        // keeps the casing of the first key it saw and the value of the last.
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rawKey, rawValue) in values)
        {
            var key = rawKey.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            normalized[key] = rawValue.Trim();
        }

        var ordered = normalized
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var payload = new SharePayload
        {
            Version = SharePayloadVersion,
            Params = ordered
        };

        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        var encoded = EncodeBase64Url(json);
        // The v parameter is informational only: TryParseLink checks the Version field inside the
        // decoded payload, not this query value.
        return $"{ShareScheme}://{ShareHost}?v={SharePayloadVersion}&data={encoded}";
    }

    public static bool TryParseLink(
        string link,
        out Dictionary<string, string> values,
        out string error)
    {
        values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(link))
        {
            error = "Lien vide.";
            return false;
        }

        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri is null)
        {
            error = "Lien invalide.";
            return false;
        }

        if (!string.Equals(uri.Scheme, ShareScheme, StringComparison.OrdinalIgnoreCase))
        {
            error = $"Schema non supporte: {uri.Scheme}";
            return false;
        }

        if (!string.Equals(uri.Host, ShareHost, StringComparison.OrdinalIgnoreCase))
        {
            error = "Type de lien non supporte.";
            return false;
        }

        // ParseQuery unescapes percent-encoding, and this leaves the '-' and '_' characters of
        // base64url text unchanged.
        var query = ParseQuery(uri.Query);
        if (!query.TryGetValue("data", out var encoded) || string.IsNullOrWhiteSpace(encoded))
        {
            error = "Lien incomplet (payload manquant).";
            return false;
        }

        // Size is checked before any decoding work, so an oversized link is rejected cheaply.
        if (encoded.Length > MaxEncodedPayloadChars)
        {
            error = "Payload trop grand.";
            return false;
        }

        byte[] payloadBytes;
        try
        {
            payloadBytes = DecodeBase64Url(encoded);
        }
        catch (Exception ex)
        {
            error = $"Payload non decodable: {ex.Message}";
            return false;
        }

        SharePayload? payload;
        try
        {
            // Default options match property names case-sensitively, which fits what BuildLink
            // writes. If Version is missing it stays 0 and is rejected below.
            payload = JsonSerializer.Deserialize<SharePayload>(payloadBytes);
        }
        catch (Exception ex)
        {
            error = $"Payload JSON invalide: {ex.Message}";
            return false;
        }

        if (payload is null)
        {
            error = "Payload vide.";
            return false;
        }

        if (payload.Version != SharePayloadVersion)
        {
            error = $"Version de profil non supportee: {payload.Version}";
            return false;
        }

        if (payload.Params is null || payload.Params.Count == 0)
        {
            error = "Profil sans parametres.";
            return false;
        }

        // Keys are re-trimmed and blank ones dropped because the payload may come from any link,
        // not only from BuildLink. A JSON null value becomes an empty string.
        foreach (var (rawKey, rawValue) in payload.Params)
        {
            var key = rawKey.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            values[key] = (rawValue ?? string.Empty).Trim();
        }

        if (values.Count == 0)
        {
            error = "Profil sans cles valides.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns updates.Count, not the number of lines changed. Entries that were skipped, such as
    /// blank keys, still count, and an empty update set returns 0 without touching the file.
    /// </summary>
    public static int ApplyUpdatesToParamsFile(
        string paramsFilePath,
        IReadOnlyDictionary<string, string> updates)
    {
        if (string.IsNullOrWhiteSpace(paramsFilePath))
        {
            throw new ArgumentException("Chemin params invalide.", nameof(paramsFilePath));
        }

        if (updates.Count == 0)
        {
            return 0;
        }

        var directory = Path.GetDirectoryName(paramsFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A missing file is treated as empty, so every update is appended as a new line.
        var lines = File.Exists(paramsFilePath) ? File.ReadAllLines(paramsFilePath) : Array.Empty<string>();
        var touchedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < lines.Length; i++)
        {
            if (!TryParseParamLine(lines[i], out var key, out _, out var separatorIndex))
            {
                continue;
            }

            // The trimmed key from the file is looked up with the caller's dictionary comparer, so
            // whether "Volume" matches "volume" depends on how the updates dictionary was built.
            if (!updates.TryGetValue(key, out var newValue) || newValue is null)
            {
                continue;
            }

            // The search for '#' starts after the colon, so only the value part can hold a
            // trailing comment. For example, "volume: 50 # loud" with new value "70" becomes
            // "volume: 70 # loud".
            var commentIndex = lines[i].IndexOf('#', separatorIndex + 1);
            var prefix = lines[i][..(separatorIndex + 1)].TrimEnd();
            var suffix = commentIndex >= 0
                ? " " + lines[i][commentIndex..].TrimStart()
                : string.Empty;
            lines[i] = prefix + " " + newValue.Trim() + suffix;
            // Every line carrying the key is rewritten, including any duplicates.
            touchedKeys.Add(key);
        }

        var editable = new List<string>(lines);
        foreach (var (rawKey, rawValue) in updates)
        {
            // Keys already rewritten in place are not appended again.
            if (touchedKeys.Contains(rawKey))
            {
                continue;
            }

            var key = rawKey.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var value = rawValue.Trim();
            editable.Add($"{key} : {value}");
        }

        // The whole file is rewritten from the edited line list.
        File.WriteAllLines(paramsFilePath, editable);
        return updates.Count;
    }

    /// <summary>
    /// Parses one "key : value" line. Blank lines, lines whose first non-space character is '#',
    /// and lines without a key before the first colon are rejected. For "  port : 8080 # relay",
    /// the key is "port", the value is "8080" and separatorIndex is 7.
    /// </summary>
    internal static bool TryParseParamLine(
        string line,
        out string key,
        out string value,
        out int separatorIndex)
    {
        key = string.Empty;
        value = string.Empty;
        separatorIndex = -1;

        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var trimmedStart = line.TrimStart();
        if (trimmedStart.StartsWith('#'))
        {
            return false;
        }

        separatorIndex = line.IndexOf(':');
        // A value of 0 means the key is empty, and -1 means there is no colon at all.
        if (separatorIndex <= 0)
        {
            return false;
        }

        key = line[..separatorIndex].Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        var remainder = line[(separatorIndex + 1)..];
        var commentIndex = remainder.IndexOf('#');
        if (commentIndex >= 0)
        {
            remainder = remainder[..commentIndex];
        }

        value = remainder.Trim();
        return true;
    }

    /// <summary>
    /// Turns "?v=1&amp;data=abc" into {v: "1", data: "abc"}. A bare name maps to an empty string, a
    /// later duplicate overwrites an earlier one, and values are unescaped but not trimmed.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return result;
        }

        var normalized = query.StartsWith('?') ? query[1..] : query;
        var parts = normalized.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var separator = part.IndexOf('=');
            if (separator < 0)
            {
                var keyOnly = Uri.UnescapeDataString(part).Trim();
                if (!string.IsNullOrWhiteSpace(keyOnly))
                {
                    result[keyOnly] = string.Empty;
                }

                continue;
            }

            var key = Uri.UnescapeDataString(part[..separator]).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var value = Uri.UnescapeDataString(part[(separator + 1)..]);
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Drops the '=' padding and swaps '+' and '/' for '-' and '_', so the text can sit in a query
    /// string without escaping.
    /// </summary>
    private static string EncodeBase64Url(byte[] data)
    {
        var text = Convert.ToBase64String(data);
        return text
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] DecodeBase64Url(string text)
    {
        var normalized = text
            .Replace('-', '+')
            .Replace('_', '/');
        // A remainder of 2 adds "==" and a remainder of 3 adds "=". A remainder of 1 is never
        // valid base64, and FromBase64String then throws, which TryParseLink reports as
        // undecodable.
        var padding = normalized.Length % 4;
        if (padding > 0 && padding < 4)
        {
            normalized = normalized.PadRight(normalized.Length + (4 - padding), '=');
        }

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// With default naming, this serializes as {"Version":1,"Params":{...}}.
    /// </summary>
    private sealed class SharePayload
    {
        public int Version { get; set; }
        public Dictionary<string, string>? Params { get; set; }
    }
}
