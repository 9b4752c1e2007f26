using Aperture.Core;
using Aperture.NodeGraph.Core.License;
using Aperture.Plugin.Commands;

namespace Aperture.Plugin.Licensing;

/// <summary>
/// Subscribes to <see cref="LicenseManager.StateChanged"/> so Rhino's UI thread
/// is poked whenever license state changes. Each change reopens the surface,
/// tears down conduit-driven nodes when the user may no longer see them, and
/// redraws the active document's viewports.
/// </summary>
internal static class LicenseUiGate
{
    /// <summary>
    /// Guards Initialize so repeated calls subscribe only once. A second subscription would reopen
    /// the surface twice per license change.
    /// </summary>
    private static bool _initialized;

    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        LicenseManager.StateChanged += OnLicenseStateChanged;
    }

    /// <summary>
    /// Opens the product surface through <see cref="ApertureFormOpener"/>.
    /// Used wherever the product surfaces itself (plugin load, startup banner,
    /// the ApertureShadow command).
    /// </summary>
    public static void ShowAppropriateSurface()
    {
        ApertureFormOpener.OpenAll();
    }

    private static void OnLicenseStateChanged()
    {
        try
        {
            // Everything below is marshalled onto Rhino's UI thread, whichever thread raises
            // StateChanged, because it touches forms, conduits and views.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                ShowAppropriateSurface();

                // Without an executable license and an accepted EULA (or a dev
                // token), tear down every conduit-driven node.
                var t = LicenseManager.CurrentToken;
                // A null token counts as not visible. A dev token skips the EULA requirement.
                bool canSee = t is { CanExecute: true } &&
                              (t.IsDev || EulaManager.IsAccepted);
                if (!canSee)
                    Aperture.NodeGraph.Core.NodeConduitRegistry.TearDownAll();

                // A license change happens outside any Draw pass, so request a redraw.
                Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
            }));
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown into the code raising StateChanged.
            DiagLog.Error("LicenseUiGate: state-changed dispatch failed", ex);
        }
    }
}
