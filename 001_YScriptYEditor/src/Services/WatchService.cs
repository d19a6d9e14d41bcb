/*
 * Keeps the observable list of watch expressions. Input is trimmed, blank input is ignored, and an
 * existing entry is returned instead of adding a duplicate.
 */
using System.Collections.ObjectModel;
using YScript.YEditor.Debugging;

namespace YScript.YEditor.Services;

public class WatchService
{
    public ObservableCollection<WatchInfo> Watches { get; } = new ();

    public WatchInfo? Add(string expression)
    {
        expression = expression?.Trim() ?? string.Empty;

        if (expression.Length == 0)
        {
            return null;
        }

        // Matching is exact and case-sensitive after trimming, so " x " and "x" refer to the same
        // watch.
        var existing = Watches.FirstOrDefault(w => w.Expression == expression);

        if (existing != null)
        {
            return existing;
        }

        var watch = new WatchInfo(expression);
        Watches.Add(watch);
        return watch;
    }

    public void Remove(WatchInfo watch)
    {
        Watches.Remove(watch);
    }
}
