/*
 * Asks a relay over WebSocket whether an update exists by sending a SHA-256 hash of the running
 * executable. CheckAsync works out the endpoint, hashes the executable, connects and sends one
 * client_update_info request. It then reads up to ten replies until ParseUpdateResponse recognises
 * one. Exceptions are not passed to the caller: each failure returns an UpdateCheckResult with
 * Success false and a French message, and includes the local hash once it is known.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SpotifyJukeboxAgent.Configuration;

namespace SpotifyJukeboxAgent.Updates;

public sealed class RelayUpdateChecker
{
    private readonly UpdateSettings _settings;
    private readonly string _relayHost;

    public RelayUpdateChecker(UpdateSettings settings, string relayHost)
    {
        // Null settings fall back to defaults and a null host to an empty string, so the later
        // code does not need null checks on these fields.
        _settings = settings ?? new UpdateSettings();
        _relayHost = relayHost?.Trim() ?? string.Empty;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.Enabled)
            return new UpdateCheckResult(false, false, "La verification de mise a jour est desactivee.", null, null);

        var wsUri = ResolveRelayUri();
        if (wsUri == null)
            return new UpdateCheckResult(false, false, "Configuration relais invalide pour verifier les MAJ.", null, null);

        if (!TryComputeCurrentExeHash(out var currentExeHash, out var hashError))
            return new UpdateCheckResult(false, false, hashError, null, null);

        try
        {
            // The timeout is clamped to 2,000–60,000 ms, so 500 becomes 2,000 and 120,000 becomes
            // 60,000. Linking it with the caller's token lets whichever fires first cancel the
            // connect, the send and the receives.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Clamp(_settings.TimeoutMs, 2000, 60000)));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(wsUri, linkedCts.Token);

            var request = JsonSerializer.Serialize(new { action = "client_update_info", current_exe_hash = currentExeHash });
            var reqBytes = System.Text.Encoding.UTF8.GetBytes(request);
            await ws.SendAsync(reqBytes, WebSocketMessageType.Text, true, linkedCts.Token);

            // Each read counts toward the ten, including blank or null ones such as those after a
            // close. A malformed JSON reply throws and ends in the catch below.
            for (var i = 0; i < 10; i++)
            {
                var msg = await ReceiveTextMessageAsync(ws, linkedCts.Token);
                if (string.IsNullOrWhiteSpace(msg))
                    continue;

                var parsed = ParseUpdateResponse(msg, currentExeHash);
                if (parsed != null)
                    return parsed;
            }

            return new UpdateCheckResult(false, false, "Le relais n'a pas renvoye de reponse update exploitable.", currentExeHash, null);
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(false, false, $"Verification MAJ via relais impossible: {ex.Message}", currentExeHash, null);
        }
    }

    private Uri? ResolveRelayUri()
    {
        if (!string.IsNullOrWhiteSpace(_settings.RelayUpdateWsUrl)
            && Uri.TryCreate(_settings.RelayUpdateWsUrl.Trim(), UriKind.Absolute, out var absolute)
            && (absolute.Scheme == "ws" || absolute.Scheme == "wss"))
        {
            return absolute;
        }

        if (string.IsNullOrWhiteSpace(_relayHost))
            return null;

        var updatePort = _settings.RelayUpdateWsPort <= 0 ? 8082 : _settings.RelayUpdateWsPort;

        if (_relayHost.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
            || _relayHost.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(_relayHost, UriKind.Absolute, out var parsed)
                && (parsed.Scheme == "ws" || parsed.Scheme == "wss"))
            {
                return parsed;
            }

            return null;
        }

        if (!Uri.TryCreate($"ws://{_relayHost}", UriKind.Absolute, out var parsedHost))
            return null;

        var finalPort = parsedHost.IsDefaultPort ? updatePort : parsedHost.Port;
        var builder = new UriBuilder(Uri.UriSchemeWs, parsedHost.Host, finalPort);
        return builder.Uri;
    }

    private static bool TryComputeCurrentExeHash(out string hashHex, out string error)
    {
        hashHex = string.Empty;
        error = string.Empty;

        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
            processPath = Process.GetCurrentProcess().MainModule?.FileName;

        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            error = "Impossible de trouver l'executable courant pour calculer le hash.";
            return false;
        }

        try
        {
            using var stream = File.OpenRead(processPath);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(stream);
            // The digest becomes 64 lowercase hex characters, which is the form sent as
            // current_exe_hash.
            hashHex = Convert.ToHexString(hash).ToLowerInvariant();
            return true;
        }
        catch (Exception ex)
        {
            error = $"Impossible de calculer le hash de l'executable: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns null when the socket is not open or a close frame arrives. Otherwise it appends
    /// 4,096-byte reads until EndOfMessage and decodes the whole message as UTF-8.
    /// </summary>
    private static async Task<string?> ReceiveTextMessageAsync(ClientWebSocket ws, CancellationToken cancellationToken)
    {
        if (ws.State != WebSocketState.Open)
            return null;

        var buffer = new byte[4096];
        using var ms = new MemoryStream();

        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;

            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Returns null for any reply that is neither a client_update_info answer nor an unknown-action
    /// error, and CheckAsync then keeps reading.
    /// </summary>
    private static UpdateCheckResult? ParseUpdateResponse(string json, string currentExeHash)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var action = root.TryGetProperty("action", out var actionEl) ? (actionEl.GetString() ?? string.Empty) : string.Empty;
        var status = root.TryGetProperty("status", out var statusEl) ? (statusEl.GetString() ?? string.Empty) : string.Empty;

        if (string.Equals(action, "client_update_info", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(status, "error", StringComparison.OrdinalIgnoreCase))
            {
                var msg = root.TryGetProperty("message", out var messageEl) ? (messageEl.GetString() ?? "Erreur update cote relais.") : "Erreur update cote relais.";
                return new UpdateCheckResult(false, false, msg, currentExeHash, null);
            }

            // Only a JSON boolean true counts as available; a missing field, a string or a number
            // all give false.
            var available = root.TryGetProperty("update_available", out var availableEl)
                && (availableEl.ValueKind == JsonValueKind.True || availableEl.ValueKind == JsonValueKind.False)
                && availableEl.GetBoolean();

            var relayHash = root.TryGetProperty("relay_exe_hash", out var relayHashEl)
                ? relayHashEl.GetString()
                : null;

            var message = root.TryGetProperty("message", out var msgEl)
                ? msgEl.GetString()
                : available
                    ? "Une mise a jour est disponible (hash different)."
                    : "ZentaTro est deja a jour (hash identique).";

            return new UpdateCheckResult(true, available, message!, currentExeHash, relayHash);
        }

        // An error that mentions "unknown action" means the relay does not handle this request at
        // all, so it is reported as a failure instead of being skipped.
        if (string.Equals(status, "error", StringComparison.OrdinalIgnoreCase)
            && root.TryGetProperty("message", out var rawMessage)
            && (rawMessage.GetString() ?? string.Empty).Contains("unknown action", StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateCheckResult(false, false, "Le pelrelor_relay distant ne supporte pas encore l'action client_update_info.", currentExeHash, null);
        }

        return null;
    }
}

/// <summary>
/// Success is true only when the relay answered the update query, and IsUpdateAvailable can be true
/// only in that case.
/// </summary>
public sealed record UpdateCheckResult(bool Success, bool IsUpdateAvailable, string Message, string? CurrentExeHash, string? RelayExeHash);
