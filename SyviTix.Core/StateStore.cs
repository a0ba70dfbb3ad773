using System.Text.Json;
using System.Text.Json.Serialization;
using SyviTix.Core.Models;

namespace SyviTix.Core;

/// <summary>The persisted <see cref="AppState"/>: installed packages, sites, apps and preferences.</summary>
public sealed class StateStore
{
    /// <summary>
    /// Enums are written as names, so renaming an enum member stops older state files from loading.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly AppPaths _paths;
    private readonly object _lock = new();

    public StateStore(AppPaths paths)
    {
        _paths = paths;
        // A missing file or a literal JSON null gives an empty state. Malformed JSON throws out of
        // the constructor.
        State = File.Exists(paths.StateFile)
            ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(paths.StateFile), Json) ?? new AppState()
            : new AppState();
    }

    public AppState State { get; }

    public event EventHandler? Changed;

    /// <summary>Writes to a temporary file first and moves it over the state file.</summary>
    public void Save()
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_paths.Config);
            // Write-then-move means a crash mid-write leaves the previous state file intact.
            var tmp = _paths.StateFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(State, Json));
            File.Move(tmp, _paths.StateFile, overwrite: true);
        }
        // Raised after the lock is released, so handlers do not run while holding it.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public InstalledPackage? FindPackage(string? id) =>
        id is null ? null : State.Packages.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<InstalledPackage> PackagesOf(PackageKind kind) => State.Packages.Where(p => p.Kind == kind);
}
