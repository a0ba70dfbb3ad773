/*
 * Tracks one ServiceRuntime per package id and serialises start, stop and crash-restart for that
 * id through its Gate. A start checks the install folder and ports, writes and tests the config,
 * launches the process and waits for each port to listen. The process's Exited event restarts it
 * while the user still wants it running, up to five times per minute. Every status change goes
 * through Set, which raises StatusChanged.
 */
namespace SyviTix.Core.Services;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using SyviTix.Core.Models;
using SyviTix.Core.Util;

public sealed class ServiceRuntime
{
    /// <summary>
    /// Assigned only after a successful Process.Start and cleared on stop, failure or restart.
    /// OnExited compares against it to ignore exits of processes that were already replaced.
    /// </summary>
    internal Process? Process;
    internal bool DesiredRunning;     // The user wants it up; the monitor only restarts while this is set.
    /// <summary>
    /// UTC times of automatic restarts. OnExited drops entries older than one minute before
    /// counting them.
    /// </summary>
    internal readonly Queue<DateTime> Restarts = new();
    /// <summary>
    /// A single-slot lock per service, so a start, a stop and a crash restart never interleave.
    /// </summary>
    internal readonly SemaphoreSlim Gate = new(1, 1);

    public ServiceStatus Status { get; internal set; } = ServiceStatus.Stopped;
    public string? Message { get; internal set; }
    public int? Pid => Process is { HasExited: false } p ? p.Id : null;
    public DateTime? StartedAt { get; internal set; }
}

public sealed class ServiceStatusChangedEventArgs(string packageId, ServiceRuntime runtime) : EventArgs
{
    public string PackageId { get; } = packageId;
    public ServiceRuntime Runtime { get; } = runtime;
}

/// <summary>
/// Owns the lifetime of every managed service process: start, graceful stop, port-conflict detection, and restart-on-crash. Status changes are reported through <see cref="StatusChanged"/>.
/// </summary>
public sealed class ServiceManager(SynContext ctx)
{
    private readonly SynContext _ctx = ctx;
    /// <summary>
    /// Keys ignore case. GetOrAdd creates a runtime on first lookup, so Runtime never returns null.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceRuntime> _runtimes = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler<ServiceStatusChangedEventArgs>? StatusChanged;

    public ServiceRuntime Runtime(string id) => _runtimes.GetOrAdd(id, _ => new ServiceRuntime());

    public bool IsRunning(string id) => Runtime(id).Status == ServiceStatus.Running;

    /// <summary>Databases and cache before Apache. Groups keep their relative order within a level.</summary>
    private static int StartOrder(PackageKind k) => k switch
    {
        PackageKind.MariaDb or PackageKind.MySql or PackageKind.PostgreSql or PackageKind.MongoDb or PackageKind.Redis => 0,
        PackageKind.Php => 1,          // PHP-FPM should be up before the web server routes to it.
        _ => 2,
    };

    /// <summary>
    /// OrderBy runs before GroupBy, and GroupBy keeps first-appearance order, so levels come out 0,
    /// 1, 2. All services in one level start in parallel; for example, MariaDB and Redis start
    /// together, then PHP, then Apache.
    /// </summary>
    public async Task StartAllAsync(bool onlyAutoStart = false)
    {
        var services = _ctx.Store.State.Packages
            .Where(p => _ctx.Handler(p.Kind).IsService && (!onlyAutoStart || p.AutoStart))
            .OrderBy(p => StartOrder(p.Kind));

        foreach (var level in services.GroupBy(p => StartOrder(p.Kind)))
            await Task.WhenAll(level.Select(p => StartAsync(p.Id)));
    }

    /// <summary>
    /// This is the reverse of start order, so the web server goes down before PHP and the
    /// databases.
    /// </summary>
    public async Task StopAllAsync()
    {
        var services = _ctx.Store.State.Packages
            .Where(p => _ctx.Handler(p.Kind).IsService)
            .OrderByDescending(p => StartOrder(p.Kind));

        foreach (var level in services.GroupBy(p => StartOrder(p.Kind)))
            await Task.WhenAll(level.Select(p => StopAsync(p.Id)));
    }

    public async Task RestartAsync(string id)
    {
        await StopAsync(id);
        await StartAsync(id);
    }

