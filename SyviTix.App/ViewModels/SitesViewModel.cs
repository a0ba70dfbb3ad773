/*
 * Lists the configured sites sorted by domain and rebuilds the list on every store change, handing
 * the reload to Ui.OnUi. Adding and editing both open SiteEditorWindow over a SiteEditorViewModel,
 * but only when a web server package is installed; deleting asks for confirmation first. Each row
 * is a SiteItemViewModel whose edit and delete commands call back into this page. HostsOutOfSync
 * is recomputed on each reload.
 */
using System.Collections.ObjectModel;
using SyviTix.App.Views;
using SyviTix.Core;
using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.App.ViewModels;

public sealed class SitesViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private bool _hostsOutOfSync;

    public ObservableCollection<SiteItemViewModel> Items { get; } = new();
    public SitesViewModel(SynContext ctx)
    {
        _ctx = ctx;
        AddCommand = new AsyncCommand(() => EditAsync(null));
        FixHostsCommand = new AsyncCommand(FixHostsAsync);
        // Store changes reload through Ui.OnUi; the constructor then loads once directly.
        _ctx.Store.Changed += (_, _) => Ui.OnUi(Reload);
        Reload();
    }

    public void Reload()
    {
        // Every row is discarded and recreated, so each reload reflects the store's current sites
        // rather than patching old rows.
        Items.Clear();
        foreach (var site in _ctx.Store.State.Sites.OrderBy(s => s.Domain))
            Items.Add(new SiteItemViewModel(_ctx, site, this));
        OnPropertyChanged(nameof(IsEmpty));
        // The hosts check runs only when ManageHostsFile is on; otherwise the flag is false.
        HostsOutOfSync = _ctx.Store.State.Preferences.ManageHostsFile && !_ctx.Sites.HostsInSync();
    }

    public ICommand AddCommand { get; }
    public ICommand FixHostsCommand { get; }

    public bool IsEmpty => Items.Count == 0;
    public bool HostsOutOfSync { get => _hostsOutOfSync; private set => Set(ref _hostsOutOfSync, value); }

    public async Task EditAsync(Site? existing)
    {
        if (!_ctx.Store.State.Packages.Any(p => PackageKindInfo.IsWebServer(p.Kind)))
        {
            Ui.Info("Install Apache or Nginx first (Install tab), then add sites.");
            return;
        }
        var vm = new SiteEditorViewModel(_ctx, existing);
        var dlg = new SiteEditorWindow(vm) { Owner = Application.Current.MainWindow };
        // The list is reloaded only when the dialog reports true.
        if (dlg.ShowDialog() == true)
        {
            Reload();
            await Task.CompletedTask;
        }
    }

    public async Task DeleteAsync(Site site)
    {
        // Cancelling returns before anything is touched; the message states that the site's files
        // stay on disk.
        if (!Ui.Confirm($"Remove the site {site.Domain}?\n\nIts files in {site.DocumentRoot} are kept."))
            return;
        await _ctx.Sites.DeleteAsync(site);
    }

    private async Task FixHostsAsync()
    {
        // A false result means the hosts file was not written. Reload runs either way, so
        // HostsOutOfSync reflects the outcome.
        if (!await _ctx.Sites.SyncHostsAsync())
            Ui.Error("The hosts file was not updated. SyviTix needs administrator permission to edit it.");
        Reload();
    }
}

public sealed class SiteItemViewModel : ObservableObject
{
    private readonly SynContext _ctx;

    /// <summary>
    /// Edit and delete go through the parent page, so its server check, dialog and confirmation
    /// apply to each row.
    /// </summary>
    public SiteItemViewModel(SynContext ctx, Site site, SitesViewModel parent)
    {
        _ctx = ctx;
        Site = site;
        OpenCommand = new RelayCommand(() => Ui.Open(Url));
        FolderCommand = new RelayCommand(() => Ui.Open(site.DocumentRoot));
        EditCommand = new AsyncCommand(() => parent.EditAsync(site));
        DeleteCommand = new AsyncCommand(() => parent.DeleteAsync(site));
    }

    public Site Site { get; }
    public string Domain => Site.Domain;
    public string Url => _ctx.Sites.Url(Site);
    public string Aliases => Site.Aliases.Count == 0 ? "" : "also " + string.Join(", ", Site.Aliases);
    public string DocumentRoot => Site.DocumentRoot;
    /// <summary>
    /// The server and PHP names are looked up by id on each read; a missing package shows "No web
    /// server" or "Static".
    /// </summary>
    public string Server => _ctx.Store.FindPackage(Site.WebServerId)?.DisplayName ?? "No web server";
    public string Php
    {
        get
        {
            var php = _ctx.Store.FindPackage(Site.PhpId);
            return php is null ? "Static" : "PHP " + php.Version;
        }
    }
    public bool Ssl => Site.Ssl;
    /// <summary>
    /// False when the site has no web server assigned, without asking the services.
    /// </summary>
    public bool IsServerRunning => Site.WebServerId is not null && _ctx.Services.IsRunning(Site.WebServerId);

    public ICommand OpenCommand { get; }
    public ICommand FolderCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
}
