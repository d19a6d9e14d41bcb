using System.Windows.Controls;

namespace YScript.YEditor.Documents;

/// <summary>A script: the text view with the run, debug and decompile commands.</summary>
public partial class ScriptDocumentView : UserControl
{
    public ScriptDocumentView()
    {
        InitializeComponent();
    }
}
