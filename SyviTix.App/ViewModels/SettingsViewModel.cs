/*
 * Backs the Settings page. SettingsViewModel reads and writes the store's live Preferences object:
 * each preference setter changes it, saves the store and raises change notification through Save.
 * The Windows start-up toggle writes the registry first and updates the preference only if that
 * write succeeds. The license key is edited in memory and is only checked and stored when
 * CheckLicenseCommand runs. SettingsSection instances carry their own IsSelected flag, which
 * SelectedSection keeps in step with the current choice.
 */
using System.Windows;
using System.Windows.Input;

namespace SyviTix.App.ViewModels;

/// <summary>One entry in the settings navigation.</summary>
public sealed class SettingsSection : ObservableObject
{
    /// <summary>
    /// Key identifies the section; Title is the text shown in the navigation.
    /// </summary>
    public SettingsSection(string key, string title, string glyph)
    {
        Key = key;
        Title = title;
        Glyph = glyph;
    }

    public string Key { get; }
    public string Title { get; }

    /// <summary>Glyph of the section's icon.</summary>
    public string Glyph { get; }

    private bool _selected;
    /// <summary>
    /// Raises change notification so the navigation can highlight the chosen section.
    /// </summary>
    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
}

/// <summary>A label/value pair.</summary>
public sealed record InfoRow(string Label, string Value);

/// <summary>A bundled component and the license it is distributed under.</summary>
public sealed record ThirdPartyLicense(string Component, string License, string Url)
{
    /// <summary>
    /// A new command is created on each read; it holds no state, so this is harmless for binding.
    /// </summary>
    public ICommand OpenCommand => new RelayCommand(() => Ui.Open(Url));
}

