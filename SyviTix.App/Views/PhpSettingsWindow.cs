/*
 * Code-behind for the PHP settings dialog. Saving goes through the view model, and the dialog
 * closes only when the save reports success.
 */
using System.Windows;
using System.Windows.Controls;
using SyviTix.App.ViewModels;

namespace SyviTix.App.Views;

public partial class PhpSettingsWindow : Window
{
    private readonly PhpSettingsViewModel _vm;

    public PhpSettingsWindow(PhpSettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second click from starting another save while one is still
        // running.
        SaveButton.IsEnabled = false;
        try
        {
            // Setting DialogResult closes the dialog, so a failed save keeps it open.
            if (await _vm.SaveAsync())
                DialogResult = true;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
