// Stand-in for RhinoCommon (Rhino 8): panels and Rhino's appearance settings. Not the real library.
// There are no dock panels: a panel icon change is taken and ignored. The command prompt keeps Rhino's light default.
using System.Drawing;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show = 0, Hide = 1, HideOnDeactivate = 2, ShowOnDeactivate = 3 }

    /// <summary>What Rhino tells a panel about its showing, hiding and closing.</summary>
    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        public static void ChangePanelIcon(Type panelType, Icon icon) { }
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        public static Color CommandPromptBackgroundColor { get; set; } = Color.White;
    }
}
