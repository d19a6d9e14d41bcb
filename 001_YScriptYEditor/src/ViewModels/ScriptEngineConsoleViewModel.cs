using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.Repl;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels;

/// <summary>
/// Console de l'éditeur sur le moteur partagé (<see cref="IYScriptService.Engine"/>) : ses
/// sorties s'ajoutent au texte du panneau, chaque ligne saisie passe par une boucle REPL.
/// L'historique des lignes est conservé d'une session de l'éditeur à l'autre.
/// </summary>
public partial class ScriptEngineConsoleViewModel : ContentViewModel
{
    private const int MaxHistory = 200;

    private readonly IYScriptService _scriptService;
    private readonly IUserService _userService;
    private readonly SynchronizationContext? _context;
    private readonly Thread _uiThread = Thread.CurrentThread;
    private readonly List<string> _history;
    private int _historyIndex;
    private ScriptReplEngine? _repl;

    [ObservableProperty]
    private string _output = string.Empty;

    [ObservableProperty]
    private string? _input;

    [ObservableProperty]
    private string _prompt = "> ";

    public ScriptEngineConsoleViewModel(IYScriptService scriptService, IUserService userService)
    {
        _scriptService = scriptService;
        _userService = userService;
        _context = SynchronizationContext.Current;
        _history = userService.LoadHistory().ToList();
        _historyIndex = _history.Count;
        Title = "Console";
    }

    /// <summary>Ajoute du texte à la sortie ; appelé par le moteur depuis n'importe quel thread.</summary>
    public void WriteString(string text)
    {
        if (_context is null || Thread.CurrentThread == _uiThread)
        {
            Output += text;
        }
        else
        {
            _context.Post(_ => Output += text, null);
        }
    }

    /// <summary>
    /// Created on first use: the engine is built then, which writes its banner here.
    /// </summary>
    private ScriptReplEngine Repl => _repl ??= new ConsoleRepl(_scriptService.Engine)
    {
        FirstLinePrompt = "> ",
        NextLinePrompt = ">> "
    };

    [RelayCommand]
    private void Send()
    {
        var line = Input ?? string.Empty;
        Input = string.Empty;
        var repl = Repl;
        WriteString(repl.GetPrompt() + line + Environment.NewLine);

        if (!string.IsNullOrWhiteSpace(line))
        {
            _history.Add(line);
            if (_history.Count > MaxHistory)
            {
                _history.RemoveAt(0);
            }
            _userService.SaveHistory(_history);
        }
        _historyIndex = _history.Count;

        repl.CurrentLine = line;
        repl.RunCurrentLine();
        Prompt = repl.GetPrompt();
    }

    [RelayCommand]
    private void HistoryPrevious()
    {
        if (_historyIndex > 0)
        {
            Input = _history[--_historyIndex];
        }
    }

    [RelayCommand]
    private void HistoryNext()
    {
        _historyIndex = Math.Min(_history.Count, _historyIndex + 1);
        Input = _historyIndex < _history.Count ? _history[_historyIndex] : string.Empty;
    }

    /// <summary>Un nouveau moteur remplace l'ancien ; ses variables sont perdues.</summary>
    [RelayCommand]
    private void Restart()
    {
        _repl = null;
        _scriptService.RestartEngine();
        Prompt = Repl.GetPrompt();
    }

    [RelayCommand]
    private void Clear()
    {
        Output = string.Empty;
    }

    /// <summary>The prompt is shown beside the input line, so the REPL writes none to the output.</summary>
    private sealed class ConsoleRepl(IScript script) : ScriptReplEngine(script)
    {
        protected override void DisplayPrompt()
        {
        }
    }
}
