using System.Diagnostics;

namespace SyviTix.App.ViewModels;

/// <summary>What the view models ask of the desktop: open things, run on the UI thread, message boxes.</summary>
public static class Ui
{
    private const string Caption = "SyviTix";

    /// <summary>Opens a URL or folder with its default program; null does nothing.</summary>
    public static void Open(string? target)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Error("Could not open " + target + ":\n" + ex.Message); }
    }

    public static void OpenInEditor(string file)
    {
        try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + file + "\"") { UseShellExecute = false }); }
        catch (Exception ex) { Error("Could not open " + file + ":\n" + ex.Message); }
    }

    /// <summary>Runs the action on the UI thread (right away when already on it).</summary>
    public static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    public static void Info(string message) =>
        OnUi(() => MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Information));

    public static void Error(string message) =>
        OnUi(() => MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Error));

    public static bool Confirm(string message) =>
        MessageBox.Show(message, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
