using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Aperture.NodeGraph.Core.Interfaces;

namespace Aperture.NodeGraph.Runtime;

/// <summary>Reads a node assembly's <c>[assembly: ApertureNodeSdk(n)]</c> marker out of its
/// metadata, so the loader can refuse an assembly built against an incompatible SDK *before*
/// loading it.
///   The attribute in source is `ApertureNodeSdkAttribute`, which is the type name carried in
/// the metadata -- that is what this matches on. The file is only opened for reading.</summary>
internal static class NodeAssemblyProbe
{
    private const string AttributeName = "ApertureNodeSdkAttribute";
    private const string AttributeNamespace = "Aperture.NodeGraph.Core.Interfaces";

    /// <summary>Which of the shapes the file has, so the caller picks the right message.
    /// An assembly with no attribute is not a node assembly.</summary>
    internal enum Kind
    {
        NotANodeAssembly,
        Compatible,
        Incompatible,
        Unreadable
    }

    internal readonly record struct Verdict(Kind Kind, int DeclaredSdk, string? Reason)
    {
        internal bool IsNodeAssembly => Kind is Kind.Compatible or Kind.Incompatible;
    }

    /// <summary>
    /// Never throws: every read or parse failure comes back as Unreadable, with a reason the caller
    /// can show.
    /// </summary>
    internal static Verdict Read(string dllPath)
    {
        try
        {
            using var fs = File.OpenRead(dllPath);
            using var pe = new PEReader(fs);
            if (!pe.HasMetadata) return new Verdict(Kind.Unreadable, 0, "no managed metadata");
            MetadataReader md = pe.GetMetadataReader();

            // Returns on the first matching attribute, so only that one decides the verdict and
            // any later duplicate is never examined.
            foreach (CustomAttributeHandle handle in md.GetAssemblyDefinition().GetCustomAttributes())
            {
                CustomAttribute attr = md.GetCustomAttribute(handle);
                if (!IsOurAttribute(md, attr)) continue;
                if (!TryReadIntArgument(md, attr, out int sdk))
                    return new Verdict(Kind.Unreadable, 0, "carries an ApertureNodeSdk attribute whose value could not be read");
                // A null explanation is the only path to Compatible; any text makes the assembly
                // Incompatible and carries that text as the reason.
                string? why = NodeSdk.Explain(sdk);
                if (why is null) return new Verdict(Kind.Compatible, sdk, null);
                return new Verdict(Kind.Incompatible, sdk, why);
            }
            return new Verdict(Kind.NotANodeAssembly, 0, null);
        }
        catch (BadImageFormatException)
        {
            // A file that is not a PE image at all ends up here, not in the generic handler below.
            return new Verdict(Kind.Unreadable, 0, "not a managed assembly");
        }
        catch (Exception ex)
        {
            return new Verdict(Kind.Unreadable, 0, ex.Message);
        }
    }

    /// <summary>True when the attribute's declared type is ours -- matched by namespace too, so a
    /// node DLL shipping its own unrelated <c>ApertureNodeSdk</c> attribute (in another namespace)
    /// is not mistaken for the load-time gate's marker.</summary>
    private static bool IsOurAttribute(MetadataReader md, CustomAttribute attr)
    {
        try
        {
            System.Reflection.Metadata.StringHandle name, ns;
            // The constructor is either a definition in this module or a reference to another
            // module's type -- both shapes are handled.
            EntityHandle h = attr.Constructor;
            switch (h.Kind)
            {
                case HandleKind.MethodDefinition:
                    {
                        MethodDefinition m = md.GetMethodDefinition((MethodDefinitionHandle)attr.Constructor);
                        TypeDefinition declaring = md.GetTypeDefinition(m.GetDeclaringType());
                        name = declaring.Name;
                        ns = declaring.Namespace;
                        break;
                    }
                case HandleKind.MemberReference:
                    {
                        MemberReference m = md.GetMemberReference((MemberReferenceHandle)attr.Constructor);
                        EntityHandle parent = m.Parent;
                        // Only a constructor whose parent is a plain type reference can match;
                        // other parents, such as a type specification, count as not ours.
                        if (parent.Kind != HandleKind.TypeReference) return false;
                        var typeRef = md.GetTypeReference((TypeReferenceHandle)m.Parent);
                        name = typeRef.Name;
                        ns = typeRef.Namespace;
                        break;
                    }
                default:
                    return false;
            }
            // Both strings must match exactly (ordinal, case-sensitive) for the attribute to be
            // treated as the gate's marker.
            return md.GetString(name) == AttributeName && md.GetString(ns) == AttributeNamespace;
        }
        catch
        {
            // Malformed metadata on one attribute makes it "not ours", so the scan moves on to the
            // next attribute.
            return false;
        }
    }

    /// <summary>One fixed argument that is an <c>int</c>, from a serialized blob: prolog
    /// <c>0x0001</c>, then the fixed argument. <c>[ApertureNodeSdk(5)]</c> is
    /// <c>01 00 05 00 00 00 00 00</c>; a blob shorter than prolog plus one <c>int</c>, or with a
    /// non-<c>0x0001</c> prolog, is reported as unreadable rather than pretending to have seen
    /// a number.</summary>
    private static bool TryReadIntArgument(MetadataReader md, CustomAttribute attr, out int value)
    {
        value = 0;
        try
        {
            // Minimum blob is 6 bytes (2-byte prolog plus 4-byte int); any bytes after that are
            // ignored.
            if (md.GetBlobContent(attr.Value).Length < 2 + sizeof(int)) return false;
            BlobReader reader = md.GetBlobReader(attr.Value);
            if (reader.ReadUInt16() != 0x0001) return false;
            value = reader.ReadInt32();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
