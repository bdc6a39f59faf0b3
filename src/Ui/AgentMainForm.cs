/*
 * Builds the agent's main window in code and keeps it in step with AgentRuntime, which holds all
 * state except one probe flag. A 100 ms timer polls the runtime for the status, the settings
 * summary and either the spectrum or the peak. When the runtime says a relay probe is due, the
 * timer also starts one in the background. Buttons pass through NewButton to parameterless
 * handlers that call the runtime and report in the message label, and handlers that change
 * params.txt then reload the grid. Log lines from AgentLogBuffer are marshaled onto the UI thread.
 */
using SpotifyJukeboxAgent.Updates;

namespace SpotifyJukeboxAgent.Ui;

/// <summary>
/// Main window, built in code: live status and spectrum, the log, the stream target with start
/// and stop, the params.txt profile editor with share links, the update check and the runtime
/// audio settings.
/// </summary>
public sealed class AgentMainForm : Form
{
    /// <summary>
    /// Passed to ShouldRefreshRelayProbe on every tick; the runtime decides whether that much time
    /// has passed since the last probe.
    /// </summary>
    private static readonly TimeSpan RelayProbeInterval = TimeSpan.FromSeconds(10);

    private readonly AgentRuntime _runtime;
    private readonly AgentLogBuffer _logBuffer;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so RefreshStatus writes to controls directly,
    /// about ten times a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 100 };
    /// <summary>
    /// The tests find controls by these Name values through Controls.Find, so they must stay
    /// stable.
    /// </summary>
    private readonly Label _statusLabel = new() { Name = "statusLabel", Dock = DockStyle.Fill, AutoSize = false };
    private readonly Label _messageLabel = new() { Name = "messageLabel", Dock = DockStyle.Bottom, Height = 40, AutoSize = false };
    private readonly SmoothAudioVisualizerControl _visualizer = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 28, 36) };
    private readonly TextBox _logBox = new() { Name = "logBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 8.5f) };
    private readonly TextBox _hostBox = new() { Name = "hostBox", Width = 220 };
    private readonly TextBox _portBox = new() { Name = "portBox", Width = 80 };
    private readonly TextBox _uuidBox = new() { Name = "uuidBox", Width = 300 };
    private readonly DataGridView _paramsGrid = new()
    {
        Name = "paramsGrid",
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    private readonly TextBox _shareLinkBox = new() { Name = "shareLinkBox", Dock = DockStyle.Fill };
    private readonly Label _settingsSummaryLabel = new() { Name = "settingsSummaryLabel", AutoSize = true };
    /// <summary>
    /// Set in RefreshStatus and cleared by a continuation on the UI context, so it is only touched
    /// on the UI thread and at most one probe runs at once.
    /// </summary>
    private bool _relayProbeRunning;

    public AgentMainForm(AgentRuntime runtime, AgentLogBuffer logBuffer)
    {
        _runtime = runtime;
        _logBuffer = logBuffer;

        Text = "Agent Jukebox - v" + runtime.ClientVersion;
        Size = new Size(980, 760);
        StartPosition = FormStartPosition.CenterScreen;

        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 150, ColumnCount = 2 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        top.Controls.Add(_statusLabel, 0, 0);
        top.Controls.Add(_visualizer, 1, 0);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildStreamPage());
        tabs.TabPages.Add(BuildProfilePage());
        tabs.TabPages.Add(new TabPage("Journal") { Controls = { _logBox } });

        // Docking runs from the last added control to the first. So top takes its 150 px at the
        // top, the message label its 40 px at the bottom, and tabs, added first, fill the rest.
        Controls.Add(tabs);
        Controls.Add(_messageLabel);
        Controls.Add(top);

        _hostBox.Text = runtime.RelayHost;
        _portBox.Text = runtime.RelayPort.ToString();
        _uuidBox.Text = runtime.PlayerUuid ?? string.Empty;
        _logBox.Lines = logBuffer.Snapshot();
        _logBuffer.LineAdded += OnLogLineAdded;
        LoadParamsGrid();
        _refreshTimer.Tick += (_, _) => RefreshStatus();
        _refreshTimer.Start();
        RefreshStatus();
    }

    private TabPage BuildStreamPage()
    {
        var page = new TabPage("Diffusion");
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };

        var target = new FlowLayoutPanel { AutoSize = true };
        target.Controls.Add(new Label { Text = "Relais", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
        target.Controls.Add(_hostBox);
        target.Controls.Add(new Label { Text = "Port", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
        target.Controls.Add(_portBox);
        target.Controls.Add(new Label { Text = "UUID joueur", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
        target.Controls.Add(_uuidBox);
        layout.Controls.Add(target);

        var actions = new FlowLayoutPanel { AutoSize = true };
        actions.Controls.Add(NewButton("startButton", "Demarrer la diffusion", StartStreaming));
        actions.Controls.Add(NewButton("stopButton", "Arreter la diffusion", StopStreaming));
        actions.Controls.Add(NewButton("updateButton", "Verifier les mises a jour", CheckForUpdates));
        layout.Controls.Add(actions);

        layout.Controls.Add(new Label { Text = "Reglages audio en direct", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 16, 3, 3) });
        layout.Controls.Add(_settingsSummaryLabel);
        layout.Controls.Add(NewButton("saveRuntimeSettingsButton", "Enregistrer les reglages audio", SaveRuntimeSettings));

        page.Controls.Add(layout);
        return page;
    }

    private TabPage BuildProfilePage()
    {
        var page = new TabPage("Profil (params.txt)");
        // Only Value is editable; SaveParams reads cells by position 0, 1 and 2, so this column
        // order must match it.
        _paramsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "Categorie", ReadOnly = true, FillWeight = 25 });
        _paramsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Key", HeaderText = "Cle", ReadOnly = true, FillWeight = 40 });
        _paramsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "Valeur", FillWeight = 35 });

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
        buttons.Controls.Add(NewButton("saveParamsButton", "Enregistrer", SaveParams));
        buttons.Controls.Add(NewButton("reloadParamsButton", "Recharger", LoadParamsGrid));
        buttons.Controls.Add(NewButton("copyShareLinkButton", "Copier le lien de partage", CopyShareLink));
        buttons.Controls.Add(NewButton("importShareLinkButton", "Importer le lien", ImportShareLink));

        var share = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 30, ColumnCount = 2 };
        share.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        share.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        share.Controls.Add(new Label { Text = "Lien de partage", AutoSize = true, Margin = new Padding(3, 7, 3, 3) }, 0, 0);
        share.Controls.Add(_shareLinkBox, 1, 0);

        // By the same docking order, the button row sits at the very bottom, the share row just
        // above it, and the grid fills the rest.
        page.Controls.Add(_paramsGrid);
        page.Controls.Add(share);
        page.Controls.Add(buttons);
        return page;
    }

    private static Button NewButton(string name, string text, Action onClick)
    {
        var button = new Button { Name = name, Text = text, AutoSize = true };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void RefreshStatus()
    {
        var probe = _runtime.PreflightResult;
        // When disconnected, the last preflight errors are shown, with a null one printed as ok; a
        // failed WebSocket check with a working UDP check reads "injoignable (WS: <error> | UDP:
        // ok)".
        var relay = _runtime.IsRelayConnected
            ? "connecte"
            : $"injoignable (WS: {probe.WebSocketError ?? "ok"} | UDP: {probe.UdpError ?? "ok"})";
        _statusLabel.Text = string.Join(Environment.NewLine,
            "Diffusion : " + (_runtime.IsStreaming ? "en cours" : "arretee"),
            "Mods connectes : " + _runtime.ConnectedModCount,
            "Relais : " + relay,
            "Spotify : " + (_runtime.IsSpotifyDetected ? "detecte" : "non detecte"),
            "Source audio : " + _runtime.CurrentAudioSource,
            $"Cible : {_runtime.RelayHost}:{_runtime.RelayPort} | joueur : {_runtime.PlayerUuid ?? "-"}");
        _settingsSummaryLabel.Text = _runtime.GetRuntimeSettingsSummary();

        var spectrum = _runtime.LatestSharedSpectrum;
        // A non-empty spectrum wins; otherwise the visualizer follows the single peak level.
        if (spectrum.Count > 0)
        {
            _visualizer.SetSpectrum(spectrum);
        }
        else
        {
            _visualizer.SetTargetLevel(_runtime.LatestSharedPeak);
        }

        if (!_relayProbeRunning && _runtime.ShouldRefreshRelayProbe(RelayProbeInterval))
        {
            _relayProbeRunning = true;
            // The probe runs on the thread pool so a slow relay cannot freeze the window.
            // ContinueWith without options runs after success or fault alike, so a throwing probe
            // still clears the flag, and it does so on the UI thread.
            Task.Run(() => _runtime.RefreshRelayProbe()).ContinueWith(
                _ => _relayProbeRunning = false,
                TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    private void StartStreaming()
    {
        // Text such as "80a", or an empty box, stops here with a message; any int passes, and host
        // and UUID go to the runtime untrimmed.
        if (!int.TryParse(_portBox.Text.Trim(), out var port))
        {
            ShowMessage("Port invalide : " + _portBox.Text);
            return;
        }

        try
        {
            _runtime.StartStreaming(_hostBox.Text, port, _uuidBox.Text);
            ShowMessage("Diffusion demarree.");
        }
        catch (Exception ex)
        {
            ShowMessage("Demarrage impossible : " + ex.Message);
        }

        RefreshStatus();
    }

    private void StopStreaming()
    {
        try
        {
            _runtime.StopStreaming();
            ShowMessage("Diffusion arretee.");
        }
        catch (Exception ex)
        {
            ShowMessage("Arret impossible : " + ex.Message);
        }

        RefreshStatus();
    }

    /// <summary>
    /// async void because NewButton takes an Action. The checker uses the runtime's RelayHost, so a
    /// host typed into the box but not yet passed to the runtime is not the one checked. The await
    /// resumes on the UI thread before the label is set.
    /// </summary>
    private async void CheckForUpdates()
    {
        ShowMessage("Verification des mises a jour...");
        var result = await new RelayUpdateChecker(_runtime.UpdateSettings, _runtime.RelayHost).CheckAsync();
        ShowMessage(result.Message);
    }

    private void SaveRuntimeSettings()
    {
        // The runtime returns the text to show; the reload makes the grid match params.txt after
        // the save.
        ShowMessage(_runtime.SaveRuntimeSettings());
        LoadParamsGrid();
    }

    private void LoadParamsGrid()
    {
        _paramsGrid.Rows.Clear();
        foreach (var field in _runtime.LoadParamsFields())
        {
            _paramsGrid.Rows.Add(field.Category, field.Key, field.Value);
        }
    }

    private void SaveParams()
    {
        // Commits a cell still in edit mode; otherwise the value typed into the active cell is not
        // yet in Cells[2].Value and is not saved.
        _paramsGrid.EndEdit();
        var fields = _paramsGrid.Rows.Cast<DataGridViewRow>()
            .Select(row => new RuntimeParamField(
                Convert.ToString(row.Cells[0].Value) ?? string.Empty,
                Convert.ToString(row.Cells[1].Value) ?? string.Empty,
                Convert.ToString(row.Cells[2].Value) ?? string.Empty))
            .ToList();
        _runtime.SaveParamsFields(fields);
        ShowMessage("Profil enregistre dans " + _runtime.ParamsFilePath);
        LoadParamsGrid();
    }

    private void CopyShareLink()
    {
        // The link is shown before the clipboard call, so when Clipboard.SetText throws, for
        // instance while another process holds the clipboard, it can still be copied by hand.
        var link = _runtime.BuildParamsShareLink();
        _shareLinkBox.Text = link;
        try
        {
            Clipboard.SetText(link);
            ShowMessage("Lien de partage copie dans le presse-papiers.");
        }
        catch (Exception ex)
        {
            ShowMessage("Lien affiche, copie impossible : " + ex.Message);
        }
    }

    private void ImportShareLink()
    {
        // The success flag and the count are discarded; the message covers both outcomes, and the
        // grid is reloaded either way.
        _runtime.TryImportParamsShareLink(_shareLinkBox.Text, out _, out var message);
        ShowMessage(message);
        LoadParamsGrid();
    }

    private void ShowMessage(string message)
    {
        _messageLabel.Text = message;
    }

    private void OnLogLineAdded(string line)
    {
        // BeginInvoke needs a window handle, so lines raised before it exists or after disposal
        // never reach the box.
        if (!IsHandleCreated || IsDisposed)
        {
            return;
        }

        // BeginInvoke queues the append on the UI thread, whatever thread raised LineAdded,
        // without blocking that thread.
        BeginInvoke(new Action(() => _logBox.AppendText(line + Environment.NewLine)));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing stops the buffer from holding and calling a disposed form; disposing
            // the timer stops further ticks.
            _logBuffer.LineAdded -= OnLogLineAdded;
            _refreshTimer.Dispose();
        }

        base.Dispose(disposing);
    }
}
