namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Per-pixel class counts of a Trace-vs-Geometric shadow parity study, together with the
/// rendered class-map image, the per-pixel statistics file and a text summary.
/// </summary>
/// <param name="Sky">Sky pixels.</param>
/// <param name="OffPlane">Pixels off the receiver plane.</param>
/// <param name="Unlit">On-plane pixels left out of the comparison as unlit.</param>
/// <param name="Baseline">On-plane pixels the incumbent shadow mask samples.</param>
/// <param name="BaselineGeoShadow">Of <see cref="Baseline"/>, the pixels the geometric renderer calls in shadow.</param>
/// <param name="OutOfZone">On-plane pixels outside every zone.</param>
/// <param name="AgreeLit">Comparable pixels both renderers call lit.</param>
/// <param name="AgreeShadow">Comparable pixels both renderers call in shadow.</param>
/// <param name="AttributionMismatch">Comparable pixels on which the two renderers disagree on class.</param>
/// <param name="TraceOnlyEdge">Pixels only the Trace renderer shadows, near a body edge.</param>
/// <param name="TraceOnlyInterior">Pixels only the Trace renderer shadows, away from any body edge.</param>
/// <param name="GeoOnlyEdge">Pixels only the geometric renderer shadows, near a body edge.</param>
/// <param name="GeoOnlyInterior">Pixels only the geometric renderer shadows, away from any body edge.</param>
/// <param name="OracleMiss">Pixels neither renderer shadows although the analytic oracle finds a caster.</param>
/// <param name="TracePhantom">Pixels shadowed by the geometric renderer with no caster found by the analytic oracle.</param>
/// <param name="AttribGeometricAtFault">Disagreements attributed to the geometric trace.</param>
/// <param name="AttribTracerAtFault">Disagreements attributed to the tracer.</param>
/// <param name="AttribAudited">Pixels audited by the analytic oracle.</param>
/// <param name="PngPath">Rendered class-map PNG.</param>
/// <param name="CsvPath">Machine-readable per-pixel class stats.</param>
/// <param name="Summary">Text summary of the study.</param>
public sealed record SsTraceGeoParityReport(
	long Sky,
	long OffPlane,
	long Unlit,
	long Baseline,
	long BaselineGeoShadow,
	long OutOfZone,
	long AgreeLit,
	long AgreeShadow,
	long AttributionMismatch,
	long TraceOnlyEdge,
	long TraceOnlyInterior,
	long GeoOnlyEdge,
	long GeoOnlyInterior,
	long OracleMiss,
	long TracePhantom,
	long AttribGeometricAtFault,
	long AttribTracerAtFault,
	long AttribAudited,
	string PngPath,
	string CsvPath,
	string Summary)
{
	/// <summary>
	/// The comparable population: pixels both renderers agree on plus the Trace-only and
	/// geometric-only pixels, at the edge and in the interior.
	/// </summary>
	public long Comparable => AgreeLit + AgreeShadow + TraceOnlyEdge + TraceOnlyInterior
		+ GeoOnlyEdge + GeoOnlyInterior;
}
