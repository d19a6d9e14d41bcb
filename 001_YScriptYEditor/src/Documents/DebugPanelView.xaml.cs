/*
 * Code-behind for the debug panel. It adds and removes watches on the DapClientSession that serves
 * as its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using YScript.YEditor.Debugging;

namespace YScript.YEditor.Documents;

/// <summary>The debugger's commands, where the script stopped, its watches and its output.</summary>
public partial class DebugPanelView : UserControl
{
    public DebugPanelView()
    {
        InitializeComponent();
    }

    private DapClientSession? Session => DataContext as DapClientSession;

    private async void AddWatch_Click(object sender, RoutedEventArgs e)
    {
        // Returns when there is no session or Add gives null; in either case the typed text stays
        // in the box.
        if (Session is not { } session || session.Watches.Add(watchBox.Text) is null)
        {
            return;
        }

        watchBox.Clear();
        // A new watch is evaluated right away only while the script is stopped; otherwise it gets
        // its value at the next stop.
        if (session.IsStopped)
        {
            await session.EvaluateWatchesAsync();
        }
    }

    private void RemoveWatch_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is WatchInfo watch)
        {
            Session?.Watches.Remove(watch);
        }
    }
}
