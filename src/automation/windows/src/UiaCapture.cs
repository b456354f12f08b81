using System.Text.Json;
using System.Text.Json.Serialization;

namespace UiaCapture;

/// NDJSON sidecar for the native Windows path. Stdin requests <-> stdout
/// responses, correlated by id.
public static class Program
{
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static Log _log = null!;
    static Capture _capture = null!;
    static TextWriter _out = null!;
    static readonly object _stdoutGate = new();

    [MTAThread]
    public static int Main(string[] args)
    {
        var devMode = Environment.GetEnvironmentVariable("FENRERIO_DEV_DIAGNOSTICS") == "1";
        _log = new Log(Array.Exists(args, a => a == "--debug"), devMode);
        MakeDpiAware();

        // Binary stdout, LF-framed, flushed per message.
        _out = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))
            { AutoFlush = true, NewLine = "\n" };
        var input = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));

        _capture = new Capture(_log);

        Emit(new { type = "ready", message = new { pid = Environment.ProcessId, version = 1 } });

        try
        {
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.TrimStart('\uFEFF').Trim();
                if (line.Length == 0) continue;
                Handle(line);
            }
        }
        catch (Exception ex)
        {
            _log.Error("main", $"fatal in read loop: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }

        _log.Info("main", "stdin closed; shutting down");
        return 0;
    }

    static void MakeDpiAware()
    {
        try
        {
            // Per-monitor v2. If the host process already set DPI awareness
            // (embedded hosts), this fails and we accept the existing mode.
            if (!Native.SetProcessDpiAwarenessContext(Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
                _log.Info("main", "SetProcessDpiAwarenessContext refused (already set?)");
        }
        catch (EntryPointNotFoundException)
        {
            Native.SetProcessDPIAware();
        }
    }

    static void Handle(string line)
    {
        Request? req;
        try { req = JsonSerializer.Deserialize<Request>(line, JsonOpts); }
        catch (Exception ex)
        {
            _log.Error("rpc", $"unparseable request ({line.Length} chars): {ex.GetType().Name}");
            return;
        }
        if (req == null) return;

        var started = DateTime.UtcNow;
        try
        {
            var result = Dispatch(req);
            Emit(new { id = req.Id, ok = true, result });
        }
        catch (Exception ex)
        {
            _log.Error("rpc", $"{req.Method} threw: {ex.GetType().Name}: {ex.Message}");
            Emit(new { id = req.Id, ok = false, error = $"{ex.GetType().Name}: {ex.Message}" });
        }
        _log.Debug("rpc", $"{req.Method} {(DateTime.UtcNow - started).TotalMilliseconds:F0}ms");
    }

    static object? Dispatch(Request req)
    {
        var a = req.Args;
        switch (req.Method)
        {
            case "isTrusted":
                return true;

            case "focusContext":
                return _capture.FocusContext();

            case "getFocusedField":
                return _capture.GetFocusedField();

            case "fieldRect":
                return _capture.FieldRect();

            case "rangesGeometry":
                return _capture.RangesGeometry(Ranges(a, 0));

            case "writeNative":
                return Writer.WriteNative(Str(a, 0), Int(a, 1), Int(a, 2), _capture, _log);

            case "writePaste":
                return Writer.WritePaste(Str(a, 0), _log);

            case "setSelection":
                return Writer.SetSelection(Int(a, 0), Int(a, 1), _capture, _log);

            case "synthesisBlocked":
                return Keys.SynthesisBlocked(_log);

            case "focusApp":
                return Writer.FocusApp(Str(a, 0), _log);

            case "modifiersHeld":
                return Keys.ModifiersHeld();

            case "runningAppIds":
                return Apps.RunningAppIds();

            case "installedApps":
                return Apps.InstalledApps(_log);

            case "appInfo":
                return Apps.AppInfo(Str(a, 0));

            case "diagnose":
                return new
                {
                    platform = "win32",
                    osVersion = Environment.OSVersion.ToString(),
                    runtime = Environment.Version.ToString(),
                    diagnostics = _log.Diagnostics,
                    focus = _capture.DescribeFocus(),
                };

            default:
                throw new NotSupportedException("unknown method: " + req.Method);
        }
    }

    static void Emit(object message)
    {
        var json = JsonSerializer.Serialize(message, JsonOpts);
        lock (_stdoutGate) _out.WriteLine(json);
    }

    // ----- arg coercion -----

    static JsonElement? At(JsonElement? args, int i)
    {
        if (args == null || args.Value.ValueKind != JsonValueKind.Array) return null;
        var e = args.Value;
        return i < e.GetArrayLength() ? e[i] : null;
    }

    static int Int(JsonElement? args, int i)
    {
        var v = At(args, i);
        if (v == null || v.Value.ValueKind != JsonValueKind.Number) return 0;
        var e = v.Value;
        if (e.TryGetInt32(out var n)) return n;
        if (e.TryGetDouble(out var d) && d >= int.MinValue && d <= int.MaxValue) return (int)d;
        return 0;
    }

    static string Str(JsonElement? args, int i)
    {
        var v = At(args, i);
        return v != null && v.Value.ValueKind == JsonValueKind.String ? v.Value.GetString() ?? "" : "";
    }

    static List<(int, int)> Ranges(JsonElement? args, int i)
    {
        var list = new List<(int, int)>();
        var v = At(args, i);
        if (v == null || v.Value.ValueKind != JsonValueKind.Array) return list;
        foreach (var pair in v.Value.EnumerateArray())
        {
            if (pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() >= 2
                && pair[0].ValueKind == JsonValueKind.Number && pair[1].ValueKind == JsonValueKind.Number
                && pair[0].TryGetInt32(out var s) && pair[1].TryGetInt32(out var e))
            {
                list.Add((s, e));
            }
        }
        return list;
    }
}
