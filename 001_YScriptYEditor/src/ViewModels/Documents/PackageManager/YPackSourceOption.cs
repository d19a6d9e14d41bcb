namespace YScript.YEditor.ViewModels.Documents.PackageManager;

/// <summary>
/// Being a record, equality compares both Url and Label.
/// </summary>
public sealed record YPackSourceOption(string Url, string Label)
{
    /// <summary>Rappelle le libellé dans les ComboBox.</summary>
    public override string ToString() => Label;
}
