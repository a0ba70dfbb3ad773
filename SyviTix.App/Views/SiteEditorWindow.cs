/*
 * Code-behind for the site editor dialog. The domain box gets focus with its text selected, and
 * the dialog closes only when the view model's save succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using SyviTix.App.ViewModels;

namespace SyviTix.App.Views;

public partial class SiteEditorWindow : Window
{
    private readonly SiteEditorViewModel _vm;

    public SiteEditorWindow(SiteEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // The focus calls wait for Loaded, when the box is shown and can take focus.
        Loaded += (_, _) =>
        {
            DomainBox.Focus();
            DomainBox.SelectAll();
        };
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks a second save while one is running; it is enabled again even
        // if the save throws.
        SaveButton.IsEnabled = false;
        try
        {
            if (await _vm.SaveAsync())
                DialogResult = true;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