    /// <summary>Restarts the service if it is starting or running; otherwise only regenerates its config.</summary>
    public async Task ReloadIfRunningAsync(string id)
    {
        // A service that is stopped or in Error is not started here; only its config files are
        // rewritten.
        if (Runtime(id).Status is ServiceStatus.Starting or ServiceStatus.Running)
            await RestartAsync(id);
        else if (_ctx.Store.FindPackage(id) is { } pkg)
        {
            _ctx.Handler(pkg.Kind).WriteConfig(pkg);
        }
    }

    /// <summary>Returns false if the configuration was rejected or the process failed to start or listen; status is left at <see cref="ServiceStatus.Error"/> with the reason.</summary>
    public async Task<bool> StartAsync(string id)
    {
        // An unknown id throws, while a known package that is not a service just returns false.
        var pkg = _ctx.Store.FindPackage(id) ?? throw new ArgumentException("Unknown package " + id);
        var handler = _ctx.Handler(pkg.Kind);
        if (!handler.IsService) return false;

        var rt = Runtime(id);
        await rt.Gate.WaitAsync();
        try
        {
            // A live process counts as success, and the service is not restarted.
            if (rt.Process is { HasExited: false }) return true;
            rt.DesiredRunning = true;
            return await StartCoreAsync(pkg, handler, rt);
        }
        finally { rt.Gate.Release(); }
    }

