/*
 * Starts the app: loads its XAML resources, applies the language saved in preferences when one is
 * stored, and opens a single window holding AppShell.
 */
using System.Globalization;
using Tempores.Localization;
using Tempores.Services;

namespace Tempores;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();

        // The language chosen on SettingsPage is applied again at every start.
        string language = new PreferencesService().GetString("language", "");
        // With no stored language the culture is left unchanged.
        if (!string.IsNullOrEmpty(language))
        {
            LocalizationResourceManager.Instance.SetCulture(new CultureInfo(language));
        }
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(new AppShell());
    }
}
