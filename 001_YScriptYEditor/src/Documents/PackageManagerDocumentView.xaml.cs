using System.Windows.Controls;

namespace YScript.YEditor.Documents;

/// <summary>The package manager: browse and install, installed packages, sources.</summary>
public partial class PackageManagerDocumentView : UserControl
{
    public PackageManagerDocumentView()
    {
        InitializeComponent();
    }
}
