using Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// The finished M0 measurement of the live raster.
/// <para>
/// The report holds the settle-loop statistics, which are judged against their budgets. It also holds
/// the memory footprint and a PASS/OVER verdict for each budget. The verdicts are computed, not
/// eyeballed.
/// </para>
/// </summary>
public sealed record SsLiveRasterSpikeReport
{
    /// <summary>View name and kind.</summary>
    public required string ViewName { get; init; }

    /// <summary>Frame width.</summary>
    public required int FrameW { get; init; }

    /// <summary>See <see cref="FrameW"/>.</summary>
    public required int FrameH { get; init; }

    /// <summary>Viewport width.</summary>
    public required int PortW { get; init; }

    /// <summary>See <see cref="PortW"/>.</summary>
    public required int PortH { get; init; }

    /// <summary>Display dpi scale.</summary>
    public required double DpiScale { get; init; }

    /// <summary>Pixel width of the raster.</summary>
    public required int RasterW { get; init; }

    /// <summary>See <see cref="RasterW"/>.</summary>
    public required int RasterH { get; init; }

    /// <summary>Scale the settles drew at.</summary>
    public required double Scale { get; init; }

    /// <summary>Scale the motion draws drew at.</summary>
    public required double MotionScale { get; init; }

    /// <summary>Settles timed per kind.</summary>
    public required int Repeats { get; init; }

    /// <summary>The GPU adapter the frame buffer was allocated on.</summary>
    public required string Device { get; init; }

    /// <summary>Scene size the timings were measured against.</summary>
    public required int Triangles { get; init; }

    /// <summary>Closed caster loops those triangles belong to.</summary>
    public required int Casters { get; init; }

    /// <summary>Mesher + BVH build time.</summary>
    public required double BvhMs { get; init; }

    /// <summary>Settle timings. Budget 250 ms.</summary>
    public required SsLiveRasterStat Settle { get; init; }

    /// <summary>Light nudge timings, drawn from a held raster. Budget 100 ms.</summary>
    public required SsLiveRasterStat Scrub { get; init; }

    /// <summary>Manipulation drag timings.</summary>
    public required SsLiveRasterStat Motion { get; init; }

    /// <summary>Whole compose timings.</summary>
    public required SsLiveRasterStat Compose { get; init; }

    /// <summary>CPU re-blend timings alone. Budget 30 ms.</summary>
    public required SsLiveRasterStat ReBlend { get; init; }

    /// <summary>Retained mask footprint, bytes.</summary>
    public required long MaskBytes { get; init; }

    /// <summary>Retained frame footprint, bytes.</summary>
    public required long FrameBytes { get; init; }

    /// <summary>Time of the upload call.</summary>
    public double UploadMs { get; init; }

    /// <summary><c>true</c> when the upload had to allocate a fresh surface instead of reusing one.</summary>
    public bool UploadWasCreate { get; init; }

    /// <summary>Per-present blit statistics.</summary>
    public SsLiveRasterBlitStats Blit { get; init; }

    /// <summary>Path of the sample file; empty when none was written.</summary>
    public string CsvPath { get; init; } = "";

    /// <summary>Combined retained footprint.</summary>
    public long TotalBytes => MaskBytes + FrameBytes;

    /// <summary>GATE: settle median under 250 ms. UNMEASURED when nothing was sampled.</summary>
    public string SettleVerdict => Verdict(Settle.Samples, Settle.MedianMs, 250);

    /// <summary>GATE: scrub median under 100 ms. UNMEASURED when nothing was sampled.</summary>
    public string ScrubVerdict => Verdict(Scrub.Samples, Scrub.MedianMs, 100);

    /// <summary>GATE: re-blend median under 30 ms.</summary>
    public string ReBlendVerdict => Verdict(ReBlend.Samples, ReBlend.MedianMs, 30);

    /// <summary>GATE: blit mean under 3 ms per frame. UNMEASURED when nothing was drawn.</summary>
    public string BlitVerdict => Blit.Draws != 0
        ? (Blit.MeanMs <= 3.0 ? "PASS" : "OVER")
        : "UNMEASURED";

    /// <summary>GATE: the two buffers together stay under 50 MB.</summary>
    public string MemoryVerdict => TotalBytes > 52_428_800L ? "OVER" : "PASS";

    /// <summary>
    /// An empty column reads 0 ms, which would pass any budget, so the sample count is checked
    /// first and turns it into UNMEASURED. A median exactly at the budget counts as PASS.
    /// </summary>
    private static string Verdict(int samples, double value, double budget)
        => samples != 0 ? (value <= budget ? "PASS" : "OVER") : "UNMEASURED";

    /// <summary>
    /// One line per view. The verdicts lead.
    /// </summary>
    public string Summary
    {
        get
        {
            // The medians are rounded for display only. A 250.4 ms settle prints as "250ms" yet
            // reads OVER, because the verdict compares the unrounded value. Memory is shown in
            // units of 1,048,576 bytes, the same unit the 52,428,800-byte gate uses (50 ×
            // 1,048,576). So a footprint right at the limit prints "50.0MB PASS", and one byte
            // more prints OVER. An unsampled stat prints "0ms UNMEASURED".
            string line =
                $"live-raster M0 [{Device}] {RasterW}x{RasterH} " +
                $"(frame {FrameW}x{FrameH}, port {PortW}x{PortH}, dpi {DpiScale:0.##}) | " +
                $"settle {Settle.MedianMs:F0}ms {SettleVerdict} | " +
                $"scrub {Scrub.MedianMs:F0}ms {ScrubVerdict} | " +
                $"re-blend {ReBlend.MedianMs:F1}ms {ReBlendVerdict} (of {Compose.MedianMs:F0}ms compose) | " +
                $"blit {Blit.MeanMs:F2}ms x{Blit.Draws} {BlitVerdict} | " +
                $"mem {TotalBytes / 1048576.0:F1}MB {MemoryVerdict}";

            // This segment is added only when some blits were skipped, so a normal line has a
            // fixed set of fields.
            if (Blit.SkippedDraws > 0)
            {
                line += $" | {Blit.SkippedDraws} blits SKIPPED (size mismatch)";
            }

            return line;
        }
    }
}
