/*
 * Code-behind for the upgrade window. It refuses to close while the view model reports work in
 * progress.
 */
using System.ComponentModel;
using System.Windows;
using SyviTix.App.ViewModels;

namespace SyviTix.App.Views;

public partial class UpgradeWindow : Window
{
    private readonly UpgradeViewModel _vm;

    public UpgradeWindow(UpgradeViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is refused while IsBusy is true.
        if (_vm.IsBusy)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
