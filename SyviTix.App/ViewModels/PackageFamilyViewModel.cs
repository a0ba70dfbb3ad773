/*
 * Keeps one component kind's release list, its install run and its installed-version summary
 * together for the view. The constructor fills the list from the catalog cache, and LoadAsync
 * later replaces it while trying to keep the same version selected. InstallAsync runs the
 * installer on a worker thread and feeds its progress into Status, Progress and IsIndeterminate.
 * When the run ends, it resets those values and raises the store-backed properties again.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SyviTix.Core;
using SyviTix.Core.Install;
using SyviTix.Core.Models;

namespace SyviTix.App.ViewModels;

/// <summary>
/// State + commands for one component family (PHP, Apache, MySQL): the list of
/// downloadable releases, install of the selected one (with progress and
/// cancel), and the list of installed versions.
/// </summary>
public sealed class PackageFamilyViewModel : ObservableObject
{
    private readonly SynContext _ctx;

    private PackageRelease? _selected;
    private double _progress;
    private bool _indeterminate;
    private bool _busy;
    private CancellationTokenSource? _cts;
    private string _status = "";

    public PackageFamilyViewModel(SynContext ctx, PackageKindInfo info)
    {
        _ctx = ctx;
        Info = info;

        InstallCommand = new AsyncCommand(InstallAsync, () => Selected is not null && !IsBusy && !IsSelectedInstalled);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);

        // Filled from the cached catalog so the list can show something before LoadAsync fetches
        // releases.
        foreach (var release in ctx.Catalog.GetCached(info.Kind))
        {
            Releases.Add(release);
        }
        Selected = Releases.FirstOrDefault();
        UpdateInstalled();
    }

    public PackageKindInfo Info { get; }
    public ObservableCollection<PackageRelease> Releases { get; } = new();

    public ICommand InstallCommand { get; }
    public ICommand CancelCommand { get; }

    public PackageRelease? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value))
            {
                // IsSelectedInstalled has no backing field, so it has to be raised by hand
                // whenever the selection changes.
                OnPropertyChanged(nameof(IsSelectedInstalled));
            }
        }
    }

    /// <summary>True when the selected version is already installed (nothing to do).</summary>
    public bool IsSelectedInstalled =>
        Selected is not null && _ctx.Installer.IsInstalled(Info.Kind, Selected.Version);

    /// <summary>e.g. "Installed: 8.5.6, 8.4.22" or "Not installed" — recomputed after each install.</summary>
    public string InstalledText
    {
        get
        {
            var versions = _ctx.Store.PackagesOf(Info.Kind).Select(p => p.Version).ToList();
            return versions.Count == 0 ? "Not installed" : "Installed: " + string.Join(", ", versions);
        }
    }

    public bool HasInstalled => _ctx.Store.PackagesOf(Info.Kind).Any();

    public string Status { get => _status; private set => Set(ref _status, value); }
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public bool IsIndeterminate { get => _indeterminate; private set => Set(ref _indeterminate, value); }
    public bool IsBusy { get => _busy; private set => Set(ref _busy, value); }

    /// <summary>
    /// The three properties read installer and store state directly, so bindings only see new
    /// values when this raises them.
    /// </summary>
    public void UpdateInstalled()
    {
        OnPropertyChanged(nameof(InstalledText));
        OnPropertyChanged(nameof(HasInstalled));
        OnPropertyChanged(nameof(IsSelectedInstalled));
    }

    public async Task LoadAsync(bool refresh)
    {
        // Matching is by version string. If the kept version is missing from the new list, the
        // first release is selected, or null if the list is empty.
        var keep = Selected?.Version;
        IReadOnlyList<PackageRelease> releases = await _ctx.Catalog.GetReleasesAsync(Info.Kind, refresh);
        Releases.Clear();
        foreach (var release in releases)
        {
            Releases.Add(release);
        }

        Selected = Releases.FirstOrDefault(r => r.Version == keep) ?? Releases.FirstOrDefault();
    }

    private async Task InstallAsync()
    {
        // Captured once so that changing the selection during the run does not change what is
        // being installed or named in the error.
        var release = Selected;
        if (release is null)
        {
            return;
        }

        IsBusy = true;
        _cts = new CancellationTokenSource();
        // Progress<T> captures the synchronization context that is current when it is created, so
        // these callbacks post there and not to the Task.Run thread. A null Fraction switches the
        // bar to indeterminate and resets Progress to 0.
        Progress<InstallProgress> progress = new(p =>
        {
            Status = p.Stage;
            IsIndeterminate = !p.Fraction.HasValue;
            Progress = p.Fraction ?? 0;
        });
        try
        {
            var package = await Task.Run(() => _ctx.Installer.InstallAsync(release, progress, _cts.Token));
            Status = "Installed " + package.DisplayName;
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled";
        }
        catch (Exception ex)
        {
            Status = "Failed";
            Ui.Error($"Installing {Info.DisplayName} {release.Version} failed:\n\n{ex.Message}");
        }
        finally
        {
            // This runs after success, cancel and failure alike. Setting _cts to null makes a
            // later CancelCommand call a no-op instead of touching a disposed source.
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
            IsIndeterminate = false;
            Progress = 0;
            UpdateInstalled();
        }
    }
}
