using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Input;
using System.Windows.Threading;
using SyviTix.Core;

namespace SyviTix.App.ViewModels;

/// <summary>One log file: what to open + the friendly label shown in the picker.</summary>
public sealed record LogFile(string Path, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Log viewer: a picker of every *.log file under the logs folder and a
/// live-tailing text view. Polls every 1.5 seconds (stat-only when
/// nothing changed). Open uses the OS default text editor.
/// </summary>
public sealed class LogsViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private readonly DispatcherTimer _timer;
    private LogFile? _selected;
    private string _content = "";
    private DateTime _lastWrite;
    private bool _follow = true;

    public LogsViewModel(SynContext ctx)
    {
        _ctx = ctx;
        RefreshCommand = new RelayCommand(() => { RefreshList(); LoadContent(force: true); });
        // Guarded again inside the action because the command can be invoked without CanExecute
        // being rechecked.
        OpenCommand = new RelayCommand(() => { if (Selected is not null) { Ui.OpenInEditor(Selected.Path); } }, () => Selected is not null);
        OpenFolderCommand = new RelayCommand(() => Ui.Open(_ctx.Paths.Logs));
        ClearCommand = new RelayCommand(Clear, () => Selected is not null);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Ticks only reload when the file's write time moved, so an idle tail costs one stat per
        // 1.5 s.
        _timer.Tick += (_, _) => { if (Follow) { LoadContent(force: false); } };
    }

    public ObservableCollection<LogFile> Files { get; } = new();
    public ICommand RefreshCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand ClearCommand { get; }

    public LogFile? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value))
            {
                LoadContent(force: true);
            }
        }
    }

    public string Content { get => _content; private set => Set(ref _content, value); }

    /// <summary>Tail the selected file while the Logs sub-tab is open.</summary>
    public bool Follow { get => _follow; set => Set(ref _follow, value); }

    /// <summary>Called when the Logs sub-tab is selected.</summary>
    public void Activate(string? packageId = null)
    {
        RefreshList();
        if (packageId is not null)
        {
            // The service's newest error.log (what a user opens when triaging it),
            // else its newest other log.
            var dir = _ctx.Paths.PackageLogDir(packageId);
            // Matching is by path prefix, so a folder whose name starts with the same text as the
            // package's also matches. Error logs sort first (true before false), then newest; with
            // no match the current selection is kept.
            Selected = Files.Where(f => f.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Path.EndsWith("error.log", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(f => File.GetLastWriteTime(f.Path))
                .FirstOrDefault() ?? Selected;
        }
        Selected ??= Files.FirstOrDefault();
        // The timer runs until Deactivate; Follow only gates whether ticks reload.
        _timer.Start();
    }

    public void Deactivate() => _timer.Stop();

    private void RefreshList()
    {
        var keep = Selected?.Path;
        Files.Clear();
        if (!Directory.Exists(_ctx.Paths.Logs))
        {
            return;
        }

        // Labelled by the path relative to the logs folder.
        foreach (var full in Directory.EnumerateFiles(_ctx.Paths.Logs, "*.log", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var relative = Path.GetRelativePath(_ctx.Paths.Logs, full).Replace("\\", " / ");
            Files.Add(new LogFile(full, relative));
        }

        // Set the field directly rather than through the setter, which would force a reload on
        // every list refresh; the caller decides when to reload. A file that vanished leaves the
        // selection null.
        _selected = Files.FirstOrDefault(f => f.Path == keep);
        OnPropertyChanged(nameof(Selected));
    }

    private void LoadContent(bool force)
    {
        if (Selected is null)
        {
            Content = "";
            return;
        }

        try
        {
            // Any IO failure, including a deleted file, is shown as the content instead of being
            // thrown from a timer tick.
            var stamp = File.GetLastWriteTimeUtc(Selected.Path);
            if (!force && stamp == _lastWrite)
            {
                return;
            }

            _lastWrite = stamp;
            Content = Tail(Selected.Path, 256 * 1024);
        }
        catch (Exception ex)
        {
            Content = ex.Message;
        }
    }

    /// <summary>Last <paramref name="maxBytes"/> of the file, starting at a line boundary.</summary>
    private static string Tail(string path, int maxBytes)
    {
        // Sharing ReadWrite and Delete lets a running server keep writing or rotating the log
        // while it is read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > maxBytes)
        {
            // Seeking to a byte offset can land mid-line or inside a multi-byte UTF-8 character,
            // so the partial first line is dropped below. With a 256 KiB limit, a 1 MiB file is
            // read from byte 786432.
            stream.Seek(-maxBytes, SeekOrigin.End);
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        if (stream.Length > maxBytes)
        {
            var firstBreak = text.IndexOf('\n');
            text = "… (showing the end of the file)\n" + (firstBreak < 0 ? text : text[(firstBreak + 1)..]);
        }

        return text;
    }

    private void Clear()
    {
        if (Selected is null || !Ui.Confirm("Clear " + Selected.Label + "?"))
        {
            return;
        }

        try
        {
            // Truncates in place rather than deleting, so a server holding the file open keeps a
            // valid handle.
            File.WriteAllText(Selected.Path, "");
            LoadContent(force: true);
        }
        catch (Exception ex)
        {
            Ui.Error(ex.Message);
        }
    }
}
