using System;
using System.Collections.Generic;
using System.Threading;
using Aperture.NodeGraph.Core.License;
using Aperture.NodeGraph.Core.Profile;
using Aperture.NodeGraph.Core.Progress;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Provides a node with read access to its resolved input values and parameters,
/// plus lightweight type-conversion helpers.
/// </summary>
public sealed class NodeExecutionContext
{
    public IReadOnlyDictionary<string, object?> Inputs     { get; }
    public IReadOnlyDictionary<string, object?> Parameters { get; }

    /// <summary>
    /// Id of the node being executed. Used to look up live Form values.
    /// Empty when the host supplies none.
    /// </summary>
    public string NodeId { get; init; } = "";

    /// <summary>
    /// Sink for execution progress events. Defaults to
    /// <see cref="NodeProgressReporter.Null"/> so authors can call
    /// <c>context.Progress.Report(...)</c> without explicit null checks.
    /// </summary>
    public INodeProgressReporter Progress { get; init; } = NodeProgressReporter.Null;

    /// <summary>
    /// Opt-in execution-profile sink. Defaults to
    /// <see cref="NodeProfileReporter.Null"/> so profiling calls are
    /// no-ops when no host has wired a reporter.
    /// </summary>
    public INodeProfileReporter Profile { get; init; } = NodeProfileReporter.Null;

    public NodeExecutionContext(
        IReadOnlyDictionary<string, object?> inputs,
        IReadOnlyDictionary<string, object?> parameters)
    {
        // The dictionaries are kept as passed, so later lookups see whatever those instances hold
        // at the time of the call.
        Inputs     = inputs;
        Parameters = parameters;
    }

    /// <summary>
    /// The owning host's runtime license token. Null when the host has no
    /// token wired.
    /// </summary>
    public LicenseToken? RuntimeLicenseToken { get; init; }

