/*
 * Computes the logical AND of inputs A and B and returns it on Result, reading each missing input
 * as false.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Nodes.Logic
{
    [NodeComponent(
        Category="Logic",
        Description="Returns the logical AND of two booleans.",
        Icon="<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#c8a0f0\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M5 4h6a8 8 0 0 1 0 16H5z\"/><line x1=\"2\" y1=\"8\" x2=\"5\" y2=\"8\"/><line x1=\"2\" y1=\"16\" x2=\"5\" y2=\"16\"/><line x1=\"19\" y1=\"12\" x2=\"22\" y2=\"12\"/></svg>"
    )]
    public sealed class BoolAndNode : INode
    {
        public string NodeTypeId=>"core.logic.and";
        public string DisplayName=>"And";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            // Both reads fall back to false, matching the declared port defaults, so an unwired
            // port forces Result to false. For example, A true with B unwired gives false, and
            // only A and B both true give true. Both values are read before the && is evaluated,
            // so short-circuiting never skips a context read.
            bool a=ctx.Get<bool>("A", false);
            bool b=ctx.Get<bool>("B", false);
            return NodeResult.Ok(new() { ["Result"]=a && b });
        }

        public IReadOnlyList<PortDefinition> Inputs  { get; } = new[]
        {
            new PortDefinition("A","Boolean",IsOptional: true, Default:false),
            new PortDefinition("B","Boolean",IsOptional: true, Default:false)
        };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("Result","Boolean",IsOptional: true)
        };
    }
}
