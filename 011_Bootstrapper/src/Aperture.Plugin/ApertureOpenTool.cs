using Aperture.Core.Interfaces;
using Aperture.Core.Models;
using Aperture.Plugin.Commands;

namespace Aperture.Plugin;

/// <summary>
/// ApertureOpenTool: opens (or reopens) the Aperture shadow panel and node graph canvas.
///
/// For licensed users: shows the form panel and canvas.
/// For unlicensed/expired users: shows the welcome/sign-in WebView2 window.
///
/// Companion to aperture_close_canvas — call this to bring the canvas back after it was closed.
/// Safe to call even when shells are not yet loaded (defers via ShellRegistrar.RunAfterLoad).
/// </summary>
public sealed class ApertureOpenTool : ITool
{
    public string Name => "aperture_open";

    /// <summary>
    /// Runs on Rhino's UI thread because OpenAll creates or shows forms.
    /// </summary>
    public ToolThreadingMode ThreadingMode => ToolThreadingMode.UiThread;

    public string Description =>
        "Opens (or reopens) the Aperture shadow panel and node graph canvas. " +
        "For licensed users: shows the form panel and canvas. " +
        "For unlicensed users: shows the welcome/sign-in window. " +
        "Call this after aperture_close_canvas to bring the canvas back. Safe to call at any time — " +
        "defers until shells are loaded. Verify with canvasOpen in get_document_info after calling.";

    public Task<ToolResponse> ExecuteAsync(ToolRequest request, CancellationToken ct = default)
    {
        ApertureFormOpener.OpenAll();
        // Replies "queued" without checking whether anything opened, because opening may be
        // deferred until shells load. Callers confirm through canvasOpen in get_document_info.
        return Task.FromResult(ToolResponse.Ok(new { queued = true }));
    }
}
