/*
 * Code-behind for a dialog view; it only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace YScript.YEditor.Documents;

public partial class NewProjectDialogView : UserControl
{
    public NewProjectDialogView()
    {
        InitializeComponent();
    }
}
