/*
 * Keeps breakpoint line numbers per file, with file names matched without regard to case, and
 * raises Changed with the file name after every toggle.
 */
namespace YScript.YEditor.Services;

public class BreakpointService
{
    private readonly Dictionary<string, HashSet<int>> _breakpoints = new(StringComparer.OrdinalIgnoreCase);

    public event Action<string> Changed;

    public IReadOnlySet<int> GetLines(string file) => _breakpoints.TryGetValue(file, out var bps) ? bps : new HashSet<int>();

    public IEnumerable<string> GetFiles() => _breakpoints.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key);

    public bool HasBreakpoint(string file, int line) => _breakpoints.TryGetValue(file, out var bps) && bps.Contains(line);

    public void Toggle(string file, int line)
    {
        if (!_breakpoints.TryGetValue(file, out var bps))
            _breakpoints[file] = bps = new();
        // Remove fails only when the line was absent, so one call flips the breakpoint on or off;
        // emptied sets stay stored, and GetFiles skips them.
        if (!bps.Remove(line))
            bps.Add(line);
        Changed?.Invoke(file);
    }
}
