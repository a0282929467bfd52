using CommunityToolkit.Maui.Views;

namespace Tempores;

/// <summary>
/// Asks for the pause in hours: Uredu closes with the typed text, Odustani with null.
/// </summary>
public partial class PausePopup : Popup
{
    public PausePopup()
    {
        InitializeComponent();
    }

    private void OnUreduClicked(object sender, EventArgs e)
    {
        Close(txtPause.Text);
    }

    private void OnOdustaniClicked(object sender, EventArgs e)
    {
        Close(null);
    }
}
