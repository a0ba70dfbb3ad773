/*
 * Wraps one installed package as a bindable row for the services list, with display text, status
 * and commands. Status is read live from the context's service runtime on every property access
 * and is never cached. Start, stop and restart go straight to the context's service manager; edit,
 * folder, logs, uninstall, site and upgrade actions open editors, dialogs or the installer.
 * Because status is computed, the owner must call Refresh after runtime changes so bindings and
 * command states update, and RaiseUpgrade and RaiseOnPath do the same for the upgrade and PATH
 * flags. Non-service packages always report Stopped and show as Installed.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using SyviTix.Core;
using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.App.ViewModels;

public sealed class ServiceItemViewModel : ObservableObject
{
    /// <summary>
    /// Shared context that supplies the service manager, handlers, store, CLI PHP helper and
    /// installer used throughout this row.
    /// </summary>
    private readonly SynContext _ctx;
    /// <summary>
    /// Owning list, used to open logs and to re-sync the PATH flags of all rows after this one
    /// changes them.
    /// </summary>
    private readonly ServicesViewModel _parent;

    public ServiceItemViewModel(SynContext ctx, InstalledPackage package, ServicesViewModel parent)
    {
        _ctx = ctx;
        _parent = parent;
        Package = package;

        // The command predicates read computed status, so they re-evaluate only when Refresh asks
        // WPF to requery.
        StartCommand = new AsyncCommand(() => _ctx.Services.StartAsync(Package.Id), () => CanStart);
        StopCommand = new AsyncCommand(() => _ctx.Services.StopAsync(Package.Id), () => CanStop);
        // Restart uses CanStop's rule, so it is available only while the service is running or
        // starting.
        RestartCommand = new AsyncCommand(() => _ctx.Services.RestartAsync(Package.Id), () => CanStop);
        EditConfigCommand = new RelayCommand(EditConfig, () => ConfigFile != null);
        OpenFolderCommand = new RelayCommand(() => Ui.Open(Package.InstallPath));
        OpenLogsCommand = new RelayCommand(() => parent.Main.ShowLogs(Package.Id));
        // Uninstall is offered only for a stopped or errored package; non-service packages always
        // report Stopped, so they qualify.
        UninstallCommand = new AsyncCommand(UninstallAsync, () => Status is ServiceStatus.Stopped or ServiceStatus.Error);
        OpenSiteCommand = new RelayCommand(OpenSite);
        DismissErrorCommand = new RelayCommand(() => ShowMessage = false);
    }

    public InstalledPackage Package { get; }

    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand EditConfigCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand OpenLogsCommand { get; }
    public ICommand UninstallCommand { get; }
    public ICommand OpenSiteCommand { get; }
    public ICommand DismissErrorCommand { get; }

    /// <summary>
    /// Looked up again by package id on each access, so it reflects the service manager's current
    /// state.
    /// </summary>
    private ServiceRuntime Runtime => _ctx.Services.Runtime(Package.Id);

    public bool IsService => _ctx.Handler(Package.Kind).IsService;
    public bool IsTool => !IsService;

    public string Name => Package.Info.DisplayName;
    public string Version => Package.Version;

    /// <summary>
    /// Short badge text for each kind; any kind not listed shows "?".
    /// </summary>
    public string Initials => Package.Kind switch
    {
        PackageKind.Apache => "Ap",
        PackageKind.Nginx => "Nx",
        PackageKind.LiteSpeed => "LS",
        PackageKind.Php => "php",
        PackageKind.MariaDb => "Ma",
        PackageKind.MySql => "My",
        PackageKind.Redis => "Rd",
        PackageKind.PostgreSql => "Pg",
        PackageKind.MongoDb => "Mg",
        PackageKind.PhpMyAdmin => "pma",
        PackageKind.MongoCompass => "Cmp",
        _ => "?"
    };

    public string Category => Package.Info.Category.ToString();

    public string? ConfigFile => _ctx.Handler(Package.Kind).MainConfigFile(Package);

    /// <summary>
    /// Web servers show both ports, e.g. Port 80 and SslPort 443 give "HTTP 80 · HTTPS 443". PHP
    /// shows its FastCGI endpoint, the two tools show no port, and every other kind shows loopback
    /// with its port.
    /// </summary>
    public string PortText => Package.Kind switch
    {
        PackageKind.Apache or PackageKind.Nginx or PackageKind.LiteSpeed =>
            $"HTTP {Package.Port} · HTTPS {Package.SslPort}",
        PackageKind.Php => $"FastCGI 127.0.0.1:{Package.Port}",
        PackageKind.PhpMyAdmin => "Web app",
        PackageKind.MongoCompass => "Desktop app",
        _ => $"127.0.0.1:{Package.Port}"
    };

    /// <summary>
    /// Non-service packages never consult the runtime and always report Stopped.
    /// </summary>
    public ServiceStatus Status => IsService ? Runtime.Status : ServiceStatus.Stopped;

    /// <summary>
    /// A running service adds its process id when the runtime has one, e.g. "Running · PID 4120";
    /// any unlisted status reads as Stopped.
    /// </summary>
    public string StatusText => IsTool ? "Installed" : Status switch
    {
        ServiceStatus.Running => Runtime.Pid is int pid
            ? $"Running · PID {pid}" : "Running",
        ServiceStatus.Starting => "Starting…",
        ServiceStatus.Stopping => "Stopping…",
        ServiceStatus.Error => "Error",
        _ => "Stopped"
    };

    /// <summary>
    /// Only an errored service exposes the runtime's message; otherwise null hides it.
    /// </summary>
    public string? Message => Status == ServiceStatus.Error ? Runtime.Message : null;

    private bool _showMessage;
    /// <summary>
    /// Controls whether the error banner shows. DismissErrorCommand clears it, and every Refresh
    /// sets it again while the status is Error.
    /// </summary>
    public bool ShowMessage
    {
        get => _showMessage;
        set => Set(ref _showMessage, value);
    }

    public bool CanStart => IsService && Status is ServiceStatus.Stopped or ServiceStatus.Error;
    public bool CanStop => IsService && Status is ServiceStatus.Running or ServiceStatus.Starting;
    public bool IsBusy => Status is ServiceStatus.Starting or ServiceStatus.Stopping;

    /// <summary>
    /// Writes through to the package and saves the store at once; the equality check skips the save
    /// and notification when the value is unchanged.
    /// </summary>
    public bool AutoStart
    {
        get => Package.AutoStart;
        set
        {
            if (Package.AutoStart == value) return;
            Package.AutoStart = value;
            _ctx.Store.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// None of the status-derived properties store values, so each one is announced here, and WPF
    /// is asked to re-run all command predicates so button states follow the new status.
    /// </summary>
    public void Refresh()
    {
        ShowMessage = Status == ServiceStatus.Error;
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(PortText));
        CommandManager.InvalidateRequerySuggested();
    }

    public bool IsPhp => Package.Kind == PackageKind.Php;

    /// <summary>
    /// True only for kinds the upgrader supports that also have at least one newer release for this
    /// package; a new upgrader is built on each read.
    /// </summary>
    public bool HasUpgrade =>
        Core.Install.PackageUpgrader.CanUpgrade(Package.Kind) &&
        new Core.Install.PackageUpgrader(_ctx).NewerReleases(Package).Count > 0;

    public string UpgradeTip
    {
        get
        {
            // Names the first newer release returned; the text is empty when there is none.
            var latest = new Core.Install.PackageUpgrader(_ctx).NewerReleases(Package).FirstOrDefault();
            return latest is null ? "" : $"Upgrade to a newer version (newest: {latest.Version})";
        }
    }

    private ICommand? _upgradeCommand;
    /// <summary>
    /// Created on first access and then reused; it shows the upgrade dialog modally over the main
    /// window.
    /// </summary>
    public ICommand UpgradeCommand => _upgradeCommand ??= new RelayCommand(() =>
    {
        var vm = new UpgradeViewModel(_ctx, Package);
        new Views.UpgradeWindow(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    });

    /// <summary>
    /// The owner calls this after release data changes, because both properties are computed.
    /// </summary>
    public void RaiseUpgrade() { OnPropertyChanged(nameof(HasUpgrade)); OnPropertyChanged(nameof(UpgradeTip)); }

    public string EditConfigTip => IsPhp ? "PHP settings" : "Edit configuration";

    public bool OnPath
    {
        // True only when this PHP is the one stored in preferences and the CLI PHP status reports
        // it on the user PATH.
        get => IsPhp && _ctx.Store.State.Preferences.CliPhpId == Package.Id && _ctx.CliPhp.Status().OnUserPath;
        set
        {
            // Ignored for non-PHP packages and when the requested state already holds. Checking
            // selects this PHP and unchecking removes the CLI entry, and a failure is reported
            // rather than thrown.
            if (!IsPhp || value == OnPath) return;
            try { if (value) _ctx.CliPhp.Use(Package); else _ctx.CliPhp.Remove(); }
            catch (System.Exception ex) { Ui.Error("The Windows PATH was not changed:\n" + ex.Message); }
            // Runs whether or not the change succeeded. Only one PHP id is stored, so the other
            // rows' OnPath values can change too.
            _parent.RefreshPathFlags();
        }
    }

    public void RaiseOnPath() => OnPropertyChanged(nameof(OnPath));

    /// <summary>
    /// PHP opens its own settings dialog and refreshes PATH flags after it closes. Other kinds open
    /// their main config file, first having the handler write one if it does not exist yet.
    /// </summary>
    private void EditConfig()
    {
        if (IsPhp)
        {
            var vm = new PhpSettingsViewModel(_ctx, Package);
            new Views.PhpSettingsWindow(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
            _parent.RefreshPathFlags();
            return;
        }

        var file = ConfigFile;
        // Kinds without a main config file do nothing here; their command is disabled too.
        if (file == null) return;
        if (!File.Exists(file))
            _ctx.Handler(Package.Kind).WriteConfig(Package);
        Ui.OpenInEditor(file);
    }

    /// <summary>
    /// Compass is launched as a desktop app. Every other kind opens the URL of the stored site
    /// whose domain matches phpMyAdmin's fixed domain, or shows a hint when no such site exists.
    /// </summary>
    private void OpenSite()
    {
        if (Package.Kind == PackageKind.MongoCompass)
        {
            CompassHandler.Launch(_ctx, Package);
            return;
        }

        var site = _ctx.Store.State.Sites.FirstOrDefault(s => s.Domain == PhpMyAdminHandler.SiteDomain);
        if (site == null)
        {
            Ui.Info("Install a web server and PHP, then reinstall phpMyAdmin (or add a site pointing at its folder).");
            return;
        }
        Ui.Open(_ctx.Sites.Url(site));
    }

    private async Task UninstallAsync()
    {
        // Database kinds get a second prompt about their data folder.
        var isDatabase = Package.Kind is PackageKind.MariaDb or PackageKind.MySql or PackageKind.PostgreSql or PackageKind.MongoDb or PackageKind.Redis;
        if (!Ui.Confirm($"Uninstall {Package.DisplayName}?\n\nIts files in {Package.InstallPath} will be deleted." +
                        (isDatabase ? "\n\nYou'll be asked next whether to keep its databases." : "")))
            return;

        // Short-circuits for non-database kinds, so removeData stays false; answering No keeps the
        // data folder.
        var removeData = isDatabase && Ui.Confirm(
            $"Also delete the data folder (all databases) of {Package.DisplayName}?\n\n" +
            "Choose No to keep it; it will be reused if you reinstall the same version.");

        await _ctx.Installer.UninstallAsync(Package, removeData);
    }
}
