using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Aperture.NodeGraph.Conduit;

/// <summary>
/// Unified event bus fronting <c>/api/events/stream</c>. Every Aperture event — tool calls, chat
/// tokens, node mutations, frame ticks, agent activity — gets a monotonic sequence number and
/// lands in a ring buffer. SSE subscribers receive new events as they're published; reconnects
/// pass Last-Event-ID to replay missed events from the buffer.
///
/// Design notes:
/// - One global ring (not per-category). Filtering happens on the SSE wire by subscriber query
///   params; SSE itself doesn't scale per-category cheaply.
/// - Buffer size is 1000 events — at typical rates that's a few minutes of history. Reconnect
///   windows under 60s are robust; longer disconnects fall through to a snapshot resync signal.
/// - Subscribers are Action&lt;EventEnvelope&gt; callbacks. They run on the publisher's thread —
///   keep them cheap (write to a Channel, etc.) so a slow subscriber can't stall the bus.
/// - Thread-safe: publishing happens from UI thread, HTTP threads, and MCP threads; all paths
///   take the same lock.
/// </summary>
public static class EventStreamHub {
    public const int BufferSize = 1000;
    private static readonly object _lock = new();
    private static readonly LinkedList<EventEnvelope> _ring = new();
    private static readonly List<Action<EventEnvelope>> _subscribers = new();
    private static long _seq = 0;

    /// <summary>Read-only snapshot of the current sequence number for stats/debug surfaces.</summary>
    public static long CurrentSeq {
        get { lock (_lock) return _seq; }
    }

    /// <summary>Test/debug-only — reset seq to 0. Does NOT clear the buffer; pair with the /debug/reset endpoint.</summary>
    public static void ResetSeq() {
        lock (_lock) _seq = 0;
    }

    /// <summary>Publish an event. Atomically assigns the next seq, stores in the ring, broadcasts to subscribers.</summary>
    public static long Publish(string type, object payload, string category = "secondary", string origin = "unknown") {
        long seq;
        EventEnvelope env;
        Action<EventEnvelope>[] subs;
        lock (_lock) {
            seq = ++_seq;
            env = new EventEnvelope { Type = type, Seq = seq, Category = category, Origin = origin, Payload = payload };
            _ring.AddLast(env);
            while (_ring.Count > BufferSize) _ring.RemoveFirst();
            subs = _subscribers.ToArray();
        }
        // Snapshot the subscriber list INSIDE the lock to avoid "added while iterating" races, then dispatch outside.
        foreach (var s in subs) {
            try { s(env); } catch { /* subscriber errors are swallowed; one bad subscriber shouldn't break others */ }
        }
        return seq;
    }

    /// <summary>Subscribe to new events. Returns an unsubscribe handle that must be called to release.</summary>
    public static System.Action Subscribe(Action<EventEnvelope> handler) {
        lock (_lock) _subscribers.Add(handler);
        return () => { lock (_lock) _subscribers.Remove(handler); };
    }

    /// <summary>Snapshot the events in the buffer strictly after <paramref name="sinceSeq"/>. Replay primitive for SSE reconnect.</summary>
    public static IReadOnlyList<EventEnvelope> GetSince(long sinceSeq) {
        lock (_lock) {
            var result = new List<EventEnvelope>();
            foreach (var e in _ring) if (e.Seq > sinceSeq) result.Add(e);
            return result;
        }
    }

    /// <summary>True if the caller's last-known seq has fallen off the back of the ring (ring full and oldest is past us).</summary>
    public static bool IsBeyondBuffer(long sinceSeq) {
        lock (_lock) {
            if (_ring.Count == 0) return false;
            return sinceSeq < (_ring.First!.Value.Seq - 1);
        }
    }

    /// <summary>Snapshot for /api/system/info — current buffer occupancy and seq.</summary>
    public static (int BufferedCount, long CurrentSeq) Snapshot() {
        lock (_lock) return (_ring.Count, _ring.Count > 0 ? _ring.Last!.Value.Seq : 0);
    }

    // Shared JSON-serializer options so all SSE-emitting paths agree on casing.
    public static readonly JsonSerializerOptions JsonOpts = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}

/// <summary>One event in the bus. Sequence numbering is per-process — starts at 1 when the process starts.</summary>
public sealed class EventEnvelope {
    public long Seq { get; init; }
    public string Type { get; init; } = ""!;
    public string Category { get; init; } = "secondary";
    public string Origin { get; init; } = "unknown";
    public object Payload { get; init; } = new();
}
