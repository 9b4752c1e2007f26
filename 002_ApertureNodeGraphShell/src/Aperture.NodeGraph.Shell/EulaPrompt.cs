using Aperture.NodeGraph.Core.License;
using Eto.Forms;

namespace Aperture.NodeGraph.Shell;

/// <summary>How the EULA is put to the user: set by the form UI, true when accepted.</summary>
public static class EulaPrompt
{
    public static Func<Task<bool>>? Handler { get; set; }
}

/// <summary>Modal EULA dialog with Accept and Decline.</summary>
public sealed class EulaDialog : Dialog<bool>
{
    private EulaDialog()
    {
        Title = "Aperture End User License Agreement";
        using var client = new LicenseClient(null);
        var accept = new Button { Text = "Accept" };
        var decline = new Button { Text = "Decline" };
        accept.Click += (_, _) => { Result = true; Close(); };
        decline.Click += (_, _) => { Result = false; Close(); };
        Content = new StackLayout
        {
            Padding = 12,
            Spacing = 8,
            Items =
            {
                new Label
                {
                    Text = $"Please read the End User License Agreement (version {EulaManager.CurrentVersion}) at "
                         + client.WebRootUrl.TrimEnd('/') + "/legal/eula and accept it to use Aperture.",
                    Wrap = WrapMode.Word,
                    Width = 360,
                },
                new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { decline, accept } },
            },
        };
    }

    /// <summary>Shows the dialog over Rhino's main window; true when the user accepts.</summary>
    public static bool Show() => new EulaDialog().ShowModal(Application.Instance.MainForm);
}
