/*
 * Keeps the main window open unless closing is allowed. A window-message hook notes when the user
 * picked the system close command. OnClosing combines that note with AllowClose and the tray
 * preference to do one of three things: cancel and raise ExternalCloseRequested, hide and raise
 * HiddenToTray, or let the window close.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using SyviTix.App.ViewModels;

namespace SyviTix.App.Views;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        ViewModel = vm;
    }

    public MainViewModel ViewModel { get; }

    public bool AllowClose { get; set; }

    public event EventHandler? HiddenToTray;
    public event EventHandler? ExternalCloseRequested;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook needs a native window handle, which exists only from this point, so it cannot
        // be attached in the constructor.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_CLOSE = 0xF060;
    private bool _userClose;

    /// <summary>
    /// Returns zero without setting handled, so every message still gets normal processing. The low
    /// four bits of wParam are masked off before the comparison with SC_CLOSE.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The X button posts WM_SYSCOMMAND SC_CLOSE before WPF ever raises
        // Closing, so the flag has to be armed here, ahead of OnClosing.
        if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CLOSE)
            _userClose = true;
        return nint.Zero;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The flag is read and cleared on every close attempt, so one user close never makes a
        // later programmatic Close look user-initiated.
        var userClose = _userClose;
        _userClose = false;
        if (!AllowClose && !userClose)
        {
            e.Cancel = true;
            ExternalCloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!AllowClose && ViewModel.Context.Store.State.Preferences.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke(this, EventArgs.Empty);
            return;
        }

        base.OnClosing(e);
    }

    private void LogText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb && ViewModel.Logs.Follow)
        {
            tb.ScrollToEnd();
        }
    }

    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Switching Topmost on and straight off lifts the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }
}
