/*
 * Defines one well-known category key as a shared string constant.
 */
namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>Well-known category keys.</summary>
public static class SsCategoryKeys
{
    public const string ProposalSubjectSite = "proposal_subject_site";
}
