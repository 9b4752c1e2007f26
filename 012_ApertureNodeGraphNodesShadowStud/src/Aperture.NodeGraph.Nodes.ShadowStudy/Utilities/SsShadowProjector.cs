using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

/// <summary>
/// Analytic shadow-coverage projection. Projects caster silhouettes onto the
/// receiver plane along the sun direction, then computes intersection areas
/// using Rhino's CreateBooleanIntersection.
/// </summary>
public static class SsShadowProjector
{
    /// <summary>
    /// Result of a shadow projection computation.
    /// </summary>
    public sealed class ProjectionResult
    {
        /// <summary>Total shadow area on the receiver in square document units.</summary>
        public double ShadedArea { get; init; }

        /// <summary>Total receiver (sensor) area in square document units.</summary>
        public double ReceiverArea { get; init; }

        /// <summary>Percentage of the receiver covered by shadow (0–100).</summary>
        public double CoveragePercent => ReceiverArea > 0 ? (ShadedArea / ReceiverArea) * 100.0 : 0;

        /// <summary>The projected shadow silhouette curves (for debugging/visualization).</summary>
        public List<Curve> ShadowCurves { get; init; } = new();

        /// <summary>The intersected region Breps (for debugging/visualization).</summary>
        public List<Brep> ShadowRegions { get; init; } = new();

        /// <summary>Error message if something went wrong, null on success.</summary>
        public string? Error { get; init; }
    }

