/*
 * Drives the apps page. The constructor wraps every catalog entry once, builds category filters
 * with counts, fills Filtered and loads the installed list. Changing Search or Category reruns
 * ApplyFilter, which replaces the contents of Filtered and raises the count texts. Installed is
 * reconciled with the store on each store change and after an installer dialog closes. Before
 * opening an installer, the page checks for a web server, PHP and, when the app needs one, a
 * database server; if any is missing, it lists what to install instead.
 */
using System.Collections.ObjectModel;
using SyviTix.App.Views;
using SyviTix.Core;
using SyviTix.Core.Apps;
using SyviTix.Core.Models;

namespace SyviTix.App.ViewModels;

/// <summary>A selectable catalog category, with its number of apps.</summary>
public sealed class CategoryFilter : ObservableObject
{
    /// <summary>
    /// A null Value means all categories; otherwise it is the category name that apps must match
    /// exactly.
    /// </summary>
    public CategoryFilter(string name, int count, string? value)
    {
        Name = name;
        Count = count;
        Value = value;
    }

    public string Name { get; }
    public int Count { get; }
    public string? Value { get; }
    /// <summary>
    /// Name and count are joined with two spaces, for example "Blog  3".
    /// </summary>
    public string Label => $"{Name}  {Count}";

    private bool _selected;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
}

