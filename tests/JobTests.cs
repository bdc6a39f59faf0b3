using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Concentus;
using Fleck;
using NAudio.CoreAudioApi;
using SpotifyJukeboxAgent.Configuration;
using SpotifyJukeboxAgent.Profiles;
using SpotifyJukeboxAgent.Ui;
using SpotifyJukeboxAgent.Updates;
using static SpotifyJukeboxAgent.Tests.TestSupport;

namespace SpotifyJukeboxAgent.Tests;

/// <summary>
/// One test a job of the agent, through the runtime as Program builds it.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task StartProbesTheRelayListensForTheModAndTakesAppSettings()
    {
        var root = NewRuntimeRoot();
        // Sets a target of -20, so the summary shows -20.0 LUFS instead of the -18.0 default
        // checked at the end.
        File.WriteAllText(Path.Combine(root, "appsettings.json"), "{ \"Audio\": { \"TargetLufs\": -20 } }");
        var logBuffer = new AgentLogBuffer();
        var (originalOut, originalError) = (Console.Out, Console.Error);
        // SetupLogCapture redirects the console into the buffer; the original writers come back in
        // finally so later output does not land in this buffer.
        Program.SetupLogCapture(logBuffer);
        try
        {
            using var runtime = new AgentRuntime(root, AppSettingsLoader.Load(root));
            Assert.Contains(logBuffer.Snapshot(), line => line.StartsWith("[Relay/Preflight] WS relay.example:8082 "));
            Assert.Contains("[UI] Agent IPC server running (ws://127.0.0.1:8080).", logBuffer.Snapshot());
            Assert.Contains("cible -20.0 LUFS", runtime.GetRuntimeSettingsSummary());

            using var socket = await ConnectAsync("ws://127.0.0.1:8080");
            // A plain WebSocket client on the IPC port counts as one connected mod.
            Assert.True(WaitUntil(() => runtime.ConnectedModCount == 1));
            Assert.True(WaitUntil(() => logBuffer.Snapshot().Contains("[IPC] client connected from 127.0.0.1")));
        }
        finally
        {
            Console.SetOut(originalOut);
            Console.SetError(originalError);
        }

        // Built after the first runtime's using scope has ended, so port 8080 is free again;
        // without appsettings.json the default target applies.
        var withoutFile = NewRuntimeRoot();
        using var defaults = new AgentRuntime(withoutFile, AppSettingsLoader.Load(withoutFile));
        Assert.Contains("cible -18.0 LUFS", defaults.GetRuntimeSettingsSummary());
    }

    [Fact]
    public void ProfileLinkOnTheCommandLineIsImportedIntoParams()
    {
        var link = ParamsShareLinkCodec.BuildLink(new Dictionary<string, string> { ["target_lufs"] = "-12" });
        var paramsPath = Path.Combine(NewRuntimeRoot("# profil", "target_lufs: -18 # cible"), "params.txt");

        // The extractor skips the flag and the https argument and returns the params link; a link
        // with another host gives null.
        var extracted = Program.ExtractProfileLinkFromArgs(["--minimized", "https://params/x", link]);
        Assert.Equal(link, extracted);
        Assert.True(Program.TryImportProfileLink(extracted!, paramsPath, out var count, out _));
        Assert.Equal(1, count);
        // Only the value changes: the comment line stays, and the key line keeps its format and
        // trailing comment.
        Assert.Equal(["# profil", "target_lufs: -12 # cible"], File.ReadAllLines(paramsPath));

        Assert.Null(Program.ExtractProfileLinkFromArgs(["pelrelor://other?v=1"]));
        Assert.False(Program.TryImportProfileLink("pelrelor://params?v=1", paramsPath, out _, out var message));
        Assert.Equal("Lien incomplet (payload manquant).", message);
    }

    [Fact]
    public async Task IpcCommandsAnswerTheMod()
    {
        var root = NewRuntimeRoot();
        using var runtime = new AgentRuntime(root, new AppSettings());
        using var socket = await ConnectAsync("ws://127.0.0.1:8080");

        // Each failure comes back as a JSON reply with status error, and the same socket serves
        // the next request.
        Assert.Equal("{\"status\":\"error\",\"message\":\"unknown action: bogus\"}", await ExchangeAsync(socket, "{\"action\":\"bogus\"}"));
        Assert.StartsWith("{\"status\":\"error\",\"message\":\"invalid json: ", await ExchangeAsync(socket, "not json"));
        Assert.Contains("missing action", await ExchangeAsync(socket, "{\"target_port\":1}"));
        Assert.Contains("params object is required", await ExchangeAsync(socket, "{\"action\":\"update_settings\"}"));
        Assert.Contains("no updatable settings found in params", await ExchangeAsync(socket, "{\"action\":\"update_settings\",\"params\":{\"volume\":3}}"));
        Assert.Contains("No Spotify process is running", await ExchangeAsync(socket, "{\"action\":\"start\"}"));

        // Action and setting names match regardless of case, so ACTION and Target_Lufs work, and
        // the reply counts the two settings changed.
        var updated = await ExchangeAsync(socket, "{\"ACTION\":\"update_settings\",\"params\":{\"Target_Lufs\":-14,\"dynamic\":false}}");
        Assert.StartsWith("{\"status\":\"ok\",\"message\":\"2 parametre(s) mis a jour. Dynamique off | cible -14.0 LUFS", updated);
        Assert.Contains("\"status\":\"ok\"", await ExchangeAsync(socket, "{\"action\":\"save_settings\"}"));
        var saved = File.ReadAllLines(Path.Combine(root, "params.txt"));
        Assert.Contains("target_lufs : -14", saved);
        Assert.Contains("dynamic : false", saved);
        // save_settings writes the live values to params.txt, spotify_volume included, although
        // this test never set it.
        Assert.Contains("spotify_volume : 2", saved);

        Assert.Equal("{\"status\":\"ok\",\"message\":\"stopped\"}", await ExchangeAsync(socket, "{\"action\":\"stop\"}"));
        Assert.Equal("{\"status\":\"ok\",\"message\":\"stopped (game exit)\"}", await ExchangeAsync(socket, "{\"action\":\"stop_exit\"}"));
    }

    [Fact]
    public async Task StreamingSendsLeveledOpusToTheRelayWithThePlayerTurnedDown()
    {
        // Fast release so the gain settles within the test; params.txt reaches the gain controller.
        var root = NewRuntimeRoot("release_ms: 150", "attack_ms: 50");
        // The player plays a tone at -20, which the runtime levels to the default -18 LUFS target.
        var player = StartPlayer(WriteToneWav(root, -20));
        using var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 24444));
        try
        {
            using var runtime = new AgentRuntime(root, new AppSettings());
            using var socket = await ConnectAsync("ws://127.0.0.1:8080");
            var uuid = Guid.NewGuid();
            var start = $"{{\"action\":\"start\",\"uuid\":\"{uuid}\",\"stream_format\":\"stereo\"}}";
            Assert.Contains("(stereo)", await ExchangeAsync(socket, start));
            // While streaming, the player's session volume is turned down to 0.02; stop restores
            // it to 1.
            Assert.Equal(0.02f, PlayerSessionVolume(player.Id), 3);

            // Every datagram's header is checked, and the level of the last half second must land
            // within 1 dB of the target.
            Assert.InRange(RmsDb(ReceiveLeftChannel(relay, uuid, UdpStreamerFormat.Stereo, 3.0)), -19.0, -17.0);
            Assert.InRange(runtime.LatestSharedSpectrum.Max(), 0.6f, 1f);
            await ExchangeAsync(socket, "{\"action\":\"update_settings\",\"params\":{\"target_lufs\":-14}}");
            Assert.InRange(RmsDb(ReceiveLeftChannel(relay, uuid, UdpStreamerFormat.Stereo, 2.0)), -15.0, -13.0);

            Assert.Contains("stopped", await ExchangeAsync(socket, "{\"action\":\"stop\"}"));
            Assert.False(runtime.IsStreaming);
            Assert.Equal(1f, PlayerSessionVolume(player.Id), 3);

            // player_uuid is accepted in place of uuid, and without stream_format the stream is
            // mono.
            Assert.Contains("(mono)", await ExchangeAsync(socket, $"{{\"action\":\"start\",\"player_uuid\":\"{uuid}\"}}"));
            Assert.InRange(RmsDb(ReceiveLeftChannel(relay, uuid, UdpStreamerFormat.Mono, 1.0)), -15.0, -13.0);
            player.Kill();
            Assert.True(WaitUntil(() => !runtime.IsStreaming), "the stream must stop when the player goes away");
        }
        finally
        {
            EndPlayer(player);
        }
    }

    [Fact]
    public void WindowEditsSharesAndStreams()
    {
        var root = NewRuntimeRoot("# profil", "target_lufs: -18 # cible");
        var paramsPath = Path.Combine(root, "params.txt");
        using var runtime = new AgentRuntime(root, new AppSettings());
        using var form = new AgentMainForm(runtime, new AgentLogBuffer());
        form.Show();
        Application.DoEvents();
        var message = Find<Label>(form, "messageLabel");
        var visualizer = Descendants(form).OfType<SmoothAudioVisualizerControl>().Single();
        // Before any audio, the visualizer paints only its background, so a pixel near the corner
        // equals BackColor.
        using (var shot = new Bitmap(visualizer.Width, visualizer.Height))
        {
            visualizer.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
            Assert.Equal(visualizer.BackColor.ToArgb(), shot.GetPixel(2, 2).ToArgb());
        }

        var grid = Find<DataGridView>(form, "paramsGrid");
        // spotify_volume heads the grid although params.txt holds only target_lufs, so the grid
        // also lists keys absent from the file.
        Assert.Equal("spotify_volume", grid.Rows[0].Cells[1].Value);
        grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[1].Value == "target_lufs").Cells[2].Value = "-16";
        Click(form, "saveParamsButton");
        Assert.Contains("target_lufs: -16 # cible", File.ReadAllLines(paramsPath));

        Click(form, "copyShareLinkButton");
        var shareLink = Find<TextBox>(form, "shareLinkBox");
        Assert.StartsWith("pelrelor://params?v=1&data=", shareLink.Text);
        File.WriteAllLines(paramsPath, ["target_lufs: -30"]);
        Click(form, "importShareLinkButton");
        Assert.StartsWith("Profil importe: ", message.Text);
        // Importing the copied link after the file was overwritten brings -16 back, so the link
        // carries the values itself.
        Assert.Contains("target_lufs: -16", File.ReadAllLines(paramsPath));
        shareLink.Text = "";
        Click(form, "importShareLinkButton");
        Assert.Equal("Lien vide.", message.Text);
        shareLink.Text = "pelrelor://params?v=1&data=!!";
        Click(form, "importShareLinkButton");
        Assert.StartsWith("Payload non decodable", message.Text);

        var status = Find<Label>(form, "statusLabel");
        Click(form, "startButton");
        Assert.StartsWith("Demarrage impossible : No Spotify process", message.Text);
        var player = StartPlayer(WriteToneWav(root, -20));
        try
        {
            Click(form, "startButton");
            Assert.Contains("Diffusion : en cours", status.Text);
            Assert.Contains("Source audio : Spotify (PID " + player.Id + ")", status.Text);
            Assert.True(WaitUntil(() => { Application.DoEvents(); return runtime.LatestSharedSpectrum.Count > 0; }));
            // Pumps messages for 300 ms with a condition that never holds; the result is not
            // checked.
            WaitUntil(() => { Application.DoEvents(); return false; }, 300);
            var repainted = false;
            visualizer.Invalidated += (_, _) => repainted = true;
            Click(form, "stopButton");
            Assert.Contains("Diffusion : arretee", status.Text);
            // Stopping must lead to at least one repaint of the visualizer within a second.
            Assert.True(WaitUntil(() => { Application.DoEvents(); return repainted; }, 1000));
        }
        finally
        {
            EndPlayer(player);
        }
    }

    [Fact]
    public async Task PreflightAndUpdateCheckReachTheRelay()
    {
        using var runtime = new AgentRuntime(NewRuntimeRoot(), new AppSettings());
        Assert.False(runtime.IsRelayConnected);
        Assert.NotNull(runtime.PreflightResult.WebSocketError);

        string? answer = null;
        using var relay = new WebSocketServer("ws://127.0.0.1:8082");
        // A local WebSocket server on 8082 answers for the relay: it sends answer when that is
        // set, or else echoes the request.
        relay.Start(socket => socket.OnMessage = request => socket.Send(answer ?? request));
        runtime.RefreshRelayProbe();
        Assert.True(runtime.IsRelayConnected);

        var checker = new RelayUpdateChecker(runtime.UpdateSettings, runtime.RelayHost);
        answer = "{\"action\":\"client_update_info\",\"status\":\"ok\",\"update_available\":true,\"relay_exe_hash\":\"ab12\"}";
        var update = await checker.CheckAsync();
        Assert.True(update.Success && update.IsUpdateAvailable);
        Assert.Equal("Une mise a jour est disponible (hash different).", update.Message);
        Assert.Equal("ab12", update.RelayExeHash);
        // The current executable's hash is a 256-bit digest written as 64 lowercase hex
        // characters.
        Assert.Matches("^[0-9a-f]{64}$", update.CurrentExeHash);

        answer = "{\"action\":\"client_update_info\",\"status\":\"ok\",\"update_available\":false}";
        var upToDate = await checker.CheckAsync();
        Assert.True(upToDate.Success);
        Assert.False(upToDate.IsUpdateAvailable);
        Assert.EndsWith("est deja a jour (hash identique).", upToDate.Message);
    }

    /// <summary>
    /// The byte after the 16-byte header in each audio datagram; the tests expect these values for
    /// the two formats.
    /// </summary>
    private enum UdpStreamerFormat : byte
    {
        Mono = 1,
        Stereo = 2
    }

    /// <summary>
    /// Receives the relay's datagrams for a while, checks each header, and returns the decoded
    /// left channel of the last half second.
    /// </summary>
    private static float[] ReceiveLeftChannel(UdpClient relay, Guid uuid, UdpStreamerFormat format, double seconds)
    {
        var channels = format == UdpStreamerFormat.Stereo ? 2 : 1;
        // The header is the UUID's 16 bytes in the order of its printed hex digits, which differs
        // from Guid.ToByteArray for the first three groups.
        var expectedHeader = Enumerable.Range(0, 16).Select(i => Convert.ToByte(uuid.ToString("N").Substring(i * 2, 2), 16)).ToArray();
        using var decoder = OpusCodecFactory.CreateDecoder(48000, channels);
        var left = new List<float>();
        var pcm = new short[5760 * channels];
        // With no datagram for 3 s, Receive throws and the test fails instead of hanging.
        relay.Client.ReceiveTimeout = 3000;
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var datagram = relay.Receive(ref from);
            Assert.Equal(expectedHeader, datagram.Take(16));
            if (datagram.Length == 16)
            {
                continue;
            }

            Assert.Equal((byte)format, datagram[16]);
            // 5760 samples per channel is 120 ms at 48 kHz, the longest Opus frame.
            var frames = decoder.Decode(datagram.AsSpan(17), pcm, 5760, false);
            for (var i = 0; i < frames; i++)
            {
                // Samples are interleaved, so index i * channels is the left one; dividing by
                // 32768 scales 16-bit values to the range -1 to 1.
                left.Add(pcm[i * channels] / 32768f);
            }
        }

        return left.Skip(Math.Max(0, left.Count - 24000)).ToArray();
    }

    private static float PlayerSessionVolume(int processId)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;
        // Single throws unless exactly one session belongs to the process.
        return Enumerable.Range(0, sessions.Count).Select(i => sessions[i]).Single(s => s.GetProcessID == processId).SimpleAudioVolume.Volume;
    }

    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    private static void Click(Form form, string name)
    {
        var button = Find<Button>(form, name);
        var page = button.Parent;
        while (page is not null and not TabPage)
        {
            page = page.Parent;
        }

        // PerformClick raises Click only when the button can be selected, which a button on a
        // hidden tab page cannot, so its tab is selected first.
        if (page is TabPage tab)
        {
            ((TabControl)tab.Parent).SelectedTab = tab;
        }

        Application.DoEvents();
        button.PerformClick();
        Application.DoEvents();
    }
}
