using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UiaCapture;

// Identifying applications. For a UWP window the foreground window belongs to
// ApplicationFrameHost.exe; the process that does the work is the hosted one behind the
// frame's CoreWindow child, and that is the process an AppId names.
public sealed class ProcInfo
{
    public string AppId { get; init; } = "unknown"; // exe basename, lowercased
    public string AppName { get; init; } = "?";     // FileDescription, else the basename

    // The executable behind the name.
    public string Path { get; init; } = string.Empty;
}

public static partial class Apps
{
    private static readonly Dictionary<uint, (DateTime At, ProcInfo? Info)> _procCache = new();
    private static readonly object _procGate = new();
    private static readonly TimeSpan ProcTtl = TimeSpan.FromSeconds(30);

    public static ProcInfo? ProcessInfo(uint pid)
    {
        if (pid == 0) return null;

        lock (_procGate)
        {
            if (_procCache.TryGetValue(pid, out var hit) && DateTime.UtcNow - hit.At < ProcTtl)
                return hit.Info;
        }

        var path = ImagePath(pid);
        string exe;
        if (!string.IsNullOrEmpty(path))
        {
            exe = Path.GetFileNameWithoutExtension(path); // "notepad", no .exe
        }
        else
        {
            try { using var proc = Process.GetProcessById((int)pid); exe = proc.ProcessName; }
            catch { return null; }
        }

        var info = new ProcInfo
        {
            AppId = exe.ToLowerInvariant(),
            AppName = (string.IsNullOrEmpty(path) ? null : Describe(path)) ?? exe,
            Path = path ?? string.Empty,
        };

        lock (_procGate)
        {
            if (_procCache.Count > 256) _procCache.Clear(); // PIDs are reused; keep this bounded
            _procCache[pid] = (DateTime.UtcNow, info);
        }

        return info;
    }