/// <summary>The Settings page: preferences, the license key, the local CA and what SyviTix is made of.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Opened under HKEY_CURRENT_USER by StartWithWindows, so it affects only the signed-in user;
    /// RunValue is the value name written there.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "SyviTix";

    private readonly SyviTix.Core.SynContext _ctx;
    /// <summary>
    /// Invariant: the section held here is the one whose IsSelected is true.
    /// </summary>
    private SettingsSection _selectedSection;
    /// <summary>
    /// Edit buffer bound to the text box; it is not persisted until CheckLicense runs.
    /// </summary>
    private string _licenseKey;
    /// <summary>
    /// Cached result of the offline check; it is recomputed only here in the constructor and in
    /// CheckLicense.
    /// </summary>
    private SyviTix.Core.Licensing.LicenseStatus _license;

    public SettingsViewModel(SyviTix.Core.SynContext ctx)
    {
        _ctx = ctx;
        Sections =
        [
            new("general", "General", "\uE713"),
            new("sites", "Sites and PHP", "\uE774"),
            new("https", "HTTPS", "\uE72E"),
            new("license", "License", "\uE8D7"),
            new("about", "About", "\uE946"),
        ];
        // The first section starts selected, which sets up the IsSelected invariant from the
        // start.
        _selectedSection = Sections[0];
        _selectedSection.IsSelected = true;
        // A missing stored key shows as an empty box, while Check still receives the raw, possibly
        // null, value.
        _licenseKey = Prefs.LicenseKey ?? "";
        _license = SyviTix.Core.Licensing.LicenseKey.Check(Prefs.LicenseKey);
        CheckLicenseCommand = new RelayCommand(CheckLicense);
        TrustCaCommand = new RelayCommand(TrustCa, () => !IsCaTrusted);
    }

    /// <summary>
    /// Read on every access, so every change goes straight into the store's current state object.
    /// </summary>
    private SyviTix.Core.Models.Preferences Prefs => _ctx.Store.State.Preferences;

    public IReadOnlyList<SettingsSection> Sections { get; }

    public SettingsSection SelectedSection
    {
        get => _selectedSection;
        set
        {
            // The old section is cleared before Set, and the new one is marked only when Set
            // reports a change.
            _selectedSection.IsSelected = false;
            if (Set(ref _selectedSection, value)) value.IsSelected = true;
        }
    }

    public ICommand CheckLicenseCommand { get; }
    public ICommand TrustCaCommand { get; }

    /// <summary>The HKCU Run key, so SyviTix starts when the user signs in.</summary>
    public bool StartWithWindows
    {
        get => Prefs.StartWithWindows;
        set
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                // The path is quoted so that a path with spaces is read as one program path at
                // sign-in.
                if (value) key.SetValue(RunValue, $"\"{Environment.ProcessPath}\"");
                else key.DeleteValue(RunValue, throwOnMissingValue: false);
            }
            catch (Exception ex)
            {
                Ui.Error("Windows start-up was not changed:\n" + ex.Message);
                // Returning here skips Save, so the stored flag never claims a start-up entry that
                // was not written or removed.
                return;
            }
            Save(() => Prefs.StartWithWindows = value);
        }
    }

    /// <summary>
    /// Each toggle saves the whole store at once, so there is no separate apply step.
    /// </summary>
    public bool StartMinimized { get => Prefs.StartMinimized; set => Save(() => Prefs.StartMinimized = value); }
    public bool AutoStartServices { get => Prefs.AutoStartServices; set => Save(() => Prefs.AutoStartServices = value); }
    public bool MinimizeToTray { get => Prefs.MinimizeToTray; set => Save(() => Prefs.MinimizeToTray = value); }
    public bool ManageHostsFile { get => Prefs.ManageHostsFile; set => Save(() => Prefs.ManageHostsFile = value); }
    public bool AddPhpToPath { get => Prefs.AddPhpToPath; set => Save(() => Prefs.AddPhpToPath = value); }

    /// <summary>Appended to new site names; stored with its leading dot.</summary>
    public string DefaultTld
    {
        get => Prefs.DefaultTld;
        set
        {
            // Normalises input, for example " Test " becomes ".test", ".dev" stays ".dev", and
            // blank input stays empty without a dot.
            var tld = value.Trim().ToLowerInvariant();
            if (tld.Length > 0 && !tld.StartsWith('.')) tld = "." + tld;
            Save(() => Prefs.DefaultTld = tld);
        }
    }

    public string LicenseKey { get => _licenseKey; set => Set(ref _licenseKey, value); }
    public string LicenseMessage => _license.Message;

    public bool IsCaTrusted => _ctx.Certificates.IsCaTrusted();
    public string CaFile => _ctx.Certificates.CaCertFile;

    /// <summary>
    /// A new list is built on every read, which is why CheckLicense raises Info to refresh the
    /// License row.
    /// </summary>
    public IReadOnlyList<InfoRow> Info =>
    [
        new("Version", UpdatesViewModel.CurrentVersion.ToString(3)),
        new("Data folder", _ctx.Paths.Root),
        new("License", _license.State.ToString()),
    ];

    public IReadOnlyList<ThirdPartyLicense> Licenses { get; } =
    [
        new("Apache HTTP Server", "Apache License 2.0", "https://www.apache.org/licenses/LICENSE-2.0"),
        new("nginx", "BSD 2-Clause", "https://nginx.org/LICENSE"),
        new("OpenLiteSpeed", "GPL v3", "https://github.com/litespeedtech/openlitespeed/blob/master/LICENSE"),
        new("PHP", "PHP License 3.01", "https://www.php.net/license/3_01.txt"),
        new("MariaDB Server", "GPL v2", "https://mariadb.com/kb/en/mariadb-license/"),
        new("MySQL Community Server", "GPL v2", "https://www.mysql.com/about/legal/licensing/oem/"),
        new("PostgreSQL", "PostgreSQL License", "https://www.postgresql.org/about/licence/"),
        new("MongoDB Community Server", "SSPL v1", "https://www.mongodb.com/legal/licensing/server-side-public-license"),
        new("Redis", "BSD 3-Clause; RSALv2 or SSPLv1 from 7.4", "https://redis.io/legal/licenses/"),
        new("phpMyAdmin", "GPL v2", "https://www.phpmyadmin.net/license/"),
        new("MongoDB Compass", "SSPL v1", "https://github.com/mongodb-js/compass/blob/main/LICENSE"),
    ];

    /// <summary>
    /// The order is change, then persist, then notify; CallerMemberName supplies the calling
    /// property's name, so the UI re-reads exactly that binding.
    /// </summary>
    private void Save(Action change, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        change();
        _ctx.Store.Save();
        OnPropertyChanged(name);
    }

    /// <summary>Checks the key offline and keeps it, whatever the result, so its message stays.</summary>
    private void CheckLicense()
    {
        // A blank box clears the stored key; anything else is normalised before checking.
        var key = string.IsNullOrWhiteSpace(LicenseKey) ? null : SyviTix.Core.Licensing.LicenseKey.Normalize(LicenseKey);
        _license = SyviTix.Core.Licensing.LicenseKey.Check(key);
        // Stored even when invalid. LicenseKey is not raised again, so the box keeps what was
        // typed while Prefs holds the normalised form.
        Prefs.LicenseKey = key;
        _ctx.Store.Save();
        OnPropertyChanged(nameof(LicenseMessage));
        OnPropertyChanged(nameof(Info));
    }

    private void TrustCa()
    {
        // A failure is reported but not rethrown, and trust is then re-read in either case.
        try { _ctx.Certificates.TrustCa(); }
        catch (Exception ex) { Ui.Error("The local certificate authority was not trusted:\n" + ex.Message); }
        // Raised after success or failure, so the bound state and the command's condition reflect
        // the real store rather than the attempt.
        OnPropertyChanged(nameof(IsCaTrusted));
    }
}
