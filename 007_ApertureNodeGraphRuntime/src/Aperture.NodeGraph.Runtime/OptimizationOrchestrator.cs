using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
using Aperture.NodeGraph.Runtime.Solvers;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Bridges the Optimizer node with the GraphRuntime.
/// Captures all upstream inputs, then iterates: set variables → execute graph → read fitness.
/// </summary>
public sealed class OptimizationOrchestrator
{
    private readonly GraphRuntime _runtime;

    public OptimizationOrchestrator(GraphRuntime runtime)
    {
        _runtime = runtime;
    }

    /// <summary>
    /// Run optimization. The solver iterates on a background thread, but every objective
    /// evaluation dispatches to the UI thread (via <paramref name="invokeOnUiThread"/>)
    /// so the graph runs on the correct thread. The solver blocks until each UI dispatch
    /// completes, which is fine because the UI is otherwise idle during optimization.
    /// </summary>
    /// <param name="invokeOnUiThread">Synchronously invokes an action on the UI thread and waits.
    /// If null, falls back to direct call (unsafe for wired graphs).</param>
    public OptimizationResult Run(
        string optimizerNodeId,
        IReadOnlyList<OptVariable> variables,
        string objectiveNodeId,
        string objectivePort,
        OptimizationSettings settings,
        CancellationToken ct = default,
        IProgress<OptimizationProgress>? progress = null,
        Action<Action>? invokeOnUiThread = null)
    {
        // Capture original upstream inputs
        var capturedInputs = new Dictionary<(string nodeId, string port), object?>();
        foreach (var v in variables)
        {
            capturedInputs[(v.TargetNodeId, v.TargetPort)] = _runtime.GetNodeParameter(v.TargetNodeId, v.TargetPort);
        }

        var solver = new EvolutionarySolver();
        // If no UI dispatcher provided, fall back to direct call (safe for unit tests / headless)
        var invoke = invokeOnUiThread ?? (action => action());

        OptimizationResult result;
        try
        {
        result = solver.Solve(variables, objectiveFunction: values =>
        {
            // A failed evaluation scores worst in the direction the settings ask for.
            double failed = settings.Minimize ? double.MaxValue : double.MinValue;
            double fitness = failed;
            invoke(() =>
            {
                // Apply variable values
                for (int i = 0; i < variables.Count; i++)
                {
                    var v = variables[i];
                    _runtime.SetNodeParameter(v.TargetNodeId, v.TargetPort, values[i]);
                }

                // Execute the graph
                _runtime.Execute();

                // Read fitness from objective node output
                var output = _runtime.GetOutput(objectiveNodeId, objectivePort);
                fitness = output switch
                {
                    double d => d,
                    float f => f,
                    int i => i,
                    _ => failed
                };
            });
            return fitness;
        }, settings, ct, progress);
        }
        catch
        {
            // Restore original upstream inputs
            foreach (var kv in capturedInputs)
                _runtime.SetNodeParameter(kv.Key.nodeId, kv.Key.port, kv.Value);
            throw;
        }

        // Apply best values
        for (int i = 0; i < variables.Count; i++)
        {
            var v = variables[i];
            _runtime.SetNodeParameter(v.TargetNodeId, v.TargetPort, result.BestValues[i]);
        }

        // Write optimization status onto the optimizer node
        var optNode = _runtime.Graph.Nodes.FirstOrDefault(n => n.Id == optimizerNodeId);
        if (optNode is not null)
        {
            var parameters = (Dictionary<string, object?>)optNode.Parameters;
            parameters["_bestFitness"] = result.BestFitness;
            parameters["_iterations"] = result.Iterations;
            parameters["_converged"] = result.Converged;
            parameters["_history"] = string.Join(", ", result.FitnessHistory.Select(f => f.ToString("F4")));
        }

        // Final execution with best values
        _runtime.Execute();

        return result;
    }
}
