using System;
using System.Collections.Generic;

namespace Aperture.NodeGraph.Core.Interfaces;

/// <summary>
/// Form-owned scalar fan-out: when this node's form value changes, <c>SeedOnChange</c> returns
/// the seeds to apply to other nodes.
/// </summary>
public interface IFormValueSeeder : IFormInputNode
{
    /// <summary>
    /// readValue looks up current values by string key for computing seeds; an empty list applies
    /// no seeds.
    /// </summary>
    IReadOnlyList<FormValueSeed> SeedOnChange(
        string                ownNodeId,
        object?               newValue,
        Func<string, object?> readValue);
}
