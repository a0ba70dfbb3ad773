/*
 * Drives the self-update screen. It asks the update service for releases newer than the running
 * assembly version, lists them as selectable choices, then downloads the chosen installer package
 * and runs it. The last check time, the skipped version and the auto-check setting live in the
 * store's preferences and are saved right away. Selecting an UpdateChoice sets Available, which
 * the install command uses, and IsBusy gates the check, install, skip and cancel commands during a
 * check or download. CheckOnStartupAsync runs a quiet check at most every 20 hours and raises
 * UpdateFound unless the newest release was skipped.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using SyviTix.Core;
using SyviTix.Core.Updates;

namespace SyviTix.App.ViewModels;

public sealed class UpdatesViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private readonly UpdateService _service;
    /// <summary>
    /// The release the install button targets; a check or a choice selection sets it.
    /// </summary>
    private UpdateManifest? _available;
    private bool _busy;
    private double _progress;
    /// <summary>
    /// Set only while a download runs; the cancel command signals it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _status = "";

    /// <summary>
    /// Newer releases in the order the service returns them. The start-up check and Skip treat the
    /// first one as newest.
    /// </summary>
    public ObservableCollection<UpdateChoice> Versions { get; } = [];

    public UpdatesViewModel(SynContext ctx)
    {
        _ctx = ctx;
        _service = new UpdateService(ctx.Paths);

        CheckCommand = new AsyncCommand(() => CheckAsync(manual: true), () => !IsBusy);
        InstallCommand = new AsyncCommand(InstallAsync, () => !IsBusy && Available != null);
        SkipCommand = new RelayCommand(Skip, () => !IsBusy && Available != null);
        // _cts is null during a check, so cancelling has an effect only during a download.
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        OpenWebsiteCommand = new RelayCommand(() => Ui.Open("https://releases.example/updates/"));

        // Shows the last check time before any check runs in this session.
        _status = LastCheckText();
    }

    /// <summary>Version of this build as major.minor.build.</summary>
    public static Version CurrentVersion
    {
        get
        {
            var v = typeof(UpdatesViewModel).Assembly.GetName().Version;
            return v is null ? new Version(0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    public string CurrentVersionText => CurrentVersion.ToString(3);

    /// <summary>The public directory where the updates live.</summary>
    public string UpdatesUrl => "https://releases.example/updates/";

    /// <summary>Raised when a startup check found something, so the shell can announce it.</summary>
    public event Action<UpdateManifest>? UpdateFound;

    public ICommand CheckCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand SkipCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenWebsiteCommand { get; }

    public bool CheckAutomatically
    {
        get => _ctx.Store.State.Preferences.CheckForUpdates;
        set
        {
            _ctx.Store.State.Preferences.CheckForUpdates = value;
            _ctx.Store.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A picker is shown only when more than one newer release exists.
    /// </summary>
    public bool HasChoice => Versions.Count > 1;

    /// <summary>The version the install button will download.</summary>
    public UpdateManifest? Available
    {
        get => _available;
        set
        {
            // Dependent texts are notified only on a real change.
            if (!Set(ref _available, value)) return;
            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(AvailableTitle));
            OnPropertyChanged(nameof(AvailableNotes));
        }
    }

    public bool HasUpdate => Available != null;

    /// <summary>
    /// With three releases the title reads "3 newer versions are available", with no date. With
    /// one, it names that release and adds its release text when present.
    /// </summary>
    public string AvailableTitle => Available is null ? ""
        : (Versions.Count > 1 ? $"{Versions.Count} newer versions are available" : $"SyviTix {Available.Version} is available")
          + (Versions.Count > 1 || string.IsNullOrWhiteSpace(Available.Released) ? "" : $" (released {Available.Released})");

    public string AvailableNotes => Available?.Notes?.Trim() ?? "";

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Requery lets the command predicates that read IsBusy re-evaluate each time it flips.
            if (Set(ref _busy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    /// <summary>Checks silently at start-up, at most once every 20 hours.</summary>
    public async Task CheckOnStartupAsync()
    {
        var prefs = _ctx.Store.State.Preferences;
        if (!prefs.CheckForUpdates) return;
        // Throttle: a check made 5 hours ago returns here, while one made 21 hours ago lets the
        // check run.
        if (prefs.LastUpdateCheckUtc is { } last && DateTime.UtcNow - last < TimeSpan.FromHours(20)) return;

        await CheckAsync(manual: false);

        // Announces the first listed release unless preferences hold that exact version as
        // skipped.
        var newest = Versions.FirstOrDefault()?.Manifest;
        if (newest is not null && newest.Version != prefs.SkippedVersion)
            UpdateFound?.Invoke(newest);
    }

    private async Task CheckAsync(bool manual)
    {
        IsBusy = true;
        Status = "Checking releases.example for updates…";
        try
        {
            var result = await _service.CheckAsync(CurrentVersion);
            // The time is saved only after a successful response, so a failed check does not
            // postpone the next start-up check.
            _ctx.Store.State.Preferences.LastUpdateCheckUtc = DateTime.UtcNow;
            _ctx.Store.Save();
            Versions.Clear();
            foreach (var manifest in result.Newer)
                Versions.Add(new UpdateChoice(manifest, c => Available = c.Manifest));
            var first = Versions.FirstOrDefault();
            // Marking the first choice fires its callback and sets Available, which the next line
            // then overrides with the service's Latest.
            if (first != null) first.IsSelected = true;
            Available = result.Latest;
            // HasChoice and AvailableTitle read Versions, which Available's setter does not
            // announce, so they are notified here.
            OnPropertyChanged(nameof(HasChoice));
            OnPropertyChanged(nameof(AvailableTitle));
            Status = result.IsNewer
                ? result.Newer.Count > 1
                    ? $"Choose the version to upgrade to. You have {CurrentVersionText}; the newest is {result.Latest.Version}."
                    : $"Version {result.Latest.Version} is ready to install. You have {CurrentVersionText}."
                : $"SyviTix {CurrentVersionText} is up to date. {LastCheckText()}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Timeouts arrive as TaskCanceledException and get a fixed message, other caught
            // failures show their own text, and any exception of another type propagates.
            Status = "Could not check for updates: " + (ex is TaskCanceledException
                ? "releases.example did not answer in time."
                : ex.Message);
            // Only a manual check clears the list; a failed start-up check leaves earlier results
            // in place.
            if (manual)
            {
                Versions.Clear();
                Available = null;
                OnPropertyChanged(nameof(HasChoice));
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task InstallAsync()
    {
        // Captured once, so a selection change during the download does not change what gets
        // installed.
        var manifest = Available;
        if (manifest is null) return;
        if (!Ui.Confirm(
                $"Download and install SyviTix {manifest.Version}?\n\n" +
                "SyviTix stops your services and closes while the installer runs. Windows asks for " +
                "administrator permission. Your packages, databases and sites are kept."))
            return;

        IsBusy = true;
        _cts = new CancellationTokenSource();
        try
        {
            Status = $"Downloading SyviTix {manifest.Version}…";
            // Progress<T> posts its reports to the UI context it was created on, which lets the
            // callback set Progress directly.
            var msi = await _service.DownloadAsync(
                manifest,
                new Progress<double>(p => Progress = p),
                _cts.Token);

            Status = "Starting the installer…";
            // Runs msiexec through the shell with its install switch on the downloaded file,
            // quoting the path in case it has spaces.
            Process.Start(new ProcessStartInfo("msiexec.exe", $"/i \"{msi}\"") { UseShellExecute = true });

            // The installer stops the services and replaces this executable;
            // get out of the way.
            ((App)System.Windows.Application.Current).ExitApplication();
        }
        catch (OperationCanceledException)
        {
            // Reached when the cancel command fires during the download.
            Status = "Download cancelled.";
        }
        catch (Exception ex)
        {
            Status = "The update was not installed: " + ex.Message;
        }
        finally
        {
            // Resets busy state and progress and disposes the token source in every outcome,
            // including cancel and failure.
            IsBusy = false;
            Progress = 0;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void Skip()
    {
        // Skips the newest listed release, which need not be the one currently selected.
        var manifest = Versions.FirstOrDefault()?.Manifest;
        if (manifest is null) return;
        _ctx.Store.State.Preferences.SkippedVersion = manifest.Version;
        _ctx.Store.Save();
        Status = $"Version {manifest.Version} won't be announced automatically. " +
                 "You can still install any version from here.";
    }

    /// <summary>
    /// Shows the saved UTC time in local short date-and-time form.
    /// </summary>
    private string LastCheckText() =>
        _ctx.Store.State.Preferences.LastUpdateCheckUtc is { } last
            ? $"Last checked {last.ToLocalTime():g}."
            : "Not checked yet.";
}

/// <summary>One selectable version inside the updater.</summary>
public sealed class UpdateChoice : ObservableObject
{
    private readonly Action<UpdateChoice> _onSelected;
    private bool _selected;

    /// <summary>
    /// onSelected is the owner's hook that makes this release the install target.
    /// </summary>
    public UpdateChoice(UpdateManifest manifest, Action<UpdateChoice> onSelected)
    {
        _onSelected = onSelected;
        Manifest = manifest;
    }

    public UpdateManifest Manifest { get; }

    /// <summary>
    /// Empty when the manifest has no release text.
    /// </summary>
    public string ReleasedText => string.IsNullOrWhiteSpace(Manifest.Released)
        ? "" : $"released {Manifest.Released}";

    public bool IsSelected
    {
        get => _selected;
        // Only a change to selected invokes the callback; deselecting does nothing.
        set { if (Set(ref _selected, value) && value) _onSelected(this); }
    }
}
