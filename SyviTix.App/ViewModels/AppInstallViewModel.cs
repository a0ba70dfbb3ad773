/*
 * Drives the window that installs a web app. The constructor fills the server, PHP and database
 * lists from the store, picks defaults, suggests a free domain and a matching folder, and starts
 * looking up the latest release without waiting for it. Install stays disabled until that release
 * arrives. The Domain setter moves the install folder along with the domain until the user sets a
 * folder themselves. InstallAsync checks the request, runs the install on a worker thread, shows
 * progress through Status and Progress, and sets IsDone on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using SyviTix.Core;
using SyviTix.Core.Apps;
using SyviTix.Core.Catalog;
using SyviTix.Core.Models;

namespace SyviTix.App.ViewModels;

/// <summary>
/// The “Choose a version / folder / domain / database, click Install” window.
///
/// The latest version is looked up the moment the window opens, so
/// the user is never installing something that is already out of date.
/// </summary>
public sealed class AppInstallViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    /// <summary>
    /// Exists only while an install runs; CancelCommand cancels through it and InstallAsync
    /// disposes and clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    public AppInstallViewModel(SynContext ctx, AppDefinition app)
    {
        _ctx = ctx;
        App = app;

        // Only Apache and Nginx packages count as web servers.
        Servers = ctx.Store.State.Packages.Where(p => p.Kind is PackageKind.Apache or PackageKind.Nginx).ToList();
        // Newest PHP first, so the default picked below is the highest version installed.
        PhpVersions = ctx.Store.PackagesOf(PackageKind.Php)
                         .OrderByDescending(p => CatalogService.ParseVersion(p.Version))
                         .ToList();
        DbServers = ctx.Apps.Db.Servers;

        // Apache is preferred; otherwise the first server of any kind is used, or null if none is
        // installed.
        _server = Servers.FirstOrDefault(p => p.Kind == PackageKind.Apache) ?? Servers.FirstOrDefault();
        // On the newest-first list this picks the highest version if it meets the app's MinPhp,
        // and falls back to the newest version when none does.
        _php = PhpVersions.FirstOrDefault(p => CatalogService.ParseVersion(p.Version) >= app.MinPhp)
               ?? PhpVersions.FirstOrDefault();
        _db = DbServers.FirstOrDefault();

        // An empty or missing preference falls back to ".test", so an app with Id "blog" starts as
        // "blog.test".
        var tld = ctx.Store.State.Preferences.DefaultTld is { Length: > 0 } t ? t : ".test";
        // FreeDomain runs before DefaultPath so the folder is named after a domain that is neither
        // used by a site nor backed by an existing folder.
        _domain = FreeDomain(app.Id + tld);
        _installPath = DefaultPath(_domain);
        _siteTitle = "My " + app.Name + " site";
        _adminPassword = DatabaseAdmin.NewPassword(14);

        // Release is part of the condition, so Install stays disabled until LoadReleaseAsync has
        // set it.
        InstallCommand = new AsyncCommand(InstallAsync, () => !IsBusy && !IsDone && Release is not null);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        BrowseCommand = new RelayCommand(Browse, () => !IsBusy);
        OpenSiteCommand = new RelayCommand(() => { if (InstalledUrl is not null) Ui.Open(InstalledUrl); });

        // Not awaited so the constructor returns at once; LoadReleaseAsync catches its own errors
        // and reports them through Error.
        _ = LoadReleaseAsync();
    }

    public AppDefinition App { get; }
    public string Title => "Install " + App.Name;

    // Choices the user can make.
    public IReadOnlyList<InstalledPackage> Servers { get; }
    public IReadOnlyList<InstalledPackage> PhpVersions { get; }
    public IReadOnlyList<InstalledPackage> DbServers { get; }

    public bool NeedsTitle => App.Fields.Contains(AppField.SiteTitle);
    public bool NeedsAdmin => App.Fields.Contains(AppField.AdminUser);
    public bool NeedsDatabase => App.NeedsDatabase;
    public bool NeedsPackageFile => App.ManualDownloadPage is not null;

    // The file the user downloaded themselves (a manual-download app)
    private string _packageFile = "";
    /// <summary>
    /// Spaces and surrounding double quotes are stripped, so a pasted quoted path such as
    /// "C:\x.zip" with its quotes is stored without them.
    /// </summary>
    public string PackageFile { get => _packageFile; set => Set(ref _packageFile, value.Trim().Trim('"')); }

    public ICommand OpenDownloadPageCommand => new RelayCommand(() => Ui.Open(App.ManualDownloadPage));
    public ICommand BrowsePackageCommand => new RelayCommand(() =>
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose the " + App.Name + " zip you downloaded",
            Filter = "Zip files (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads",
        };
        if (dlg.ShowDialog() == true)
            PackageFile = dlg.FileName;
    });

    // ---------------------------------------------------------------- version

    private AppRelease? _release;
    public AppRelease? Release
    {
        get => _release;
        // Install's CanExecute reads Release, and WPF must be told to check it again once the
        // lookup finishes.
        private set { Set(ref _release, value); OnPropertyChanged(nameof(VersionText)); CommandManager.InvalidateRequerySuggested(); }
    }
    public string VersionText => Release is null
        ? "Checking for the latest version…"
        : $"Version {Release.Version}, from {new Uri(App.Website).Host}";

    // ------------------------------------------------------------- user input

    private string _domain;
    public string Domain
    {
        get => _domain;
        set
        {
            // The value is trimmed and lower-cased before comparing, and nothing else runs when
            // the result is unchanged.
            if (!Set(ref _domain, value.Trim().ToLowerInvariant())) return;
            // This writes the field directly rather than through InstallPath, so following the
            // domain never sets _pathEdited; for example, "Shop.Test " becomes "shop.test" with
            // the folder Www\shop.test.
            if (!_pathEdited) { _installPath = DefaultPath(_domain); OnPropertyChanged(nameof(InstallPath)); }
            OnPropertyChanged(nameof(UrlPreview));
        }
    }

    private string _installPath;
    /// <summary>True once the user picks a folder themselves – then it is left alone.</summary>
    private bool _pathEdited;
    public string InstallPath
    {
        get => _installPath;
        // Any write marks the path as chosen, even the same value, and from then on Domain changes
        // leave the folder alone.
        set { _pathEdited = true; Set(ref _installPath, value); }
    }

    public string UrlPreview => (Ssl ? "https://" : "http://") + Domain + "/";

    private InstalledPackage? _server;
    public InstalledPackage? Server { get => _server; set => Set(ref _server, value); }

    private InstalledPackage? _php;
    public InstalledPackage? Php { get => _php; set => Set(ref _php, value); }

    private InstalledPackage? _db;
    public InstalledPackage? Db { get => _db; set => Set(ref _db, value); }

    private bool _ssl;
    public bool Ssl { get => _ssl; set { Set(ref _ssl, value); OnPropertyChanged(nameof(UrlPreview)); } }

    private string _siteTitle;
    public string SiteTitle { get => _siteTitle; set => Set(ref _siteTitle, value); }

    private string _adminUser = "admin";
    public string AdminUser { get => _adminUser; set => Set(ref _adminUser, value.Trim()); }

    private string _adminPassword;
    public string AdminPassword { get => _adminPassword; set => Set(ref _adminPassword, value); }

    private string _adminEmail = "admin@example.test";
    public string AdminEmail { get => _adminEmail; set => Set(ref _adminEmail, value.Trim()); }

    // ------------------------------------------------------------- install

    private bool _busy;
    public bool IsBusy
    {
        get => _busy;
        // IsEditable and every command's CanExecute depend on this flag, so both are refreshed
        // only when the value really changes.
        private set { if (Set(ref _busy, value)) { OnPropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); } }
    }

    private bool _done;
    public bool IsDone
    {
        get => _done;
        private set { if (Set(ref _done, value)) { OnPropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool IsEditable => !IsBusy && !IsDone;

    private string? _error;
    public string? Error { get => _error; private set => Set(ref _error, value); }

    private string? _status;
    public string? Status { get => _status; private set => Set(ref _status, value); }

    private double? _progress;
    /// <summary>
    /// A null fraction means the current stage has no measurable progress, which the bar shows as
    /// indeterminate.
    /// </summary>
    public double? Progress { get => _progress; private set { Set(ref _progress, value); OnPropertyChanged(nameof(IsIndeterminate)); } }
    public bool IsIndeterminate => Progress is null;

    /// <summary>
    /// Plain auto-properties; InstallAsync raises their change notifications itself after setting
    /// them.
    /// </summary>
    public string? InstalledUrl { get; private set; }
    public string? DoneText { get; private set; }

    public ICommand InstallCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand OpenSiteCommand { get; }

    // ------------------------------------------------------------- methods

    private async Task LoadReleaseAsync()
    {
        try { Release = await AppCatalog.LatestAsync(App); }
        catch (Exception ex) { Error = "Could not look up the latest version: " + ex.Message; }
    }

    /// <summary>
    /// Runs from InstallCommand; bails out quietly when a required choice is still missing.
    /// </summary>
    private async Task InstallAsync()
    {
        Error = null;
        if (Release is null || Server is null || Php is null)
            return;

        var request = new AppInstallRequest
        {
            App = App,
            Release = Release,
            Domain = Domain,
            InstallPath = InstallPath,
            WebServerId = Server.Id,
            PhpId = Php.Id,
            DbServerId = Db?.Id,
            Ssl = Ssl,
            PackageFile = NeedsPackageFile && PackageFile.Length > 0 ? PackageFile : null,
            SiteTitle = SiteTitle.Trim(),
            AdminUser = AdminUser,
            AdminPassword = AdminPassword,
            AdminEmail = AdminEmail,
        };

        // A non-null result is a message for the user, and the install does not start.
        var problem = _ctx.Apps.Validate(request);
        if (problem is not null) { Error = problem; return; }

        IsBusy = true;
        _cts = new CancellationTokenSource();
        // Progress<T> is created here on the UI thread, so its callback updates the bound
        // properties on that thread even though the install runs on a worker.
        var progress = new Progress<Core.Install.InstallProgress>(p => { Status = p.Stage; Progress = p.Fraction; });

        try
        {
            var app = await Task.Run(() => _ctx.Apps.InstallAsync(request, progress, _cts.Token));
            // The installed app only carries a site id; the site is looked up in the store to
            // build its URL, and the URL stays null if no site matches.
            var site = _ctx.Store.State.Sites.FirstOrDefault(s => s.Id == app.SiteId);
            InstalledUrl = site is not null ? _ctx.Sites.Url(site) : null;

            DoneText = $"{App.Name} is installed at {InstalledUrl}" + (NeedsAdmin
                ? $"\n\nAdmin: {InstalledUrl}{App.AdminPath}\nUser: {AdminUser}\nPassword: {AdminPassword}\n\nThe password is shown only now; the details button on SynApps shows the database credentials."
                : "");
            OnPropertyChanged(nameof(InstalledUrl));
            OnPropertyChanged(nameof(DoneText));
            IsDone = true;
        }
        catch (OperationCanceledException)
        {
            Error = "Install cancelled. Nothing was left behind.";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // The source is disposed and cleared on every path, which also turns CancelCommand off
            // through IsBusy.
            _cts.Dispose();
            _cts = null;
        }
    }

    private void Browse()
    {
        var dlg = new OpenFolderDialog { Title = "Choose an empty folder for " + App.Name };
        if (dlg.ShowDialog() == true)
            InstallPath = dlg.FolderName;
    }

    /// <summary>
    /// Characters other than lower-case letters, digits, dots and hyphens become hyphens, so "my
    /// site.test" gives "my-site.test"; an empty domain gives the folder "app".
    /// </summary>
    private string DefaultPath(string domain) => Path.Combine(
        _ctx.Paths.Www,
        Regex.Replace(domain, @"[^a-z0-9.-]", "-") is { Length: > 0 } d ? d : "app");

    /// <summary>
    /// Appends 2, 3, … before the first dot until neither any site's host names nor the default
    /// folder use the candidate: "blog.test" becomes "blog2.test", then "blog3.test".
    /// </summary>
    private string FreeDomain(string wanted)
    {
        var taken = _ctx.Store.State.Sites.SelectMany(s => s.AllHostNames).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var dot = wanted.IndexOf('.');
        // The split only happens when the dot is not the first character; otherwise the whole
        // string is the name and the number goes at the end.
        var (name, tld) = dot > 0 ? (wanted[..dot], wanted[(dot)..]) : (wanted, "");

        var candidate = wanted;
        for (var n = 2; taken.Contains(candidate) || Directory.Exists(DefaultPath(candidate)); n++)
            candidate = $"{name}{n}{tld}";
        return candidate;
    }
}
