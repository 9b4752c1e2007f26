namespace Aperture.NodeGraph.Core.Profile;

/// <summary>
/// Per-run profile sink handed to a node through <c>NodeExecutionContext.Profile</c>:
/// counters, summed metrics and capped samples, flushed once the run ends.
/// </summary>
public interface INodeProfileReporter
{
    void Counter(string name, long value = 1);
    void Add(string name, double value);
    void Sample(string name, Func<object> dataFactory);
    bool IsSamplingEnabled(string name);
    void Flush();
}
