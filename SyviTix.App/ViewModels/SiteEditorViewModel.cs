/*
 * Backs the add or edit site dialog. The constructor fills the web server and PHP choices from the
 * package store, then seeds the fields with defaults or with the values of an existing site.
 * Property setters keep dependent values in step: editing the domain re-derives the document root
 * until a root is set by hand, and changes to domain, server or SSL refresh UrlPreview. SaveAsync
 * builds a Site from the fields, lowercases its domain and asks the site service to validate it.
 * It saves only when validation passes, on a background thread, and reports any problem through
 * Error.
 */
using SyviTix.Core;
using SyviTix.Core.Catalog;
using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.App.ViewModels;

public sealed record PhpOption(InstalledPackage? Package, string Label)
{
    /// <summary>
    /// Returning Label means a control that shows the option without a template displays its label
    /// text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class SiteEditorViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private readonly Site? _existing;
    /// <summary>
    /// True once the document root has been set through its property or taken from an existing
    /// site; while it is false, every Domain change overwrites the root with DefaultRoot.
    /// </summary>
    private bool _rootTouched;

    public SiteEditorViewModel(SynContext ctx, Site? existing)
    {
        _ctx = ctx;
        _existing = existing;

        Servers = ctx.Store.State.Packages.Where(p => PackageKindInfo.IsWebServer(p.Kind)).ToList();
        // The first option has no package and stands for static files. Installed PHP versions
        // follow, newest first, ordered by parsed version rather than by text.
        PhpOptions = new[] { new PhpOption(null, "None (static files)") }
            .Concat(ctx.Store.PackagesOf(PackageKind.Php)
                .OrderByDescending(p => CatalogService.ParseVersion(p.Version))
                .Select(p => new PhpOption(p, "PHP " + p.Version)))
            .ToList();

        if (existing is null)
        {
            _server = Servers.FirstOrDefault();
            // A new site defaults to the newest PHP, which is the second option; with no PHP
            // installed, Skip(1) yields nothing and the static option is used.
            _php = PhpOptions.Skip(1).FirstOrDefault() ?? PhpOptions[0];
            // The TLD preference is appended as it is stored, with no separator added here.
            _domain = "myproject" + ctx.Store.State.Preferences.DefaultTld;
            _documentRoot = DefaultRoot(_domain);
        }
        else
        {
            _domain = existing.Domain;
            _aliases = string.Join(" ", existing.Aliases);
            _documentRoot = existing.DocumentRoot;
            _rootTouched = true;
            // If the stored server or PHP package can no longer be found, the first server or the
            // static option is selected instead.
            _server = Servers.FirstOrDefault(s => s.Id == existing.WebServerId) ?? Servers.FirstOrDefault();
            _php = PhpOptions.FirstOrDefault(o => o.Package?.Id == existing.PhpId) ?? PhpOptions[0];
            _ssl = existing.Ssl;
        }
        BrowseCommand = new RelayCommand(Browse);
    }

    public string Title => _existing is null ? "Add site" : "Edit " + _existing.Domain;

    public IReadOnlyList<InstalledPackage> Servers { get; }
    public IReadOnlyList<PhpOption> PhpOptions { get; }

    public ICommand BrowseCommand { get; }

    private string _domain = "";
    public string Domain
    {
        get => _domain;
        set
        {
            // Nothing dependent is refreshed when Set reports no change.
            if (!Set(ref _domain, value)) return;
            if (!_rootTouched)
            {
                // The field is written directly rather than through DocumentRoot, so a derived
                // root does not count as a manual choice.
                _documentRoot = DefaultRoot(value);
                OnPropertyChanged(nameof(DocumentRoot));
            }
            OnPropertyChanged(nameof(UrlPreview));
        }
    }

    private string _aliases = "";
    public string Aliases { get => _aliases; set => Set(ref _aliases, value); }

    private string _documentRoot = "";
    public string DocumentRoot { get => _documentRoot; set { if (Set(ref _documentRoot, value)) _rootTouched = true; } }

    private InstalledPackage? _server;
    public InstalledPackage? Server
    {
        get => _server;
        set
        {
            if (!Set(ref _server, value)) return;
            OnPropertyChanged(nameof(UrlPreview));
            OnPropertyChanged(nameof(ServerNote));
        }
    }

    /// <summary>
    /// The note is non-null only for a LiteSpeed server; the Server setter raises its change
    /// notice.
    /// </summary>
    public string? ServerNote => Server?.Kind == PackageKind.LiteSpeed
        ? $"OpenLiteSpeed runs in Docker with its own PHP {LiteSpeedHandler.BundledPhp(Server)} (lsphp), so the PHP choice is ignored. " +
          "Reach SyviTix databases from the site at host.docker.internal. Docker Desktop must be running."
        : null;

    private PhpOption _php;
    public PhpOption Php { get => _php; set => Set(ref _php, value); }

    private bool _ssl;
    public bool Ssl { get => _ssl; set { if (Set(ref _ssl, value)) OnPropertyChanged(nameof(UrlPreview)); } }

    private string? _error;
    public string? Error { get => _error; set => Set(ref _error, value); }

    private bool _saving;
    public bool IsSaving { get => _saving; set => Set(ref _saving, value); }

    public string UrlPreview
    {
        get
        {
            var host = string.IsNullOrWhiteSpace(Domain) ? "example.test" : Domain.Trim().ToLowerInvariant();
            if (Server is null) return "";
            var port = Ssl ? Server.SslPort : Server.Port;
            var @default = Ssl ? 443 : 80;
            return $"{(Ssl ? "https" : "http")}://{host}{(port == @default ? "" : $":{port}")}/";
        }
    }

    private string DefaultRoot(string domain)
    {
        // Every character other than a letter, digit, hyphen or dot becomes a hyphen, so "My
        // Site.test" gives "my-site.test". A blank domain gives the folder name "site" under the
        // www path.
        var name = new string((domain ?? "").Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c is '.' ? c : '-').ToArray());
        return Path.Combine(_ctx.Paths.Www, string.IsNullOrEmpty(name) ? "site" : name);
    }

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the document root" };
        // The dialog opens at the current root only when that folder exists. A chosen folder goes
        // through the DocumentRoot setter, so it counts as a manual choice.
        if (Directory.Exists(DocumentRoot)) dialog.InitialDirectory = DocumentRoot;
        if (dialog.ShowDialog() == true) DocumentRoot = dialog.FolderName;
    }

    public async Task<bool> SaveAsync()
    {
        Error = null;
        // When editing, Id and CreatedAt come from the existing site, so the site keeps its
        // identity and creation time. Aliases are split on spaces, commas and semicolons, with
        // empty pieces dropped.
        var site = new Site
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            CreatedAt = _existing?.CreatedAt ?? DateTime.Now,
            Domain = Domain,
            Aliases = Aliases.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries).ToList(),
            DocumentRoot = DocumentRoot,
            WebServerId = Server?.Id,
            PhpId = Php?.Package?.Id,
            Ssl = Ssl
        };
        // The domain is normalised after the object is built but before validation, so Validate
        // and SaveAsync both see the trimmed, lowercased form.
        site.Domain = site.Domain.Trim().ToLowerInvariant();

        // A non-null result is a message that stops the save and is shown in Error.
        var problem = _ctx.Sites.Validate(site);
        if (problem is not null)
        {
            Error = problem;
            return false;
        }

        IsSaving = true;
        try
        {
            // The save runs through Task.Run, off the calling thread. Any exception becomes the
            // Error text and a false result, and the finally block clears IsSaving on every path.
            await Task.Run(() => _ctx.Sites.SaveAsync(site));
            return true;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }
}
