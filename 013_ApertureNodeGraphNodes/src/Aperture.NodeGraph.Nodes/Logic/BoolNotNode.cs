/*
 * Inverts the boolean on the Value port and returns the result on Result.
 */
using System;
using System.Collections.Generic;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;
namespace Aperture.NodeGraph.Nodes.Logic
{
    [NodeComponent(
        Category="Logic",
        Description="Returns the logical NOT of the input boolean.",
        Icon="<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#c8a0f0\" stroke-width=\"2\" stroke-linecap=\"round\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"/><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"/></svg>"
    )]
    public sealed class BoolNotNode : INode
    {
        public string NodeTypeId=>"core.logic.not";
        public string DisplayName=>"Not";

        public NodeResult Execute(NodeExecutionContext ctx)
        {
            // A missing Value is read as false, matching the port's declared default, so an
            // unwired Not node outputs true, and wiring it to true gives false. Downstream nodes
            // therefore see true until something is connected.
            bool v=ctx.Get<bool>("Value", false);
            return NodeResult.Ok(new() { ["Result"]=!v });
        }

        public IReadOnlyList<PortDefinition> Inputs  { get; } = new[]
        {
            new PortDefinition("Value","Boolean",IsOptional: true, Default:false)
        };
        public IReadOnlyList<PortDefinition> Outputs { get; } = new[]
        {
            new PortDefinition("Result","Boolean",IsOptional: true)
        };
    }
}
