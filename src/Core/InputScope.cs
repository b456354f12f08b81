using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace UiaCapture;

/// <summary>
/// The single answer to "is this element somewhere we may type a replacement?" It is an allow pattern over
/// a conservative set: a control type we don't know to be a plain text entry is not eligible even if it
/// looks writable.
/// </summary>
public static class InputScope
{
    public sealed record Decision(bool Allowed, string Reason)
    {
        public static Decision Yes(string reason) => new(true, reason);
        public static Decision No(string reason) => new(false, reason);
    }

    /// <summary>Control types that signal a plain text entry. Anything else is refused.</summary>
    public static readonly HashSet<string> EditableControlTypes = new(StringComparer.Ordinal)
    {
        "Edit",
        "Document",
        "ComboBox",
    };

    /// <summary>Control types we refuse outright even if, e.g., a pattern claims a value is writable.</summary>
    public static readonly HashSet<string> NeverInputControlTypes = new(StringComparer.Ordinal)
    {
        "Menu", "MenuBar", "MenuItem", "Button", "SplitButton", "CheckBox", "RadioButton",
        "Hyperlink", "Image", "Text", "List", "ListItem", "DataGrid", "DataItem", "Table", "TreeItem",
        "Tree", "Header", "HeaderItem", "Tab", "TabItem", "ToolBar", "ToolTip", "Group", "Pane", "Window",
        "TitleBar", "ScrollBar", "StatusBar", "Slider", "Spinner", "ProgressBar", "Separator", "Thumb",
        "Calendar",
    };

    /// <summary>
    /// Sensitive fields that still expose a settable value and are not IsPassword. Patterns are matched
    /// as whole words only.
    /// </summary>
    public static readonly string[] SensitiveNamePatterns =
    {
        "password", "passwd", "pwd", "pin", "cvv", "cvc", "ssn", "social security",
        "secret", "token", "otp", "2fa",
    };

    /// <summary>Why a sensitive descriptor matched, for diagnostics. Words are compared as whole words —
    /// split on non-alphanumerics AND camelCase boundaries — so "spinner" does not look like "pin" and
    /// "OptionalPin" still looks like "pin".</summary>
    public static string? SensitiveNameMatch(string descriptor)
    {
        var spaced = Regex.Replace(descriptor, "([a-z])([A-Z])", "$1 $2");
        var words = Regex.Split(spaced, "[^A-Za-z0-9]+")
            .Where(w => w.Length > 0)
            .Select(w => w.ToLowerInvariant());
        var haystack = " " + string.Join(" ", words) + " ";
        foreach (var pattern in SensitiveNamePatterns)
        {
            if (haystack.Contains(" " + pattern + " ", StringComparison.Ordinal)) return pattern;
        }
        return null;
    }

    public static Decision Evaluate(AutomationElement element)
    {
        string controlType;
        try
        {
            controlType = element.Current.ControlType.ProgrammaticName.Replace("ControlType.", string.Empty);
        }
        catch (Exception e) { return Decision.No("control-type-unreadable: " + e.GetType().Name); }

        // One Excel process check per element; Excel's cells are data items, the one Excel shape
        // this predicate accepts outside the editable control types.
        var isExcel = IsExcel(element);
        var excelCell = isExcel && controlType == "DataItem";
        if (!excelCell && NeverInputControlTypes.Contains(controlType))
            return Decision.No("deny-listed-control-type: " + controlType);
        if (!excelCell && !EditableControlTypes.Contains(controlType))
            return Decision.No("not-an-editable-control-type: " + controlType);

        try
        {
            if (element.Current.IsPassword) return Decision.No("is-password");
        }
        catch (Exception e) { return Decision.No("is-password-unreadable: " + e.GetType().Name); }
        try
        {
            if (!element.Current.IsEnabled) return Decision.No("disabled");
            if (element.Current.IsOffscreen) return Decision.No("offscreen");
        }
        catch (Exception e) { return Decision.No("state-unreadable: " + e.GetType().Name); }

        foreach (var descriptor in excelCell ? Enumerable.Empty<string>() : Descriptors(element))
        {
            var matched = SensitiveNameMatch(descriptor);
            if (matched != null) return Decision.No("sensitive-name-pattern: " + matched);
        }

        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var vp) && vp is ValuePattern valuePattern)
        {
            if (valuePattern.Current.IsReadOnly) return Decision.No("value-pattern-read-only");
            return Decision.Yes(excelCell ? "excel-cell" : "value-pattern-writable: " + controlType);
        }

        if (excelCell) return Decision.No("excel-cell-without-value-pattern");

        // A document control with a text pattern is an editor surface; an Edit with only a text pattern
        // is accepted in Excel alone.
        var hasTextPattern = element.TryGetCurrentPattern(TextPattern.Pattern, out _);
        if (hasTextPattern)
        {
            if (controlType == "Document") return Decision.Yes("text-pattern-document");
            if (controlType == "Edit" && isExcel) return Decision.Yes("text-pattern-excel-edit");
        }

        return Decision.No(hasTextPattern
            ? "text-pattern-but-not-document: " + controlType
            : "no-value-or-text-pattern: " + controlType);
    }

    private static readonly Dictionary<int, bool> ExcelPids = new();

    /// <summary>True when the element belongs to Excel — memoized per process.</summary>
    public static bool IsExcel(AutomationElement element)
    {
        int pid;
        try { pid = element.Current.ProcessId; }
        catch { return false; }
        lock (ExcelPids) if (ExcelPids.TryGetValue(pid, out var known)) return known;
        var excel = false;
        try
        {
            using var process = Process.GetProcessById(pid);
            excel = string.Equals(process.ProcessName, "EXCEL", StringComparison.OrdinalIgnoreCase);
        }
        catch { }
        lock (ExcelPids)
        {
            if (ExcelPids.Count > 256) ExcelPids.Clear();
            ExcelPids[pid] = excel;
        }

        return excel;
    }

    /// <summary>True when the element is a data item that belongs to Excel.</summary>
    public static bool IsExcelCell(AutomationElement element)
    {
        try
        {
            return element.Current.ControlType == ControlType.DataItem && IsExcel(element);
        }
        catch { return false; }
    }

    private static IEnumerable<string> Descriptors(AutomationElement element)
    {
        foreach (Func<string?> read in new Func<string?>[]
                 {
                     () => element.Current.Name,
                     () => element.Current.AutomationId,
                     () => element.Current.HelpText,
                 })
        {
            string? value = null;
            try { value = read(); } catch { }
            if (!string.IsNullOrEmpty(value)) yield return value;
        }
    }

    /// <summary>True when the focused element is somewhere we may type. <paramref name="reason"/> explains.</summary>
    public static bool IsTypingTarget(AutomationElement element, out string reason)
    {
        try { if (element.Current.IsPassword) { reason = "focus is on a password field"; return false; } }
        catch (Exception e) { reason = "is-password-unreadable: " + e.GetType().Name; return false; }

        var decision = Evaluate(element);
        reason = decision.Reason;
        return decision.Allowed;
    }
}
