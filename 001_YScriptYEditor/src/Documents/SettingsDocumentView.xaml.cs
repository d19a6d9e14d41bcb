using System.Windows.Controls;

namespace YScript.YEditor.Documents;

/// <summary>The settings document: yes.exe path, publish token, plugins.</summary>
public partial class SettingsDocumentView : UserControl
{
    public SettingsDocumentView()
    {
        InitializeComponent();
    }
}
