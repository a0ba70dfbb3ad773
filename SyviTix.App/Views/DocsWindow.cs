using System.Windows.Controls;
using SyviTix.App.ViewModels;

namespace SyviTix.App.Views;

public partial class DocsWindow : Window
{
    public DocsWindow(DocsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Viewer.Document = MarkdownRenderer.Render(vm.Markdown, this, out var headings);
        HeadingList.ItemsSource = headings;
    }

    private void HeadingList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HeadingList.SelectedItem is MarkdownHeading heading)
            heading.Target.BringIntoView();
    }
}
