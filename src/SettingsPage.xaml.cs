/*
 * Settings screen that fills its three entry fields and a token status label from stored
 * preferences when built, and writes them back on save. Saving checks that no field is empty,
 * fetches a Firebase messaging token when none is stored, stores the typed values, then looks up a
 * worker by the third field and stores its name, address and company values. The language and
 * theme pickers apply the choice at once and store it. Back presses are intercepted with a quit
 * prompt.
 */
using Tempores.Localization;
using Tempores.Resources.Strings;
using Tempores.Services;


namespace Tempores;

public partial class SettingsPage : ContentPage
{
    readonly PreferencesService _prefs;
    private readonly WorkerService _workerService = new WorkerService(null);
    /// <summary>
    /// Holds the token last loaded from or fetched into preferences; both LoadInitialData and
    /// GetTokenAsync set it.
    /// </summary>
    private string token;

    public SettingsPage()
    {
        InitializeComponent();

        // The light theme is applied on every construction; the stored "Tema" choice is not read
        // on this page.
        Application.Current.UserAppTheme = AppTheme.Light;
        _prefs = new PreferencesService();
        // Must follow InitializeComponent and the _prefs assignment, since it writes to the entry
        // fields and reads preferences.
        LoadInitialData();
    }

    private void LoadInitialData()
    {
        //ime prezime oib
        string ime = _prefs.GetString("ime", "");
        string prezime = _prefs.GetString("prezime", "");
        string oib = _prefs.GetString("oib", "");
        txtIme.Text = ime;
        txtPrezime.Text = prezime;
        txtOIB.Text = oib;
        token = _prefs.GetString("token", "");
        // The label reflects only whether a token string is stored, not whether that token is
        // still valid.
        if (string.IsNullOrEmpty(token))
        {
            lblToken.Text = Lang.FirebaseNeuspjeh;
        } else
        {
            lblToken.Text = Lang.FirebaseUspjeh;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // The override cannot await, so the dialog is queued on the dispatcher and true is
        // returned at once to keep the platform from navigating back. Answering no replaces the
        // main page with a new MainPage.
        Dispatcher.Dispatch(async () =>
           {
               if (await DisplayAlert(Lang.IZLAZ, Lang.IZLAZpitanje, Lang.DA, Lang.NE))
               {

                   Application.Current.Quit();
               }
               else
               {
                   Application.Current.MainPage = new MainPage();
               }
           });
        return true;
    }

    private async Task<bool> CheckForm()
    {
        // Checks run in field order and stop at the first empty one. For example, with ime filled
        // and prezime empty, one warning shows and txtPrezime gets focus. Whitespace-only text
        // passes.
        if (string.IsNullOrEmpty(txtIme.Text))
        {
            await DisplayAlert(Lang.Upozorenje, Lang.ObavezanPodatak, Lang.Uredu);
            txtIme.Focus(); return false; 
        }
        if (string.IsNullOrEmpty(txtPrezime.Text))
        {
            await DisplayAlert(Lang.Upozorenje, Lang.ObavezanPodatak, Lang.Uredu);
            txtPrezime.Focus(); return false; 
        }
        if (string.IsNullOrEmpty(txtOIB.Text))
        {
            await DisplayAlert(Lang.Upozorenje, Lang.ObavezanPodatak, Lang.Uredu);
            txtOIB.Focus(); return false; 
        }
        return true;
    }

    private async Task GetTokenAsync()
    {
        // Token retrieval waits on this validity check; any exception reaches the save handler's
        // try, which reports it as a failed save.
        await Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();
        token = await Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.GetTokenAsync();
        _prefs.SetString("token", token);
        lblToken.Text = Lang.FirebaseUspjeh;
    }

    private async void OnBtnSaveClick(object sender, EventArgs e)
    {
        // A failed check returns before any preference is written.
        if (!await CheckForm())
        {
            return;
        }

        try
        {
            // An exception while fetching the token skips every later write and ends in the catch
            // below.
            if (string.IsNullOrEmpty(_prefs.Token))
            {
                await GetTokenAsync();
            }

            // These writes come before the worker lookup, so if the lookup throws they stay stored
            // even though the catch reports the save as failed.
            _prefs.Ime = txtIme.Text;
            _prefs.Prezime = txtPrezime.Text;
            _prefs.Oib = txtOIB.Text;

            //GetWorker
            // Server values overwrite the "ime" and "prezime" keys that LoadInitialData fills the
            // fields from, so the next load shows the server's spelling rather than what was
            // typed.
            var worker = await _workerService.GetWorkerAsync(txtOIB.Text);
            _prefs.SetString("ime", worker.Name);
            _prefs.SetString("prezime", worker.Surename);
            _prefs.SetString("adresa", worker.Address);
            _prefs.SetString("company_id", worker.Company_id);
            _prefs.SetString("companyname", worker.CompanyName);

        }
        catch (Exception ex)
        {
            await DisplayAlert(Lang.Podesavanje, Lang.PostavkeNisuSpremljene+Environment.NewLine+ex.Message, Lang.Uredu);
            return;
        }
        
        // Reached only when the whole try block completed.
        lblToken.Text = Lang.FirebaseUspjeh;
        await DisplayAlert(Lang.Podesavanje, Lang.PostavkeSpremljene, Lang.Uredu);
    }

    private void LanguagePicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Any item that is not one of the three strings matches no case, yet the shell below is
        // still rebuilt.
        var selectedItem = languagePicker.SelectedItem as string;

        switch (selectedItem)
        {
            case "Hrvatski":
                LocalizationResourceManager.Instance.SetCulture(new System.Globalization.CultureInfo("hr"));
                _prefs.SetString("language", "hr");
                break;
            case "English":
                LocalizationResourceManager.Instance.SetCulture(new System.Globalization.CultureInfo("en"));
                _prefs.SetString("language", "en");
                break;
            case "Deutsch":
                LocalizationResourceManager.Instance.SetCulture(new System.Globalization.CultureInfo("de"));
                _prefs.SetString("language", "de");
                break;
        }
        // A fresh AppShell replaces the whole page tree, this page included, so its content is
        // rebuilt after the culture change.
        Application.Current.MainPage = new AppShell();
    }

    private void SelectTheme_SelectedIndexChanged(object sender, EventArgs e)
    {
        int index = ((Picker)sender).SelectedIndex;
        if (index == -1)
        {
            return; // Nije odabrana nijedna opcija
        }
        // Index 0 selects the dark theme and dark logo; every other non-negative index falls
        // through to light.
        if (index == 0)
        {
            Application.Current.UserAppTheme = AppTheme.Dark;
            logo.Source = ImageSource.FromFile("temporeslogodark.png");
            _prefs.SetString("Tema", "Tamna");

        }
        else
        {
            Application.Current.UserAppTheme = AppTheme.Light;
            logo.Source = ImageSource.FromFile("temporeslogo.png");
            _prefs.SetString("Tema", "Svijetla");
        }
    }
}
