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
