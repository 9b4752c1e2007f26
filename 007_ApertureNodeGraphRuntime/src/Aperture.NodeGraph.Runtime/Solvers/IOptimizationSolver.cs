using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Runtime.Solvers;

/// <summary>An optimizer that searches the variables' ranges for the best value of an objective.</summary>
public interface IOptimizationSolver
{
    OptimizationResult Solve(
        IReadOnlyList<OptVariable> variables,
        Func<double[], double> objectiveFunction,
        OptimizationSettings settings,
        CancellationToken ct,
        IProgress<OptimizationProgress>? progress = null);
}
