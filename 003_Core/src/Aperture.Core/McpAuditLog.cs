using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aperture.Core;

/// <summary>
/// Persistent MCP audit log: every dispatched tool call writes one JSONL line to
/// %LOCALAPPDATA%\Aperture\mcp-audit.jsonl so you can see afterwards what was
/// done in the document. Append-only, trimmed to the last 5000 lines once the
/// file grows past its size cap.
/// </summary>
public static class McpAuditLog
{
    public static string AuditFilePath => _filePath;

    static readonly string _filePath = Path.Combine(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aperture"),
        "mcp-audit.jsonl");

    static readonly object _lock = new();

    const int MaxEntries = 5000;
    const long MaxFileBytes = 2 * 1024 * 1024; // rough cap; Trim() still bounds entries

    static readonly JsonSerializerOptions _writeOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static readonly JsonSerializerOptions _readOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Append one audit line. Never throws: a telemetry failure must not take
    /// down a node that already produced a valid result.
    /// </summary>
    public static void Log(
        string tool,
        IReadOnlyDictionary<string, object> rawParams,
        long durationMs,
        bool ok,
        string? error)
    {
        try
        {
            var prms = rawParams.ToDictionary(kv => kv.Key, kv => TruncateParam(kv.Value));
            var entry = new
            {
                ts = DateTimeOffset.UtcNow,
                tool,
                @params = prms,
                durationMs,
                ok,
                error,
            };

            var line = JsonSerializer.Serialize(entry, _writeOpts) + "\n";

            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                File.AppendAllText(_filePath, line, Encoding.UTF8);
                // Trim only once the file has grown past MaxFileBytes.
                if (new FileInfo(_filePath).Length > MaxFileBytes)
                    Trim();
            }
        }
        catch
        {
            // Swallow: telemetry must never throw out of dispatch.
        }
    }

    /// <summary>
    /// Read the most recent audit entries, returned in chronological order
    /// (oldest first). Optional <paramref name="since"/> filters by timestamp;
    /// <paramref name="toolFilter"/> filters by tool name, ignoring case.
    /// </summary>
    public static List<AuditEntry> Read(int n = 50, DateTimeOffset? since = null, string? toolFilter = null)
    {
        n = Math.Clamp(n, 1, 500);

        try
        {
            lock (_lock)
            {
                if (!File.Exists(_filePath))
                    return new List<AuditEntry>();

                var lines = File.ReadAllLines(_filePath, Encoding.UTF8);
                var result = new List<AuditEntry>(Math.Min(n, lines.Length));

                // Scan from newest (end of file) backwards.
                for (int i = lines.Length - 1; i >= 0 && result.Count < n; i--)
                {
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    AuditEntry? entry;
                    try
                    {
                        entry = ParseLine(line);
                    }
                    catch
                    {
                        continue;
                    }

                    if (entry is null) continue;

                    if (since.HasValue && entry.Ts < since.Value)
                        break; // file is chronological: nothing older qualifies

                    if (toolFilter is not null && !string.Equals(entry.Tool, toolFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    result.Add(entry);
                }

                result.Reverse(); // back to chronological order
                return result;
            }
        }
        catch
        {
            return new List<AuditEntry>();
        }
    }

    static AuditEntry? ParseLine(string line)
    {
        // Parse manually so unknown / extra fields never break the reader and the
        // `params` object stays a string -> string dictionary for easy display.
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;

        var ts = root.TryGetProperty("ts", out var tsEl) ? tsEl.GetDateTimeOffset() : DateTimeOffset.MinValue;
        var tool = root.TryGetProperty("tool", out var toolEl) ? (toolEl.GetString() ?? "") : "";
        var durationMs = root.TryGetProperty("durationMs", out var durEl) ? durEl.GetInt64() : 0;
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        var err = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
            ? errEl.GetString() : null;

        var prms = new Dictionary<string, string>();
        if (root.TryGetProperty("params", out var prmEl) && prmEl.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in prmEl.EnumerateObject())
                prms[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? (p.Value.GetString() ?? "")
                    : p.Value.GetRawText();
        }

        return new AuditEntry(ts, tool, prms, durationMs, ok, err);
    }

    /// <summary>
    /// Keep only the last <see cref="MaxEntries"/> non-empty lines.
    /// </summary>
    static void Trim()
    {
        var lines = File.ReadAllLines(_filePath, Encoding.UTF8)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToArray();

        if (lines.Length <= MaxEntries)
            return;

        var keep = lines[^MaxEntries..];
        File.WriteAllLines(_filePath, keep, Encoding.UTF8);
    }

    static string TruncateParam(object? value)
    {
        var s = value is JsonElement el ? el.GetRawText() : (value?.ToString() ?? "null");
        return s.Length <= 120 ? s : s.Substring(0, 120) + "…";
    }

    /// <summary>Public read-back record, returned to the audit-log MCP tool.</summary>
    public sealed record AuditEntry(
        DateTimeOffset Ts,
        string Tool,
        IReadOnlyDictionary<string, string> Params,
        long DurationMs,
        bool Ok,
        string? Error);
}
