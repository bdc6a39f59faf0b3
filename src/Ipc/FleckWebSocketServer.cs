/*
 * Runs a local WebSocket endpoint where clients send JSON commands that are dispatched to the
 * jukebox orchestrator, each answered with a status/message JSON reply. It also pushes track
 * metadata, unprompted, to every connected client whenever the orchestrator raises
 * MetadataAvailable. The constructor subscribes to that event and Dispose unsubscribes before
 * stopping, while Start must be called before any client can connect. Open connections are tracked
 * in a concurrent set that is filled on open and emptied on close, on a failed push or on Stop.
 * The start command always streams to the relay constants taken from UdpStreamer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fleck;
using SpotifyJukeboxAgent.Configuration;
using SpotifyJukeboxAgent.Core;
using SpotifyJukeboxAgent.Media;
using SpotifyJukeboxAgent.Network;

namespace SpotifyJukeboxAgent.Ipc;

/// <summary>
/// One inbound command, deserialized case-insensitively. Only Action is required, and each action
/// reads just the fields it needs.
/// </summary>
public sealed class CommandPayload
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("target_ip")]
    public string? TargetIp { get; set; }

    [JsonPropertyName("target_port")]
    public int TargetPort { get; set; }

    /// <summary>
    /// For start, player_uuid is preferred and uuid is read only when player_uuid is null or
    /// whitespace.
    /// </summary>
    [JsonPropertyName("player_uuid")]
    public string? PlayerUuid { get; set; }

    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    /// <summary>
    /// Read by IsStereoRequested, which checks stream_format first and then the caps list.
    /// </summary>
    [JsonPropertyName("stream_format")]
    public string? StreamFormat { get; set; }

    [JsonPropertyName("caps")]
    public List<string>? Caps { get; set; }

    /// <summary>
    /// Kept as a raw JsonElement so update_settings can later deserialize it into a
    /// RuntimeAudioSettingsPatch.
    /// </summary>
    [JsonPropertyName("params")]
    public JsonElement? Params { get; set; }
}

/// <summary>
/// Sent back for every command handled by HandleMessage, with Status set to "ok" or "error".
/// </summary>
public sealed class CommandResponse
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "ok";

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>
/// Carries action "metadata", which CommandResponse lacks, so a pushed track update can be told
/// apart from a command reply.
/// </summary>
public sealed class MetadataPayload
{
    [JsonPropertyName("action")]
    public string Action { get; set; } = "metadata";

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("artist")]
    public string Artist { get; set; } = string.Empty;

    [JsonPropertyName("playback_state")]
    public string? PlaybackState { get; set; }
}

public sealed class FleckWebSocketServer : IDisposable
{
    private const string RelayTargetHost = UdpStreamer.DefaultRelayHost;
    private const int RelayTargetPort = UdpStreamer.DefaultRelayPort;
    /// <summary>
    /// Used only when deserializing. Outbound JSON uses default options, and its property names
    /// come from the JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _listenUri;
    private readonly IJukeboxOrchestrator _orchestrator;
    /// <summary>
    /// The byte values are ignored, so the keys act as a thread-safe set of open connections.
    /// </summary>
    private readonly ConcurrentDictionary<IWebSocketConnection, byte> _clients = new();
    private WebSocketServer? _server;

    public int ConnectedClientCount => _clients.Count;

    public bool HasConnectedClients => !_clients.IsEmpty;

    public FleckWebSocketServer(
        IJukeboxOrchestrator orchestrator,
        string listenUri = "ws://127.0.0.1:8080")
    {
        _orchestrator = orchestrator;
        _listenUri = listenUri;
        // Subscribing here means metadata events arrive even before Start, but OnMetadataAvailable
        // returns early while no client is connected.
        _orchestrator.MetadataAvailable += OnMetadataAvailable;
    }

    public void Start()
    {
        // A second Start is a no-op. Stop sets _server back to null, so the server can be started
        // again afterwards.
        if (_server is not null)
            return;

        // FleckLog.Level is static, so this setting applies to all Fleck logging in the process.
        FleckLog.Level = LogLevel.Warn;
        _server = new WebSocketServer(_listenUri);
        _server.Start(socket =>
        {
            socket.OnOpen = () =>
            {
                // TryAdd ignores a duplicate, so the set holds each connection at most once.
                _clients.TryAdd(socket, 0);
                Console.WriteLine("[IPC] client connected from " + socket.ConnectionInfo.ClientIpAddress);
            };

            socket.OnClose = () =>
            {
                _clients.TryRemove(socket, out _);
                Console.WriteLine("[IPC] client disconnected");
            };

            socket.OnMessage = message => HandleMessage(socket, message);
        });

        Console.WriteLine("[IPC] WebSocket server listening on " + _listenUri);
    }

    public void Stop()
    {
        // Clearing the set means no metadata push targets a connection from before the stop.
        _server?.Dispose();
        _server = null;
        _clients.Clear();
    }

    private void OnMetadataAvailable(SpotifyTrackMetadata metadata)
    {
        if (_clients.IsEmpty)
            return;

        // The payload is serialized once, and the same string goes to every client.
        var payload = JsonSerializer.Serialize(new MetadataPayload
        {
            Title = metadata.Title,
            Artist = metadata.Artist,
            PlaybackState = metadata.PlaybackState,
        });

        // ConcurrentDictionary.Keys returns a copy, so removing a failed client inside the loop
        // does not disturb the iteration.
        foreach (var socket in _clients.Keys)
        {
            try
            {
                socket.Send(payload);
            }
            catch (Exception ex)
            {
                // A send that throws drops only that client, and the rest still receive the
                // payload.
                _clients.TryRemove(socket, out _);
                Console.WriteLine("[IPC] metadata push failed: " + ex.Message);
            }
        }
    }

    private void HandleMessage(IWebSocketConnection socket, string message)
    {
        CommandPayload? payload;
        try
        {
            // A body of literal null deserializes to a null payload, which the check below rejects
            // as "missing action".
            payload = JsonSerializer.Deserialize<CommandPayload>(message, JsonOptions);
        }
        catch (JsonException ex)
        {
            Reply(socket, "error", "invalid json: " + ex.Message);
            return;
        }

        if (payload is null || string.IsNullOrWhiteSpace(payload.Action))
        {
            Reply(socket, "error", "missing action");
            return;
        }

        try
        {
            // Actions match case-insensitively, so "START" and "start" take the same branch.
            switch (payload.Action.ToLowerInvariant())
            {
                case "start":
                {
                    // For example, {"player_uuid":"","uuid":"abc"} resolves to "abc". If both are
                    // blank, the null or blank value is passed on to the orchestrator.
                    var resolvedUuid = payload.PlayerUuid;
                    if (string.IsNullOrWhiteSpace(resolvedUuid))
                    {
                        resolvedUuid = payload.Uuid;
                    }

                    if (string.IsNullOrWhiteSpace(resolvedUuid))
                    {
                        Console.WriteLine("[IPC] start received without player_uuid; falling back to Guid.Empty in UDP header.");
                    }

                    // The stereo flag is set before Start, so it is already in place when
                    // streaming begins.
                    var stereoRequested = IsStereoRequested(payload);
                    _orchestrator.SetStereoRequested(stereoRequested);
                    _orchestrator.Start(RelayTargetHost, RelayTargetPort, resolvedUuid);
                    // The reply reports the fixed relay endpoint and the chosen channel mode, not
                    // any target sent by the client.
                    Reply(socket, "ok", $"streaming to {RelayTargetHost}:{RelayTargetPort} ({(stereoRequested ? "stereo" : "mono")})");
                    break;
                }

                case "stop":
                    _orchestrator.Stop();
                    Reply(socket, "ok", "stopped");
                    break;

                case "stop_exit":
                    _orchestrator.StopForGameExit();
                    Reply(socket, "ok", "stopped (game exit)");
                    break;

                case "update_settings":
                {
                    // A missing params key leaves Params null, and an explicit null arrives as a
                    // Null kind. Both are rejected here.
                    if (payload.Params is null || payload.Params.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                    {
                        Reply(socket, "error", "params object is required");
                        return;
                    }

                    RuntimeAudioSettingsPatch? patch;
                    try
                    {
                        // The raw params text is parsed a second time, this time into the settings
                        // patch type.
                        patch = JsonSerializer.Deserialize<RuntimeAudioSettingsPatch>(payload.Params.Value.GetRawText(), JsonOptions);
                    }
                    catch (JsonException ex)
                    {
                        Reply(socket, "error", "invalid params json: " + ex.Message);
                        return;
                    }

                    // A patch that deserialized but set nothing (per its IsEmpty) gets an error
                    // reply instead of an empty update.
                    if (patch is null || patch.IsEmpty)
                    {
                        Reply(socket, "error", "no updatable settings found in params");
                        return;
                    }

                    // The reply includes the count of updated parameters returned here, followed
                    // by the orchestrator's summary of the current settings.
                    var updated = _orchestrator.UpdateRuntimeSettings(patch, source: "IPC");
                    var summary = _orchestrator.GetRuntimeSettingsSummary();
                    Reply(socket, "ok", $"{updated.Count} parametre(s) mis a jour. {summary}");
                    break;
                }

                case "save_settings":
                {
                    var saveMessage = _orchestrator.SaveRuntimeSettings();
                    Reply(socket, "ok", saveMessage);
                    break;
                }

                default:
                    Reply(socket, "error", "unknown action: " + payload.Action);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown by the orchestrator becomes an error reply carrying its
            // message, and the connection stays registered.
            Reply(socket, "error", ex.Message);
        }
    }

    /// <summary>
    /// Sends a JSON object such as {"status":"error","message":"missing action"}.
    /// </summary>
    private static void Reply(IWebSocketConnection socket, string status, string message)
    {
        var response = new CommandResponse { Status = status, Message = message };
        socket.Send(JsonSerializer.Serialize(response));
    }

    /// <summary>
    /// Returns true if stream_format is "stereo" in any case, or if any trimmed caps entry is
    /// "stereo". For example, stream_format "mono" with caps [" Stereo "] still returns true, while
    /// no stream_format and no caps return false.
    /// </summary>
    private static bool IsStereoRequested(CommandPayload payload)
    {
        if (!string.IsNullOrWhiteSpace(payload.StreamFormat))
        {
            if (string.Equals(payload.StreamFormat, "stereo", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (payload.Caps is null || payload.Caps.Count == 0)
        {
            return false;
        }

        foreach (var rawCap in payload.Caps)
        {
            if (string.Equals(rawCap?.Trim(), "stereo", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public void Dispose()
    {
        // Unsubscribing first stops new metadata pushes from arriving while Stop clears the client
        // set.
        _orchestrator.MetadataAvailable -= OnMetadataAvailable;
        Stop();
    }
}
