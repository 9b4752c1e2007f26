using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>A node re-evaluated on every solve, whatever its inputs; its downstream re-runs when its outputs change.</summary>
public interface IAlwaysDirtyNode : INode { }

/// <summary>A node that runs only when triggered (a button), never as part of an ordinary solve.</summary>
public interface IManualTriggerNode : INode { }

/// <summary>An expensive node the runtime may skip in a solve that defers heavy nodes.</summary>
public interface IDeferrableHeavyNode : INode { }

/// <summary>A node that halts the dirty cascade: its downstream re-runs only when it is triggered.</summary>
public interface IDataDamNode : INode { }

/// <summary>A form output node: its <c>Value</c> output is what the form shows.</summary>
public interface IFormOutputNode : INode { }

/// <summary>A form input node: its value is set through the form (<c>SetFormValue</c>), not by a wire.</summary>
public interface IFormInputNode : INode { }

/// <summary>
/// A node that establishes a host side effect; nodes whose <see cref="IDependsOnSideEffect.SideEffectDependencies"/>
/// name one of <see cref="ProducesSideEffects"/> run after it.
/// </summary>
public interface IProducesSideEffect : INode
{
    /// <summary>
    /// Names compared with other nodes' SideEffectDependencies; any match orders that node after
    /// this one.
    /// </summary>
    IReadOnlyCollection<string> ProducesSideEffects { get; }
}

/// <summary>A node that keeps running between solves; the host ticks it while <see cref="IsRunning"/>.</summary>
public interface ISimulationNode : INode
{
    /// <summary>
    /// The host ticks only while this is true; returning false stops the ticking.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>Advances one step and returns the node's new outputs.</summary>
    NodeResult Tick();
}
