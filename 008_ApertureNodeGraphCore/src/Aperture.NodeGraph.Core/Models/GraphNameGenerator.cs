/*
 * Builds a random name of the form adjective-noun-hex from three cryptographically random bytes,
 * and each call creates and disposes its own generator.
 */
using System.Security.Cryptography;
using System.Text;

namespace Aperture.NodeGraph.Core.Models;

/// <summary>
/// Generates a friendly, human-readable graph name on demand:
/// adjective + noun + 3 hex chars — e.g. <c>amber-river-a3f</c>,
/// <c>calm-cloud-7b1</c>. Uses cryptographically random bytes.
/// </summary>
public static class GraphNameGenerator
{
    private static readonly string[] _adjectives =
    {
        "amber","calm","bold","bright","cold","deep","fair","fast","gentle","lush",
        "mild","pale","quiet","rapid","rough","sharp","silver","smooth","soft","still",
        "swift","tall","vivid","warm","azure","crisp","dusky","ember","frost","humble",
        "iron","jade"
    };

    private static readonly string[] _nouns =
    {
        "river","cloud","stone","field","ember","valley","ridge","shore","harbor","meadow",
        "forest","summit","canyon","garden","lantern","beacon","anchor","compass","atlas","willow",
        "cedar","maple","moss","fern","dawn","dusk","tide","wave","spark","flame",
        "drift","echo"
    };

    public static string Generate()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[3];
        rng.GetBytes(bytes);
        // Both word lists hold 32 entries and 256 divides evenly by 32, so the modulo keeps every
        // word equally likely.
        var adj = _adjectives[bytes[0] % _adjectives.Length];
        var noun = _nouns[bytes[1] % _nouns.Length];
        // Example: bytes[0]=0x12 and bytes[2]=0x34 give 0x120 | 0x34 = 0x134, formatted as "134";
        // the largest value is 0xFFF, and "x3" zero-pads smaller ones to three digits.
        var hex = (bytes[2] | (bytes[0] << 4)).ToString("x3");
        if (hex.Length > 3) hex = hex[^3..];
        return $"{adj}-{noun}-{hex}";
    }
}
