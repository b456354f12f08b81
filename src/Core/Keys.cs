using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UiaCapture;

/// <summary>
/// Synthesizes the single Ctrl-V that the paste path needs, together with the guards around it: whether a
/// modifier is physically held, and whether the foreground window can receive synthesized input at all.
/// </summary>
internal static class Keys
{
    private static DateTime _lastSendFailure = DateTime.MinValue;
    private static readonly TimeSpan FailureMemory = TimeSpan.FromSeconds(5);

    private const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_V = 0x56, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const int InputSize64 = 40;

    private static Native.INPUT Key(ushort vk, bool up) => new()
    {
        type = Native.INPUT_KEYBOARD,
        U = new Native.InputUnion
        {
            ki = new Native.KEYBDINPUT
            {
                wVk = vk,
                wScan = (ushort)Native.MapVirtualKeyW(vk, Native.MAPVK_VK_TO_VSC),
                dwFlags = up ? Native.KEYEVENTF_KEYUP : 0,
            },
        },
    };

    /// <summary>Ctrl-V as one atomic send.</summary>
    public static (bool Sent, string Detail) SendCtrlV(Log log)
    {
        var size = Marshal.SizeOf<Native.INPUT>();
        if (IntPtr.Size == 8 && size != InputSize64)
            log.Error("keys", $"INPUT marshals to {size} bytes, expected {InputSize64}");

        var events = new[]
        {
            Key(VK_CONTROL, false), Key(VK_V, false), Key(VK_V, true), Key(VK_CONTROL, true),
        };
        var inserted = Native.SendInput((uint)events.Length, events, size);
        if (inserted == (uint)events.Length) return (true, "synthesized Ctrl-V");

        var error = Marshal.GetLastWin32Error();
        _lastSendFailure = DateTime.UtcNow;
        // Partial insertion can otherwise leave Control down for the rest of the user's session.
        if (inserted > 0) Native.SendInput(1, new[] { Key(VK_CONTROL, true) }, size);
        log.Error("keys", $"SendInput inserted {inserted}/{events.Length} events (error {error})");
        return (false, $"SendInput inserted {inserted}/{events.Length} events (error {error})");
    }

    /// <summary>
    /// Best effort: does a modifier look pressed right now. It is not proof — SendInput does not wait for
    /// the user to release.
    /// </summary>
    public static bool ModifiersHeld()
    {
        foreach (var vk in new ushort[] { VK_CONTROL, VK_SHIFT, VK_MENU, VK_LWIN, VK_RWIN })
            if ((Native.GetAsyncKeyState(vk) & 0x8000) != 0) return true;
        return false;
    }

    /// <summary>
    /// True when synthesized input would not reach the foreground window: shortly after a failed send, when
    /// the foreground process cannot be opened or its integrity level cannot be read, or when it runs at a
    /// higher integrity level than ours (UIPI).
    /// </summary>
    public static bool SynthesisBlocked(Log log)
    {
        // Inside a failure's cooldown the verdict cannot be trusted either way: fail closed.
        if (DateTime.UtcNow - _lastSendFailure < FailureMemory) return true;

        var hwnd = Native.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return false;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0 || pid == Environment.ProcessId) return false;

        var ourIntegrity = IntegrityOf(Native.GetCurrentProcess());
        var foreignProcess = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (foreignProcess == IntPtr.Zero)
        {
            log.Debug("keys", "foreground process cannot be opened; treating synthesis as blocked");
            return true;
        }
        try
        {
            var foreignIntegrity = IntegrityOf(foreignProcess);
            if (foreignIntegrity is null || ourIntegrity is null)
            {
                log.Debug("keys", "integrity level unreadable; treating synthesis as blocked");
                return true;
            }
            var blockedByUipi = foreignIntegrity.Value > ourIntegrity.Value;
            if (blockedByUipi)
                log.Debug("keys", $"foreground integrity 0x{foreignIntegrity.Value:X} > " +
                                  $"ours 0x{ourIntegrity.Value:X} (UIPI)");
            return blockedByUipi;
        }
        finally { Native.CloseHandle(foreignProcess); }
    }

    /// <summary>The process token's integrity RID, or null when it cannot be read.</summary>
    private static uint? IntegrityOf(IntPtr process)
    {
        if (!Native.OpenProcessToken(process, Native.TOKEN_QUERY, out var token)) return null;
        try
        {
            Native.GetTokenInformation(token, Native.TOKEN_INTEGRITY_LEVEL, IntPtr.Zero, 0, out var needed);
            if (needed == 0) return null;
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!Native.GetTokenInformation(token, Native.TOKEN_INTEGRITY_LEVEL, buffer, needed, out _))
                    return null;
                var sid = Marshal.ReadIntPtr(buffer);
                var count = Marshal.ReadByte(Native.GetSidSubAuthorityCount(sid));
                if (count == 0) return null;
                return (uint)Marshal.ReadInt32(Native.GetSidSubAuthority(sid, (uint)(count - 1)));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { Native.CloseHandle(token); }
    }
}
