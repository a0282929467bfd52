/*
 * Shows one worker's hours through a view model that holds the data and the filtering; the page
 * only passes it dates and choices. The worker comes from the caller or, by default, from
 * preferences. The hours reload on every appearance, and the back button asks whether to quit.
 */
using Tempores.Resources.Strings;
using Tempores.Services;
using Application = Microsoft.Maui.Controls.Application;

namespace Tempores;

/// <summary>
/// The worker's days from the hours endpoint with their total, filtered by period, by paid or
/// unpaid, or all of them.
/// </summary>
public partial class DataPage : ContentPage
{
    private readonly WorkerHoursViewModel _viewModel = new WorkerHoursViewModel();
    private readonly string _oib;

    public DataPage(string oib = null)
    {
        InitializeComponent();
        _oib = oib ?? new PreferencesService().Oib;
        BindingContext = _viewModel;
        // The default period runs from the 1st of the current month to today, so on the 17th it
        // covers the 1st to the 17th.
        dpOdDatuma.Date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        dpDoDatuma.Date = DateTime.Today;
    }

    /// <summary>
    /// Nothing awaits an async void override, so load errors must be caught here; they show as an
    /// alert with the exception's message.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await _viewModel.LoadWorkerHours(_oib);
        }
        catch (Exception ex)
        {
            await DisplayAlert(Lang.Greska, ex.Message, Lang.Uredu);
        }
    }

    private void btnPeriod_Clicked(object sender, EventArgs e)
    {
        _viewModel.FilterByPeriod(dpOdDatuma.Date.Value, dpDoDatuma.Date.Value);
    }

    private void btnPlaceno_Clicked(object sender, EventArgs e)
    {
        _viewModel.FilterPaid(true);
    }

    private void btnNeplaceno_Clicked(object sender, EventArgs e)
    {
        _viewModel.FilterPaid(false);
    }

    private void btnSve_Clicked(object sender, EventArgs e)
    {
        _viewModel.ShowAll();
    }

    protected override bool OnBackButtonPressed()
    {
        // The dialog is awaited in a dispatched action because this override must return at once;
        // returning true stops the default back handling.
        Dispatcher.Dispatch(async () =>
        {
            if (await DisplayAlert(Lang.IZLAZ, Lang.IZLAZpitanje, Lang.DA, Lang.NE))
            {
                Application.Current.Quit();
            }
            else
            {
                // Declining swaps in a new MainPage instead of going back a step.
                Application.Current.MainPage = new MainPage();
            }
        });
        return true;
    }
}
