using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aperture.NodeGraph.Core.Interfaces;
using Aperture.NodeGraph.Core.Models;

namespace Aperture.NodeGraph.Runtime;

/// <summary>
/// Implements Aperture's *broadcast* rule: invoke a node N times, once per element
/// of each non-list input that arrives as an <see cref="IList"/>, in lockstep.
/// Outputs accumulate into lists. List inputs (declared <c>IsList = true</c>) are
/// passed through whole. If no broadcast inputs are present, the node executes once.
/// </summary>
internal static class BroadcastEvaluator
{
    internal static NodeResult Evaluate(INode node, NodeExecutionContext ctx)
    {
        // Only non-list ports whose value arrives as an IList broadcast; strings are not IList and
        // pass whole, arrays are IList and broadcast.
        var broadcastPorts = node.Inputs
            .Where(p => !p.IsList && ctx.Inputs.TryGetValue(p.Name, out var v) && v is IList)
            .ToList();

        if (broadcastPorts.Count == 0)
            return node.Execute(ctx);

        // Lockstep stops at the shortest list: lengths 3 and 5 give 3 calls. Any empty list gives
        // 0 calls and an Ok result with every output an empty list.
        int count = broadcastPorts
            .Select(p => ((IList)ctx.Inputs[p.Name]!).Count)
            .Min();

        var accumulators = node.Outputs.ToDictionary(p => p.Name, _ => new List<object?>());

        for (int i = 0; i < count; i++)
        {
            // Copying all inputs first keeps list ports and scalar inputs whole in every call;
            // only the broadcast ports are replaced by element i.
            var sub = new Dictionary<string, object?>(ctx.Inputs);
            foreach (var p in broadcastPorts)
                sub[p.Name] = ((IList)ctx.Inputs[p.Name]!)[i];

            var subCtx = new NodeExecutionContext(sub, ctx.Parameters)
            {
                RuntimeLicenseToken = ctx.RuntimeLicenseToken,
                NodeId = ctx.NodeId,
                FormValueLookup = ctx.FormValueLookup,
                CancellationToken = ctx.CancellationToken
            };
            var result = node.Execute(subCtx);
            // The first failure is returned as is, and outputs gathered so far are dropped.
            if (!result.Success) return result;

            foreach (var kv in result.Outputs)
            {
                // Outputs the node did not declare are dropped. A call that omits a declared
                // output leaves that list shorter than the others.
                if (!accumulators.TryGetValue(kv.Key, out var list)) continue;
                list.Add(kv.Value);
            }
        }

        return NodeResult.Ok(accumulators.ToDictionary(kv => kv.Key, kv => (object?)kv.Value));
    }

    /// <summary>
    /// Async twin of <see cref="Evaluate"/>: invokes <c>ExecuteAsync</c> once per
    /// broadcast element in lockstep. Pass-through lists go to every iteration
    /// as in the sync version.
    /// </summary>
    internal static async Task<NodeResult> EvaluateAsync(
        INode node, NodeExecutionContext ctx, CancellationToken ct = default)
    {
        var broadcastPorts = node.Inputs
            .Where(p => !p.IsList && ctx.Inputs.TryGetValue(p.Name, out var v) && v is IList)
            .ToList();

        if (broadcastPorts.Count == 0)
            return await node.ExecuteAsync(ctx, ct).ConfigureAwait(false);

        int count = broadcastPorts
            .Select(p => ((IList)ctx.Inputs[p.Name]!).Count)
            .Min();

        var accumulators = node.Outputs.ToDictionary(p => p.Name, _ => new List<object?>());

        for (int i = 0; i < count; i++)
        {
            // Checked before each element, so a cancelled run stops between calls and does not
            // return partial lists.
            ct.ThrowIfCancellationRequested();
            var sub = new Dictionary<string, object?>(ctx.Inputs);
            foreach (var p in broadcastPorts)
                sub[p.Name] = ((IList)ctx.Inputs[p.Name]!)[i];

            // Passes the ct argument, not ctx.CancellationToken as the sync version does.
            var subCtx = new NodeExecutionContext(sub, ctx.Parameters)
            {
                RuntimeLicenseToken = ctx.RuntimeLicenseToken,
                NodeId = ctx.NodeId,
                FormValueLookup = ctx.FormValueLookup,
                CancellationToken = ct
            };
            var result = await node.ExecuteAsync(subCtx, ct).ConfigureAwait(false);
            if (!result.Success) return result;

            foreach (var kv in result.Outputs)
            {
                if (!accumulators.TryGetValue(kv.Key, out var list)) continue;
                list.Add(kv.Value);
            }
        }

        return NodeResult.Ok(accumulators.ToDictionary(kv => kv.Key, kv => (object?)kv.Value));
    }
}
