using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// A single parameter being swept by the optimizer — points the optimizer
/// at a specific port on a specific node with bounds + step.
/// </summary>
public record OptVariable(
    string TargetNodeId,
    string TargetPort,
    double Min,
    double Max,
    double Step = 0.0,
    double? InitialValue = null);

public record OptimizationSettings(
    int MaxIterations = 100,
    int PopulationSize = 20,
    double Tolerance = 1e-6,
    int? Seed = null,
    bool Minimize = true);

public record OptimizationResult(
    double[] BestValues,
    double BestFitness,
    List<double> FitnessHistory,
    int Iterations,
    bool Converged);

public record OptimizationProgress(
    int CurrentIteration,
    int TotalIterations,
    double CurrentBestFitness,
    double[] CurrentBestValues);
