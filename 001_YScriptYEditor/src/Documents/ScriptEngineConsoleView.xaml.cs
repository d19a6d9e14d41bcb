using System.Windows.Controls;

namespace YScript.YEditor.Documents;

/// <summary>The editor's console: the engine's output and an input line with its prompt.</summary>
public partial class ScriptEngineConsoleView : UserControl
{
    public ScriptEngineConsoleView()
    {
        InitializeComponent();
    }

    private void Output_TextChanged(object sender, TextChangedEventArgs e) => ((TextBox)sender).ScrollToEnd();
}
