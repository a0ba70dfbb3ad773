using System.ComponentModel;
using System.Diagnostics;
using SyviTix.App.ViewModels;
using SyviTix.App.Views;
using SyviTix.Core;
using SyviTix.Core.Sites;
using Forms = System.Windows.Forms;

namespace SyviTix.App;

/// <summary>
/// The start: the engine on %LOCALAPPDATA%\SyviTix, the main window and the tray icon. Started as
/// <c>SyviTix.exe --write-hosts &lt;file&gt;</c> (elevated, by SyviTix itself) it only writes the
/// hosts file and exits.
/// </summary>
public partial class App : Application
{
    private SynContext? _ctx;
    private MainViewModel? _vm;
    private MainWindow? _window;
    private Forms.NotifyIcon? _tray;
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length == 2 && e.Args[0] == "--write-hosts")
        {
            Shutdown(WriteHosts(e.Args[1]));
            return;
        }

        _ctx = new SynContext(new AppPaths(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyviTix")));
        _ctx.Sites.ElevatedHostsWriter = WriteHostsElevatedAsync;
        _vm = new MainViewModel(_ctx);
        _window = new MainWindow(_vm);
        MainWindow = _window;
        _window.HiddenToTray += (_, _) =>
            _tray?.ShowBalloonTip(3000, "SyviTix", "SyviTix keeps running here. Double-click to open it.", Forms.ToolTipIcon.Info);
        // WPF is still inside Closing here and refuses a Close until it has returned.
        _window.ExternalCloseRequested += (_, _) => Dispatcher.InvokeAsync(ExitApplication);
        // A user close with "keep in the tray" off: the window is gone, so SyviTix ends too.
        _window.Closed += (_, _) =>
        {
            _window = null;
            ExitApplication();
        };
        CreateTray();

        var prefs = _ctx.Store.State.Preferences;
        if (!prefs.StartMinimized) _window.Show();
        if (prefs.AutoStartServices) _ = _ctx.Services.StartAllAsync(onlyAutoStart: true);

        _vm.Updates.UpdateFound += manifest =>
        {
            _tray?.ShowBalloonTip(5000, "SyviTix update", $"SyviTix {manifest.Version} is available.", Forms.ToolTipIcon.Info);
            _vm.SelectedPage = MainViewModel.UpdatesPage;
        };
        _ = _vm.Updates.CheckOnStartupAsync();
    }

    private void CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open SyviTix", null, (_, _) => _window?.BringToFront());
        menu.Items.Add("Start all", null, (_, _) => _ = _ctx!.Services.StartAllAsync());
        menu.Items.Add("Stop all", null, (_, _) => _ = _ctx!.Services.StopAllAsync());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "SyviTix",
            ContextMenuStrip = menu,
            Visible = true
        };
        _tray.DoubleClick += (_, _) => _window?.BringToFront();
    }

    /// <summary>Stops every service, removes the tray icon and closes for good.</summary>
    public async void ExitApplication()
    {
        if (_exiting) return;
        _exiting = true;
        try { if (_ctx is not null) await _ctx.Services.StopAllAsync(); }
        finally
        {
            if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
            if (_window is not null) { _window.AllowClose = true; _window.Close(); }
            Shutdown();
        }
    }

    /// <summary>Runs SyviTix itself elevated to write the hosts file; false when the user declines.</summary>
    private static async Task<bool> WriteHostsElevatedAsync(IReadOnlyList<string> names)
    {
        var file = Path.Combine(Path.GetTempPath(), "syvitix-hosts-" + Guid.NewGuid().ToString("N") + ".txt");
        await File.WriteAllLinesAsync(file, names);
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--write-hosts \"{file}\"")
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            if (process is null) return false;
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;   // the elevation prompt was declined
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>The elevated mode: the names in the file become the hosts file's managed block.</summary>
    private static int WriteHosts(string file)
    {
        try
        {
            HostsFile.Apply(File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList());
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }
}
