using System.Collections.ObjectModel;
using SyviTix.Core;
using SyviTix.Core.Install;
using SyviTix.Core.Models;
using SyviTix.Core.Services;

namespace SyviTix.App.ViewModels;

/// <summary>One php.ini setting in the PHP settings window.</summary>
public sealed class PhpSetting(string name, string value) : ObservableObject
{
    private string _value = value;
    public string Name { get; } = name;
    public string Value { get => _value; set => Set(ref _value, value); }
}

/// <summary>One extension the PHP build ships (<c>ext\php_*.dll</c>), on or off.</summary>
public sealed class PhpExtension(string name, bool enabled) : ObservableObject
{
    private bool _enabled = enabled;
    public string Name { get; } = name;
    public bool IsEnabled { get => _enabled; set => Set(ref _enabled, value); }
}

/// <summary>The PHP settings window: common php.ini settings, extensions and the command line.</summary>
public sealed class PhpSettingsViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private readonly InstalledPackage _php;
    private bool _useOnCommandLine;
    private string? _error;

    public PhpSettingsViewModel(SynContext ctx, InstalledPackage php)
    {
        _ctx = ctx;
        _php = php;
        var ini = PhpIni.Load(PhpHandler.IniFile(php));
        foreach (var name in PackageUpgrader.PhpSettings)
            Settings.Add(new PhpSetting(name, ini.Get(name) ?? ""));
        var ext = Path.Combine(php.InstallPath, "ext");
        if (Directory.Exists(ext))
            foreach (var dll in Directory.EnumerateFiles(ext, "php_*.dll").Order())
            {
                var name = Path.GetFileNameWithoutExtension(dll)[4..];
                Extensions.Add(new PhpExtension(name, ini.IsExtensionEnabled(name)));
            }
        _useOnCommandLine = ctx.Store.State.Preferences.CliPhpId == php.Id;
    }

    public string Title => _php.DisplayName + " settings";
    public ObservableCollection<PhpSetting> Settings { get; } = new();
    public ObservableCollection<PhpExtension> Extensions { get; } = new();

    public bool UseOnCommandLine { get => _useOnCommandLine; set => Set(ref _useOnCommandLine, value); }

    /// <summary>Whether <c>php</c> in a new console runs this PHP, and what stands in the way.</summary>
    public string CliStatusText
    {
        get
        {
            var status = _ctx.CliPhp.Status();
            if (status.Selected?.Id != _php.Id) return "Another PHP, or none, is used on the command line.";
            if (status.Works) return "php in a new console runs this version.";
            if (!status.OnUserPath) return "This PHP is chosen but not on your PATH. Save to put it back.";
            return $"php in a new console runs {status.EffectivePhp}, which comes first on the system PATH.";
        }
    }

    public string? Error { get => _error; private set => Set(ref _error, value); }

    /// <summary>Writes php.ini, applies the command line choice and restarts PHP if it runs; false with <see cref="Error"/> on failure.</summary>
    public async Task<bool> SaveAsync()
    {
        Error = null;
        try
        {
            var file = PhpHandler.IniFile(_php);
            var ini = PhpIni.Load(file);
            foreach (var s in Settings.Where(s => s.Value.Trim().Length > 0 && ini.Get(s.Name) != s.Value.Trim()))
                ini.Set(s.Name, s.Value.Trim());
            foreach (var e in Extensions.Where(e => e.IsEnabled != ini.IsExtensionEnabled(e.Name)))
                ini.SetExtension(e.Name, e.IsEnabled, e.Name is "xdebug" or "opcache");
            ini.Save(file);

            if (UseOnCommandLine) _ctx.CliPhp.Use(_php);
            else if (_ctx.Store.State.Preferences.CliPhpId == _php.Id) _ctx.CliPhp.Remove();
            OnPropertyChanged(nameof(CliStatusText));

            await _ctx.Services.ReloadIfRunningAsync(_php.Id);
            if (_ctx.Services.Runtime(_php.Id).Status == ServiceStatus.Error)
            {
                Error = "PHP did not start again with these settings: " + _ctx.Services.Runtime(_php.Id).Message;
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Error = "The settings were not saved: " + ex.Message;
            return false;
        }
    }
}
