/*
 * Runs once when the assembly loads and wires the shadow-study module into shared hubs: the
 * preview hold and its liveness probe, the preset validator, the live-apply gate and the
 * display-mode health probe. Each hub registration also unhooks its own delegate when the
 * assembly's load context unloads. Installing any missing shipped display modes is queued on the
 * UI thread, and failures are logged as a warning.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Rhino;
using Aperture.Core;
using Aperture.Bim;
using Aperture.NodeGraph.Core.Diagnostics;
using Aperture.NodeGraph.Core.Progress;
using Aperture.NodeGraph.Nodes.ShadowStudy.Models;
using Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

namespace Aperture.NodeGraph.Nodes.ShadowStudy.Utilities;

internal static class SsModuleInit
{
    private static bool _didInstall;

    [ModuleInitializer]
    internal static void OnLoad()
    {
        // OnLoad is internal and callable again, so the flag stops the hooks from being installed
        // twice.
        if (_didInstall) return;
        _didInstall = true;
        SsLivePreviewConduits.AttachPreviewHold();
        // The preview hold treats the study as live while the solver reports that it is running.
        SsPreviewHold.LivenessProbe = () => SolverProgressState.IsRunning;
        RegisterPresetValidator();
        RegisterLiveApplyGate();
        RegisterDisplayModeHealth();

        try
        {
            // The catch covers only scheduling; failures from the install itself surface through
            // the returned list.
            RhinoApp.InvokeOnUiThread(() =>
            {
                var fails = SsDisplayModeInstaller.InstallIfMissing();
                if (fails.Count > 0)
                    DiagLog.Warn("[SS] Some shipped display modes failed to install: " + string.Join(", ", fails));
            });
        }
        catch { }
    }

    private static void RegisterPresetValidator()
    {
        // Hold the delegate in a local and clear by identity when this load context unloads.
        Func<PresetValidationRequest, PresetValidationReport> validate = SsPresetValidator.Resolve;
        PresetValidationHub.Validator = validate;
        // With no load context found, no unload hook is added and the registration stays in place.
        var alc = AssemblyLoadContext.GetLoadContext(typeof(SsModuleInit).Assembly);
        if (alc != null)
            alc.Unloading += _ => PresetValidationHub.Clear(validate);
    }

    private static void RegisterDisplayModeHealth()
    {
        Func<System.Collections.Generic.IReadOnlyList<DisplayModeHealth>> probe = SsDisplayModeInstaller.Health;
        DisplayModeHealthHub.Probe = probe;
        var alc = AssemblyLoadContext.GetLoadContext(typeof(SsModuleInit).Assembly);
        if (alc != null)
            alc.Unloading += _ => DisplayModeHealthHub.Clear(probe);
    }

    private static void RegisterLiveApplyGate()
    {
        Func<bool> allowed = () => SsLiveApplyGate.ApplyingAllowed;
        BimLiveGate.Install(allowed);
        var alc = AssemblyLoadContext.GetLoadContext(typeof(SsModuleInit).Assembly);
        if (alc != null)
            alc.Unloading += _ => BimLiveGate.Clear(allowed);
    }
}
