/*
 * Infers the current track from the player process's main window title. Once Start is called, a
 * timer polls every two seconds and raises MetadataChanged only when the parsed track differs from
 * the last one announced. GetCurrentMetadata reads the title on demand without touching that
 * change tracking. After Dispose, polling stops and the public calls return early.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Timer = System.Threading.Timer;

namespace SpotifyJukeboxAgent.Media;

/// <summary>
/// As a record it compares by value, which EmitIfChanged relies on to detect a change.
/// </summary>
public sealed record SpotifyTrackMetadata(string Title, string Artist, string PlaybackState);

public sealed class SpotifyMetadataProvider : IDisposable
{
    private readonly object _gate = new();
    private readonly Timer _pollTimer;
    private SpotifyTrackMetadata? _latestMetadata;
    private SpotifyTrackMetadata? _lastNotifiedMetadata;
    private bool _disposed;

    public event EventHandler<SpotifyTrackMetadata>? MetadataChanged;

    public SpotifyMetadataProvider()
    {
        // Created disarmed, so no poll runs until Start.
        _pollTimer = new Timer(PollTick, state: null, dueTime: Timeout.InfiniteTimeSpan, period: Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        if (_disposed)
            return;

        // The first poll runs immediately and then every two seconds. Calling Start again only
        // reschedules the timer.
        _pollTimer.Change(dueTime: TimeSpan.Zero, period: TimeSpan.FromSeconds(2));
    }

    public SpotifyTrackMetadata? GetCurrentMetadata()
    {
        if (_disposed)
            return null;

        return ReadCurrentMetadata();
    }

    private void PollTick(object? state)
    {
        if (_disposed)
            return;

        try
        {
            var metadata = ReadCurrentMetadata();
            // A null read, such as when the player is paused or not running, emits nothing and
            // keeps the last announced track. Resuming the same track therefore raises no event.
            if (metadata is not null)
            {
                EmitIfChanged(metadata);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Metadata] Poll failed: " + ex.Message);
        }
    }

    private static SpotifyTrackMetadata? ReadCurrentMetadata()
    {
        try
        {
            // The first process whose title parses wins. Each process object is disposed as the
            // loop moves past it.
            foreach (var process in Process.GetProcessesByName(Audio.WasapiLoopbackCaptureService.PlayerProcessName))
            {
                using (process)
                {
                    var title = process.MainWindowTitle;
                    if (string.IsNullOrWhiteSpace(title))
                        continue;

                    var parsed = ParseWindowTitle(title);
                    if (parsed is not null)
                        return parsed;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Metadata] Process read failed: " + ex.Message);
        }

        return null;
    }

    // The main window title names the current track while something is
    // playing, and is just "Spotify" when paused / idle.
    private static SpotifyTrackMetadata? ParseWindowTitle(string title)
    {
        if (title.Equals("Spotify", StringComparison.OrdinalIgnoreCase) ||
            title.StartsWith("Spotify ", StringComparison.OrdinalIgnoreCase) ||
            title.StartsWith("Spotify\t", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The title is split at the first " - ". For example, "A - B - C" gives title "A" and
        // artist "B - C". A separator at index 0, or no separator at all, yields null.
        var separator = title.IndexOf(" - ", StringComparison.Ordinal);
        if (separator <= 0)
            return null;

        var trackTitle = title[..separator].Trim();
        var artist = title[(separator + 3)..].Trim();
        if (string.IsNullOrWhiteSpace(trackTitle) || string.IsNullOrWhiteSpace(artist))
            return null;

        // The state is always "playing", because an idle title returns null earlier.
        return new SpotifyTrackMetadata(trackTitle, artist, "playing");
    }

    private void EmitIfChanged(SpotifyTrackMetadata metadata)
    {
        EventHandler<SpotifyTrackMetadata>? handler;
        lock (_gate)
        {
            if (_disposed)
                return;

            _latestMetadata = metadata;
            // Record equality means an identical title and artist produce no new event.
            if (_lastNotifiedMetadata == metadata)
                return;

            _lastNotifiedMetadata = metadata;
            handler = MetadataChanged;
        }

        // Handlers are invoked outside the lock, so a slow or re-entrant handler cannot hold
        // _gate.
        handler?.Invoke(this, metadata);
    }

    public void Dispose()
    {
        // The lock ensures only the first Dispose proceeds. A poll already in flight is stopped by
        // the _disposed check inside EmitIfChanged.
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
        }

        _pollTimer.Dispose();
    }
}