    /// <summary>
    /// Compute shadow coverage by projecting caster silhouettes along sun direction
    /// and intersecting with receiver boundary.
    /// </summary>
    /// <param name="casterMeshes">List of caster meshes to project.</param>
    /// <param name="receiver">Receiver geometry (sensor surface or mesh).</param>
    /// <param name="sunDirection">Normalized direction from receiver toward sun.</param>
    /// <param name="tolerance">Geometric tolerance for intersection operations.</param>
    public static ProjectionResult ComputeCoverage(
        IEnumerable<Mesh> casterMeshes,
        GeometryBase receiver,
        Vector3d sunDirection,
        double tolerance = 0.01)
    {
        // Only a vector with negative Z proceeds. A zero or non-negative Z returns an error with
        // no areas set.
        if (sunDirection.IsZero || sunDirection.Z >= 0)
        {
            return new ProjectionResult { Error = "Sun is below horizon (no shadows)." };
        }

        // Extract receiver boundary information
        var (receiverPlane, receiverBrep, receiverArea) = GetReceiverInfo(receiver, tolerance);

        // A receiver with no boundary Brep or no positive area ends here, including a mesh without
        // naked edges.
        if (receiverBrep is null || receiverArea <= 0)
        {
            return new ProjectionResult { Error = "Could not extract receiver boundary." };
        }

        // Project caster silhouettes onto receiver plane
        var allShadowCurves = new List<Curve>();

        foreach (var mesh in casterMeshes)
        {
            if (mesh is null) continue;

            var silhouette = SsSilhouette.ExtractSilhouette(mesh, sunDirection, tolerance);
            // A caster with no silhouette contributes nothing and does not fail the run.
            if (silhouette.Length == 0) continue;

            // Project each silhouette curve onto the receiver plane
            foreach (Curve curve in silhouette)
            {
                var projected = ProjectCurveToPlane(curve, receiverPlane, sunDirection);
                if (projected is not null)
                {
                    allShadowCurves.Add(projected);
                }
            }
        }

        if (allShadowCurves.Count == 0)
        {
            // With no curves, the result carries the receiver area, a shaded area of 0, and an
            // Error.
            return new ProjectionResult
            {
                ReceiverArea = receiverArea,
                Error = "No shadow silhouettes found. Casters may not block the sun at this angle."
            };
        }

        // Create boundary loops from the projected silhouettes
        // Each caster contributes a boundary curve that surrounds its shadow region
        var shadowRegions = new List<Brep>();
        var boundaryCurves = new List<Curve>();
        double totalShadowArea = 0;

        // Any exception in region building or intersection returns the raw projected curves, no
        // regions and a shaded area of 0.
        try
        {
            // Create planar regions from the boundary curves
            var boundaryRegions = CreateRegionsFromCurves(allShadowCurves, tolerance);

            foreach (var region in boundaryRegions)
            {
                // Intersect with receiver
                var intersected = IntersectWithReceiver(region, receiverBrep, tolerance);

                foreach (var intersectedRegion in intersected)
                {
                    shadowRegions.Add(intersectedRegion);

                    // Extract boundary curves for visualization
                    boundaryCurves.AddRange(intersectedRegion.GetWireframe(-1)
                        .Where(c => c is not null)
                        .Select(c => c!));

                    // Compute area
                    var areaProps = AreaMassProperties.Compute(intersectedRegion);
                    // A region whose area cannot be computed is kept for display but adds nothing
                    // to ShadedArea.
                    if (areaProps is not null)
                    {
                        totalShadowArea += areaProps.Area;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Boolean operations can fail on complex geometry
            return new ProjectionResult
            {
                ShadowCurves = allShadowCurves,
                ReceiverArea = receiverArea,
                Error = $"Boolean operation failed: {ex.Message}. Shadow curves are approximate."
            };
        }

        return new ProjectionResult
        {
            ShadowCurves = boundaryCurves.Count > 0 ? boundaryCurves : allShadowCurves,
            ShadowRegions = shadowRegions,
            ShadedArea = totalShadowArea,
            ReceiverArea = receiverArea
        };
    }

    /// <summary>
    /// Extract plane, boundary Brep, and area from receiver geometry.
    /// </summary>
    private static (Plane plane, Brep? brep, double area) GetReceiverInfo(
        GeometryBase receiver, double tolerance)
    {
        Brep? boundaryBrep = null;

        // Try Brep first
        if (receiver is Brep brep)
        {
            boundaryBrep = brep;
        }
        // Try Surface
        else if (receiver is Surface surface)
        {
            boundaryBrep = surface.ToBrep();
        }
        // Try Extrusion
        else if (receiver is Extrusion extrusion)
        {
            boundaryBrep = ((Surface)extrusion).ToBrep();
        }
        // Try Mesh
        else if (receiver is Mesh mesh)
        {
            // Compute average normal for the plane
            mesh.FaceNormals.ComputeFaceNormals();
            var avgNormal = Vector3d.Zero;
            for (int i = 0; i < mesh.FaceNormals.Count; i++)
            {
                avgNormal += mesh.FaceNormals[i];
            }
            avgNormal.Unitize();

            var center = mesh.GetBoundingBox(false).Center;
            var plane = new Plane(center, avgNormal);

            // Get boundary curves
            var nakedEdges = mesh.GetNakedEdges();
            if (nakedEdges is not null && nakedEdges.Length > 0)
            {
                var curves = Curve.JoinCurves(
                    nakedEdges.Select(p => new PolylineCurve(p)),
                    tolerance);

                if (curves is not null && curves.Length > 0)
                {
                    var breps = Brep.CreatePlanarBreps(curves, tolerance);
                    if (breps is not null && breps.Length > 0)
                    {
                        var areaProps = AreaMassProperties.Compute(breps[0]);
                        // Only the first planar Brep counts toward the receiver boundary and area.
                        return (plane, breps[0], areaProps?.Area ?? 0);
                    }
                }
            }

            // Fallback: mesh area
            var meshArea = AreaMassProperties.Compute(mesh);
            // The mesh area is returned with a null Brep, so ComputeCoverage treats it as having
            // no boundary.
            return (plane, null, meshArea?.Area ?? 0);
        }

        // Default fallback
        if (boundaryBrep is null)
        {
            return (Plane.WorldXY, null, 0);
        }

        // Extract plane from Brep
        if (Plane.FitPlaneToPoints(
                boundaryBrep.Vertices.Select(v => v.Location).ToList(),
                out var recoveredPlane) == PlaneFitResult.Failure)
        {
            recoveredPlane = Plane.WorldXY;
        }

        var props = AreaMassProperties.Compute(boundaryBrep);
        return (recoveredPlane, boundaryBrep, props?.Area ?? 0);
    }

    /// <summary>
    /// Project a 3D curve onto a plane along a direction.
    /// </summary>
    private static Curve? ProjectCurveToPlane(
        Curve curve,
        Plane plane,
        Vector3d direction)
    {
        // This projects obliquely along the sun direction onto the plane, not straight down the
        // plane's normal.
        var xform = Transform.ProjectAlong(plane, direction);
        var dup = curve.DuplicateCurve();
        if (dup.Transform(xform))
        {
            return dup;
        }
        return null;
    }

    /// <summary>
    /// Create planar Brep regions from the closed curves.
    /// </summary>
    private static List<Brep> CreateRegionsFromCurves(List<Curve> curves, double tolerance)
    {
        var regions = new List<Brep>();

        // Process each closed curve
        var closedCurves = curves.Where(c => c.IsClosed).ToArray();

        if (closedCurves.Length == 0)
        {
            return regions;
        }

        // Merge overlapping shadows so shared area is counted only once
        if (closedCurves.Length > 1)
        {
            var union = Curve.CreateBooleanUnion(closedCurves, tolerance);
            if (union is not null && union.Length > 0)
            {
                // If the union yields nothing, the separate curves are kept, and overlapping
                // shadows are then counted more than once.
                closedCurves = union;
            }
        }

        // CreatePlanarBreps works for planar curve sets
        var breps = Brep.CreatePlanarBreps(closedCurves, tolerance);
        if (breps is not null)
        {
            regions.AddRange(breps);
        }

        return regions;
    }

    /// <summary>
    /// Intersect a shadow region with the receiver boundary Brep.
    /// </summary>
    private static List<Brep> IntersectWithReceiver(
        Brep shadowRegion,
        Brep receiver,
        double tolerance)
    {
        var results = new List<Brep>();

        // Use curve intersection approach instead of Boolean Brep operations
        // which can be complex to use
        var shadowCurves = shadowRegion.Edges
            .Select(e => e.DuplicateCurve())
            .Where(c => c is not null)
            .ToArray();

        var receiverCurves = receiver.Edges
            .Select(e => e.DuplicateCurve())
            .Where(c => c is not null)
            .ToArray();

        if (shadowCurves.Length == 0 || receiverCurves.Length == 0)
        {
            return results;
        }

        // Join curves to form closed boundaries
        var shadowJoined = Curve.JoinCurves(shadowCurves!, tolerance);
        var receiverJoined = Curve.JoinCurves(receiverCurves!, tolerance);

        if (shadowJoined is null || receiverJoined is null)
        {
            return results;
        }

        // For each combination of shadow and receiver boundary
        // compute the intersection area
        foreach (var sHandle in shadowJoined)
        {
            if (!sHandle.IsClosed) continue;

            foreach (var rHandle in receiverJoined)
            {
                if (!rHandle.IsClosed) continue;

                // CreateBooleanIntersection for planar closed curves
                var intersectionCurves = Curve.CreateBooleanIntersection(
                    sHandle, rHandle, tolerance);

                if (intersectionCurves is not null)
                {
                    foreach (var ic in intersectionCurves)
                    {
                        if (ic.IsClosed)
                        {
                            var ps = Brep.CreatePlanarBreps(new[] { ic }, tolerance);
                            if (ps is not null)
                            {
                                results.AddRange(ps);
                            }
                        }
                    }
                }
            }
        }

        return results;
    }
}
