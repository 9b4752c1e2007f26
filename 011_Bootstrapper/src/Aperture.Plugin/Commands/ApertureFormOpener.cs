using Aperture.Core;
using Aperture.NodeGraph.Conduit;
using Aperture.NodeGraph.Shell;
using Aperture.NodeGraph.Shell.Web;

namespace Aperture.Plugin.Commands;

/// <summary>
/// Bootstrapper-local helper that opens the WebView2 form panel for ApertureTube.
/// </summary>
internal static class ApertureFormOpener
{
    // ShadowForm form ID — matches the value in ShadowFormDescriptor, pinned here so the
    // bootstrapper doesn't need a reference to CalletorCore.Workbench.ShadowForm.
    private const string ShadowFormId =
        $"f2a3b4c5-0002-0000-0000-000000000001";

    /// <summary>
    /// Opens the WebView2 node-graph form panel for the active document.
    /// Deferred until shells are loaded. If NodeGraphPlugin is not yet ready,
    /// logs a warning and returns silently.
    /// </summary>
    internal static void OpenAll()
    {
        // Licensing is initialised immediately; only the panel opening is deferred until shells
        // are loaded.
        Aperture.NodeGraph.Core.License.LicenseManager.Initialize();
        Licensing.LicenseUiGate.Initialize();
        ShellRegistrar.RunAfterLoad(() =>
        {
            var plugin = NodeGraphPlugin.Instance;
            if (plugin == null)
            {
                DiagLog.Warn("[Aperture] NodeGraphPlugin not ready — skipping open.");
                return;
            }

            // Ensure the shadow shell is synced to the live canvas before opening.
            var shadow = ShellRegistrar.FindHostByFormId(ShadowFormId);
            // If the shadow form is not registered, the switch is skipped and the panel still
            // opens.
            if (shadow is not null && !shadow.IsSyncedToCanvas)
                ShellRegistrar.SwitchActiveShell(shadow, plugin);

            // Web-based UI (p5.js canvas + WebView2 form panel).
            try { WebFormWindow.Open(plugin); }
            catch (Exception ex) { DiagLog.Error("[Aperture] Web form open failed", ex); }
        });
    }
}
