namespace Aperture.NodeGraph.Core.Diagnostics;

/// <summary>
/// One named check in a preset validation report: a stable <see cref="Id"/>, a human
/// <see cref="Title"/>, a <see cref="Status"/>, and a one-line <see cref="Detail"/> naming
/// exactly why it did not pass.
/// </summary>
public sealed record PresetCheck(string Id, string Title, string Status, string Detail = "");

/// <summary>A preset to validate: a file, an already-imported id, or raw JSON (at least one).</summary>
public sealed record PresetValidationRequest(
    string? Path = null,
    string? Id = null,
    string? Json = null,
    bool? UserAuthored = null);
