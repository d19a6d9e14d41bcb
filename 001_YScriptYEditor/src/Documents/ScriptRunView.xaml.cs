using System.Windows.Controls;

namespace YScript.YEditor.Documents;

/// <summary>The output of a script run, with an input line that answers its reads.</summary>
public partial class ScriptRunView : UserControl
{
    public ScriptRunView()
    {
        InitializeComponent();
    }

    private void Output_TextChanged(object sender, TextChangedEventArgs e) => ((TextBox)sender).ScrollToEnd();
}
