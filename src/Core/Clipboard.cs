/*
 * Replace runs SnapshotAndSet on a clipboard worker, which opens the clipboard, copies each
 * readable format into memory, empties the clipboard and puts the given text on it as
 * CF_UNICODETEXT. Enhanced metafiles are kept as copied handles and global-memory formats as byte
 * arrays. The clipboard sequence number is recorded once the clipboard is closed. Restore, called
 * after Replace, compares that number so that content written by another app in the meantime is
 * left alone, and otherwise empties the clipboard again and writes every saved item back.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace UiaCapture;

/// <summary>
/// Snapshots every format the clipboard offers, replaces it with our text, and restores the snapshot after
/// a committed paste — so a paste into a secure field does not mean leaving the secret on the clipboard.
/// Restoration is best-effort and limited to formats we can read (GDI handle formats are skipped).
/// </summary>
internal sealed class ClipboardGuard
{
    /// <summary>
    /// An item holds either Bytes for a global-memory format or EnhMetaFile, an owned copy that
    /// FreeSaved deletes or that the clipboard takes over on restore.
    /// </summary>
    private sealed class Item { public uint Format; public byte[]? Bytes; public IntPtr EnhMetaFile; }

    /// <summary>
    /// The cap is summed across all formats; going past it abandons the snapshot before anything on
    /// the clipboard changes.
    /// </summary>
    private const long MaxTotalBytes = 256L * 1024 * 1024;
    private const int WorkerTimeoutMs = 2500;

    private readonly Log _log;
    private readonly List<Item> _saved = new();
    /// <summary>
    /// Read after our own writes, so any later change by anyone makes Restore's comparison fail.
    /// </summary>
    private uint _sequenceAfterSet;
    /// <summary>
    /// Set only once EmptyClipboard succeeds; while false, Restore reports success without opening
    /// the clipboard.
    /// </summary>
    private bool _touched;
    /// <summary>
    /// Caches the first Restore outcome so a second call never writes the snapshot twice.
    /// </summary>
    private bool? _restoreResult;
    private int _notPreserved;
    /// <summary>Whether the inserted text actually reached the clipboard.</summary>
    public bool ReplacementSet { get; private set; }
    public string Detail { get; private set; } = string.Empty;

    private ClipboardGuard(Log log) => _log = log;

    public static ClipboardGuard Replace(string text, Log log)
    {
        var guard = new ClipboardGuard(log);
        // The lambda always returns true, so a false here comes from Worker.Run itself; a Detail
        // already recorded by SnapshotAndSet is kept in preference to the generic message.
        if (!Worker.Run("clipboard", log, WorkerTimeoutMs, false, hwnd =>
        {
            guard.SnapshotAndSet(hwnd, text);
            return true;
        }) && string.IsNullOrEmpty(guard.Detail))
            guard.Detail = "clipboard worker failed";
        return guard;
    }

    public bool Restore()
    {
        if (_restoreResult is { } done) return done;
        if (!_touched) { _restoreResult = true; return true; }
        var ok = Worker.Run("clipboard", _log, WorkerTimeoutMs, false, RestoreOn);
        _restoreResult = ok;
        _log.Info("clipboard", $"restore: restored={ok}, formats={_saved.Count}, " +
                               $"notPreserved={_notPreserved}");
        return ok;
    }

    private static bool OpenWithRetry(IntPtr hwnd)
    {
        // Ten tries 15 ms apart, about 150 ms of sleeping, cover another process briefly holding
        // the clipboard open.
        for (var i = 0; i < 10; i++)
        {
            if (Native.OpenClipboard(hwnd)) return true;
            Thread.Sleep(15);
        }
        return false;
    }

    /// <summary>
    /// Data in these formats is not read through GlobalLock, so they are counted as not preserved
    /// instead of being copied.
    /// </summary>
    private static bool IsGdiHandleFormat(uint format) => format is 2 or 3 or 9 or 128 or 130 or 131 or 142 ||
                                                          format is >= 0x0200 and <= 0x03FF;

    private void SnapshotAndSet(IntPtr hwnd, string text)
    {
        if (!OpenWithRetry(hwnd)) { Detail = "the clipboard is held by another app"; return; }

        try
        {
            long total = 0;
            var overflow = false;
            uint format = 0;
            // Starting from 0 yields the first format; a return of 0 ends the loop.
            while ((format = Native.EnumClipboardFormats(format)) != 0)
            {
                if (format == Native.CF_ENHMETAFILE)
                {
                    var source = Native.GetClipboardData(format);
                    // A copy is taken because the clipboard's own handle is released once
                    // EmptyClipboard runs.
                    var copy = source == IntPtr.Zero ? IntPtr.Zero : Native.CopyEnhMetaFileW(source, null);
                    if (copy != IntPtr.Zero)
                        _saved.Add(new Item { Format = format, EnhMetaFile = copy });
                    else
                        _notPreserved++;
                    continue;
                }

                if (IsGdiHandleFormat(format)) { _notPreserved++; continue; }

                var handle = Native.GetClipboardData(format);
                if (handle == IntPtr.Zero) { _notPreserved++; continue; }
                // The size is added before the check. For example, formats of 200 MiB and then 100
                // MiB reach 300 MiB, which exceeds the 256 MiB cap and sets overflow.
                var size = (long)Native.GlobalSize(handle);
                total += size;
                // Marshal.Copy takes an int length, hence the int.MaxValue bound.
                if (size > int.MaxValue || total > MaxTotalBytes) { overflow = true; break; }

                var ptr = Native.GlobalLock(handle);
                if (ptr == IntPtr.Zero) { _notPreserved++; continue; }
                try
                {
                    var bytes = new byte[size];
                    if (size > 0) Marshal.Copy(ptr, bytes, 0, (int)size);
                    _saved.Add(new Item { Format = format, Bytes = bytes });
                }
                finally { Native.GlobalUnlock(handle); }
            }

            // Returning before EmptyClipboard leaves the original clipboard untouched, and the
            // copies are freed.
            if (overflow)
            {
                FreeSaved();
                Detail = "the clipboard holds more than we can safely preserve; nothing was changed";
                return;
            }

            if (!Native.EmptyClipboard())
            {
                FreeSaved();
                Detail = $"EmptyClipboard failed ({Marshal.GetLastWin32Error()})";
                return;
            }

            _touched = true;
            // Even if this fails, _touched is already true, so Restore still puts the emptied
            // snapshot back.
            ReplacementSet = SetUnicodeText(text);
            // Where the format is registered, Windows clipboard history and most managers skip the replacement.
            if (ReplacementSet) MarkExcludedFromHistory();
            Detail = $"clipboard snapshot: {_saved.Count} format(s)" +
                     (_notPreserved > 0 ? $", {_notPreserved} not preservable" : string.Empty) +
                     (ReplacementSet ? string.Empty : "; setting the replacement failed");
        }
        finally
        {
            Native.CloseClipboard();
            _sequenceAfterSet = Native.GetClipboardSequenceNumber();
        }
    }

    private bool RestoreOn(IntPtr hwnd)
    {
        // Another writer since we set the text — leave their content alone.
        if (Native.GetClipboardSequenceNumber() != _sequenceAfterSet)
        {
            // The metafile copies are deleted because they will never be handed back to the
            // clipboard.
            FreeSaved();
            Detail += "; another app wrote to the clipboard during the paste, so it was left as is";
            return false;
        }
        if (!OpenWithRetry(hwnd)) { Detail += "; could not reopen the clipboard to restore it"; return false; }

        var skipped = 0;
        try
        {
            // On failure the saved items stay in the list, and the finally block still closes the
            // clipboard.
            if (!Native.EmptyClipboard()) return false;
            foreach (var item in _saved)
            {
                if (item.EnhMetaFile != IntPtr.Zero)
                {
                    // SetClipboardData takes ownership on success; free only on failure.
                    if (Native.SetClipboardData(item.Format, item.EnhMetaFile) == IntPtr.Zero)
                    {
                        Native.DeleteEnhMetaFile(item.EnhMetaFile);
                        skipped++;
                    }
                    // The handle is zeroed in both branches so FreeSaved cannot delete a handle
                    // the clipboard now owns or one already deleted.
                    item.EnhMetaFile = IntPtr.Zero;
                    continue;
                }

                // A null Bytes array is written as an empty payload.
                if (!SetBytes(item.Format, item.Bytes ?? Array.Empty<byte>())) skipped++;
            }
            // The restored content carries the same exclusion marker as the replacement did.
            if (_saved.Count > 0) MarkExcludedFromHistory();
        }
        finally { Native.CloseClipboard(); }

        if (skipped > 0) Detail += $"; {skipped} format(s) could not be restored";
        return skipped == 0;
    }

    /// <summary>
    /// UTF-16LE with a terminating NUL, the layout CF_UNICODETEXT expects.
    /// </summary>
    private static bool SetUnicodeText(string text) =>
        SetBytes(Native.CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));

    private static void MarkExcludedFromHistory()
    {
        var format = Native.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
        // Only the format's presence acts as the marker; the single zero byte is filler.
        if (format != 0) SetBytes(format, new byte[1]);
    }

    private static bool SetBytes(uint format, byte[] bytes)
    {
        // At least one byte is allocated, so an empty payload still gets a real block.
        var hglobal = Native.GlobalAlloc(Native.GMEM_MOVEABLE, (uint)Math.Max(bytes.Length, 1));
        if (hglobal == IntPtr.Zero) return false;
        var ptr = Native.GlobalLock(hglobal);
        if (ptr == IntPtr.Zero) { Native.GlobalFree(hglobal); return false; }
        try { if (bytes.Length > 0) Marshal.Copy(bytes, 0, ptr, bytes.Length); }
        finally { Native.GlobalUnlock(hglobal); }

        // On success the clipboard owns hglobal, so it is freed only on failure.
        if (Native.SetClipboardData(format, hglobal) == IntPtr.Zero)
        {
            Native.GlobalFree(hglobal);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only metafile copies need explicit deletion; the byte arrays are dropped with the list.
    /// </summary>
    private void FreeSaved()
    {
        foreach (var item in _saved)
        {
            if (item.EnhMetaFile != IntPtr.Zero) Native.DeleteEnhMetaFile(item.EnhMetaFile);
            item.EnhMetaFile = IntPtr.Zero;
        }
        _saved.Clear();
    }
}
