using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// The bus between the running host and the AI, over the existing verb seam (the same shape
/// as ShadowTraceHub). The host owns something it already has — its validity verdict and its
/// exact ship bar — and publishes it here; an AI asks by verb, so the bar it delegates to is
/// the live one rather than a copy that drifts.
/// </summary>
public static class PresetValidationHub
{
    static readonly object _lock = new();
    static Func<PresetValidationRequest, PresetValidationReport>? _validator;

    /// <summary>The host-owned verdict. Null when no host has claimed the seam.</summary>
    public static Func<PresetValidationRequest, PresetValidationReport>? Validator
    {
        get { lock (_lock) { return _validator; } }
        set { lock (_lock) { _validator = value; } }
    }

    /// <summary>Clear only if this exact owner is registered — a late host's unload must never
    /// clear a handle another host has claimed since.</summary>
    public static void Clear(Func<PresetValidationRequest, PresetValidationReport> owned)
    {
        lock (_lock) { if (ReferenceEquals(_validator, owned)) _validator = null; }
    }
}

/// <summary>
/// The host's verdict on one preset: whether it is valid, the checks behind that, the ship
/// bar's checks, what blocks shipping and what still needs a manual look.
/// </summary>
public sealed record PresetValidationReport(
    string PresetId,
    string Source,
    bool Valid,
    IReadOnlyList<PresetCheck> Validity,
    IReadOnlyList<PresetCheck> ShipBar,
    IReadOnlyList<string> ShipBlockers,
    IReadOnlyList<string> ShipManual,
    string Summary);
