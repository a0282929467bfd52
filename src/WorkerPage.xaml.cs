/*
 * Lets a worker register the start, end and pauses of work against a chosen project and partner
 * through ApiService, and keeps today's entries as JSON in preferences. Every successful server
 * reply goes through AddWorkEntry, which puts the entry at the front of the bound list, saves the
 * whole list and refreshes the total-hours label. OnAppearing reloads projects and saved entries,
 * and the saved WorkDayStart decides which saved entries still belong to today. Ending the work
 * day sets a "work_day_completed" flag, and the next successful start reads it to clear the old
 * entries and begin a new day.
 */
using Android.Widget;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.ObjectModel;
using Microsoft.Maui.Dispatching;
using CommunityToolkit.Maui.Views;
using Tempores.Android;
using Tempores.Services;
using Tempores.Resources.Strings;
using static Tempores.Services.ApiService;


namespace Tempores;

public partial class WorkerPage : ContentPage
{
    private readonly MyWidgetProvider _widgetUpdater;
    private readonly ApiService _apiService;
    private readonly PreferencesService _preferencesService;
    private readonly PartnersService _partnersService;
    /// <summary>
    /// Newest entry first. The constructor binds this same instance to the CollectionView, so
    /// loading and resetting clear and refill it in place; assigning a new collection to the field
    /// would leave the view showing the old one.
    /// </summary>
    private ObservableCollection<WorkEntry> _workEntries = new ObservableCollection<WorkEntry>();
    /// <summary>
    /// The picker's ItemsSource is this list, so a picker index is also an index here.
    /// OnProjectSelected and GetSelectedProject depend on that.
    /// </summary>
    private List<Project> _projects = new List<Project>();
    private bool isTimer = false;
    IDispatcherTimer registerendtimer;
    IDispatcherTimer registerstarttimer;
    private List<Partner> _partners = new List<Partner>();
    /// <summary>
    /// Partners are matched by name, not id. btnStart_Click looks this name up in _partners to
    /// decide whether a partner is chosen.
    /// </summary>
    private string _selectedPartnerName = string.Empty;
    /// <summary>
    /// One Location object is reused for every request. Each successful fix overwrites its fields.
    /// When the platform returns no location, the object is returned with whatever it held before.
    /// </summary>
    private Location loc = new Location();
    /// <summary>
    /// The two load calls below are not awaited. Projects and partners arrive after the constructor
    /// has returned, and the entries list is bound before they finish.
    /// </summary>
    public WorkerPage()
    {
        InitializeComponent();

        _widgetUpdater = new MyWidgetProvider();
        _apiService = new ApiService();
        _preferencesService = new PreferencesService();
        _partnersService = new PartnersService(_preferencesService, null);
        _selectedPartnerName = _preferencesService.GetString("partner", "");

        Application.Current.UserAppTheme = AppTheme.Light;
        activityIndicator.IsRunning = false;
        activityIndicator.IsVisible = false;

        SetUserInfo();

        var imageBytes = _preferencesService.GetWorkerImage();
        if (imageBytes != null && imageBytes.Length > 0)
        {
            workerimage.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
        }
        // OnAppearing calls this again, so on the first show the projects are requested twice.
        LoadProjectsAsync();
        LoadPartnerAsync();
        // Bind the CollectionView to the work entries
        EntriesCollectionView.ItemsSource = _workEntries;
    }

