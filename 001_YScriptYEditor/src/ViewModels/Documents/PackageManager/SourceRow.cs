/*
 * Holds one package source URL and an optional token as observable properties; setting Token also
 * notifies HasToken, which treats blank or whitespace-only tokens as absent.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace YScript.YEditor.ViewModels.Documents.PackageManager;

public partial class SourceRow(string url, string? token = null) : ObservableObject
{
    [ObservableProperty]
    private string _url = url;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasToken))]
    private string? _token = token;

    public bool HasToken => !string.IsNullOrWhiteSpace(Token);
}