    private async Task<bool> StartCoreAsync(InstalledPackage pkg, PackageHandler handler, ServiceRuntime rt)
    {
        // While the status is Starting, OnExited ignores exits; a crash during startup is then
        // caught by the port wait below.
        Set(pkg.Id, rt, ServiceStatus.Starting, "Starting…");
        try
        {
            if (!Directory.Exists(pkg.InstallPath)) return Fail(pkg, rt, "Install folder is missing: " + pkg.InstallPath);

            // Item1 of the owner is the PID and Item2 the name, as used in the message.
            foreach (var port in handler.Ports(pkg))
                if (Ports.Owner(port) is { } owner)
                    return Fail(pkg, rt, $"Port {port} is already in use by {owner.Item2} (PID {owner.Item1}).");

            await Task.Run(() => handler.WriteConfig(pkg));

            var testOutput = await handler.TestConfigAsync(pkg);
            if (testOutput is not null) return Fail(pkg, rt, "Configuration test failed:\n" + testOutput);

            var psi = handler.CreateStartInfo(pkg);
            var logDir = _ctx.Paths.PackageLogDir(pkg.Id);
            Directory.CreateDirectory(logDir);
            var console = new ConsoleLog(Path.Combine(logDir, "console.log"));
            console.Write($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} starting: \"{psi.FileName}\" {psi.Arguments}");

            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => { if (e.Data is not null) console.Write(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) console.Write(e.Data); };
            // The handlers are attached before Start so that no output or early exit is missed.
            process.Exited += (_, _) => OnExited(pkg.Id, process, console);

            process.Start();
            JobObject.Shared.Add(process);
            // Asynchronous reads can only begin after Start and keep the output pipes from filling
            // up.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            rt.Process = process;
            rt.StartedAt = DateTime.Now;

            var ports = handler.Ports(pkg).ToList();
            // PostgreSQL and MongoDB get 60 seconds per port; all others get 20.
            var timeout = pkg.Kind is PackageKind.PostgreSql or PackageKind.MongoDb
                ? TimeSpan.FromSeconds(60) : TimeSpan.FromSeconds(20);

            foreach (var port in ports)
            {
                // The wait gives up early if the process exits. The log tail is read before the
                // kill, so it still holds the process's last output.
                if (!await Ports.WaitForListeningAsync(port, timeout, () => process.HasExited))
                {
                    var tail = console.Tail(15);
                    if (!process.HasExited) try { process.Kill(entireProcessTree: true); } catch { }
                    return Fail(pkg, rt, $"Did not start listening on port {port}.\n{tail}");
                }
            }

            // For example, the message is "Listening on 5432", or "Running" when the package has
            // no ports.
            Set(pkg.Id, rt, ServiceStatus.Running, ports.Count > 0 ? "Listening on " + string.Join(", ", ports) : "Running");
            return true;
        }
        catch (Exception ex)
        {
            return Fail(pkg, rt, ex.Message);
        }
    }

    public async Task StopAsync(string id)
    {
        var pkg = _ctx.Store.FindPackage(id);
        var rt = Runtime(id);
        await rt.Gate.WaitAsync();
        try
        {
            // This is cleared first, so the exit of this process does not schedule a crash
            // restart.
            rt.DesiredRunning = false;
            var process = rt.Process;
            if (process is null || process.HasExited)
            {
                rt.Process = null;
                // An earlier Error status stays visible instead of being replaced by Stopped.
                if (rt.Status != ServiceStatus.Error) Set(id, rt, ServiceStatus.Stopped);
                return;
            }

            Set(id, rt, ServiceStatus.Stopping, "Stopping…");

            // Errors from the graceful stop are ignored, because a forced kill follows.
            if (pkg is not null)
                try { await _ctx.Handler(pkg.Kind).GracefulStopAsync(pkg, process); } catch { }

            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
            }

            rt.Process = null;
            process.Dispose();
            Set(id, rt, ServiceStatus.Stopped);
        }
        finally { rt.Gate.Release(); }
    }

    private void OnExited(string id, Process process, ConsoleLog console)
    {
        var rt = Runtime(id);
        int code;
        try { code = process.ExitCode; } catch { code = -1; }
        console.Write($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} exited with code {code}");

        // The exit is skipped when a newer process has replaced this one, the user stopped the
        // service, or StartCoreAsync is still handling startup.
        if (rt.Process != process || !rt.DesiredRunning || rt.Status == ServiceStatus.Starting) return;

        var pkg = _ctx.Store.FindPackage(id);
        if (pkg is null) return;

        // Cap restarts: 5 crashes inside a minute and the service stops trying.
        var now = DateTime.UtcNow;
        while (rt.Restarts.Count > 0 && now - rt.Restarts.Peek() > TimeSpan.FromMinutes(1)) rt.Restarts.Dequeue();
        // For example, with restarts at 0:00, 0:10, 0:20, 0:30 and 0:40, a crash at 0:50 finds
        // five entries and sets Error. A crash at 1:15 would first drop the 0:00 and 0:10 entries
        // and restart.
        if (rt.Restarts.Count < 5)
        {
            rt.Restarts.Enqueue(now);
            // The restart runs in the background and takes the Gate. It checks again because a
            // stop or a manual start may have happened in the meantime.
            _ = Task.Run(async () =>
            {
                await rt.Gate.WaitAsync();
                try
                {
                    if (rt.DesiredRunning && rt.Process == process)
                    {
                        rt.Process = null;
                        await StartCoreAsync(pkg, _ctx.Handler(pkg.Kind), rt);
                    }
                }
                finally { rt.Gate.Release(); }
            });
        }
        else
        {
            rt.Process = null;
            Set(id, rt, ServiceStatus.Error, $"Exited unexpectedly (code {code}) and kept crashing.\n{console.Tail(15)}");
        }
    }

    private bool Fail(InstalledPackage pkg, ServiceRuntime rt, string message)
    {
        // Clearing DesiredRunning means a failed service is not restarted automatically.
        rt.DesiredRunning = false;
        rt.Process = null;
        Set(pkg.Id, rt, ServiceStatus.Error, message);
        return false;
    }

    private void Set(string id, ServiceRuntime rt, ServiceStatus status, string? message = null)
    {
        // The event fires synchronously on the calling thread, which may be the Exited event
        // thread.
        rt.Status = status;
        rt.Message = message;
        StatusChanged?.Invoke(this, new ServiceStatusChangedEventArgs(id, rt));
    }

    /// <summary>Keeps recent output in memory for error messages and mirrors it to <c>console.log</c>.</summary>
    private sealed class ConsoleLog(string path)
    {
        /// <summary>
        /// Holds the last 50 lines. The file write also happens under this lock, so lines from
        /// stdout and stderr are not interleaved.
        /// </summary>
        private readonly Queue<string> _tail = new();

        public void Write(string line)
        {
            lock (_tail)
            {
                _tail.Enqueue(line);
                while (_tail.Count > 50) _tail.Dequeue();
                // Write errors are ignored; the line is still kept in memory for error messages.
                try { File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8); } catch { }
            }
        }

        public string Tail(int lines)
        {
            lock (_tail) return string.Join('\n', _tail.TakeLast(lines));
        }
    }
}