    /// <summary>
    /// Time and TimeText both get the same server string. For start and end it is a clock time,
    /// which CalculateTotalTime parses as a TimeSpan. For a pause it is a number of hours, which
    /// the totals parse as a double. The project comes from GetSelectedProject, so it can be a
    /// fallback project rather than the one shown in the picker.
    /// </summary>
    private void AddWorkEntry(string type, string time)
    {
        var project = GetSelectedProject();
        var entry = new WorkEntry
        {
            Type = type,
            Time = time,
            ProjectId = project?.id.ToString() ?? "",
            ProjectName = project?.project_name.ToString() ?? ""
        };

        // Set display text based on entry type
        entry.DisplayText = type switch
        {
            "start" => Tempores.Resources.Strings.Lang.PocetakRadnogVremena,
            "pause" => Tempores.Resources.Strings.Lang.Pauza,
            "end" => Tempores.Resources.Strings.Lang.KrajRadnogVremena,
            _ => type // Fallback if type doesn't match any case
        };

        // Set time text to our exact stored time
        entry.TimeText = time;

        // Set color based on entry type
        entry.TypeColor = type switch
        {
            "start" => "#4CAF50",  // Green
            "pause" => "#FFC103",  // Yellow
            "end" => "#F44335",    // Red
            _ => "#999999"         // Grey fallback
        };
        // Unknown types get the dot image, just as they get the grey colour and their raw type as
        // display text.
        entry.TypeImage = type switch
        {
            "start" => "play.png",
            "pause" => "pause_small.png",
            "end" => "stop.png",
            _ => "dot.png"
        };

        // Inserting at index 0 keeps the list newest first. The Reverse step in both total
        // calculations relies on this order. Saving comes before the total is refreshed, so the
        // stored JSON always matches the list the total is computed from.
        _workEntries.Insert(0, entry);
        SaveEntriesToPreferences();
        UpdateTotals();
    }


