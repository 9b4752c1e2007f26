using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// A sun-exposure criterion verdict: one question per receptor.
/// </summary>
/// <param name="Id">Stable identifier.</param>
/// <param name="Type">Machine classification of the criterion.</param>
/// <param name="Receptor">Receptor name.</param>
/// <param name="Threshold">Threshold in the criterion's unit, null for none.</param>
/// <param name="Unit">Threshold unit, e.g. "h".</param>
/// <param name="Quote">Source sentence of the requirement.</param>
/// <param name="State">The judged state.</param>
/// <param name="Distribution">Sunlight distribution.</param>
/// <param name="Dates">Days the grade is judged over.</param>
/// <param name="IntervalMinutes">Time step, in minutes.</param>
/// <param name="SpacingSceneUnits">Receptor sample spacing, in scene units.</param>
/// <param name="Coarsened">Whether the spacing was coarsened.</param>
/// <param name="Instant">Direct-sun instant result; null where not applicable.</param>
public readonly record struct SsSunCriterionVerdict(
    string Id, string Type, string Receptor, double? Threshold, string Unit, string Quote,
    SsCriterionState State, SsSunDistribution Distribution,
    IReadOnlyList<DateTime> Dates, double IntervalMinutes, double SpacingSceneUnits, bool Coarsened,
    SsSunInstantResult? Instant = null);

/// <summary>
/// Outcome of a simultaneous-sun criterion: the smallest uniform sunlit fraction
/// over the examined instants, with when it occurred and whether the requirement was met.
/// </summary>
/// <param name="WorstFraction">Least uniform sunlit fraction, in 0..1.</param>
/// <param name="WorstAt">The instant reaching it.</param>
/// <param name="Instants">Instants examined in the window.</param>
/// <param name="Unresolved">Instants left unresolved.</param>
/// <param name="Met">Whether the requirement was met.</param>
public readonly record struct SsSunInstantResult(double WorstFraction, DateTime WorstAt, int Instants, int Unresolved, bool Met);
