// Wire payloads and native geometry records.

namespace UiaCapture;

/// <summary>One protocol request line. Args stays a raw element — each method reads what it needs.</summary>
public sealed class Request
{
    public int Id { get; set; }
    public string Method { get; set; } = string.Empty;
    public System.Text.Json.JsonElement? Args { get; set; }
}

/// <summary>A snapshot of the focused field: its text and the selection as UTF-16 offsets into that text.</summary>
public sealed class FieldSnapshot
{
    public string AppName { get; set; } = "?";
    /// <summary>Identifier of the application that owns the field.</summary>
    public string AppId { get; set; } = "unknown";
    /// <summary>Focused-element control type, PascalCase (e.g. Edit, Document).</summary>
    public string Role { get; set; } = "?";
    public string Text { get; set; } = string.Empty;
    public int SelectionStart { get; set; }
    public int SelectionEnd { get; set; }
    public bool IsPasswordLike { get; set; }
}

/// <summary>
/// Combined foreground-focus identity and password-neighbourhood check.
/// </summary>
public sealed class FocusContextInfo
{
    public int Pid { get; set; }
    public string AppId { get; set; } = "unknown";
    public string AppName { get; set; } = "?";
    public string AppPath { get; set; } = string.Empty;
    public string WindowKey { get; set; } = string.Empty;
    public string FocusedRole { get; set; } = string.Empty;
    public bool FocusedIsPassword { get; set; }
    public bool WindowHasPassword { get; set; }
}

/// <summary>The focused element's bounding rectangle in screen coordinates.</summary>
public sealed class RectInfo
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>Actual caret geometry, isolated from the full-field `bounds` box.</summary>
public sealed class RangeGeometryInfo
{
    public int Start { get; set; }
    public int Length { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>Zero-width caret ranges commonly return no rectangles; this means "field fallback".</summary>
    public bool Visible { get; set; }
    /// <summary>Source label such as field, client-area, or fallback. Never element content.</summary>
    public string Source { get; set; } = "field";
}

/// <summary>Outcome of a native structured-value write.</summary>
public sealed class NativeWriteResult
{
    public bool Attempted { get; set; }
    /// <summary>The read-back after the write observed exactly the requested text.</summary>
    public bool Verified { get; set; }
    public string Detail { get; set; } = string.Empty;
}

/// <summary>One paste run — whether it was attempted, whether it committed, and whether the replaced
/// clipboard was returned to its prior contents. Verified is null when no outcome probe ran.</summary>
public sealed class PasteWriteResult
{
    public bool Attempted { get; set; }
    public bool? Verified { get; set; }
    public bool ClipboardRestored { get; set; }
    public string Detail { get; set; } = string.Empty;
}

/// <summary>A registered application a caller can start by id.</summary>
public sealed class AppEntry
{
    public string AppId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