    /// <summary>
    /// Resolves an input or parameter value by key.
    /// Input port values take precedence over parameters.
    /// <para>
    /// When the stored value is a <see cref="System.Text.Json.JsonElement"/>,
    /// a converter registered in <see cref="JsonConverters"/> for the target type
    /// is tried first; JSON-shaped strings are parsed as JSON; other strings are
    /// converted with <see cref="System.Globalization.CultureInfo.InvariantCulture"/>;
    /// otherwise the element is deserialized to <typeparamref name="T"/>.
    /// Falls back to <paramref name="defaultValue"/> when no conversion succeeds.
    /// </para>
    /// </summary>
    public T? Get<T>(string key, T? defaultValue = default)
    {
        // Inputs win even when the input entry holds null: the key is found, raw stays null and
        // the default is returned, so a same-named parameter is never consulted.
        var raw = Inputs.TryGetValue(key, out var inVal)
            ? inVal
            : Parameters.TryGetValue(key, out var paramVal) ? paramVal : null;

        // A key that exists in neither dictionary also ends here.
        if (raw is null) return defaultValue;

        // Fast path — the value is already of the requested type.
        if (raw is T typed) return typed;

        if (raw is System.Text.Json.JsonElement element)
        {
            // Nullable targets are unwrapped so that int? finds a converter registered for int,
            // and because Convert.ChangeType cannot target Nullable<T> itself.
            var targetType = System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

            // Registered converters win over the generic mappers below.
            if (JsonConverters.TryGetValue(targetType, out var converter))
            {
                try
                {
                    var converted = converter(element);
                    // A converter that returns null or a value of another type falls through to
                    // the generic mappers, just as one that throws does.
                    if (converted is T convertedTyped) return convertedTyped;
                }
                catch { /* fall through to generic mappers */ }
            }

            // A quoted JSON value such as "42" will not deserialize to int, so string elements get
            // the JSON-shaped and scalar attempts before the raw-text deserializer.
            if (element.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = element.GetString();

                // A JSON-stringified collection or object: detect the leading
                // '[' / '{' and parse as JSON. Falls through to scalar conversion
                // when the string isn't JSON-shaped.
                if (s is not null && s.Length > 1 && (s[0] == '[' || s[0] == '{'))
                {
                    try
                    {
                        return System.Text.Json.JsonSerializer.Deserialize<T>(s);
                    }
                    catch { /* scalar path below */ }
                }

                // Scalar coercion path, tried before the generic deserializer below.
                if (s is not null && targetType != typeof(string))
                {
                    try
                    {
                        // With the invariant culture, "1.5" becomes 1.5 whatever the current
                        // thread culture is.
                        return (T?)System.Convert.ChangeType(s, targetType, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { /* fall through */ }
                }
            }

            try
            {
                // String targets come here because the scalar step skips them, and the raw text
                // "\"abc\"" deserializes to abc. Any failure yields the default.
                return System.Text.Json.JsonSerializer.Deserialize<T>(element.GetRawText());
            }
            catch
            {
                return defaultValue;
            }
        }

        // A JSON-shaped string is parsed as JSON before falling through to
        // Convert.ChangeType().
        if (raw is string rawStr && rawStr.Length > 1 && (rawStr[0] == '[' || rawStr[0] == '{'))
        {
            try
            {
                // A plain string that looks like a JSON array or object is parsed the same way as
                // its JsonElement form.
                return System.Text.Json.JsonSerializer.Deserialize<T>(rawStr);
            }
            catch { /* fall through to scalar conversion */ }
        }

        try
        {
            // Non-JSON values go through IConvertible. Anything that cannot convert, such as "abc"
            // read as int, returns the default rather than throwing.
            return (T?)System.Convert.ChangeType(raw, System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Dictionary of named type converters keyed on target <see cref="System.Type"/>.
    /// When <see cref="Get{T}"/> or <see cref="GetFormValue{T}"/> reads a
    /// <see cref="System.Text.Json.JsonElement"/> for a target type that has a
    /// converter registered here, the converter is tried BEFORE the generic
    /// <c>JsonSerializer.Deserialize</c> / <c>Convert.ChangeType</c> mappers.
    /// </summary>
    public static Dictionary<Type, Func<System.Text.Json.JsonElement, object?>> JsonConverters { get; }
        = new Dictionary<Type, Func<System.Text.Json.JsonElement, object?>>();

    /// <summary>
    /// Reads the node's own Form field value. Resolution order:
    /// <list type="number">
    ///   <item>Ask the <see cref="FormValueLookup"/> delegate for
    ///   <see cref="NodeId"/>, converting the result to <typeparamref name="T"/>.</item>
    ///   <item>If the delegate is missing, returns <c>null</c> or the value can't be
    ///   converted, fall back to <c>Get&lt;T&gt;("Value", fallback)</c>.</item>
    /// </list>
    /// </summary>
    public T? GetFormValue<T>(T? fallback = default)
    {
        // An empty NodeId skips the lookup delegate entirely, whether or not one is set.
        if (FormValueLookup is not null && NodeId.Length > 0)
        {
            var live = FormValueLookup(NodeId);
            if (live is not null)
            {
                if (live is T typed) return typed;
                // Unlike Get<T>, string elements get no JSON-shaped or scalar step here, so "42"
                // read as int fails and also reaches the fallback.
                if (live is System.Text.Json.JsonElement element)
                {
                    var targetType = System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

                    // Same named-converter step as Get<T>.
                    if (JsonConverters.TryGetValue(targetType, out var converter))
                    {
                        try
                        {
                            var converted = converter(element);
                            if (converted is T convertedTyped) return convertedTyped;
                        }
                        catch { /* fall through to generic mappers */ }
                    }

                    try { return System.Text.Json.JsonSerializer.Deserialize<T>(element.GetRawText()); }
                    catch { /* fall through to convert.ChangeType */ }
                }
                // A JsonElement is not IConvertible, so a value that the converter and
                // deserializer both reject throws here and ends at the "Value" fallback.
                try { return (T?)System.Convert.ChangeType(live, System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch { /* fall through */ }
            }
        }
        // This is reached when there is no lookup, when the lookup gives null, and when every
        // conversion of the live value has failed.
        return Get<T>("Value", fallback);
    }

    /// <summary>
    /// Callback that resolves a Form value by node id. Null on hosts that don't
    /// provide live Form values — <see cref="GetFormValue{T}"/> then falls back to
    /// the "Value" input or parameter.
    /// </summary>
    public Func<string, object?>? FormValueLookup { get; init; }

    /// <summary>
    /// True on the first execute() of this implementation.
    /// Defaults to false for hosts that don't pass it.
    /// </summary>
    public bool IsFirstExecutePending { get; init; }

    /// <summary>
    /// MCP review-gating state resolved by the host for this execution.
    /// </summary>
    public McpConsentSnapshot McpConsent { get; init; } = McpConsentSnapshot.Default;

    /// <summary>
    /// Whether the graph's Form has unsaved edits.
    /// </summary>
    public bool RuntimeIsDirty { get; init; }

    /// <summary>
    /// Cooperative cancellation token.
    /// Defaults to <see cref="CancellationToken.None"/> so existing
    /// callers don't need to opt in.
    /// </summary>
    public CancellationToken CancellationToken { get; init; } = CancellationToken.None;
}