    public static string? ImagePath(uint pid)
    {
        var h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            uint size = (uint)sb.Capacity;
            return Native.QueryFullProcessImageNameW(h, 0, sb, ref size)
                ? sb.ToString(0, (int)size)
                : null;
        }
        finally { Native.CloseHandle(h); }
    }

    // The programme's own name for itself — "Word", "Notepad", "Visual Studio Code" — which
    // is what a person looking down a list of installed applications expects to read. Null
    // when the binary names nothing.
    public static string? Describe(string exePath)
    {
        try
        {
            var fvi = FileVersionInfo.GetVersionInfo(exePath);
            var d = fvi.FileDescription?.Trim();
            if (!string.IsNullOrEmpty(d)) return d;
            var p = fvi.ProductName?.Trim();
            if (!string.IsNullOrEmpty(p)) return p;
        }
        catch { } // file vanished, truncated, or not a PE
        return null;
    }

    public static string WindowTitle(IntPtr hwnd)
    {
        int len = Native.GetWindowTextLengthW(hwnd);
        if (len <= 0) return string.Empty;
        var sb = new System.Text.StringBuilder(len + 1);
        _ = Native.GetWindowTextW(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    // The process that DRIVES a window. For a UWP window the window belongs to
    // ApplicationFrameHost and the work happens in a hosted process. The hosted process is
    // found through a CoreWindow child, which is the frame's standard container for it and
    // needs no UIA and no tree-walk heuristic.
    public static uint OwningPid(IntPtr hwnd)
    {
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return 0;

        if (ProcessInfo(pid)?.AppId == "applicationframehost")
        {
            var child = Native.FindWindowExW(hwnd, IntPtr.Zero, "Windows.UI.Core.CoreWindow", null);
            if (child != IntPtr.Zero)
            {
                Native.GetWindowThreadProcessId(child, out uint hosted);
                if (hosted != 0) return hosted;
            }
        }
        return pid;
    }

    // Foreground window AND its owning process — the process a document belongs to, which
    // is not always the process this name usually means.
    public static (IntPtr Hwnd, uint Pid) Foreground()
    {
        IntPtr hwnd = Native.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return (IntPtr.Zero, 0);
        return (hwnd, OwningPid(hwnd));
    }

    // Every window a person would recognise as an application's: visible, top-level,
    // unowned, titled, not a tool window and not cloaked.
    public static List<IntPtr> AppWindows()
    {
        var found = new List<IntPtr>();
        Native.EnumWindowsProc cb = (hwnd, _) =>
        {
            // Never trust a callback that can throw: an exception
            // escaping here unwinds into unmanaged EnumWindows.
            try
            {
                if (!Native.IsWindowVisible(hwnd)) return true;
                if (Native.GetWindow(hwnd, Native.GW_OWNER) != IntPtr.Zero) return true;

                // A TOOLWINDOW never appears on Alt-Tab: tooltips, IME candidate lists,
                // drag ghosts.
                long exStyle = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
                if ((exStyle & Native.WS_EX_TOOLWINDOW) != 0) return true;
                if (Native.GetWindowTextLengthW(hwnd) <= 0) return true;

                // CLOAKED windows are fully visible to IsWindowVisible but never shown:
                // suspended UWP apps and cross-virtual-desktop windows cloak themselves.
                if (Native.DwmGetWindowAttribute(
                        hwnd, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
                    && cloaked != 0)
                    return true;

                found.Add(hwnd);
            }
            catch
            {
            }
            return true;
        };
        Native.EnumWindows(cb, IntPtr.Zero);
        GC.KeepAlive(cb);
        return found;
    }

    // The AppIds of every application window open right now, each once.
    public static List<string> RunningAppIds()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var hwnd in AppWindows())
        {
            var info = ProcessInfo(OwningPid(hwnd));
            if (info != null) seen.Add(info.AppId);
        }
        return new List<string>(seen);
    }

    // The window to target for a given AppId: the first application window of that app, in
    // EnumWindows order.
    public static IntPtr WindowForApp(string appId)
    {
        foreach (var hwnd in AppWindows())
        {
            var info = ProcessInfo(OwningPid(hwnd));
            if (info != null && string.Equals(info.AppId, appId, StringComparison.OrdinalIgnoreCase))
                return hwnd;
        }
        return IntPtr.Zero;
    }

    // ---------- installed applications ----------------------------------------------------
    // Installed applications, read from the Start Menu's shortcuts: the shortcut is the
    // install record, and IShellLink resolves it the way the Shell itself does rather than
    // by parsing the .lnk by hand.
    public static List<AppEntry> InstalledApps(Log log)
    {
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
        };

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var apps = new List<AppEntry>();
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        int found = 0, unresolved = 0;

        foreach (var root in roots)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

            // Each root is enumerated on its own: a root that cannot be enumerated is logged
            // and skipped without losing the other.
            IEnumerable<string> lnks;
            try { lnks = Directory.EnumerateFiles(root, "*.lnk", opts); }
            catch (Exception e) { log.Error("apps", "cannot enumerate a Start Menu root: " + e.GetType().Name); continue; }

            foreach (var lnk in lnks)
            {
                found++;
                var app = FromShortcut(lnk);
                if (app == null) { unresolved++; continue; }
                if (!seen.Add(app.AppId)) continue; // several vendors ship a shortcut per installer flavour
                apps.Add(app);
            }
        }

        log.Info("apps", $"installedApps: {found} shortcuts, {apps.Count} apps, {unresolved} unresolved/skipped");
        apps.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return apps;
    }

    // One file the user chose, identified the same way an installed application is — minus
    // the shortcut walk. A compiled ".exe" has a FileDescription; anything else is not an
    // executable this editor can select for, and a shortcut pointing at a document is "open
    // this file", not "use this program", so it is refused rather than identified.
    public static AppEntry? AppInfo(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".lnk") return FromShortcut(path);
        if (ext != ".exe") return null;

        return new AppEntry
        {
            AppId = Path.GetFileNameWithoutExtension(path).ToLowerInvariant(),
            Name = Describe(path) ?? Path.GetFileNameWithoutExtension(path),
            Path = path,
        };
    }

    private static AppEntry? FromShortcut(string lnk)
    {
        var name = Path.GetFileNameWithoutExtension(lnk);
        if (name.Contains("uninstall", StringComparison.OrdinalIgnoreCase)) return null;

        var (target, arguments) = ResolveShortcut(lnk);
        if (string.IsNullOrEmpty(target)) return null;
        target = Environment.ExpandEnvironmentVariables(target);

        // Squirrel has no .exe until it has installed: a per-user Discord shortcut's target
        // is "...\Discord\Update.exe --processStart Discord.exe". Update.exe starts the program
        // it is named for, so the program is what gets identified — the named child when a
        // current install exists, the name itself on a shortcut orphaned by an uninstall.
        if (Path.GetFileName(target).Equals("update.exe", StringComparison.OrdinalIgnoreCase)
            && arguments != null)
        {
            var child = ProcessStartArg(arguments);
            if (child != null)
            {
                var dir = Path.GetDirectoryName(target) ?? string.Empty;
                var beside = Path.Combine(dir, child);
                target = File.Exists(beside) ? beside : child;
            }
        }

        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        var exe = Path.GetFileNameWithoutExtension(target);
        if (exe.StartsWith("unins", StringComparison.OrdinalIgnoreCase)) return null; // unins000 and friends

        return new AppEntry { AppId = exe.ToLowerInvariant(), Name = name, Path = target };
    }

    // Update.exe's argument convention: "--processStart Name.exe", a bare name because
    // Squirrel only ever launches the program from its own app directory.
    private static string? ProcessStartArg(string args)
    {
        const string flag = "--processStart";
        var at = args.IndexOf(flag, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;

        var rest = args[(at + flag.Length)..].TrimStart(' ', '=');
        if (rest.Length == 0) return null;

        if (rest[0] == '"')
        {
            var close = rest.IndexOf('"', 1);
            return close > 1 ? rest[1..close] : null;
        }
        var space = rest.IndexOf(' ');
        return space >= 0 ? rest[..space] : rest;
    }

    // The Shell's own answer: GetPath yields what double-clicking the link starts, with
    // environment variables unexpanded (e.g. "%LOCALAPPDATA%\Microsoft\Teams\..."); the
    // caller expands them.
    private static (string? Path, string? Arguments) ResolveShortcut(string lnk)
    {
        string? path = null;
        string? arguments = null;
        object? link = null;
        try
        {
            link = new ShellLinkCoClass();
            var shortcut = (IShellLinkW)link;
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0); // STGM_READ

            var sb = new System.Text.StringBuilder(1024);
            shortcut.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
            path = sb.ToString();

            // The arguments half of the target line, which GetPath omits: Squirrel's only tell.
            var argsSb = new System.Text.StringBuilder(2048);
            shortcut.GetArguments(argsSb, argsSb.Capacity);
            arguments = argsSb.ToString();
        }
        catch { /* corrupt or exotic .lnk — fall through to the MSI lookup, below */ }
        finally
        {
            // Deterministic release: a managed wrapper around IShellLink would otherwise
            // wait for finalization to drop its reference.
            if (link != null && System.Runtime.InteropServices.Marshal.IsComObject(link))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        }

        if (string.IsNullOrEmpty(path)) path = MsiTarget(lnk);
        return (string.IsNullOrEmpty(path) ? null : path, arguments);
    }

    // MSI-advertised shortcuts carry no executable path in the stream — the package is
    // registered under a product code instead, and MsiGetShortcutTarget + MsiGetComponentPath
    // recover the install location.
    private static string? MsiTarget(string lnk)
    {
        try
        {
            var product = new System.Text.StringBuilder(39);
            var feature = new System.Text.StringBuilder(39);
            var component = new System.Text.StringBuilder(39);
            if (Native.MsiGetShortcutTargetW(lnk, product, feature, component) != 0) return null;

            var sb = new System.Text.StringBuilder(1024);
            uint size = (uint)sb.Capacity;
            int state = Native.MsiGetComponentPathW(product.ToString(), component.ToString(), sb, ref size);
            return state == Native.INSTALLSTATE_LOCAL || state == Native.INSTALLSTATE_SOURCE
                ? sb.ToString()
                : null;
        }
        catch { return null; } // no Windows Installer service, or a damaged product
    }

    #region shell link COM interop

    // IShellLinkW in vtable order up to GetArguments: a missing slot would hand back the
    // wrong method.
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder file,
            int cch, IntPtr findData, uint flags);

        void GetIDList(out IntPtr pidl);

        void SetIDList(IntPtr pidl);

        void GetDescription([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder name, int cch);

        void SetDescription([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name);

        void GetWorkingDirectory([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int cch);

        void SetWorkingDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string dir);

        void GetArguments([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder args, int cch);
    }

    // The Shell's ShellLink class (CLSID_ShellLink): the object behind IShellLinkW and IPersistFile.
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkCoClass
    {
    }

    #endregion
}
