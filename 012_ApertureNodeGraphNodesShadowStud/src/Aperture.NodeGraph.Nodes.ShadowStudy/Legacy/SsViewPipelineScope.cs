using System;
using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Legacy;

/// <summary>
/// Sets <see cref="SsViewStyles.UseViewPipelineForOpaque"/> for the length of a scope and puts the prior
/// value back on dispose. A negative flag leaves the switch as it is.
/// </summary>
internal readonly struct SsViewPipelineScope : IDisposable
{
    private readonly bool _was;
    private readonly bool _applied;

    private SsViewPipelineScope(bool was, bool applied)
    {
        _was = was;
        _applied = applied;
    }

    public static SsViewPipelineScope Apply(int flag)
    {
        bool was = SsViewStyles.UseViewPipelineForOpaque;
        // A negative flag changes nothing, and Dispose then leaves the switch alone too.
        if (flag < 0) return new SsViewPipelineScope(was, false);
        SsViewStyles.UseViewPipelineForOpaque = flag > 0;
        return new SsViewPipelineScope(was, true);
    }

    public void Dispose()
    {
        // Restores the value seen at Apply rather than toggling, so nested scopes must be disposed
        // innermost first.
        if (_applied) SsViewStyles.UseViewPipelineForOpaque = _was;
    }
}
