/*
 * Lists the releases newer than one installed package, lets the user pick one, and runs the
 * upgrade through a PackageUpgrader. Loading starts from the constructor without being awaited.
 * Each ReleaseChoice reports its own selection back to set Target, and a set Target enables the
 * upgrade command. The busy and done flags gate both the command and IsEditable, and after a
 * successful upgrade the command stays disabled.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SyviTix.Core;
using SyviTix.Core.Install;
using SyviTix.Core.Models;

namespace SyviTix.App.ViewModels;

/// <summary>
/// The picker that upgrades one installed package to a newer release.
/// </summary>
public sealed class UpgradeViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private readonly PackageUpgrader _upgrader;
    private PackageRelease? _target;
    private bool _busy;
    private bool _done;
    private string? _status;
    private string? _error;
    private bool _removeOld = true;
    /// <summary>
    /// Starts true so NoneAvailable stays false until loading finishes, and no empty-list message
    /// shows while choices are still coming.
    /// </summary>
    private bool _loading = true;

    public ObservableCollection<ReleaseChoice> Choices { get; } = new();

    public UpgradeViewModel(SynContext ctx, InstalledPackage package)
    {
        _ctx = ctx;
        _upgrader = new PackageUpgrader(ctx);
        Package = package;
        UpgradeCommand = new AsyncCommand(UpgradeAsync, () => Target is not null && !IsBusy && !IsDone);
        // Not awaited, so the picker shows at once and the choices fill in when the catalog call
        // returns.
        _ = LoadAsync();
    }

    public InstalledPackage Package { get; }

    public string Title => "Upgrade " + Package.DisplayName;
    public ICommand UpgradeCommand { get; }

    public PackageRelease? Target
    {
        get => _target;
        private set
        {
            Set(ref _target, value);
            // Requery is forced so the upgrade command sees the new selection.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool RemoveOld { get => _removeOld; set => Set(ref _removeOld, value); }

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) { OnPropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); } }
    }

    public bool IsDone
    {
        get => _done;
        private set { if (Set(ref _done, value)) { OnPropertyChanged(nameof(IsEditable)); CommandManager.InvalidateRequerySuggested(); } }
    }

    public bool IsLoading
    {
        get => _loading;
        // NoneAvailable depends on IsLoading, so its notification is raised with it.
        private set { Set(ref _loading, value); OnPropertyChanged(nameof(NoneAvailable)); }
    }

    public bool IsEditable => !IsBusy && !IsDone;
    public bool NoneAvailable => !IsLoading && Choices.Count == 0;

    public string? Status { get => _status; private set => Set(ref _status, value); }
    public string? Error { get => _error; private set => Set(ref _error, value); }

    public string Explanation => Package.Kind == PackageKind.Php
        ? "SyviTix installs the new version, copies your php.ini settings and extensions, moves every site and the command-line php to it, and gives it this version's port."
        : "SyviTix installs the new version, copies your custom settings, moves every site to it, and gives it this version's ports.";

    private async Task LoadAsync()
    {
        // A failed catalog fetch is ignored; NewerReleases is still asked, and the list may then
        // come out empty.
        try { await _ctx.Catalog.GetReleasesAsync(Package.Kind); } catch { }
        foreach (var release in _upgrader.NewerReleases(Package))
            Choices.Add(new ReleaseChoice(release, c => Target = c.Release));
        var first = Choices.FirstOrDefault();
        // Selecting the first choice fires its callback, which sets Target and so enables the
        // upgrade command.
        if (first is not null) first.IsSelected = true;
        IsLoading = false;
    }

    private async Task UpgradeAsync()
    {
        // Target is copied once, so the upgrade uses the release that was chosen when the command
        // started.
        var target = Target;
        if (target is null) return;
        Error = null;
        IsBusy = true;
        // An exception from the upgrade becomes Error for display, and IsBusy is cleared in
        // finally either way.
        try
        {
            var progress = new Progress<InstallProgress>(p => Status = p.Stage);
            var newPackage = await Task.Run(() =>
                _upgrader.UpgradeAsync(Package, target, RemoveOld, progress));
            Status = "Upgraded to " + newPackage.DisplayName + "." +
                     (RemoveOld ? " " + Package.DisplayName + " was removed." : " " + Package.DisplayName + " is still installed.");
            // IsDone keeps the command disabled afterwards, so the same package cannot be upgraded
            // a second time from this picker.
            IsDone = true;
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }
}

/// <summary>
/// One selectable release row that calls back to the picker when it becomes selected.
/// </summary>
public sealed class ReleaseChoice : ObservableObject
{
    private readonly Action<ReleaseChoice> _onSelected;
    private bool _selected;

    public ReleaseChoice(PackageRelease release, Action<ReleaseChoice> onSelected)
    {
        _onSelected = onSelected;
        Release = release;
    }

    public PackageRelease Release { get; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Only a change to true calls back; deselecting a row leaves Target as it was.
            if (Set(ref _selected, value) && value) _onSelected(this);
        }
    }
}
