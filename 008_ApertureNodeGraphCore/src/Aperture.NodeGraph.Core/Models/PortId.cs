/*
 * Derives port IDs by hashing node type, direction and port name with SHA-256, so the same three
 * inputs always give the same ID. Stamp copies port definitions with those IDs set, and IsPortId
 * checks a string for the ID's shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Generates stable, hash-based port IDs that survive node migrations.
/// </summary>
public static class PortIdGenerator
{
    public static string Generate(string nodeTypeId, string direction, string portName)
    {
        var input = $"{nodeTypeId}/{direction}/{portName}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Eight bytes give 16 hex characters, lowercased to match IsPortId.
        return Convert.ToHexString(bytes[..8]).ToLowerInvariant();
    }

    /// <summary>
    /// Checks only the shape, so any 16-character lowercase hex string passes.
    /// </summary>
    public static bool IsPortId(string value) =>
        value.Length == 16 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static IReadOnlyList<PortDefinition> Stamp(
        IReadOnlyList<PortDefinition> ports, string typeId, string direction) =>
        ports.Select(p => p with { Id = Generate(typeId, direction, p.Name) }).ToArray();
}
