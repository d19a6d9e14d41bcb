/*
 * Runs a script through a located yes.exe, either inside the panel with its output captured or in
 * a separate console window. RunScriptAsync starts cmd.exe with stderr merged into stdout and
 * pumps that stream into Output on the UI thread. It waits for both the exit and the pump before
 * reporting the exit code. While a run is active, _process holds the child so the SendInput and
 * StopScript commands can reach it, and IsRunning rejects a second concurrent run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels
{
    /// <summary>
    /// Panneau où s'exécute le script du document courant. Le script est lancé
    /// par yes.exe ; sa sortie d'erreur est fusionnée avec la sortie standard
    /// via `cmd /c`.
    /// </summary>
    public partial class ScriptRunViewModel : ContentViewModel
    {
        [ObservableProperty]
        private string _output = string.Empty;

        [ObservableProperty]
        private string? _input;

        [ObservableProperty]
        private bool _isRunning;

        /// <summary>
        /// Set only between a successful Start and the end of the run; when it is null, the
        /// commands do nothing.
        /// </summary>
        private Process? _process;
        private readonly IUserService _userService;

        public ScriptRunViewModel(IUserService userService)
        {
            _userService = userService;
            Title = "Exécution";
        }

        /// <summary>Levé lorsque le panneau doit devenir actif (un script démarre).</summary>
        public event EventHandler? ActivationRequested;

        /// <summary>
        /// Lance `yes.exe &lt;scriptFileName&gt;` et capture la sortie. Toute sortie
        /// standard est envoyée comme texte du panneau d'exécution.
        /// </summary>
        public async Task RunScriptAsync(string scriptFileName)
        {
            // Démarrer une exec ramène le panneau au premier plan.
            ActivationRequested?.Invoke(this, EventArgs.Empty);

            // The panel is activated before this guard, so a rejected second run still brings it
            // forward, and the notice is appended to the current run's output.
            if (IsRunning)
            {
                AppendOutput("\r\n[Un script est déjà en cours d'exécution.]\r\n");
                return;
            }

            var yesPath = ScriptRunnerLocator.FindYesExecutable(_userService);
            if (yesPath is null)
            {
                AppendOutput("\r\n[Impossible de localiser yes.exe.]\r\n");
                return;
            }

            // Cleared only after both guards pass, so their notices stay appended to the previous
            // run's output.
            Output = string.Empty;

            // The extra outer quotes survive cmd /c's quote stripping and leave the quoted paths
            // intact; 2>&1 merges stderr into stdout, so only one stream needs pumping.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"\"{yesPath}\" \"{scriptFileName}\" 2>&1\"",
                WorkingDirectory = Path.GetDirectoryName(scriptFileName) ?? Environment.CurrentDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardInputEncoding = Encoding.UTF8,
            };

            using var process = new Process { StartInfo = psi };
            try
            {
                // Set before Start so a call arriving during startup is already rejected; _process
                // is assigned only after Start succeeds.
                IsRunning = true;
                process.Start();
                _process = process;

                var stdoutTask = PumpStreamAsync(process.StandardOutput);

                await process.WaitForExitAsync();
                // Awaiting the pump after exit drains the remaining output before the exit-code
                // line is queued.
                await stdoutTask;

                AppendOutput($"\r\n[Le script s'est terminé (code {process.ExitCode}).]\r\n");
            }
            catch (Exception ex)
            {
                AppendOutput($"\r\n[Échec du lancement : {ex.Message}]\r\n");
            }
            finally
            {
                _process = null;
                IsRunning = false;
            }
        }

        /// <summary>Lance le script dans une fenêtre cmd.exe indépendante.</summary>
        public void LaunchInTerminal(string scriptFileName)
        {
            var yesPath = ScriptRunnerLocator.FindYesExecutable(_userService);
            if (yesPath is null)
            {
                AppendOutput("\r\n[Impossible de localiser yes.exe.]\r\n");
                return;
            }

            // Nothing is redirected: the console window shows the output itself, and & pause keeps
            // it open after yes.exe ends.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"\"{yesPath}\" \"{scriptFileName}\" & pause\"",
                WorkingDirectory = Path.GetDirectoryName(scriptFileName) ?? Environment.CurrentDirectory,
                UseShellExecute = false,
            };
            // Disposing only releases the handle; the window is not tracked, so StopScript cannot
            // reach it.
            Process.Start(psi)?.Dispose();
        }

        private async Task PumpStreamAsync(StreamReader reader)
        {
            var buffer = new char[4096];
            int read;
            // A read of zero marks the end of the stream; chunks are appended as read and may
            // split a line.
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                AppendOutput(new string(buffer, 0, read));
            }
        }

        private void AppendOutput(string text)
        {
            // Marshals onto the UI thread without waiting; queued appends land in call order.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Func<string>(() => Output += text));
        }

        [RelayCommand]
        private async Task SendInput()
        {
            // Copied to a local because the run's finally block may clear the field at any time.
            var process = _process;
            if (process is null || process.HasExited)
            {
                return;
            }
            var line = Input ?? string.Empty;
            Input = string.Empty;

            AppendOutput(line + Environment.NewLine);
            await process.StandardInput.WriteLineAsync(line);
            await process.StandardInput.FlushAsync();
        }

        [RelayCommand]
        private void StopScript()
        {
            var process = _process;
            if (process is null || process.HasExited)
            {
                return;
            }
            try
            {
                // The whole tree is killed because the direct child is cmd.exe, with yes.exe
                // running beneath it.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // Sortie juste entre la garde et l’appel ; rien à faire.
            }
        }

        [RelayCommand]
        private void ClearOutput()
        {
            Output = string.Empty;
        }
    }
}
