using System.Windows;
using CommunityToolkit.Mvvm.Input;
using YScript.Code;
using YScript.YEditor.Debugging;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels.Documents;

/// <summary>
/// Implémente <see cref="IScriptDocument"/> : fichier YScript éditable en syntaxe colorée
/// et vérifié en direct par le compilateur YScript embarqué (diagnostic avec position exacte).
/// </summary>
public partial class ScriptDocumentViewModel : SyntaxCheckedDocumentViewModel, IScriptDocument
{
    public IYScriptService ScriptService { get; }

    public ScriptRunViewModel ScriptRunner { get; }

    public DecompilerViewModel Decompiler { get; }

    public DapClientSession DebugSession { get; }

    public ScriptDocumentViewModel(IYScriptService scriptService, ScriptRunViewModel scriptRunner,
        DecompilerViewModel decompiler, DapClientSession debugSession, IFileService fileService, IDialogService dialogService)
        : base(fileService, dialogService)
    {
        this.ScriptService = scriptService;
        this.ScriptRunner = scriptRunner;
        this.Decompiler = decompiler;
        this.DebugSession = debugSession;
    }

    /// <summary>
    /// Returns null when compilation succeeds. A SyntaxError becomes a SyntaxCheckError whose line
    /// and column are copied unchanged, with a null position when the compiler gave none. Other
    /// exceptions are not caught here.
    /// </summary>
    protected override SyntaxCheckError? Validate(string source, string name)
    {
        try
        {
            this.ScriptService.Compile(source, name);
            return null;
        }
        catch (SyntaxError exception)
        {
            TextPosition? position = exception.Position.HasValue
                ? new TextPosition(exception.Position.Value.Line, exception.Position.Value.Column)
                : null;
            return new SyntaxCheckError(exception.Message, position);
        }
    }

    /// <summary>Exécute le script dans l'onglet Sortie (sans quitter l'éditeur).</summary>
    [RelayCommand]
    private async Task Execute()
    {
        // The runner receives FileName, not the text, so it sees only what is on disk; a false
        // result from Save stops the run.
        if (!this.Save())
        {
            return;
        }

        await this.ScriptRunner.RunScriptAsync(this.FileName);
    }

    /// <summary>Ouvre une nouvelle fenêtre d'invite de commandes pour exécuter le script.</summary>
    [RelayCommand]
    private void ExecuteInTerminal()
    {
        if (!this.Save())
        {
            return;
        }

        this.ScriptRunner.LaunchInTerminal(this.FileName);
    }

    [RelayCommand]
    private void Decompile()
    {
        // No save is needed because the current text is passed directly; an untitled document is
        // labelled "<sans nom>".
        this.Decompiler.RequestDecompile(this.Title ?? "<sans nom>", this.Document.Text);
    }

    [RelayCommand]
    private async Task Debug()
    {
        if (!this.Save())
        {
            return;
        }

        await this.DebugSession.StartAsync(this.FileName);
    }

    // IScriptDocument
    void IScriptDocument.Execute() => this.ExecuteCommand.ExecuteAsync(null);
    void IScriptDocument.ExecuteInTerminal() => this.ExecuteInTerminalCommand.Execute(null);
    /// <summary>
    /// The async commands are started but their tasks are not awaited, so these interface calls
    /// return before the run or debug session ends.
    /// </summary>
    void IScriptDocument.Debug() => this.DebugCommand.ExecuteAsync(null);
    void IScriptDocument.Decompile() => this.DecompileCommand.Execute(null);
}
