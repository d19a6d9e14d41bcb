using System.Windows.Controls;
using System.Windows.Input;
using YScript.YEditor.ViewModels;

namespace YScript.YEditor.Documents;

/// <summary>The project's tree, its item commands and the project's commands.</summary>
public partial class ProjectExplorerView : UserControl
{
    public ProjectExplorerView()
    {
        InitializeComponent();
    }

    /// <summary>A double click opens a file; it bubbles through the parent items, so only the selected one acts.</summary>
    private void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is TreeViewItem { IsSelected: true, DataContext: ProjectItemViewModel { IsDirectory: false } item })
        {
            item.OpenCommand.Execute(null);
            e.Handled = true;
        }
    }
}
