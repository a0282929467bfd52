/*
 * Shows the stored worker's identity and runs a face-photo login against a remote recognition
 * service. When the worker is shown, it reads the stored values, fetches missing ones from the
 * worker service and enables the login and hours buttons only if a name or company id is present.
 * Login takes a camera photo, processes it, uploads it, requests recognition and moves a progress
 * bar through fixed checkpoints via one reporter. A first match with confidence above 75 stores
 * the image and switches to the worker page. Every other outcome shows a failure message, and the
 * finally block re-enables the buttons and clears the per-attempt token source.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System;
using System.Windows.Input;
using Tempores.Android.Services;
using Tempores.Resources.Strings;
using Tempores.Services;
using Application = Microsoft.Maui.Controls.Application;

namespace Tempores;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The commands are get-only and are assigned in the constructor before BindingContext is set,
    /// so the XAML bindings find them already built.
    /// </summary>
    public ICommand SettingsCommand { get; }
    public ICommand LoginCommand { get; }
    public ICommand HoursCommand { get; }

   

    readonly PreferencesService _prefs = new();
    readonly WorkerService _workerService = new();
    readonly ImageProcessingService _imageService = new();
    readonly  FaceRecognitionService _faceService = new();
    /// <summary>
    /// Built in the constructor because it needs _prefs; field initializers run before the
    /// constructor body, so _prefs already exists there.
    /// </summary>
    private readonly PartnersService _partnersService;
    /// <summary>
    /// Holds a token source only while a login attempt runs; it is null at all other times.
    /// </summary>
    private CancellationTokenSource? _cts;
    

    public MainPage()
    {
         _partnersService = new PartnersService(_prefs);
        InitializeComponent();
        SettingsCommand = new Command(btnSettings_Clicked);
        LoginCommand = new Command(btnLogin_Clicked);
        HoursCommand = new Command(btnHours_Clicked);
        // Binding to the page itself makes the three command properties the binding targets.
        BindingContext = this;
        activityIndicator.IsRunning = false;
        activityIndicator.IsVisible = false;
    }

    /// <summary>
    /// The override cannot await, so it returns true at once to consume the back press; the app
    /// quits later, and only if the user confirms the dialog.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (await DisplayAlert(Lang.IZLAZ, Lang.IZLAZpitanje, Lang.DA, Lang.NE))
                Application.Current.Quit();
        });
        return true;
    }

    /// <summary>
    /// Because this is async void, anything thrown here would be unobserved; the outer catch
    /// absorbs it instead.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            string oib = _prefs.GetString("oib", "");
            string ime = _prefs.GetString("ime", "");
            string prezime = _prefs.GetString("prezime", "");
            string companyname = _prefs.GetString("companyname", "");
            string compid = _prefs.GetString("company_id", "");

            // Fetch worker data if missing
            if (string.IsNullOrEmpty(oib) || string.IsNullOrEmpty(ime) || string.IsNullOrEmpty(compid))
            {
                try
                {
                    // The lookup uses whatever OIB is stored, even an empty one. If it fails, the
                    // error is swallowed and the stored values stay as they were.
                    WorkerService.WorkerData worker = await _workerService.GetWorkerAsync(oib);
                    _prefs.SetString("ime", worker.Name);
                    _prefs.SetString("prezime", worker.Surename);
                    _prefs.SetString("adresa", worker.Address);
                    _prefs.SetString("company_id", worker.Company_id);
                    _prefs.SetString("companyname", worker.CompanyName);
                }
                catch (System.Exception ex)
                {
                }
            }

            // Reload data after fetch or if already exists
            oib = _prefs.GetString("oib", "");
            // The values are read again because the fetch above may have just written them.
            ime = _prefs.GetString("ime", "");
            prezime = _prefs.GetString("prezime", "");
            companyname = _prefs.GetString("companyname", "");
            compid = _prefs.GetString("company_id", "");

            // Either field is enough to enable the buttons. For example, ime "Ana" with an empty
            // compid still passes.
            if (!string.IsNullOrEmpty(ime)||!string.IsNullOrEmpty(compid))
            {
                lblName.Text = $"{Lang.Radnik}: {ime} {prezime}\n{Lang.Oib}: {oib}\n{companyname}";
                btnLogin.IsEnabled = true;
                btnHours.IsEnabled = true;
            }
            else
            {
                // show inline error
                lblName.Text = Lang.PodaciNisuDostupni+":";
                // Without data both actions stay off, and the snackbar offers a route to the
                // settings page.
                btnLogin.IsEnabled = false;
                btnHours.IsEnabled = false;

                // Optional: also show a non-blocking snackbar
               
                var options = new SnackbarOptions
                {
                    BackgroundColor = Colors.DarkRed,
                    TextColor = Colors.White,
                    ActionButtonTextColor = Colors.White,
                };

                // The snackbar lasts 30 seconds; its action replaces the root page with
                // SettingsPage.
                var snackbar = Snackbar.Make(
                   Lang.UnosPodatakaPoruka,
                   new Action(async () => Application.Current.MainPage = new SettingsPage()),
                   Lang.Uredu,
                   TimeSpan.FromSeconds(30),
                   options
               );

               // The task is discarded so the rest of OnAppearing continues without waiting for
               // the snackbar.
               _ = snackbar.Show();
            }
            // This runs in both branches, even when compid is empty.
            await _partnersService.GetPartnersAsync(compid);
        }
        catch (System.Exception ex)
        {
        }
    }



    /// <summary>
    /// This is async void so it can serve as a Command delegate; the outer try/finally makes sure
    /// every exit re-enables the buttons.
    /// </summary>
    private async void btnLogin_Clicked()
    {
            try
            {
                // The buttons are disabled before the checks and the capture, so a second tap
                // can't start another login while this one runs.
                btnLogin.IsEnabled = false;
                btnHours.IsEnabled = false;

                // An early return here still passes through the finally block, so the buttons come
                // back on.
                if (!await Utilities.IsInternetAsync())
                {
                    await DisplayAlert(Lang.Upozorenje, Lang.ProblemSInternetom, Lang.Uredu);
                    return;
                }

                if (!MediaPicker.Default.IsCaptureSupported)
                {
                    await DisplayAlert(Lang.Greska, Lang.CameraNotSupported, Lang.Uredu);
                    return;
                }

                lblMessage.Text = Lang.Autentifikacijautoku;
                lblMessage.IsVisible = true;

                FileResult? photo = await MediaPicker.Default.CapturePhotoAsync();
                // A null photo means the capture was cancelled; returning still runs the finally
                // block.
                if (photo == null) return;

                // Start processing
                lblMessage.Text = Lang.ObradaSlike;

                using var originalStream = await photo.OpenReadAsync();
                using var ms = new MemoryStream();
                // The camera stream is copied into memory so the image service receives the whole
                // image as one byte array.
                await originalStream.CopyToAsync(ms);
                ms.Seek(0, SeekOrigin.Begin);

                // These processed bytes are both uploaded and, on success, stored as the worker
                // image.
                byte[] processedBytes = _imageService.ProcessImage(ms.ToArray());

                // Show UI elements
                activityIndicator.IsRunning = true;
                activityIndicator.IsVisible = true;
                progressbar.IsVisible = true;
                lblPercentage.IsVisible = true;
                lblMessage.IsVisible = true;

                // Reset progress
                progressbar.Progress = 0;
                lblPercentage.Text = "0%";

                // Create a progress reporter that updates the UI
                IProgress<UploadProgress> progressReporter = new Progress<UploadProgress>(p =>
                {
                    // Each update is posted to the main thread, so controls are touched only from
                    // the UI thread wherever the service reports from.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Update progress bar (0.0 to 1.0)
                        double progressValue = p.Percentage / 100.0;
                        // The percentage is clamped into the 0..1 range. For example, 70 becomes
                        // 0.7, and 120 becomes 1.
                        progressbar.Progress = Math.Max(0, Math.Min(1, progressValue));

                        // Update percentage text
                        lblPercentage.Text = $"{(int)p.Percentage}%";

                        // Update message if provided
                        if (!string.IsNullOrEmpty(p.Message))
                        {
                            lblMessage.Text = p.Message;
                        }
                    });
                });

                

                // Create cancellation token
                _cts = new CancellationTokenSource();

                string oib = _prefs.GetString("oib", "");
                bool UserAuthenicate = false;

                // Any failure in upload, recognition or parsing sets the result to false here and
                // reports the error. HandleAuthFailure then runs with the generic failure text.
                try
                {
                    //  Start with 0% (already set above)

                    // Upload (0-70%)
                    progressReporter.Report(new UploadProgress { Percentage = 5, Message = Lang.SlanjeSlike });

                    // Fixed checkpoints (5, 70, 85, 95, 100) mark the phases; the service may
                    // report finer progress between them.
                    await _faceService.UploadImageAsync(processedBytes, oib, progressReporter, _cts.Token);



                    // Recognition (70-85%)
                    progressReporter.Report(new UploadProgress { Percentage = 70, Message = Lang.Autentifikacijautoku });

                    string rekognitionResponse = await _faceService.RecognizeFaceAsync(oib, progressReporter, _cts.Token);



                    // Analyze results (85-100%)
                    progressReporter.Report(new UploadProgress { Percentage = 85, Message = Lang.ProvjeravamOdgovor });

                    // Parse rekognition response directly
                    dynamic rekognitionResult = JsonConvert.DeserializeObject(rekognitionResponse);
                    // The response is expected to have the shape
                    // photos[0].tags[0].uids[0].confidence. A missing key reads as null and takes
                    // the matching "not found" branch, while a response that is not a JSON object
                    // throws into the catch.
                    dynamic photos = rekognitionResult!["photos"];
                    if (photos == null || photos.Count == 0)
                    {
                        UserAuthenicate = false;
                        progressReporter.Report(new UploadProgress { Percentage = 95, Message = Lang.NemaPrepoznatihLica });
                    }
                    else
                    {
                        dynamic tags = photos[0]["tags"];
                        if (tags == null || tags.Count == 0)
                        {
                            UserAuthenicate = false;
                            progressReporter.Report(new UploadProgress { Percentage = 95, Message = Lang.NemaTagova });
                        }
                        else
                        {
                            dynamic uids = tags[0]["uids"];
                            if (uids == null || uids.Count == 0)
                            {
                                UserAuthenicate = false;
                                progressReporter.Report(new UploadProgress { Percentage = 95, Message = Lang.NemaKorisnika });
                            }
                            else
                            {
                                // Success requires strictly more than 75. For example, confidence
                                // 80 passes and 75 fails.
                                UserAuthenicate = (int)uids[0]["confidence"] > 75;

                                progressReporter.Report(new UploadProgress
                                    {
                                        Percentage = 95,
                                        Message=UserAuthenicate ? Lang.Uspjenaautentifikacija : Lang.NeuspjehAutentifikacije
                                    
                                    });
                            }
                        }
                    }

                   
                }
                catch (System.Exception ex)
                {
                    UserAuthenicate = false;
                    progressReporter.Report(new UploadProgress
                    {
                        Percentage = 0,
                        Message = $"{Lang.Greska}: {ex.Message}"
                    });
                }

                if (UserAuthenicate)
                {
                    // Save the successful image
                    _prefs.SetWorkerImage(processedBytes);

                    progressReporter.Report(new UploadProgress
                    {
                            Percentage = 100,
                            Message = Lang.Uspjenaautentifikacija
                    });

                    // Small delay so user can see the 100%
                    await Task.Delay(10);

                     // Awaiting the handler lets its UI updates and the page-switch timer be set
                     // up before finally runs.
                     await HandleAuthSuccess();
                }
                else
                {
                    await HandleAuthFailure(Lang.NeuspjehAutentifikacije);
                }
            }
            catch (System.Exception ex)
            {
                // This catches failures outside the inner try, such as the camera, the stream copy
                // or image processing.
                await HandleAuthFailure( Lang.Greska + " :" + ex.Message);
            }
            finally
            {
                // The token source lives only for one login attempt and is cleared whether the
                // attempt succeeded, failed, threw or stopped early; the buttons work again.
                _cts?.Dispose();
                _cts = null;
                btnLogin.IsEnabled = true;
                btnHours.IsEnabled = true;
            }
    }

    #region Handle Success/Failure
    /// <summary>
    /// The handler returns the main-thread task so the caller can await the UI changes instead of
    /// firing and forgetting them.
    /// </summary>
    private Task HandleAuthSuccess()  // Note: Task instead of async void for InvokeOnMainThreadAsync
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            progressbar.Progress = 1;
            lblPercentage.Text = "100%";
            lblMessage.Text = Lang.Uspjenaautentifikacija;

            activityIndicator.IsRunning = false;
            btnLogin.IsEnabled = true;
            btnHours.IsEnabled = true;
            // Returning false makes the timer fire once; the 800 ms pause leaves the success state
            // visible before the root page becomes WorkerPage.
            Dispatcher.StartTimer(TimeSpan.FromMilliseconds(800), () =>
            {
                Application.Current.MainPage = new WorkerPage();
                return false;
            });
        });
    }

    private Task HandleAuthFailure(string message)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            // The bar is filled even on failure, and the message carries the reason.
            progressbar.Progress = 1;
            lblPercentage.Text = "100%";
            lblMessage.Text = message;

            activityIndicator.IsRunning = false;
            btnLogin.IsEnabled = true;
            btnHours.IsEnabled = true;

            // This one-shot timer hides the progress bar, the percentage and the message 3 seconds
            // after a failure.
            Dispatcher.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                progressbar.IsVisible = false;
                lblPercentage.IsVisible = false;
                lblMessage.IsVisible = false;
                return false;
            });
        });
    }

    #endregion

    private void btnSettings_Clicked()
    {
        // Setting MainPage replaces the app's root page, so this page is dropped rather than kept
        // underneath.
        Application.Current.MainPage = new SettingsPage();
    }

    private void btnHours_Clicked()
    {
        // Like the settings button, this swaps the root page, here to DataPage.
        Application.Current.MainPage = new DataPage();      
    }
}
