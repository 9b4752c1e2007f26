/*
 * Outcome of a tool run; the private constructor leaves Ok and Fail as the only ways to build one.
 */
namespace Aperture.Core.Models;

/// <summary>
/// The result of a tool execution.
/// </summary>
public sealed class ToolResponse
{
    public bool Success { get; init; }
    public object? Result { get; init; }
    public string? Error { get; init; }

    private ToolResponse() { }

    public static ToolResponse Ok(object? result = null) =>
        new() { Success = true, Result = result };

    public static ToolResponse Fail(string error) =>
        new() { Success = false, Error = error };

    /// <summary>
    /// Only the exception's message is kept, not its type or stack trace.
    /// </summary>
    public static ToolResponse Fail(Exception ex) =>
        new() { Success = false, Error = ex.Message };
}
