using SyviTix.App.Views;
using SyviTix.Core;

namespace SyviTix.App.ViewModels;

/// <summary>The main window: one page per view model, and the page that is shown.</summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>Page numbers, in the order of the main window's tabs.</summary>
    public const int ServicesPage = 0, InstallPage = 1, SitesPage = 2, SynAppsPage = 3, LogsPage = 4, UpdatesPage = 5, SettingsPage = 6;

    private int _selectedPage = ServicesPage;

    public MainViewModel(SynContext ctx)
    {
        Context = ctx;
        Services = new ServicesViewModel(ctx, this);
        Install = new InstallViewModel(ctx);
        Sites = new SitesViewModel(ctx);
        SynApps = new SynAppsViewModel(ctx);
        Logs = new LogsViewModel(ctx);
        Updates = new UpdatesViewModel(ctx);
        Settings = new SettingsViewModel(ctx);
        OpenDocsCommand = new RelayCommand(() =>
            new DocsWindow(new DocsViewModel(ctx)) { Owner = Application.Current.MainWindow }.Show());

        // The catalog loads once at start; new releases may make upgrades available.
        Install.CatalogLoaded += () => Ui.OnUi(Services.RefreshUpgrades);
        _ = Install.LoadAsync(refresh: false);
    }

    public SynContext Context { get; }
    public ServicesViewModel Services { get; }
    public InstallViewModel Install { get; }
    public SitesViewModel Sites { get; }
    public SynAppsViewModel SynApps { get; }
    public LogsViewModel Logs { get; }
    public UpdatesViewModel Updates { get; }
    public SettingsViewModel Settings { get; }

    public ICommand OpenDocsCommand { get; }

    /// <summary>The page shown; the log view follows its files only while it is shown.</summary>
    public int SelectedPage
    {
        get => _selectedPage;
        set
        {
            var old = _selectedPage;
            if (!Set(ref _selectedPage, value)) return;
            if (old == LogsPage) Logs.Deactivate();
            if (value == LogsPage) Logs.Activate();
        }
    }

    /// <summary>Opens the Logs page on a package's newest log.</summary>
    public void ShowLogs(string packageId)
    {
        SelectedPage = LogsPage;
        Logs.Activate(packageId);
    }
}
