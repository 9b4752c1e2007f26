namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// The bus between the running host and an AI, over the existing verb seam.
///
/// The host posts a request (an object ID plus world bbox) and a report is published back.
/// Requests and reports are single-slot by design — one trace in flight; a client that wants
/// to compare reads, re-posts, and reads again.
/// </summary>
public static class ShadowTraceHub
{
    static readonly object _lock = new();
    static ShadowTraceRequest? _request;
    static ShadowTraceReport? _report;

    /// <summary>Host writes, toolkit reads. Null when no trace is pending.</summary>
    public static ShadowTraceRequest? Request
    {
        get { lock (_lock) { return _request; } }
        set { lock (_lock) { _request = value; } }
    }

    /// <summary>Toolkit writes, host reads. Null when this host has run no trace.</summary>
    public static ShadowTraceReport? LastReport
    {
        get { lock (_lock) { return _report; } }
        set { lock (_lock) { _report = value; } }
    }

    /// <summary>Clears the pending request once it's been served, so a later trace can't read stale input.</summary>
    public static void ClearRequest() { lock (_lock) { _request = null; } }
}

public sealed class ShadowTraceRequest
{
    public string ObjectId { get; init; } = "";
    /// <summary>World-space bbox min corner, X/Y/Z.</summary>
    public double[] BboxMin { get; init; } = new double[3];
    /// <summary>World-space bbox max corner, X/Y/Z.</summary>
    public double[] BboxMax { get; init; } = new double[3];
}
