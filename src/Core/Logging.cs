namespace UiaCapture;

/// <summary>
/// stderr-only logger. stdout carries nothing but NDJSON responses — a stray newline there corrupts the
/// protocol. -debug adds Debug lines; absent it, only Info and Error are written.
/// </summary>
public sealed class Log
{
    private readonly bool _debug;
    private readonly object _gate = new();
    public bool Diagnostics { get; }

    public Log(bool debug, bool diagnostics)
    {
        _debug = debug || diagnostics;
        Diagnostics = diagnostics;
        Info("log", $"uiacapture starting; debug={_debug}, diagnostics={diagnostics}, " +
                    $"os={Environment.OSVersion}, 64bit={Environment.Is64BitOperatingSystem}, " +
                    $"clr={Environment.Version}");
    }

    public void Debug(string scope, string message)
    {
        if (_debug) Write("DEBUG", scope, message);
    }

    public void Info(string scope, string message) => Write("INFO", scope, message);
    public void Error(string scope, string message) => Write("ERROR", scope, message);

    /// <summary>
    /// Offline-scenario diagnostics only, behind the hidden -diagnostics flag. The lazy factory keeps typed
    /// values — field text, candidate text, selection, form summaries — from being built (read from UIA or
    /// formatted) at all in normal runs, so the privacy boundary is enforced at the call site.
    /// </summary>
    public void Sensitive(string scope, Func<string> message)
    {
        if (!Diagnostics) return;
        string line;
        try { line = message(); }
        catch (Exception e) { line = "(diag message threw " + e.GetType().Name + ")"; }
        Write("DIAG", scope, line);
    }

    private void Write(string level, string scope, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {level,-5} [{scope}] {message}";
        lock (_gate)
        {
            try
            {
                Console.Error.WriteLine(line);
                Console.Error.Flush();
            }
            catch { } // logging must never break the protocol loop
        }
    }
}
