/*
 * Declares two message-only exception types; DagSorter throws GraphCycleException when some nodes
 * cannot be ordered.
 */
using System;

namespace Aperture.NodeGraph.Runtime;

/// <summary>Topological sort detected a cycle.</summary>
public sealed class GraphCycleException : Exception
{
    public GraphCycleException(string message) : base(message) { }
}

public sealed class GraphTypeMismatchException : Exception
{
    public GraphTypeMismatchException(string message) : base(message) { }
}
