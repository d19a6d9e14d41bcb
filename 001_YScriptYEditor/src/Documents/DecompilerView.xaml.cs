using System.Windows.Controls;

namespace YScript.YEditor.Documents;

/// <summary>The decompiled listing of a script, with its options.</summary>
public partial class DecompilerView : UserControl
{
    public DecompilerView()
    {
        InitializeComponent();
    }
}