    /// <summary>
    /// Both loads are fire-and-forget. The entry list and the total can update after the page is
    /// already visible. SessionManager.Resume here pairs with SessionManager.Pause in
    /// OnDisappearing.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        LoadProjectsAsync();
        LoadEntriesFromPreferences();
        SessionManager.Resume();
    }

    /// <summary>
    /// Totals are computed from the "HH:mm"-style TimeText of start and end entries, paired in time
    /// order, entries of the same minute in the order they were made; each start opens a span that the next end
    /// closes. A second start before an end replaces the first one, so the earlier open span is
    /// dropped. An end without a preceding start adds nothing.
    /// </summary>
    private TimeSpan CalculateTotalTime()
    {
        // Example: start 08:00, end 16:30 and a pause "0.5" give 8:30 minus 0:30, which is 8:00.
        TimeSpan total = TimeSpan.Zero;
        TimeSpan? startTime = null;

        // Order entries by time
        var sortedEntries = _workEntries
            .Where(e => e.Type != "pause") // Exclude pauses from initial calculation
            .Reverse() // The list is newest first; the stable sort keeps this order within a minute
            .OrderBy(e => TimeSpan.Parse(e.TimeText))
            .ToList();

        // Calculate total time from start to end
        foreach (var entry in sortedEntries)
        {
            if (entry.Type == "start")
            {
                // A start parses TimeText with TimeSpan.Parse without a try, so an unparsable time
                // throws out of this method to its caller.
                startTime = TimeSpan.Parse(entry.TimeText);
            }
            else if (entry.Type == "end" && startTime.HasValue)
            {
                var endTime = TimeSpan.Parse(entry.TimeText);
                // The duration is end minus the last open start, in clock time only. No date is
                // stored, so a span is at most one day.
                var duration = endTime - startTime.Value;

                // Handle negative durations
                if (duration < TimeSpan.Zero)
                    duration += TimeSpan.FromHours(24);

                // Example across midnight: start 22:00 and end 02:00 give -20:00, the 24 hours
                // above turn it into 4:00, and that is added here.
                total += duration;
                startTime = null;
            }
        }

        // Subtract pause times
        foreach (var pause in _workEntries.Where(x => x.Type == "pause"))
        {
            // Pause text is parsed with the invariant culture, so it must use a dot.
            // DisplayPopupAsync replaces commas for this reason. A pause that does not parse is
            // skipped and subtracts nothing.
            if (double.TryParse(pause.TimeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pauseHours))
            {
                total -= TimeSpan.FromHours(pauseHours);
            }
        }

        // Pauses larger than the worked time would give a negative span, so the result is clamped
        // to zero.
        return total < TimeSpan.Zero ? TimeSpan.Zero : total;
    }
    /// <summary>
    /// Splits worked time by the ProjectId of each span's start entry, then spreads the total pause
    /// over the projects in proportion to their worked time. Any exception outside the per-entry
    /// handling makes it return an empty dictionary, which OnTotalHoursTapped reports as no
    /// projects.
    /// </summary>
    private Dictionary<string, TimeSpan> CalculateTimePerProject()
    {
        var projectTimes = new Dictionary<string, TimeSpan>();
        TimeSpan totalPauseTime = TimeSpan.Zero;

        try
        {
            // Calculate total pause time first
            foreach (var pause in _workEntries.Where(x => x.Type == "pause"))
            {
                if (double.TryParse(pause.TimeText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pauseHours))
                {
                    totalPauseTime += TimeSpan.FromHours(pauseHours);
                }
            }


            // Sort entries by time
            var sortedEntries = _workEntries
                .Where(e => e.Type != "pause")
                .Reverse()
                .OrderBy(e => TimeSpan.Parse(e.TimeText))
                .ToList();

            // These carry the open span between loop iterations in the same way as
            // CalculateTotalTime. The project is taken from the start entry, not the end entry.
            TimeSpan? startTime = null;
            string currentProject = null;
            var workedTimes = new Dictionary<string, TimeSpan>();

            foreach (var entry in sortedEntries)
            {
                // A parse error on one entry is swallowed, and the loop goes on with the next
                // entry. The open start is left as it was.
                try
                {
                    if (entry.Type == "start")
                    {
                        startTime = TimeSpan.Parse(entry.TimeText);
                        currentProject = entry.ProjectId;
                    }
                    else if (entry.Type == "end" && startTime.HasValue)
                    {
                        var endTime = TimeSpan.Parse(entry.TimeText);
                        var duration = endTime - startTime.Value;

                        if (duration < TimeSpan.Zero)
                            duration += TimeSpan.FromHours(24);

                        // A span whose start had no project id is dropped. It still counts toward
                        // CalculateTotalTime, so the per-project times can add up to less than the
                        // total.
                        if (string.IsNullOrEmpty(currentProject))
                        {
                            startTime = null;
                            continue;
                        }

                        if (!workedTimes.ContainsKey(currentProject))
                            workedTimes[currentProject] = TimeSpan.Zero;

                        workedTimes[currentProject] += duration;
                        startTime = null;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Subtract pause time
            if (totalPauseTime > TimeSpan.Zero && workedTimes.Count > 0)
            {
                TimeSpan totalProjectTime = TimeSpan.Zero;
                foreach (var time in workedTimes.Values)
                {
                    totalProjectTime += time;
                }

                foreach (var projectTime in workedTimes)
                {
                    // Example: A worked 6h and B worked 2h with a 1h pause. A's share is 0.75, so
                    // it keeps 5:15, and B keeps 1:45. If every span is zero long, this divides 0
                    // by 0 and gives NaN. TimeSpan.FromHours then throws, and the outer catch
                    // returns an empty dictionary.
                    double proportion = projectTime.Value.TotalHours / totalProjectTime.TotalHours;
                    TimeSpan pauseDeduction = TimeSpan.FromHours(totalPauseTime.TotalHours * proportion);
                    projectTimes[projectTime.Key] = projectTime.Value - pauseDeduction;
                }
            }
            else
            {
                // With no pause there is nothing to spread, so the worked times are copied
                // unchanged.
                foreach (var kvp in workedTimes)
                {
                    projectTimes[kvp.Key] = kvp.Value;
                }
            }
        }
        catch (Exception)
        {
            return new Dictionary<string, TimeSpan>();
        }

        return projectTimes;
    }


    private void UpdateTotals()
    {
        // Callers can run on async continuations, so the label is set on the main thread. The
        // total is also computed there.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            TimeSpan totalTime = CalculateTotalTime();
            // The "hh" specifier shows only the hours part, 0 to 23, of the TimeSpan. A total of
            // 25 hours is shown as 01:00.
            lblTotalHours.Text = $"{totalTime:hh\\:mm}";
        });
    }

    /// <summary>
    /// Builds one alert text: the overall total, then one line per project. Any exception from the
    /// calculations, such as an unparsable time, ends in a generic error alert instead.
    /// </summary>
    private async void OnTotalHoursTapped(object sender, TappedEventArgs e)
    {
        try
        {
            Dictionary<string, TimeSpan> projectTimes = CalculateTimePerProject();
            TimeSpan totalTime = CalculateTotalTime();

            string message = Tempores.Resources.Strings.Lang.Total + $": {totalTime:hh\\:mm}\n\n";

            if (projectTimes.Count == 0)
            {
                message += Tempores.Resources.Strings.Lang.NemaProjekata;
            }
            else
            {
                foreach (var entry in projectTimes)
                {
                    // Keys are project ids as strings. A project that is no longer in _projects is
                    // shown as "Projekt" followed by its id.
                    string projectName = _projects.FirstOrDefault(p => p.id.ToString() == entry.Key)?.project_name ?? $"Projekt {entry.Key}";
                    message += $"{projectName}: {entry.Value:hh\\:mm}\n";
                }
            }

            await DisplayAlert(Tempores.Resources.Strings.Lang.RadniSati, message, Tempores.Resources.Strings.Lang.Uredu);
        }
        catch (Exception ex)
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Greska, Tempores.Resources.Strings.Lang.GreškaPrikaza, Tempores.Resources.Strings.Lang.Uredu);
        }
    }

    /// <summary>
    /// This is not awaited by OnAppearing, so the list can still be filling when the page first
    /// shows. Saved pauses, whose Time is their hours, are all kept and sorted by the Time of the
    /// entry saved before them; other saved entries are kept only when their Time compares at or
    /// after WorkDayStart as a plain ordinal string. If
    /// there is no saved JSON or no WorkDayStart, the current list is left unchanged rather than
    /// cleared.
    /// </summary>
    private async Task LoadEntriesFromPreferences()
    {
        try
        {
            // Get entries and work day start
            string entriesJson = _preferencesService.GetString("today_entries", "");
            string workDayStart = _preferencesService.WorkDayStart;

            if (!string.IsNullOrEmpty(entriesJson) && !string.IsNullOrEmpty(workDayStart))
            {
                // The JSON holds every WorkEntry field, including the display text and colour.
                // These are restored exactly as they were saved and are not rebuilt.
                var savedEntries = JsonConvert.DeserializeObject<List<WorkEntry>>(entriesJson);

                if (savedEntries != null)
                {
                    // Keep only entries from the current work day
                    var currentWorkDayEntries = savedEntries
                        .Where(e => e.Type == "pause" || string.Compare(e.Time, workDayStart) >= 0)
                        .OrderByDescending(e => e.Type != "pause" ? e.Time : savedEntries.SkipWhile(s => s != e).FirstOrDefault(s => s.Type != "pause")?.Time)
                        .ToList();

                    // Cleared and refilled in place so the CollectionView binding stays on the
                    // same collection.
                    _workEntries.Clear();
                    foreach (var entry in currentWorkDayEntries)
                    {
                        _workEntries.Add(entry);
                    }
                }
            }

            UpdateTotals();
        }
        catch (Exception ex)
        {
        }
    }
    private void SaveEntriesToPreferences()
    {
        try
        {
            // The whole list is written under "today_entries". LoadEntriesFromPreferences,
            // ResetWorkDay and RegisterStartWorkAsync read or clear the same key. Serialization
            // errors are swallowed, and the previous JSON stays stored.
            string entriesJson = JsonConvert.SerializeObject(_workEntries);
            _preferencesService.SetString("today_entries", entriesJson);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Clearing WorkDayStart as well means the next successful start is treated as the first start
    /// of a day and sets a new WorkDayStart.
    /// </summary>
    private void ResetWorkDay()
    {
        _preferencesService.WorkDayStart = "";

        // Clear preferences
        _preferencesService.TodayStart = "";
        _preferencesService.TodayEnd = "";
        _preferencesService.TodayPause = "";
        _preferencesService.TodayStartDate = "";
        _preferencesService.SetString("today_entries", "");
        // Clear UI entries
        _workEntries.Clear();
    }

    /// <summary>
    /// A status of 1 means success, as in the other API replies here. On any other reply or an
    /// exception, the previous project list and picker stay unchanged.
    /// </summary>
    private async Task LoadProjectsAsync()
    {
        try
        {
            var response = await _apiService.GetProjectsAsync();
            if (response?.status == 1 && response.projects != null)
            {
                // Higher active values come first, then higher ids. The picker shows this order,
                // and its indexes are resolved against this list.
                _projects = response.projects
                    .OrderByDescending(p => p.active)
                    .ThenByDescending(p => p.id)
                    .ToList();
                // The picker is updated on the main thread because this can continue off it. The
                // last project is matched by comparing its id as a string with the stored value.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    projectPicker.ItemsSource = _projects;
                    projectPicker.ItemDisplayBinding = new Binding("project_name");
                    // Restore last selected project
                    string lastProjectId = _preferencesService.LastSelectedProject;
                    if (!string.IsNullOrEmpty(lastProjectId))
                    {
                        var lastProject = _projects.FirstOrDefault(p => p.id.ToString() == lastProjectId);
                        if (lastProject != null)
                        {
                            projectPicker.SelectedItem = lastProject;
                            UpdateSelectedProjectDisplay(lastProject);
                        }
                    }
                });
            }
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// The bounds check guards against index -1, meaning no selection, and against an index outside
    /// a list that has since been replaced. The stored id is what LoadProjectsAsync and
    /// GetSelectedProject use to restore the selection.
    /// </summary>
    private void OnProjectSelected(object sender, EventArgs e)
    {
        if (projectPicker.SelectedIndex >= 0 && projectPicker.SelectedIndex < _projects.Count)
        {
            var selectedProject = _projects[projectPicker.SelectedIndex];
            UpdateSelectedProjectDisplay(selectedProject);

            // Save the selection
            _preferencesService.LastSelectedProject = selectedProject.id.ToString();
            _preferencesService.SelectedProjectName = selectedProject.project_name;
        }
    }

    private void UpdateSelectedProjectDisplay(Project project)
    {
    }

    /// <summary>
    /// Partners stored in preferences are used first, and only then is the selection restored by
    /// name. When none are stored, they are fetched by company id and shown, but no selection is
    /// restored.
    /// </summary>
    private async Task LoadPartnerAsync()
    {
        try
        {
            _partners = _preferencesService.GetPartners();
            if (_partners.Any())
            {
                partnerPicker.ItemsSource = _partners;
                _selectedPartnerName = _preferencesService.GetString("partner", "");

                var preferencesPartner = _partners.FirstOrDefault(p => p.Name == _selectedPartnerName);
                if (preferencesPartner != null)
                {
                    partnerPicker.SelectedItem = preferencesPartner;
                }
            }
            else
            {

                _partners = await _partnersService.GetPartnersAsync(_preferencesService.Company_Id);
                partnerPicker.ItemsSource = _partners;
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Keeps the name for btnStart_Click's check and saves both the id and the name, so the
    /// selection survives restarts.
    /// </summary>
    private void partnerPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (partnerPicker.SelectedItem is Partner selectedPartner)
        {
            _selectedPartnerName = selectedPartner.Name;
            _preferencesService.SetString("partner_id", selectedPartner.Id);
            _preferencesService.SetString("partner", selectedPartner.Name);        
        }

    }

    private void SetUserInfo()
    {
        lblName.Text = _preferencesService.Ime + " " + _preferencesService.Prezime;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        SessionManager.Pause();
    }

    /// <summary>
    /// Shows the activity indicator while it waits up to 10 seconds for a medium-accuracy fix. The
    /// address is the first placemark's FeatureName, or "/" when there is none. After an alert it
    /// returns null, and both register methods treat null as a reason to stop without calling the
    /// server.
    /// </summary>
    private async Task<Location> GetLocationAsync()
    {
        try
        {
            activityIndicator.IsRunning = true;
            activityIndicator.IsVisible = true;

            var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
            var location = await Geolocation.GetLocationAsync(request);

            if (location != null)
            {
                loc.latitude = location.Latitude.ToString();
                loc.longitude = location.Longitude.ToString();
                // Reverse geocoding runs after the coordinates are stored. If it throws, the
                // general catch shows the error and returns null, even though a fix was obtained.
                var placemarks = await Geocoding.GetPlacemarksAsync(location.Latitude, location.Longitude);
                var firstPlacemark = placemarks?.FirstOrDefault();
                loc.address = firstPlacemark?.FeatureName ?? "/";


            }
            return loc;
        }
        catch (Exception ex) when (ex is FeatureNotSupportedException || ex is FeatureNotEnabledException || ex is PermissionException)
        {
            // Obavesti korisnika da je GPS onemogućen
            await DisplayAlert(Tempores.Resources.Strings.Lang.Greska, ex.Message, Tempores.Resources.Strings.Lang.Uredu);
            return null;
        }
        catch (Exception ex)
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Greska, ex.ToString(), Tempores.Resources.Strings.Lang.Uredu);
            return null;
        }
        finally
        {
            // Uvek sakrij indikator aktivnosti
            activityIndicator.IsRunning = false;
            activityIndicator.IsVisible = false;
        }
    }

    /// <summary>
    /// The checks run in order: internet, then project, then partner, then a confirmation. Each one
    /// stops with an alert before any location or server call is made.
    /// </summary>
    private async void btnStart_Click(object sender, EventArgs e)
    {
        if (!await Utilities.IsInternetAsync())
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Upozorenje, Tempores.Resources.Strings.Lang.ProblemSInternetom, Tempores.Resources.Strings.Lang.Uredu);
            return;
        }

        if (projectPicker.SelectedItem is not Project)
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Upozorenje, Tempores.Resources.Strings.Lang.IzaberiProjekatPrijeAkcije, Tempores.Resources.Strings.Lang.Uredu);
            projectPicker.Focus();
            return;
        }
        var selectedPartner = _partners.FirstOrDefault(p => p.Name == _selectedPartnerName);
        if (selectedPartner == null)
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Upozorenje, Tempores.Resources.Strings.Lang.IzaberiPartnera, Tempores.Resources.Strings.Lang.Uredu);
            partnerPicker.Focus();
            return;
        }

        bool answer = await DisplayAlert(Tempores.Resources.Strings.Lang.Pocetak, Tempores.Resources.Strings.Lang.DaLiZelitePoceti, Tempores.Resources.Strings.Lang.DA, Tempores.Resources.Strings.Lang.NE);
        if (answer)
        {
            await RegisterStartWorkAsync();
        }
    }

    /// <summary>
    /// DisplayActionSheet returns the cancel text or null when dismissed, and both abort. The
    /// day-end choice is found by comparing the result with the localized option text.
    /// </summary>
    private async void btnEnd_Click(object sender, EventArgs e)
    {
        if (!await Utilities.IsInternetAsync())
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Upozorenje, Tempores.Resources.Strings.Lang.ProblemSInternetom, Tempores.Resources.Strings.Lang.Uredu);
            return;
        }

        // Create options array
        string[] options = new string[] { Tempores.Resources.Strings.Lang.KrajRadaNaProjektu, Tempores.Resources.Strings.Lang.KrajRadnogVremena };

        // Show action sheet with localized strings
        string result = await DisplayActionSheet(Tempores.Resources.Strings.Lang.KrajRada, Tempores.Resources.Strings.Lang.Odustani, null, options);

        if (result == Tempores.Resources.Strings.Lang.Odustani || string.IsNullOrEmpty(result))
            return;

        // End work on the project, or end the work day completely
        await RegisterEndWorkAsync(isEndOfWorkDay: result == Tempores.Resources.Strings.Lang.KrajRadnogVremena);
    }


    /// <summary>
    /// Fallback order: the picker's current index, then the stored last project id, then the first
    /// project. Example: with nothing picked and no stored id, the first project in the sorted list
    /// is used. It returns null when _projects is empty or the stored id is no longer in the list.
    /// </summary>
    private Project GetSelectedProject()
    {

        if (projectPicker.SelectedIndex >= 0 && projectPicker.SelectedIndex < _projects.Count)
        {
            return _projects[projectPicker.SelectedIndex];
        }

        if (!string.IsNullOrEmpty(_preferencesService.LastSelectedProject))
        {
            return _projects.FirstOrDefault(p => p.id.ToString() == _preferencesService.LastSelectedProject);
        }

        return _projects.FirstOrDefault();
    }

    /// <summary>
    /// Location comes first. When it fails, no server call is made and nothing is recorded.
    /// </summary>
    private async Task RegisterStartWorkAsync()
    {
        var location = await GetLocationAsync();
        if (location == null) return;

        var project = GetSelectedProject();
        var response = await _apiService.RegisterStartWorkAsync(
            _preferencesService.Oib,
            _preferencesService.Company_Id,
            _preferencesService.PartnerId,
            _preferencesService.Token,
            location.latitude,
            location.longitude,
            location.address,
            project.id.ToString()
        );

        // A start counts only when status is 1. Any other reply, or no reply, shows the server
        // message or a generic error, and the entries stay unchanged.
        if (response != null && response.status == 1)
        {
            // Check if we were at the end of a work day
            if (!string.IsNullOrEmpty(_preferencesService.GetString("work_day_completed", "")))
            {
                // Clear old entries
                _workEntries.Clear();
                _preferencesService.SetString("today_entries", "");
                _preferencesService.SetString("work_day_completed", "");
                // The completed flag from an earlier day end takes priority. The old entries are
                // wiped, and this start's time becomes the new WorkDayStart, which
                // LoadEntriesFromPreferences filters against.
                _preferencesService.WorkDayStart = response.starttime;
            }
            else if (string.IsNullOrEmpty(_preferencesService.WorkDayStart))
            {
                // First start of the day
                _preferencesService.WorkDayStart = response.starttime;
            }

            _preferencesService.TodayStart = $"{Tempores.Resources.Strings.Lang.PocetakRadnogVremena}: {response.starttime}h";
            _preferencesService.TodayEnd = "";
            _preferencesService.TodayPause = "";
            _preferencesService.TodayStartDate = response.starttime;

            AddWorkEntry("start", response.starttime);
            // The picker stays locked until a successful end, so the project cannot change while a
            // span is open.
            projectPicker.IsEnabled = false;
        }
        else
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Greska, response?.msg ?? Tempores.Resources.Strings.Lang.NepoznataGreskaNaServeru, Tempores.Resources.Strings.Lang.Uredu);
        }
    }

    /// <summary>
    /// Unlike the start, this uses the picker's SelectedItem directly rather than
    /// GetSelectedProject's fallbacks. With nothing picked, it stops with an alert after the
    /// location has already been fetched.
    /// </summary>
    private async Task RegisterEndWorkAsync(bool isEndOfWorkDay = false)
    {
        var location = await GetLocationAsync();
        if (location == null) return;
        var project = projectPicker.SelectedItem as Project;
        if (project == null)
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Upozorenje, Tempores.Resources.Strings.Lang.IzaberiProjekatPrijeAkcije, Tempores.Resources.Strings.Lang.Uredu);
            projectPicker.Focus();
            return;
        }

        var response = await _apiService.RegisterEndWorkAsync(
            _preferencesService.Oib,
            _preferencesService.Company_Id,
            _preferencesService.PartnerId,
            _preferencesService.Token,
            location.latitude,
            location.longitude,
            location.address,
            project.id.ToString()
        );

        if (response != null && response.status == 1)
        {
            _preferencesService.TodayEnd = $"{Tempores.Resources.Strings.Lang.KrajRadnogVremena}: {response.endtime}h";
            AddWorkEntry("end", response.endtime);

            // Both branches re-enable the picker. The only difference is the flag, which the next
            // RegisterStartWorkAsync reads to start a fresh day.
            if (isEndOfWorkDay)
            {
                // Mark that we've ended the work day
                _preferencesService.SetString("work_day_completed", "true");
                projectPicker.IsEnabled = true;
            }
            else
            {
                // Ending project but not work day
                projectPicker.IsEnabled = true;
            }
        }
        else
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Greska, response?.msg ?? Tempores.Resources.Strings.Lang.NepoznataGreskaNaServeru, Tempores.Resources.Strings.Lang.Uredu);
        }
    }

    /// <summary>
    /// The popup writes its result to pausevalue. An empty value means it was closed without a
    /// value, and nothing is sent. The server's echoed pause value is recorded, and the totals read
    /// it as hours.
    /// </summary>
    private async void btnPauza_Click(object sender, EventArgs e)
    {
        if (!await Utilities.IsInternetAsync())
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Upozorenje, Tempores.Resources.Strings.Lang.ProblemSInternetom, Tempores.Resources.Strings.Lang.Uredu);
            return;
        }

        await DisplayPopupAsync();

        if (string.IsNullOrEmpty(pausevalue))
        {
            return;
        }

        var response = await _apiService.RegisterPauseAsync(
            _preferencesService.Oib,
            _preferencesService.Token,
            pausevalue
        );

        if (response != null && response.status == 1)
        {
            _preferencesService.TodayPause = $"{Tempores.Resources.Strings.Lang.PauzaPrijavljena}: {response.pause}h";
            AddWorkEntry("pause", response.pause);
        }
        else
        {
            await DisplayAlert(Tempores.Resources.Strings.Lang.Greska, response?.msg ?? Tempores.Resources.Strings.Lang.NepoznataGreskaNaServeru, Tempores.Resources.Strings.Lang.Uredu);
        }
    }

    /// <summary>
    /// Written by DisplayPopupAsync and read by btnPauza_Click right after awaiting it. It keeps
    /// the last value until the next popup.
    /// </summary>
    private string pausevalue = "";

    public async Task DisplayPopupAsync()
    {
        var popup = new PausePopup
        {
            CanBeDismissedByTappingOutsideOfPopup = false
        };

        var result = await this.ShowPopupAsync(popup);
        // A comma decimal becomes a dot so the invariant-culture parse in the totals accepts it.
        // Example: "0,5" becomes "0.5", which is 30 minutes. A null result becomes an empty
        // string.
        pausevalue = result?.ToString()?.Replace(",", ".") ?? "";
    }

    private async void btnPodaci_Click(object sender, EventArgs e)
    {
        // The main page is replaced, not pushed, so there is no back navigation to this page.
        Application.Current.MainPage = new DataPage(null);
    }

    /// <summary>
    /// This override is synchronous, so the confirmation dialog is dispatched. Returning true stops
    /// the default back action. Declining replaces the main page with MainPage.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Dispatcher.Dispatch(async () =>
        {
            var isConfirmed = await DisplayAlert(Tempores.Resources.Strings.Lang.IZLAZ, Tempores.Resources.Strings.Lang.IZLAZpitanje, Tempores.Resources.Strings.Lang.DA, Tempores.Resources.Strings.Lang.NE);
            if (isConfirmed)
            {
                Application.Current.Quit();
            }
            else
            {
                // Return to the main page
                Application.Current.MainPage = new MainPage();
            }
        });

        return true;
    }
    /// <summary>
    /// The serialized form of one row of today's log. Type is "start", "pause" or "end". Time and
    /// TimeText hold the same value. The display fields are saved with the row.
    /// </summary>
    public class WorkEntry
    {
        public string Type { get; set; }
        public string DisplayText { get; set; }
        public string TimeText { get; set; }
        public string Time { get; set; }
        public string TypeColor { get; set; }
        public string TypeImage { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
    }
}
