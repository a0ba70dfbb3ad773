using System.ComponentModel;
using SyviTix.App.ViewModels;

namespace SyviTix.App.Views;

public partial class AppInstallWindow : Window
{
    private readonly AppInstallViewModel _vm;

    public AppInstallWindow(AppInstallViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // An install that runs is cancelled from its own button, which undoes it; the window stays until then.
        if (_vm.IsBusy)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
