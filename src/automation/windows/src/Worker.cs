using System.Runtime.InteropServices;

namespace UiaCapture;

/// Runs work on a short-lived background thread that owns a message-only
/// window. A hung call is abandoned after the timeout rather than blocking
/// the caller forever.
internal static class Worker
{
    public static T Run<T>(string name, Log log, int timeoutMs, T fallback, Func<nint, T> work)
    {
        var result = fallback;
        Exception? error = null;
        var t = new Thread(() =>
        {
            nint hwnd = nint.Zero;
            try
            {
                hwnd = Native.CreateWindowExW(0, "STATIC", string.Empty, 0, 0, 0, 0, 0,
                    Native.HWND_MESSAGE, nint.Zero, Native.GetModuleHandleW(null), nint.Zero);
                if (hwnd == nint.Zero) throw new InvalidOperationException($"CreateWindowEx failed ({Marshal.GetLastWin32Error()})");
                result = work(hwnd);
            }
            catch (Exception ex) { error = ex; }
            finally { if (hwnd != nint.Zero) Native.DestroyWindow(hwnd); }
        }) { IsBackground = true, Name = name };

        t.Start();
        if (!t.Join(timeoutMs))
        {
            log.Error(name, $"worker did not finish within {timeoutMs}ms");
            return fallback;
        }
        if (error != null)
        {
            log.Error(name, $"worker threw: {error.GetType().Name}: {error.Message}");
            return fallback;
        }
        return result;
    }
}
