/*
 * Declares the Win32 constants, struct layouts and entry points for clipboard access, synthetic
 * keyboard input, top-level window inspection and activation, process image and integrity queries,
 * DWM cloaking and MSI shortcut resolution. The class holds no state, and each extern binds one
 * native export; GetWindowLongPtr is the one managed wrapper, picking the export that exists for
 * the process bitness. Several groups work only in the order Windows documents: OpenClipboard,
 * EmptyClipboard, GlobalAlloc, GlobalLock, GlobalUnlock, SetClipboardData, then CloseClipboard;
 * OpenProcess, OpenProcessToken and GetTokenInformation before the SID sub-authority calls; and
 * MsiGetShortcutTargetW before MsiGetComponentPathW, which takes the product and component codes
 * it fills.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace UiaCapture;

/// <summary>
/// The Win32 declarations the sidecar calls, each as Windows defines it. Classic [DllImport] marshalling,
/// because the callers hand StringBuilder buffers, a callback delegate and an INPUT[] array. Only the
/// entry points that set a last error the callers read carry SetLastError.
/// </summary>
internal static class Native
{
    // ----- constants -----

    public const uint CF_UNICODETEXT = 13;
    /// <summary>
    /// The data handle for this format is an HENHMETAFILE rather than global memory, and the
    /// clipboard owns it, so it is copied with CopyEnhMetaFileW and the copy is released with
    /// DeleteEnhMetaFile.
    /// </summary>
    public const uint CF_ENHMETAFILE = 14;
    /// <summary>
    /// SetClipboardData accepts only moveable global memory, which must be locked with GlobalLock
    /// to get a writable pointer.
    /// </summary>
    public const uint GMEM_MOVEABLE = 0x0002;

    /// <summary>
    /// Selects the ki member of the INPUT union.
    /// </summary>
    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// Maps a virtual-key code to a hardware scan code, the value KEYBDINPUT.wScan holds.
    /// </summary>
    public const uint MAPVK_VK_TO_VSC = 0;

    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// Lets OpenProcessToken open a token whose information GetTokenInformation can read.
    /// </summary>
    public const uint TOKEN_QUERY = 0x0008;
    /// <summary>TOKEN_INFORMATION_CLASS.TokenIntegrityLevel.</summary>
    public const int TOKEN_INTEGRITY_LEVEL = 25;

    /// <summary>The parent that makes a window message-only: ((HWND)-3).</summary>
    public const nint HWND_MESSAGE = -3;
    /// <summary>((DPI_AWARENESS_CONTEXT)-4).</summary>
    public const nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    public const uint GW_OWNER = 4;
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Declared as long so it can be masked against the IntPtr from GetWindowLongPtr once that is
    /// widened with ToInt64.
    /// </summary>
    public const long WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// DwmGetWindowAttribute writes a nonzero int here when DWM hides a window that is otherwise
    /// visible, for example one on another virtual desktop.
    /// </summary>
    public const uint DWMWA_CLOAKED = 14;
    public const int SW_RESTORE = 9;
    /// <summary>
    /// Makes MonitorFromRect return IntPtr.Zero when the rectangle meets no monitor, instead of
    /// picking the nearest one.
    /// </summary>
    public const uint MONITOR_DEFAULTTONULL = 0;

    // INSTALLSTATE values that mean the component's path is usable.
    public const int INSTALLSTATE_LOCAL = 3;
    public const int INSTALLSTATE_SOURCE = 4;

    // ----- structs -----

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// Tells SendInput which union member to read.
        /// </summary>
        public uint type;
        public InputUnion U;
    }

    // SendInput checks cbSize against its own INPUT, whose union is as large as its largest member,
    // MOUSEINPUT: without mi the struct marshals short (32 instead of 40 bytes on 64-bit) and every
    // event is refused.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    /// <summary>
    /// On 64-bit this is 20 bytes of ints, padded to 24, plus an 8-byte pointer, giving 32, the
    /// union size the INPUT layout depends on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// On 64-bit this is 12 bytes, padded to 16, plus an 8-byte pointer, giving 24; with type and
    /// padding INPUT would come to 32, the short size mi prevents.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// Right and Bottom are exclusive, so width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Returning false stops the enumeration; lParam carries whatever value the caller passed to
    /// EnumWindows.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    // ----- user32: clipboard -----

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool OpenClipboard(IntPtr hWndNewOwner);

    /// <summary>
    /// Each successful OpenClipboard needs a matching CloseClipboard, since other processes cannot
    /// open the clipboard until it is closed.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool CloseClipboard();

    /// <summary>
    /// Makes the window given to OpenClipboard the clipboard owner; after opening with a zero
    /// window, SetClipboardData fails.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// Pass 0 to get the first format and each returned format to get the next; 0 marks the end.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern uint EnumClipboardFormats(uint format);

    /// <summary>
    /// The handle belongs to the clipboard and stays valid only until CloseClipboard, so it must be
    /// read or copied before then and never freed.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr GetClipboardData(uint uFormat);

    /// <summary>
    /// On success the system takes ownership of hMem; on failure it stays with the caller, who must
    /// GlobalFree it.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    /// <summary>
    /// Changes on every clipboard update, so comparing two readings shows whether the contents
    /// changed between them.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Returns the same id for the same name in every process, or 0 on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern uint RegisterClipboardFormatW(string lpszFormat);

    // ----- user32: input -----

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    /// <summary>
    /// cbSize must equal Marshal.SizeOf&lt;INPUT&gt;(); the result is the number of events
    /// inserted, and 0 means none were, with the cause in the last error.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// A negative result (high bit set) means the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern short GetAsyncKeyState(int vKey);

    // ----- user32: windows -----

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr GetForegroundWindow();

    /// <summary>Returns the creating thread's id; the process id comes back through the out parameter.</summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Passing HWND_MESSAGE as hWndParent creates a message-only window that never appears on
    /// screen; failure returns IntPtr.Zero with a last error.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern IntPtr CreateWindowExW(uint dwExStyle, string lpClassName, string lpWindowName,
        uint dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu,
        IntPtr hInstance, IntPtr lpParam);

    /// <summary>
    /// Succeeds only on the thread that created the window.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool DestroyWindow(IntPtr hWnd);

    // Windows 10 1703 and later; older user32 has no such export, which the caller catches as
    // EntryPointNotFoundException and falls back from.
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    /// <summary>
    /// Older API giving only system DPI awareness, not per-monitor awareness.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool SetProcessDPIAware();

    /// <summary>
    /// The count excludes the terminator, so a buffer needs one more character, and it can exceed
    /// the text GetWindowTextW later returns.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int GetWindowTextLengthW(IntPtr hWnd);

    /// <summary>
    /// nMaxCount includes the terminator; the result is the number of characters copied, without
    /// it.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    /// <summary>
    /// Null class or title matches any; a zero hWndChildAfter starts from the first window.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr FindWindowExW(IntPtr hWndParent, IntPtr hWndChildAfter, string? lpszClass,
        string? lpszWindow);

    /// <summary>
    /// Visits only top-level windows and runs the callback synchronously on the calling thread.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    /// <summary>
    /// Tests only the WS_VISIBLE style, so it is true for windows that are covered, off-screen or
    /// cloaked.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    /// <summary>
    /// With GW_OWNER, returns IntPtr.Zero for an unowned window.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    // user32 exports GetWindowLongPtrW only to 64-bit processes; in a 32-bit process the same
    // value comes from GetWindowLongW.
    public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex) =>
        IntPtr.Size == 8 ? GetWindowLongPtrW(hWnd, nIndex) : GetWindowLongW(hWnd, nIndex);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetWindowLongW(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Joining the calling thread's input state to the foreground thread's lets SetForegroundWindow
    /// succeed where it would otherwise be refused; a second call with fAttach false detaches them.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr MonitorFromRect(ref RECT lprc, uint dwFlags);

    // ----- kernel32 -----

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    /// <summary>
    /// Returns IntPtr.Zero on success and the handle itself on failure.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalFree(IntPtr hMem);

    /// <summary>
    /// Raises the lock count of a moveable block; each call needs one GlobalUnlock.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalLock(IntPtr hMem);

    /// <summary>
    /// Returns false both on error and when the lock count reaches zero.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern bool GlobalUnlock(IntPtr hMem);

    /// <summary>
    /// The allocated size in bytes, which can exceed the size requested, so text read from it must
    /// stop at its terminator.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern UIntPtr GlobalSize(IntPtr hMem);

    /// <summary>
    /// Returns a pseudo-handle that needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// A null name returns the handle of the process's own executable module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr GetModuleHandleW(string? lpModuleName);

    /// <summary>
    /// lpdwSize goes in as the buffer capacity in characters and comes back as the number written,
    /// without the terminator; dwFlags 0 asks for a Win32 path.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName,
        ref uint lpdwSize);

    /// <summary>
    /// Paired with the thread id from GetWindowThreadProcessId when calling AttachThreadInput.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern uint GetCurrentThreadId();

    // ----- gdi32 -----

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr CopyEnhMetaFileW(IntPtr hEnh, string? lpFileName);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern bool DeleteEnhMetaFile(IntPtr hmf);

    // ----- advapi32 -----

    [DllImport("advapi32.dll", ExactSpelling = true)]
    public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    /// <summary>
    /// A first call with length 0 fails and reports the size needed in returnLength. For the
    /// integrity class, the buffer starts with a pointer to a SID whose last sub-authority is the
    /// level: a count of 1 gives index 0.
    /// </summary>
    [DllImport("advapi32.dll", ExactSpelling = true)]
    public static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass,
        IntPtr tokenInformation, uint tokenInformationLength, out uint returnLength);

    /// <summary>Returns a pointer to the SID's sub-authority count (a byte).</summary>
    [DllImport("advapi32.dll", ExactSpelling = true)]
    public static extern IntPtr GetSidSubAuthorityCount(IntPtr pSid);

    /// <summary>Returns a pointer to the SID's nSubAuthority'th sub-authority (a DWORD).</summary>
    [DllImport("advapi32.dll", ExactSpelling = true)]
    public static extern IntPtr GetSidSubAuthority(IntPtr pSid, uint nSubAuthority);

    // ----- dwmapi -----

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, uint dwAttribute, out int pvAttribute,
        uint cbAttribute);

    // ----- msi -----

    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern uint MsiGetShortcutTargetW(string szShortcutPath, StringBuilder szProductCode,
        StringBuilder szFeatureId, StringBuilder szComponentCode);

    /// <summary>Returns an INSTALLSTATE.</summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int MsiGetComponentPathW(string szProduct, string szComponent, StringBuilder lpPathBuf,
        ref uint pcchBuf);
}
