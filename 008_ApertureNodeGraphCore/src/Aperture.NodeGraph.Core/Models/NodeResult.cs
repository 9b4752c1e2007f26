/*
 * Describes a node run's outcome through three factories: Ok carries outputs, Fail carries an
 * error, and FailFromUpstream marks a failure caused by another node.
 */
using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Result from running a node's Execute method.
/// </summary>
public sealed class NodeResult
{
    public bool Success { get; }
    public IReadOnlyDictionary<string, object?> Outputs { get; }
    public string? Error { get; }
    public bool IsCascade { get; }

    private NodeResult(bool success, IReadOnlyDictionary<string, object?> outputs, string? error, bool isCascade)
    {
        Success = success;
        Outputs = outputs;
        Error = error;
        IsCascade = isCascade;
    }

    public static NodeResult Ok(Dictionary<string, object?> outputs) => new(true, outputs, null, false);

    /// <summary>
    /// A null or blank message becomes a generic text, so failures built here, including from
    /// exceptions, always carry an Error.
    /// </summary>
    public static NodeResult Fail(string error) =>
        new(false,
            new Dictionary<string, object?>(),
            string.IsNullOrWhiteSpace(error) ? "Execution failed." : error,
            isCascade: false);

    public static NodeResult Fail(Exception ex) => Fail(ex.Message);

    /// <summary>
    /// Only this factory sets IsCascade, so callers can tell a node that failed itself from one
    /// stopped by a failed input node.
    /// </summary>
    public static NodeResult FailFromUpstream(string upstreamNodeId) =>
        new(false,
            outputs: new Dictionary<string, object?>(),
            error: $"Upstream node '{upstreamNodeId}' failed.",
            isCascade: true);
}
