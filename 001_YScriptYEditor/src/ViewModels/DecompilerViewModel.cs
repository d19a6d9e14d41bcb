using CommunityToolkit.Mvvm.ComponentModel;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels
{
    /// <summary>
    ///     Panneau de décompilation. Il consomme le service <see cref="IYScriptService" /> : compilation puis
    ///     décompilation du code reçu.
    /// </summary>
    public partial class DecompilerViewModel : ContentViewModel
    {
        [ObservableProperty] private bool _decompiling;
        [ObservableProperty] private string _result;
        [ObservableProperty] private string _errorMessage;
        private string _lastSource;
        private string _lastName;

        [ObservableProperty] private bool _includeLines = true;
        [ObservableProperty] private bool _includeLabels = true;
        [ObservableProperty] private bool _includeRemarks = true;
        [ObservableProperty] private bool _includeFunctionHeader = true;
        [ObservableProperty] private bool _useFunctionIndex;

        public event EventHandler ActivationRequested;

        public IYScriptService ScriptService { get; }

        public DecompilerViewModel(IYScriptService scriptService)
        {
            Title = "Décompileur";
            ScriptService = scriptService;
        }

        public void RequestDecompile(string name, string source)
        {
            ActivationRequested?.Invoke(this, EventArgs.Empty);
            _lastSource = source;
            _lastName = name;
            RunDecompile();
        }

        private async void RunDecompile()
        {
            string source = _lastSource;
            string name = _lastName;

            if (source == null)
            {
                return;
            }

            // A call made while a run is in progress returns at once. An option change made during
            // that run is not applied until the next trigger.
            if (Decompiling)
            {
                return;
            }

            Decompiling = true;

            try
            {
                (string output, Exception error) = await Task.Run<(string, Exception)>(() =>
                {
                    try
                    {
                        // A null name is compiled as "<noname>".
                        YScript.Code.ScriptFunction function = ScriptService.Compile(source, name ?? "<noname>");
                        // The option properties are read on the worker thread when the task runs.
                        string text = ScriptService.Decompile(function, IncludeLines, IncludeLabels, IncludeRemarks,
                            IncludeFunctionHeader, UseFunctionIndex);
                        return (text, null);
                    }
                    catch (Exception ex)
                    {
                        return (null, ex);
                    }
                });

                // On failure, Result becomes null and ErrorMessage takes the innermost exception's
                // message. On success, ErrorMessage is reset to null.
                Result = output;
                ErrorMessage = error?.GetBaseException().Message;
            }
            finally
            {
                Decompiling = false;
            }
        }


        partial void OnIncludeLinesChanged(bool value)
        {
            RunDecompile();
        }

        partial void OnIncludeLabelsChanged(bool value)
        {
            RunDecompile();
        }

        partial void OnIncludeRemarksChanged(bool value)
        {
            RunDecompile();
        }

        partial void OnIncludeFunctionHeaderChanged(bool value)
        {
            RunDecompile();
        }

        partial void OnUseFunctionIndexChanged(bool value)
        {
            RunDecompile();
        }
    }
}
