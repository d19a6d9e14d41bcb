using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using YScript.YEditor.Services;

namespace YScript.YEditor.Documents;

/// <summary>
/// An HTML page shown by WPF's WebBrowser. Relative links resolve against the base directory; a
/// link to a local Markdown file shows that file, rendered by <see cref="MarkdownLinkResolver"/>;
/// web links open in the system's browser. The WebBrowser draws above the window's dialogs, so the
/// preview hides while one shows.
/// </summary>
public class HtmlPreview : ContentControl
{
    public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register(
        nameof(Html), typeof(string), typeof(HtmlPreview),
        new PropertyMetadata(null, (d, e) => ((HtmlPreview)d).LoadString((string?)e.NewValue ?? string.Empty, null)));

    private readonly WebBrowser _browser = new();
    private IDialogService? _dialogService;
    private string? _pendingHtml;

    public HtmlPreview()
    {
        Content = _browser;
        _browser.Navigating += Browser_Navigating;
        Loaded += (_, _) =>
        {
            _dialogService ??= (Application.Current as App)?.Services.GetService<IDialogService>();
            if (_dialogService != null)
            {
                _dialogService.DialogVisibilityChanged += DialogService_DialogVisibilityChanged;
            }
            if (_pendingHtml != null)
            {
                _browser.NavigateToString(_pendingHtml);
                _pendingHtml = null;
            }
        };
        Unloaded += (_, _) =>
        {
            if (_dialogService != null)
            {
                _dialogService.DialogVisibilityChanged -= DialogService_DialogVisibilityChanged;
            }
        };
    }

    /// <summary>Page to show, without base directory (bindable).</summary>
    public string? Html
    {
        get => (string?)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    /// <summary>Renders a linked Markdown file to HTML, or null when it can't.</summary>
    public Func<string, string?>? MarkdownLinkResolver { get; set; }

    public void LoadString(string html, string? baseDirectory)
    {
        if (baseDirectory != null)
        {
            var baseUri = new Uri(Path.TrimEndingDirectorySeparator(baseDirectory) + Path.DirectorySeparatorChar).AbsoluteUri;
            var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            var baseTag = $"<base href=\"{baseUri}\">";
            html = head >= 0 ? html.Insert(head + "<head>".Length, baseTag) : baseTag + html;
        }

        html = html.Length == 0 ? "<html></html>" : html;
        // The WebBrowser navigates once it is in the window.
        if (IsLoaded)
        {
            _browser.NavigateToString(html);
        }
        else
        {
            _pendingHtml = html;
        }
    }

    private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
    {
        var uri = e.Uri;
        // NavigateToString itself comes with no address.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme == "about")
        {
            return;
        }

        if (uri.IsFile && Path.GetExtension(uri.LocalPath) is ".md" or ".markdown")
        {
            e.Cancel = true;
            if (MarkdownLinkResolver?.Invoke(uri.LocalPath) is { } html)
            {
                LoadString(html, Path.GetDirectoryName(uri.LocalPath));
            }
        }
        else if (uri.Scheme is "http" or "https" or "mailto")
        {
            e.Cancel = true;
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private void DialogService_DialogVisibilityChanged(object? sender, bool dialogShown)
    {
        Visibility = dialogShown ? Visibility.Hidden : Visibility.Visible;
    }
}
