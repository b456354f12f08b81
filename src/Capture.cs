using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace UiaCapture;

// Focused-element capture via the managed UI Automation bindings: AutomationElement plus
// TextPattern and ValuePattern.
public sealed class Capture
{
    private readonly Log _log;
    private readonly PasswordScan _passwords;
    private AutomationElement? _lastRead;
    private DateTime _lastReadAt;
    private static readonly TimeSpan RetainFor = TimeSpan.FromSeconds(15);

    public Capture(Log log)
    {
        _log = log;
        _passwords = new PasswordScan(log);
    }

    // A missing focused element is a normal runtime state, not an error. It is logged at
    // debug, not warn.
    public static AutomationElement? TryFocused(Log log)
    {
        try
        {
            return AutomationElement.FocusedElement;
        }
        catch (Exception e)
        {
            log.Debug("capture", "no focused element: " + e.GetType().Name);
            return null;
        }
    }

    // The state-evaluator context for the foreground window, or null if there is no foreground
    // window (lock screen, transition).
    public FocusContextInfo? FocusContext()
    {
        var (hwnd, pid) = Apps.Foreground();
        if (hwnd == IntPtr.Zero || pid == 0)
            return null;
        var info = Apps.ProcessInfo(pid);
        if (info == null)
            return null;

        var win = Apps.WindowTitle(hwnd);
        var key = $"{pid}:{win}";
        var focused = TryFocused(_log);
        var role = focused == null ? "" : SafeControlType(focused);
        var focusedPassword = focused != null && SafeIsPassword(focused);
        var windowPassword = focusedPassword
            || _passwords.WindowHasPassword(key, () => SearchRoots(hwnd, pid, focused));

        return new FocusContextInfo
        {
            AppId = info.AppId,
            AppName = info.AppName,
            AppPath = info.Path,
            Pid = (int)pid,
            WindowKey = key,
            FocusedRole = role,
            FocusedIsPassword = focusedPassword,
            WindowHasPassword = windowPassword,
        };
    }

    // The password scan's search space: the foreground window's element and, when focus sits
    // in another process, the focused element's top-level ancestor. The ancestor walk stops
    // one short of the desktop root, so the scan never climbs past the window.
    private List<AutomationElement?> SearchRoots(IntPtr hwnd, uint pid, AutomationElement? focused)
    {
        var roots = new List<AutomationElement?>();
        try
        {
            roots.Add(AutomationElement.FromHandle(hwnd));
        }
        catch (Exception e)
        {
            _log.Debug("password-scan", "no element for foreground window: " + e.GetType().Name);
        }

        if (focused == null)
            return roots;
        int focusedPid;
        try { focusedPid = focused.Current.ProcessId; }
        catch { return roots; }
        if (focusedPid == (int)pid)
            return roots; // the foreground root already covers this branch of the tree

        try
        {
            var walker = TreeWalker.ControlViewWalker;
            var desktop = AutomationElement.RootElement;
            var e = focused;
            for (int d = 0; d < 64; d++) // provider data, not our own structure: could cycle
            {
                var parent = walker.GetParent(e);
                if (parent == null || Automation.Compare(parent, desktop))
                {
                    roots.Add(e); // top-level enough; the scan never climbs past this
                    break;
                }
                e = parent;
            }
        }
        catch (Exception e)
        {
            _log.Debug("password-scan", "ancestor walk failed: " + e.GetType().Name);
        }
        return roots;
    }

