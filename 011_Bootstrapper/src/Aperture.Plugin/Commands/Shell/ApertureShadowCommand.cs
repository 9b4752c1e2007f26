/*
 * Rhino command that shows the product surface through LicenseUiGate, which passes straight to
 * ApertureFormOpener.OpenAll, and always returns Success.
 */
using Aperture.Plugin.Licensing;
using Aperture.Plugin.Commands;
using Rhino;
using Rhino.Commands;

namespace Aperture.Plugin.Commands.Shell
{
    public sealed class ApertureShadowCommand : Command
    {
        public override string EnglishName => FlavorCommandName.For("ApertureShadow");

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            LicenseUiGate.ShowAppropriateSurface();
            return Result.Success;
        }
    }
}
