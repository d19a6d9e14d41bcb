/*
 * Runs a debounced syntax check on a text document off the UI thread and publishes the result as a
 * SyntaxCheckStatus holding the error and the elapsed time. Every trigger cancels any pending wait
 * and starts a new one: edits wait one second, while loading or opening as new checks at once.
 * Only one check runs at a time, and requests that arrive meanwhile collapse into a single rerun
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels.Documents
{
    public abstract class SyntaxCheckedDocumentViewModel : TextDocumentViewModel
    {
        CancellationTokenSource _syntaxCheckCts;
        bool _syntaxChecking = false;
        /// <summary>
        /// Counts check requests made while a check is running; only whether it is non-zero
        /// matters.
        /// </summary>
        int _checkingRequested = 0;

        protected SyntaxCheckedDocumentViewModel(IFileService fileService, IDialogService dialogService)
            : base(fileService, dialogService)
        { }

        protected abstract SyntaxCheckError Validate(string source, string name);

        protected override void OnDocumentTextChanged()
        {
            StartCheckSyntax(TimeSpan.FromSeconds(1));
        }

        protected override void Load(string fileName)
        {
            base.Load(fileName);
            StartCheckSyntax(TimeSpan.Zero);
        }

        public override void OpenAsNew(string fileType, string title, string? initialContent = null)
        {
            base.OpenAsNew(fileType, title, initialContent);
            StartCheckSyntax(TimeSpan.Zero);
        }

        private async Task CheckSyntax()
        {
            // For example, three requests during a running check leave the count at 3. Once that
            // check ends, exactly one rerun follows, and it reads the latest text.
            if (_syntaxChecking)
            {
                _checkingRequested++;
                return;
            }

            _syntaxChecking = true;
            _checkingRequested = 0;

            try
            {
                string source = Document.Text;
                string name = Title ?? "<sans nom>";

                // Heavy work off the UI thread. Capture source/name on the UI thread first,
                // then only touch OUR copies inside Task.Run — never Document.Text itself.
                var (error, elapsed) = await Task.Run(() =>
                {
                    var sw = Stopwatch.StartNew();
                    SyntaxCheckError result;
                    try
                    {
                        result = Validate(source, name);
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown by the validator is reported as an error with no
                        // position instead of escaping the background task.
                        result = new SyntaxCheckError(ex.Message, null);
                    }
                    sw.Stop();
                    return (result, sw.Elapsed);
                });

                SyntaxStatus = new SyntaxCheckStatus(time: elapsed, error: error);
            }
            finally
            {
                _syntaxChecking = false;
            }

            // This runs after the flag is cleared, so the rerun is not itself turned away as an
            // overlap.
            if (_checkingRequested > 0)
                await CheckSyntax();
        }

        private async Task WaitAndCheckSyntax(TimeSpan delay, CancellationToken cancellation)
        {
            try
            {
                // If a newer StartCheckSyntax cancels during the delay, Task.Delay throws and this
                // attempt simply ends.
                await Task.Delay(delay, cancellation);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Also catches a cancellation that arrives after the delay finishes but before the
            // check starts. A check that is already running is never cancelled.
            if (cancellation.IsCancellationRequested)
                return;
            await CheckSyntax();
        }

        async void StartCheckSyntax(TimeSpan delay)
        {
            // Replacing the token source means only the most recent trigger survives its delay,
            // which is what debounces typing.
            _syntaxCheckCts?.Cancel();
            _syntaxCheckCts = new CancellationTokenSource();

            await WaitAndCheckSyntax(delay, _syntaxCheckCts.Token);
        }
    }

    public class SyntaxCheckStatus
    {
        public SyntaxCheckStatus(TimeSpan time, SyntaxCheckError? error = null)
        {
            this.CheckTime = time;
            this.Error = error;
        }

        public SyntaxCheckError? Error { get; }
        public bool SyntaxOK => this.Error == null;
        public bool SyntaxFail => this.Error != null;
        public TimeSpan CheckTime { get; }
        /// <summary>
        /// Times under one second show whole milliseconds, so 250.4 ms appears as "250 ms". Longer
        /// times show seconds with two decimals, so 1500 ms appears as 1.50 s.
        /// </summary>
        public string CheckTimeDisplay => CheckTime.TotalMilliseconds < 1000 ? $"{CheckTime.TotalMilliseconds:F0} ms" : $"{CheckTime.TotalSeconds:F2} s";
    }

    public class SyntaxCheckError
    {
        public SyntaxCheckError(string message, TextPosition? position)
        {
            this.Message = message;
            this.Position = position;
        }
        public string Message { get; }
        public TextPosition? Position { get; }
        /// <summary>
        /// Null when no position is known, as for errors that come from a caught exception.
        /// </summary>
        public string? PositionDisplay => Position is null ? null : $"L. {Position.Line}, Col. {Position.Column}";
    }
}