/// <summary>
/// The SynApps page: it shows, in one place, the applications SyviTix has
/// installed for you, and a catalog that can be searched and filtered of
/// everything it knows how to install.
/// </summary>
public sealed class SynAppsViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private CategoryFilter _category;

    public SynAppsViewModel(SynContext ctx)
    {
        _ctx = ctx;
        Catalog = AppCatalog.All.Select(a => new CatalogAppViewModel(a, this)).ToList();

        // "All" comes first, with a null value and the total count. One filter per distinct
        // category follows, sorted by name, so five apps in two categories give All 5 plus two
        // entries.
        var categories = new List<CategoryFilter>
        {
            new("All", Catalog.Count, null)
        };
        categories.AddRange(Catalog.GroupBy(c => c.App.Category)
            .OrderBy(g => g.Key)
            .Select(g => new CategoryFilter(g.Key, g.Count(), g.Key)));
        Categories = categories;
        // The starting selection is set on the field, not through Category, so the filter is
        // applied once explicitly below.
        _category = categories[0];
        _category.IsSelected = true;

        SelectCategoryCommand = new RelayCommand(o =>
        {
            // Only a CategoryFilter parameter changes the selection; anything else is ignored.
            if (o is CategoryFilter c) Category = c;
        });
        ClearSearchCommand = new RelayCommand(() => Search = "");

        ApplyFilter();

        _ctx.Store.Changed += (_, _) => Ui.OnUi(Reload);
        Reload();
    }

    /// <summary>Everything the catalog offers.</summary>
    public IReadOnlyList<CatalogAppViewModel> Catalog { get; }

    /// <summary>The categories to filter by, each with its count.</summary>
    public IReadOnlyList<CategoryFilter> Categories { get; }

    /// <summary>The catalog after searching and filtering by category.</summary>
    public ObservableCollection<CatalogAppViewModel> Filtered { get; } = new();

    public ICommand SelectCategoryCommand { get; }
    public ICommand ClearSearchCommand { get; }

    private string _search = "";
    public string Search { get => _search; set { if (Set(ref _search, value)) ApplyFilter(); } }

    public CategoryFilter Category
    {
        get => _category;
        set
        {
            // Selection flags are updated on every set. ApplyFilter runs only when the category
            // actually changes.
            foreach (var c in Categories) c.IsSelected = c == value;
            if (Set(ref _category, value)) ApplyFilter();
        }
    }

    public bool NoMatches => Filtered.Count == 0;
    /// <summary>
    /// It reads "24 apps" when nothing is filtered out and "5 of 24 apps" otherwise.
    /// </summary>
    public string ResultText => Filtered.Count == Catalog.Count ? $"{Catalog.Count} apps" : $"{Filtered.Count} of {Catalog.Count} apps";

    private void ApplyFilter()
    {
        // The search is split on spaces. An app matches only when every word appears, ignoring
        // case, in its name, category or description, and different words may match different
        // fields. An empty search matches every app in the category. Results are sorted by name.
        var words = Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var shown = Catalog.Where(c => (Category.Value is null || c.App.Category == Category.Value) &&
                                        words.All(w => c.App.Name.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                                                       c.App.Category.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                                                       c.App.Description.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(c => c.App.Name).ToList();

        Filtered.Clear();
        foreach (var app in shown) Filtered.Add(app);
        OnPropertyChanged(nameof(NoMatches));
        OnPropertyChanged(nameof(ResultText));
    }

    // ---------- installed apps ----------

    public ObservableCollection<InstalledAppViewModel> Installed { get; } = new();
    public bool HasInstalled => Installed.Count > 0;

    /// <summary>Rebuilds the installed list when apps are added or removed elsewhere.</summary>
    public void Reload()
    {
        var apps = _ctx.Store.State.Apps.OrderBy(a => a.Title).ToList();
        // Rows whose app is no longer in the store are removed, and apps without a row get a new
        // one, matched by equality of the app objects. New rows are appended rather than sorted
        // in. Every remaining row is then refreshed.
        foreach (var gone in Installed.Where(i => !apps.Contains(i.App)).ToList()) Installed.Remove(gone);
        foreach (var app in apps.Where(a => Installed.All(i => i.App != a)))
            Installed.Add(new InstalledAppViewModel(_ctx, app, this));
        foreach (var i in Installed) i.Refresh();
        OnPropertyChanged(nameof(HasInstalled));
    }

    /// <summary>Opens the installer for an app, once SyviTix has what it needs.</summary>
    public void OpenInstaller(AppDefinition app)
    {
        var missing = new List<string>();
        // This check accepts only Apache or Nginx kinds.
        if (!_ctx.Store.State.Packages.Any(p => p.Kind is PackageKind.Apache or PackageKind.Nginx))
            missing.Add("a web server (Apache or Nginx)");
        if (!_ctx.Store.PackagesOf(PackageKind.Php).Any()) missing.Add("PHP");
        if (app.NeedsDatabase && !_ctx.Apps.Db.Servers.Any()) missing.Add("MariaDB or MySQL");

        if (missing.Count > 0)
        {
            // With only PHP missing, the message reads "needs PHP. Install it…"; with two or more
            // missing, they are comma-joined and the message uses "them".
            Ui.Info($"{app.Name} needs {string.Join(", ", missing)}. Install {(missing.Count == 1 ? "it" : "them")} on the Install page first.");
            return;
        }

        var window = new AppInstallWindow(new AppInstallViewModel(_ctx, app)) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        // The installed list is reloaded after the dialog closes, whatever its result.
        Reload();
    }
}

/// <summary>One application in the catalog, as it is shown in the catalog.</summary>
public sealed class CatalogAppViewModel
{
    public CatalogAppViewModel(AppDefinition app, SynAppsViewModel page)
    {
        App = app;
        InstallCommand = new RelayCommand(() => page.OpenInstaller(app));
        WebsiteCommand = new RelayCommand(() => Ui.Open(app.Website));
    }

    public AppDefinition App { get; }

    /// <summary>Two letters for the icon badge.</summary>
    public string Initials => App.Name.Length < 2 ? App.Name : App.Name[..2];

    /// <summary>
    /// For example, MinPhp 8.1, a database requirement and licence GPL give "PHP 8.1+ ·
    /// MariaDB/MySQL · GPL".
    /// </summary>
    public string Requirements => $"PHP {App.MinPhp}+" + (App.NeedsDatabase ? " · MariaDB/MySQL" : "") + " · " + App.License;

    public ICommand InstallCommand { get; }
    public ICommand WebsiteCommand { get; }
}
