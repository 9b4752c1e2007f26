/*
 * Runs a genetic algorithm that searches for the values of `variables` that minimize or maximize
 * `objectiveFunction`, as `settings.Minimize` chooses. It first builds the starting population and
 * scores every individual. Each generation then copies the current best individual unchanged and
 * breeds the rest by tournament selection, uniform crossover and Gaussian mutation, keeping every
 * gene inside its variable's Min/Max range and Step grid. The best value seen so far is tracked
 * across generations and appended to `history` once per generation. The run stops early when the
 * last ten history entries lie within `settings.Tolerance`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Runtime.Solvers;

/// <summary>
/// Evolutionary solver using a simple Genetic Algorithm.
/// Population-based: evaluates fitness for each candidate, selects best,
/// applies crossover and mutation to produce the next generation.
/// </summary>
public sealed class EvolutionarySolver : IOptimizationSolver
{
    public string Name => "Evolutionary (GA)";

    public OptimizationResult Solve(
        IReadOnlyList<OptVariable> variables,
        Func<double[], double> objectiveFunction,
        OptimizationSettings settings,
        CancellationToken ct,
        IProgress<OptimizationProgress>? progress = null)
    {
        var rng = settings.Seed.HasValue ? new Random(settings.Seed.Value) : new Random();
        int dim = variables.Count;
        // At least four individuals are used, whatever the settings ask for.
        int popSize = Math.Max(settings.PopulationSize, 4);
        int maxIter = settings.MaxIterations;
        bool minimize = settings.Minimize;

        // Initialize population
        var population = new double[popSize][];
        var fitness = new double[popSize];

        for (int i = 0; i < popSize; i++)
        {
            population[i] = new double[dim];
            for (int v = 0; v < dim; v++)
            {
                var variable = variables[v];
                // When InitialValue is set, every individual starts with the same value for that
                // gene, so only mutation varies it.
                population[i][v] = variable.InitialValue ?? (variable.Min + rng.NextDouble() * (variable.Max - variable.Min));
                population[i][v] = Clamp(population[i][v], variable);
            }
            fitness[i] = objectiveFunction(population[i]);
        }

        int bestIdx = FindBest(fitness, minimize);
        // Cloned so the returned best values are a separate array from the population arrays.
        var globalBestValues = (double[])population[bestIdx].Clone();
        double globalBestFitness = fitness[bestIdx];
        var history = new List<double> { globalBestFitness };

        for (int iter = 0; iter < maxIter; iter++)
        {
            // Checked once per generation, so cancellation throws instead of returning the best
            // found so far.
            ct.ThrowIfCancellationRequested();

            // Selection + Crossover + Mutation → new generation
            var newPop = new double[popSize][];

            // Elitism: keep best
            newPop[0] = (double[])population[bestIdx].Clone();

            for (int i = 1; i < popSize; i++)
            {
                // Tournament selection
                int p1 = Tournament(fitness, 3, minimize, rng);
                int p2 = Tournament(fitness, 3, minimize, rng);

                // Crossover (uniform)
                var child = new double[dim];
                for (int v = 0; v < dim; v++)
                    child[v] = rng.NextDouble() < 0.5 ? population[p1][v] : population[p2][v];

                // Mutation (Gaussian)
                for (int v = 0; v < dim; v++)
                {
                    if (rng.NextDouble() < 0.2) // 20% mutation rate per gene
                    {
                        var variable = variables[v];
                        // Step size shrinks linearly as the run goes on, with a floor at 10% of
                        // its starting size. Example with range 0..10 and maxIter 100: 1.0 at iter
                        // 0, 0.5 at iter 50, and 0.1 at iter 95 because of the floor.
                        double sigma = (variable.Max - variable.Min) * 0.1 * Math.Max(0.1, 1.0 - (double)iter / maxIter);
                        child[v] += rng.NextGaussian() * sigma;
                        child[v] = Clamp(child[v], variable);
                    }
                }

                newPop[i] = child;
            }

            population = newPop;
            for (int i = 0; i < popSize; i++)
                fitness[i] = objectiveFunction(population[i]);

            bestIdx = FindBest(fitness, minimize);
            if (IsBetter(fitness[bestIdx], globalBestFitness, minimize))
            {
                globalBestFitness = fitness[bestIdx];
                globalBestValues = (double[])population[bestIdx].Clone();
            }

            history.Add(globalBestFitness);

            progress?.Report(new OptimizationProgress(iter + 1, maxIter, globalBestFitness, globalBestValues));

            // Convergence check: last 10 iterations show < tolerance improvement
            if (history.Count > 10)
            {
                // The initial entry plus one entry per generation means this first runs at iter 9.
                // Since the global best only improves, the spread equals the gain over the last
                // nine generations.
                var recent = history.Skip(history.Count - 10).ToList();
                double spread = recent.Max() - recent.Min();
                if (spread < settings.Tolerance)
                    return new OptimizationResult(globalBestValues, globalBestFitness, history, iter + 1, true);
            }
        }

        // Reached only when no convergence occurred, so the iteration count reported is maxIter.
        return new OptimizationResult(globalBestValues, globalBestFitness, history, maxIter, false);
    }

    private static int FindBest(double[] fitness, bool minimize)
    {
        int best = 0;
        for (int i = 1; i < fitness.Length; i++)
        {
            if (IsBetter(fitness[i], fitness[best], minimize)) best = i;
        }
        return best;
    }

    /// <summary>
    /// Uses a strict comparison, so on a tie the earlier index or the incumbent is kept.
    /// </summary>
    private static bool IsBetter(double a, double b, bool minimize) => minimize ? a < b : a > b;

    /// <summary>
    /// Draws `size` indices with replacement, so the same individual can be drawn more than once.
    /// </summary>
    private static int Tournament(double[] fitness, int size, bool minimize, Random rng)
    {
        int best = rng.Next(fitness.Length);
        for (int i = 1; i < size; i++)
        {
            int candidate = rng.Next(fitness.Length);
            if (IsBetter(fitness[candidate], fitness[best], minimize)) best = candidate;
        }
        return best;
    }

    private static double Clamp(double val, OptVariable v)
    {
        val = Math.Max(v.Min, Math.Min(v.Max, val));
        // After clamping, the value is snapped to the nearest multiple of Step counted from zero.
        // Math.Round sends midpoints to the even multiple, so 0.37 with Step 0.1 becomes about
        // 0.4.
        if (v.Step > 0) val = Math.Round(val / v.Step) * v.Step;
        return val;
    }
}

internal static class RandomExtensions
{
    /// <summary>Box-Muller transform for Gaussian random numbers.</summary>
    public static double NextGaussian(this Random rng)
    {
        // Taken as 1 minus NextDouble so u1 lies in (0,1] and Math.Log never gets zero.
        double u1 = 1.0 - rng.NextDouble();
        double u2 = rng.NextDouble();
        // Returns a standard normal sample, with mean 0 and standard deviation 1.
        return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
    }
}
