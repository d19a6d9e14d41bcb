using CommunityToolkit.Mvvm.ComponentModel;

namespace YScript.YEditor.Debugging;

/// <summary>
/// Une expression surveillée pendant le débogage, avec sa dernière valeur ou l'erreur de sa
/// dernière évaluation.
/// </summary>
public partial class WatchInfo(string expression) : ObservableObject
{
    public string Expression { get; } = expression;

    [ObservableProperty]
    private string? _value;

    [ObservableProperty]
    private string? _error;
}