    // The focused element's properties for the diagnostics report — one line that shows where
    // a rejected or dimmed read fell down.
    public Dictionary<string, object?> DescribeFocus()
    {
        // A property read that throws must not abort the report.
        string Safe(Func<string> get)
        {
            try { return get() ?? string.Empty; }
            catch (Exception e) { return "<" + e.GetType().Name + ">"; }
        }

        var d = new Dictionary<string, object?>();
        var element = TryFocused(_log);
        if (element == null)
        {
            d["focused"] = null;
            return d;
        }

        d["role"] = SafeControlType(element);
        d["className"] = Safe(() => element.Current.ClassName);
        d["framework"] = Safe(() => element.Current.FrameworkId);
        d["excel"] = InputScope.IsExcel(element);

        try
        {
            var decision = InputScope.Evaluate(element);
            d["scope"] = decision.Allowed ? "accepted" : "rejected";
            d["scopeReason"] = decision.Reason;
        }
        catch (Exception e)
        {
            d["scope"] = "<" + e.GetType().Name + ">";
        }

        try
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var obj) && obj is ValuePattern v)
            {
                d["valuePattern"] = v.Current.IsReadOnly ? "read-only" : "writable";
                d["valueLength"] = (v.Current.Value ?? string.Empty).Length; // length only — never the text
            }
            else
            {
                d["valuePattern"] = "none";
            }
        }
        catch (Exception e)
        {
            d["valuePattern"] = "<" + e.GetType().Name + ">";
        }

        try
        {
            d["textPattern"] = element.TryGetCurrentPattern(TextPattern.Pattern, out _); // presence only
        }
        catch (Exception e)
        {
            d["textPattern"] = "<" + e.GetType().Name + ">";
        }

        try
        {
            var parent = TreeWalker.ControlViewWalker.GetParent(element);
            d["parentRole"] = parent == null ? null : SafeControlType(parent);
        }
        catch
        {
            d["parentRole"] = null;
        }

        return d;
    }

    public FieldSnapshot? GetFocusedField()
    {
        var e = TryFocused(_log);
        if (e == null) return null;
        var snap = Snapshot(e);
        if (snap != null)
        {
            _lastRead = e;
            _lastReadAt = DateTime.UtcNow;
        }
        return snap;
    }

    private FieldSnapshot? Snapshot(AutomationElement element)
    {
        var decision = InputScope.Evaluate(element);
        var (appName, appId) = AppIdentity(element);

        if (!decision.Allowed)
        {
            _log.Debug("scope", "rejected: " + decision.Reason + ", app=" + appId);
            return null;
        }

        string text;
        try { text = ReadText(element) ?? string.Empty; }
        catch (Exception e) { _log.Error("capture", "text read failed: " + e.GetType().Name); return null; }

        var (selStart, selEnd) = ReadSelection(element, text.Length);
        _log.Debug("scope", $"accepted: {decision.Reason}, app={appId}, len={text.Length}");
        return new FieldSnapshot
        {
            AppName = appName,
            AppId = appId,
            Role = SafeControlType(element),
            Text = text,
            SelectionStart = selStart,
            SelectionEnd = selEnd,
            IsPasswordLike = SafeIsPassword(element),
        };
    }

    // The owning process is the foreground window's PID, NOT the PID carried by the element:
    // an element can be reported under a different process than the one that owns the window.
    // The element is still the fallback for a capture with no foreground window.
    private static (string Name, string Id) AppIdentity(AutomationElement element)
    {
        var pid = Apps.Foreground().Pid;
        if (pid == 0)
        {
            try { pid = (uint)element.Current.ProcessId; }
            catch { }
        }
        var info = Apps.ProcessInfo(pid);
        return info != null ? (info.AppName, info.AppId) : ("?", "unknown");
    }

    // ValuePattern first, then the TextPattern document. A readable EMPTY ValuePattern value
    // is still a value and is returned as such.
    internal static string? ReadText(AutomationElement element)
    {
        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var valueOut) && valueOut is ValuePattern vp)
            return vp.Current.Value; // "" is a value — an empty field, an empty cell

        if (element.TryGetCurrentPattern(TextPattern.Pattern, out var textOut) && textOut is TextPattern tp)
            return tp.DocumentRange.GetText(-1);

        return null;
    }

    // The selection's start is the length of the text before it, its end that plus the
    // selected text's length, both clamped to the text read. With no usable selection the
    // caret is taken to be at the end.
    private (int Start, int End) ReadSelection(AutomationElement element, int textLength)
    {
        try
        {
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var obj) && obj is TextPattern tp)
            {
                var sel = tp.GetSelection();
                if (sel.Length > 0)
                {
                    var before = tp.DocumentRange.Clone();
                    before.MoveEndpointByRange(TextPatternRangeEndpoint.End, sel[0], TextPatternRangeEndpoint.Start);
                    int start = before.GetText(-1).Length;
                    int len = sel[0].GetText(-1).Length;
                    return (Math.Min(start, textLength), Math.Min(start + len, textLength));
                }
            }
        }
        catch (Exception e) { _log.Debug("capture", "selection read failed: " + e.GetType().Name); }

        return (textLength, textLength);
    }

    // The write target: the focused element, else the remembered field-owner for up to
    // RetainFor after a successful read, so a replacement is still delivered if focus
    // dropped between read and write.
    public (AutomationElement? Element, string Source) WriteTarget()
    {
        var focused = TryFocused(_log);
        if (focused != null && InputScope.Evaluate(focused).Allowed)
            return (focused, "focused");

        var remembered = _lastRead;
        if (remembered != null && DateTime.UtcNow - _lastReadAt < RetainFor)
        {
            try
            {
                if (InputScope.Evaluate(remembered).Allowed)
                    return (remembered, "retained");
            }
            catch { /* element expired between read and write */ }
            _lastRead = null;
        }

        // Delivery stays gated to in-scope targets: a null element comes with the reason,
        // and nothing is ever written to a rejected field.
        return (null, focused == null ? "no focused element" : "focused element is not a text input");
    }

    // Bounds of the focused element — the fallback anchor when UIA exposes no caret/selection
    // range.
    public RectInfo? FieldRect()
    {
        var element = TryFocused(_log);
        if (element == null)
            return null;
        var rect = SafeBounds(element);
        return rect.HasValue
            ? new RectInfo { X = rect.Value.X, Y = rect.Value.Y, Width = rect.Value.Width, Height = rect.Value.Height }
            : null;
    }

    // Anchors for the requested ranges (unicode-index half-open). A range whose own bounds
    // fail falls back to the focused element's bounds (source "field"); no bounds anywhere
    // omits the range.
    public List<RangeGeometryInfo> RangesGeometry(List<(int Start, int Length)> ranges)
    {
        var result = new List<RangeGeometryInfo>();
        var element = TryFocused(_log);
        if (element == null || ranges.Count == 0)
            return result;

        var fieldRect = SafeBounds(element);
        TextPattern? textPattern = null;
        try
        {
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var obj))
                textPattern = obj as TextPattern;
        }
        catch (Exception e)
        {
            _log.Debug("geometry", "no text pattern: " + e.GetType().Name);
        }

        int rangeCount = 0, fieldCount = 0;
        foreach (var (start, length) in ranges)
        {
            if (start < 0 || length < 0)
                continue;

            // A zero-height or otherwise unusable range box (e.g. an empty range at a line
            // end) has nothing to measure; the field box stands in for it.
            Rect? rect = null;
            string source = "field";
            if (textPattern != null)
            {
                try
                {
                    var rects = MakeRange(textPattern, start, length).GetBoundingRectangles();
                    if (rects.Length > 0 && Usable(rects[0]))
                    {
                        rect = rects[0];
                        source = "range";
                    }
                }
                catch (Exception e)
                {
                    _log.Debug("geometry", "range bounds failed, falling back: " + e.GetType().Name);
                }
            }

            if (rect == null && fieldRect.HasValue)
            {
                rect = fieldRect;
                source = "field";
            }

            if (rect == null)
                continue;

            var r = rect.Value;
            // Visibility against the containing FIELD: a range box is clamped to the field
            // when most of it overlaps, otherwise it is marked not visible.
            bool visible = true;
            if (source == "range" && fieldRect.HasValue)
            {
                var inter = Rect.Intersect(r, fieldRect.Value);
                if (inter.IsEmpty || inter.Height < r.Height * 0.5)
                    visible = false;
                else
                    r = inter;
            }
            // A box on no monitor at all is not visible either.
            if (visible && !OnAnyMonitor(r))
                visible = false;

            if (source == "range") rangeCount++; else fieldCount++;
            result.Add(new RangeGeometryInfo
            {
                Start = start,
                Length = length,
                X = r.X,
                Y = r.Y,
                Width = r.Width,
                Height = r.Height,
                Source = source,
                Visible = visible,
            });
        }

        _log.Debug("geometry", $"ranges={ranges.Count} range={rangeCount} field={fieldCount}");
        return result;
    }

    // SafeBounds: a dead or sick provider throws instead of returning an empty rect.
    private static Rect? SafeBounds(AutomationElement element)
    {
        try
        {
            var r = element.Current.BoundingRectangle;
            return Usable(r) ? r : null;
        }
        catch { return null; }
    }

    private static bool Usable(Rect r)
        => !r.IsEmpty && !double.IsInfinity(r.X) && !double.IsInfinity(r.Y)
           && !double.IsNaN(r.X) && !double.IsNaN(r.Y) && r.Width > 0 && r.Height > 0;

    // A null handle means NO monitors contain the rect — the off-screen test
    // RangesGeometry clips ranges against.
    private static bool OnAnyMonitor(Rect r)
    {
        var native = new Native.RECT
        {
            Left = (int)Math.Floor(r.Left),
            Top = (int)Math.Floor(r.Top),
            Right = (int)Math.Ceiling(r.Right),
            Bottom = (int)Math.Ceiling(r.Bottom),
        };
        return Native.MonitorFromRect(ref native, Native.MONITOR_DEFAULTTONULL) != IntPtr.Zero;
    }

    // An empty range at the document start, its start moved forward by `start` characters and
    // its end then extended by `length` characters.
    internal static TextPatternRange MakeRange(TextPattern textPattern, int start, int length)
    {
        var range = textPattern.DocumentRange.Clone();
        range.MoveEndpointByRange(TextPatternRangeEndpoint.End, textPattern.DocumentRange, TextPatternRangeEndpoint.Start);
        range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, start);
        range.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
        range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, length);
        return range;
    }

    internal static string SafeControlType(AutomationElement element)
    {
        try
        {
            return element.Current.ControlType.ProgrammaticName.Replace("ControlType.", string.Empty);
        }
        catch { return "?"; }
    }

    // A provider that throws counts as not a password field.
    internal static bool SafeIsPassword(AutomationElement element)
    {
        try { return element.Current.IsPassword; }
        catch { return false; }
    }
}
