/*
 * Entry point of the Windows Forms agent. It sets up console capture into a log buffer, resolves
 * the working root and registers a per-user URL scheme for profile links. If launched with such a
 * link, it imports the link into params.txt; when another instance is already running, it exits
 * after the import. Otherwise it loads settings and runs the main form over an AgentRuntime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using SpotifyJukeboxAgent.Profiles;
using SpotifyJukeboxAgent.Ui;

namespace SpotifyJukeboxAgent;

internal static class Program
{
    /// <summary>
    /// Windows Forms and dialogs such as MessageBox need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Matches only by process name. It returns true on the first process with a different id,
        // and the finally blocks release every Process handle, including on that early return.
        bool IsAnotherClientInstanceRunning()
        {
            var currentProcess = Process.GetCurrentProcess();
            try
            {
                foreach (var proc in Process.GetProcessesByName(currentProcess.ProcessName))
                {
                    try
                    {
                        if (proc.Id != currentProcess.Id)
                        {
                            return true;
                        }
                    }
                    finally
                    {
                        proc.Dispose();
                    }
                }

                return false;
            }
            finally
            {
                currentProcess.Dispose();
            }
        }

        // Writes the pelrelor URL scheme under the current user's classes, so no elevation is
        // needed; any failure is logged and startup continues.
        void TryRegisterProfileLinkProtocol()
        {
            try
            {
                var command = BuildProfileProtocolCommand();
                if (string.IsNullOrWhiteSpace(command))
                {
                    return;
                }

                using var pelrelorKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\pelrelor");
                if (pelrelorKey is null)
                {
                    return;
                }

                pelrelorKey.SetValue("", "URL:ZentaTro Profile");
                // The empty "URL Protocol" value is what makes Windows treat this key as a URL
                // scheme handler.
                pelrelorKey.SetValue("URL Protocol", "");

                var executablePath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(executablePath))
                {
                    using var iconKey = pelrelorKey.CreateSubKey("DefaultIcon");
                    // The ",0" selects the first icon in the executable.
                    iconKey?.SetValue("", $"\"{executablePath}\",0");
                }

                using var openCommandKey = pelrelorKey.CreateSubKey(@"shell\open\command");
                openCommandKey?.SetValue("", command);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ProfileLink] Protocol registration skipped: " + ex.Message);
            }
        }

        var logBuffer = new AgentLogBuffer(2000);
        // Done first, so every later Console line, including startup and import messages, reaches
        // the buffer.
        SetupLogCapture(logBuffer);
        Console.WriteLine("ZentaTro starting...");
        var runtimeRoot = ResolveRuntimeRoot();
        TryRegisterProfileLinkProtocol();

        // When launched through a pelrelor link, the profile is imported into params.txt before the
        // settings load, so this instance starts with the imported values.
        var cliProfileLink = ExtractProfileLinkFromArgs(args);
        if (!string.IsNullOrWhiteSpace(cliProfileLink))
        {
            var paramsPath = Path.Combine(runtimeRoot, "params.txt");
            if (TryImportProfileLink(cliProfileLink, paramsPath, out var importedCount, out var importMessage))
            {
                Console.WriteLine($"[ProfileLink] Profil importe ({importedCount} parametres).");
                MessageBox.Show(
                    $"Profil importe avec succes ({importedCount} parametres).",
                    "ZentaTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                Console.WriteLine("[ProfileLink] Import impossible: " + importMessage);
                MessageBox.Show(
                    "Import profil impossible: " + importMessage,
                    "ZentaTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // The import has already happened, so the running instance will pick up the new values
            // later. This launch only adds a duplicate when no other instance exists.
            if (IsAnotherClientInstanceRunning())
            {
                Console.WriteLine("[ProfileLink] Another ZentaTro instance is running, import-only launch will exit.");
                return;
            }
        }

        var settings = Configuration.AppSettingsLoader.Load(runtimeRoot);
        Console.WriteLine("[Config] appsettings.json charge.");
        Console.WriteLine("[Config] Runtime root: " + runtimeRoot);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Using declarations dispose in reverse order, so the form is disposed before the runtime
        // once Application.Run returns.
        using var runtime = new AgentRuntime(runtimeRoot, settings);
        using var form = new AgentMainForm(runtime, logBuffer);
        Application.Run(form);
    }

    internal static void SetupLogCapture(AgentLogBuffer logBuffer)
    {
        var originalOut = Console.Out;
        var originalErr = Console.Error;

        // Each writer gets the previous stream and the shared buffer. TextWriter.Synchronized
        // serializes writes coming from several threads.
        Console.SetOut(TextWriter.Synchronized(new AgentLogTextWriter(originalOut, logBuffer)));
        Console.SetError(TextWriter.Synchronized(new AgentLogTextWriter(originalErr, logBuffer)));
    }
    /// <summary>
    /// Résout le répertoire de travail runtime.
    /// En développement (dotnet run depuis la racine du projet), retourne le répertoire courant.
    /// En production (packagé/self-contained), retourne le répertoire de l'exécutable.
    /// </summary>
    internal static string ResolveRuntimeRoot()
    {
        var cwd = Directory.GetCurrentDirectory();
        if (File.Exists(Path.Combine(cwd, "SpotifyJukeboxAgent.csproj")))
            return cwd;

        var appDirectory = TryFindRuntimeRootFromDirectory(AppContext.BaseDirectory);
        if (!string.IsNullOrWhiteSpace(appDirectory))
            return appDirectory;

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Checks startDirectory and up to seven parents, stopping early at the filesystem root. It
    /// returns an empty string, not null, when nothing is found.
    /// </summary>
    internal static string? TryFindRuntimeRootFromDirectory(string startDirectory)
    {
        var cur = new DirectoryInfo(startDirectory);
        for (var i = 0; i < 8 && cur != null; i++, cur = cur.Parent)
        {
            if (File.Exists(Path.Combine(cur.FullName, "SpotifyJukeboxAgent.csproj")))
                return cur.FullName;
        }
        return string.Empty;
    }

    internal static string? ExtractProfileLinkFromArgs(IEnumerable<string> cliArgs)
    {
        foreach (var arg in cliArgs)
        {
            if (string.IsNullOrWhiteSpace(arg))
                continue;

            var value = arg.Trim();
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
                continue;

            if (!string.Equals(uri.Scheme, "pelrelor", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.Equals(uri.Host, "params", StringComparison.OrdinalIgnoreCase))
                continue;

            return value;
        }

        return null;
    }

    internal static bool TryImportProfileLink(string link, string paramsPath, out int importedCount, out string message)
    {
        importedCount = 0;
        message = string.Empty;

        if (!ParamsShareLinkCodec.TryParseLink(link, out var updates, out var parseError))
        {
            message = parseError;
            return false;
        }

        importedCount = ParamsShareLinkCodec.ApplyUpdatesToParamsFile(paramsPath, updates);
        message = "ok";
        return true;
    }

    /// <summary>
    /// Under "dotnet run" the process is the dotnet host, so the command must launch dotnet with
    /// the assembly path. Otherwise it launches the executable directly. "%1" is the shell's
    /// placeholder for the clicked link. It returns null when either path is unavailable, and
    /// registration is then skipped.
    /// </summary>
    internal static string? BuildProfileProtocolCommand()
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
            return null;

        if (string.Equals(Path.GetFileNameWithoutExtension(executablePath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var assemblyPath = typeof(AgentRuntime).Assembly.Location;
            if (string.IsNullOrWhiteSpace(assemblyPath))
                return null;

            return $"\"{executablePath}\" \"{assemblyPath}\" \"%1\"";
        }

        return $"\"{executablePath}\" \"%1\"";
    }
}
