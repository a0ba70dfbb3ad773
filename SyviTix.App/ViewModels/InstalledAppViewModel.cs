/*
 * Backs one row of the installed-apps page: it shows an installed app's name, site, URL and backup
 * summary, and runs its open, admin, folder, details, backup, restore and remove actions. Slow
 * work goes through the context's app and backup services on a worker thread. While that work
 * runs, IsBusy disables the backup, restore and remove commands. After every removal attempt the
 * owning page is told to reload.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using SyviTix.App.Views;
using SyviTix.Core;
using SyviTix.Core.Apps;
using SyviTix.Core.Install;
using SyviTix.Core.Models;
using SyviTix.Core.Services;
using MessageBox = System.Windows.MessageBox;

namespace SyviTix.App.ViewModels;

public sealed class InstalledAppViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    /// <summary>
    /// The owning page, told to reload after every removal attempt.
    /// </summary>
    private readonly SynAppsViewModel _page;
    private bool _busy;
    private string? _status;

    public InstalledAppViewModel(SynContext ctx, InstalledApp app, SynAppsViewModel page)
    {
        _ctx = ctx;
        _page = page;
        App = app;
        // Null when the catalog has no entry for the app id; Name then falls back to the id, and
        // the admin command and HasAdmin turn off.
        Definition = AppCatalog.Find(app.AppId);

        // Open and Admin are enabled only while the app's site still exists in the store, because
        // the URL is built from that site.
        OpenCommand = new RelayCommand(() => { if (Url is { } u) Ui.Open(u); }, () => Site is not null);
        // The admin address is the site URL with the definition's admin path appended by plain
        // string concatenation.
        AdminCommand = new RelayCommand(
            () => { if (Url is { } u && Definition?.AdminPath is { } a) Ui.Open(u + a); },
            () => Site is not null && Definition?.AdminPath is not null);
        FolderCommand = new RelayCommand(() => Ui.Open(App.InstallPath));
        DetailsCommand = new RelayCommand(ShowDetails);
        RemoveCommand = new AsyncCommand(RemoveAsync, () => !IsBusy);
        BackupCommand = new AsyncCommand(BackupAsync, () => !IsBusy);
        // Restore is offered only when at least one backup is listed, and the list is read again
        // each time the command manager requeries.
        RestoreCommand = new AsyncCommand(RestoreAsync, () => !IsBusy && _ctx.Apps.Backups.List(App).Count > 0);
        BackupsFolderCommand = new RelayCommand(() =>
        {
            // Creating the folder first means it exists before it is opened, even when no backup
            // has been made yet.
            Directory.CreateDirectory(_ctx.Apps.Backups.BackupDir(App));
            Ui.Open(_ctx.Apps.Backups.BackupDir(App));
        });
    }

    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public ICommand BackupCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand BackupsFolderCommand { get; }

    public string BackupText
    {
        get
        {
            // Recomputed from the backup list on every read, so bindings only update when a change
            // notification is raised after backup, restore or Refresh. The first listed entry is
            // the one shown as latest.
            var backups = _ctx.Apps.Backups.List(App);
            return backups.Count == 0
                ? "No backups yet"
                : $"{backups.Count} backup{(backups.Count == 1 ? "" : "s")}, latest {backups[0].CreatedAt:g}";
        }
    }

    private async Task BackupAsync()
    {
        IsBusy = true;
        try
        {
            // Progress created here captures the UI context, so stage reports from the worker
            // thread update Status on the UI thread.
            var progress = new Progress<InstallProgress>(p => Status = p.Stage);
            // Task.Run keeps the backup off the UI thread; the awaited result carries the archive
            // path and its size in bytes.
            var backup = await Task.Run(() => _ctx.Apps.Backups.BackupAsync(App, progress));
            Status = null;
            OnPropertyChanged(nameof(BackupText));
            // Dividing the byte count by 1048576 gives megabytes, so 5242880 bytes shows as 5.0
            // MB.
            Ui.Info($"Backed up {App.Title}: files and database, {backup.Size / 1048576.0:0.0} MB.\n\n{backup.File}");
        }
        finally
        {
            IsBusy = false;
            // Cleared here as well, so a failed backup does not leave its last stage showing.
            Status = null;
        }
    }

    private async Task RestoreAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a backup of " + App.Title + " to restore",
            InitialDirectory = _ctx.Apps.Backups.BackupDir(App),
            Filter = "SynApps backups (*.zip)|*.zip"
        };
        // A cancelled or closed dialog returns false or null, and both end the restore before
        // anything changes.
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        // A chosen file that matches a listed backup by path, ignoring case, reuses that entry.
        // Any other zip gets an entry built from its file creation time and length.
        var backup = _ctx.Apps.Backups.List(App)
                         .FirstOrDefault(b => string.Equals(b.File, dlg.FileName, StringComparison.OrdinalIgnoreCase))
                     ?? new AppBackup(dlg.FileName, File.GetCreationTime(dlg.FileName), new FileInfo(dlg.FileName).Length);

        if (!Ui.Confirm(
                $"Restore {App.Title} to the backup from {backup.CreatedAt:g}?\n\n" +
                "Its files and database are replaced with the backup's. " +
                "SynApps backs up the current version first, so you can go back."))
            return;

        IsBusy = true;
        try
        {
            var progress = new Progress<InstallProgress>(p => Status = p.Stage);
            // Runs on a worker thread like the backup. If it throws, the success message is
            // skipped, but finally still clears the busy state and status.
            await Task.Run(() => _ctx.Apps.Backups.RestoreAsync(App, backup, progress));
            OnPropertyChanged(nameof(BackupText));
            Ui.Info($"{App.Title} is restored to {backup.CreatedAt:g}.");
        }
        finally
        {
            IsBusy = false;
            Status = null;
        }
    }

    public InstalledApp App { get; }
    public AppDefinition? Definition { get; }

    /// <summary>
    /// Looked up in the store on each read, so it turns null once the site is deleted, and Subtitle
    /// then shows "site removed".
    /// </summary>
    public Site? Site => _ctx.Store.State.Sites.FirstOrDefault(s => s.Id == App.SiteId);
    public string? Url => Site is null ? null : _ctx.Sites.Url(Site);

    public string Name => Definition?.Name ?? App.AppId;
    /// <summary>
    /// Takes the first two characters, so WordPress gives Wo; a name shorter than two characters is
    /// used whole.
    /// </summary>
    public string Initials => Name.Length < 2 ? Name : Name[..2];
    public string Subtitle => $"{Name} {App.Version} · {Site?.Domain ?? "site removed"}";
    public bool HasAdmin => Definition?.AdminPath is not null;

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Requery is forced only on a real change, so the commands whose can-execute checks
            // IsBusy re-evaluate.
            if (Set(ref _busy, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand OpenCommand { get; }
    public ICommand AdminCommand { get; }
    public ICommand FolderCommand { get; }
    public ICommand DetailsCommand { get; }
    public ICommand RemoveCommand { get; }

    /// <summary>Raises change notifications for the subtitle, URL and backup text.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Url));
        OnPropertyChanged(nameof(BackupText));
    }

    private void ShowDetails()
    {
        // The database server is found by the app's stored server id; if none is found, its name
        // and port print empty.
        var database = _ctx.Store.FindPackage(App.DbServerId);
        Ui.Info(
            $"{App.Title}\n\n" +
            $"App: {Name} {App.Version}\n" +
            $"URL: {Url}\n" +
            $"Folder: {App.InstallPath}\n" +
            $"Installed: {App.InstalledAt:g}\n" +
            (App.AdminUser is null ? "" : $"Admin user: {App.AdminUser} ({App.AdminEmail})\n") +
            (App.DbName is null ? "" :
                $"\nDatabase: {App.DbName} on {database?.DisplayName} (127.0.0.1:{database?.Port})\n" +
                $"Database user: {App.DbUser}\nDatabase password: {App.DbPassword}\n"));
    }

    /// <summary>
    /// The backslash appended to the www path keeps a sibling folder from matching: with www at
    /// C:\s\www, C:\s\www\blog passes but C:\s\www2\blog does not.
    /// </summary>
    private async Task RemoveAsync()
    {
        // Only files inside the www folder are deleted; anything outside it is left alone.
        bool deleteFiles = Path.GetFullPath(App.InstallPath)
            .StartsWith(Path.GetFullPath(_ctx.Paths.Www) + "\\", StringComparison.OrdinalIgnoreCase);

        if (!Ui.Confirm(
                $"Remove {App.Title} ({Site?.Domain})?\n\n" +
                "This deletes its site" +
                (App.DbName is null ? "" : $", its database {App.DbName} and database user") +
                (deleteFiles ? $", and its files in {App.InstallPath}." : $". Its files in {App.InstallPath} are kept because they are outside the www folder.") +
                "\n\nIts backups are kept. This can't be undone."))
            return;

        IsBusy = true;
        try
        {
            await _ctx.Apps.RemoveAsync(App, deleteFiles, true);
        }
        finally
        {
            IsBusy = false;
            // Reloading in finally refreshes the page whether the removal succeeded or threw.
            _page.Reload();
        }
    }
}
