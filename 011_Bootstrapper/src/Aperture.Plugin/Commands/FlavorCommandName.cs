namespace Aperture.Plugin.Commands;

/// <summary>
/// Builds the Rhino-visible command name for every exposed node-graph
/// command from the canonical command name.
///
/// Structure: <c>{command}{suffix}</c>
///  - command : the canonical command name from CommandNames (e.g. "NodeGraphToggleCanvas")
///  - suffix  : <see cref="Suffix"/>, appended uniformly; currently empty
///
/// To fork the command namespace (e.g. per host or flavor), redefine Suffix here and
/// update the matching *Command.EnglishName accessors accordingly.
/// </summary>
internal static class FlavorCommandName
{
    /// <summary>Appended to every exposed node-graph command; empty for the current canonical set.</summary>
    public const string Suffix = "";

    /// <summary>Returns the Rhino-visible command name for the given canonical command name.</summary>
    public static string For(string canonical) => canonical + Suffix;
}
