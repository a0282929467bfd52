using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using SkiaSharp;
using Tempores.Android.Services;
using Tempores.Localization;
using Tempores.Services;
using Xunit;

namespace Tempores.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : AppTest
{
    /// <summary>
    /// Records each upload percentage in the order reported, so the test can check the first and
    /// last values and their order.
    /// </summary>
    sealed class Reports : List<double>, IProgress<UploadProgress>
    {
        public void Report(UploadProgress value) => Add(value.Percentage);
    }

    /// <summary>
    /// Polls at most 500 times, 10 ms apart (about 5 seconds), and returns whether or not the
    /// condition holds, so the caller asserts afterwards.
    /// </summary>
    static void Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
    }

    /// <summary>
    /// A second start replaces the first, so the spans are 07:30 to 09:30 and 10:00 to 12:00, and
    /// 4:00 less 1:30 gives 02:30.
    /// </summary>
    [Fact]
    public void WorkerPageTotalPairsStartsWithEndsTakesOffPausesAndStopsAtZero()
    {
        // A second start replaces the first; the pause is given with a dot, also in Croatian.
        var phone = LoggedIn(Ivan, new { language = "hr" }, JobTests.Today(("start", "07:00", "101"), ("start", "07:30", "101"), ("end", "09:30", "101"), ("start", "10:00", "101"), ("end", "12:00", "101"), ("pause", "1.5", "101")));
        Assert.Contains("Label #lblTotalHours: 02:30", phone.Screen());
        phone.Dispose();
        // 1 h worked less a 2 h pause stops at 00:00 and never goes negative.
        phone = LoggedIn(Ivan, JobTests.Today(("start", "07:00", "101"), ("end", "08:00", "101"), ("pause", "2", "101")));
        Assert.Contains("Label #lblTotalHours: 00:00", phone.Screen());
        phone.Dispose();
        // A saved pause whose hours sort before the day's start is still taken off when the page is shown again.
        phone = LoggedIn(Ivan, JobTests.Today(("pause", "0.25", "101"), ("end", "12:00", "101"), ("start", "06:00", "101")));
        Assert.Contains("Label #lblTotalHours: 05:45", phone.Screen());
        phone.Dispose();
        // Saved newest first: at the same minute the end of one span comes before the next start.
        phone = LoggedIn(Ivan, JobTests.Today(("end", "14:00", "102"), ("start", "12:00", "102"), ("end", "12:00", "101"), ("start", "06:00", "101")));
        Assert.Contains("Label #lblTotalHours: 08:00", phone.Screen());
    }

    [Fact]
    public void FaceLoginSessionEndsAfterItsTimeOnlyWhileTheWorkerPageShows()
    {
        // The session is still open at 290 seconds and closed by 310. On DataPage, 400 seconds end
        // nothing.
        var phone = LoggedIn(Ivan);
        Assert.Contains("== WorkerPage ==", phone.Run("wait 290"));
        Assert.Contains("== MainPage ==", phone.Run("wait 20"));
        phone.Run("tap btnLogin");
        phone.Run("tap btnPodaci");
        Assert.Contains("== DataPage ==", phone.Run("wait 400"));
    }

    [Fact]
    public void FaceLoginFailsWithItsMessage()
    {
        var phone = Start(WorkerSettings(Ivan));
        phone.Run("camera " + Photo("marija"));
        Assert.Contains("Label #lblMessage: Neuspijeh autentifikacije", phone.Run("tap btnLogin"));
        File.WriteAllText(Path.Combine(DeviceFolder, "note.jpg"), "no image");
        phone.Run("camera " + Path.Combine(DeviceFolder, "note.jpg"));
        phone.Run("wait 3");
        Assert.Contains("Label #lblMessage: Nema prepoznatih lica sa slike", phone.Run("tap btnLogin"));
        phone.Run("network off");
        Assert.Contains("[alert] Upozorenje: Problem s internetom [U redu]", phone.Run("tap btnLogin"));
        phone.Dispose();

        // Without a photo, Petar's login shows that message; with Petar's own photo, no user is
        // recognized and the app stays on MainPage.
        phone = Start(WorkerSettings(Petar));
        Assert.Contains("Label #lblMessage: Autentifikacija toka", phone.Run("tap btnLogin"));
        phone.Run("camera " + Photo("petar"));
        Assert.Contains("Label #lblMessage: Nema prepoznatog koisnika", phone.Run("tap btnLogin"));
        Assert.Contains("== MainPage ==", phone.Screen());
    }

    /// <summary>
    /// A name alone enables login, a company alone opens the hours, and an OIB without either
    /// leaves the hours disabled.
    /// </summary>
    [Fact]
    public void MainPageEnablesLoginAndHoursWithANameOrACompany()
    {
        Assert.Contains("Border #btnLogin\n", Start(new { ime = "Ana" }).Screen());
        Assert.Contains("== DataPage ==", Start(new { ime = "", company_id = "1" }).Run("tap btnHours"));
        Assert.Contains("Border #btnHours (disabled)", Start(new { company_id = "", oib = "99999999999" }).Screen());
    }

    /// <summary>
    /// Uploading 20,000 zero bytes starts at 10 and 15, ends at 60 and 70, never falls, and reports
    /// more than six times.
    /// </summary>
    [Fact]
    public async Task UploadReportsRisingProgressUpTo70()
    {
        var reports = new Reports();
        await new FaceRecognitionService().UploadImageAsync(new byte[20000], Petar, reports);
        Assert.Equal([10, 15], reports.Take(2));
        Assert.Equal([60, 70], reports.TakeLast(2));
        Assert.True(reports.Zip(reports.Skip(1)).All(p => p.First <= p.Second));
        Assert.True(reports.Count > 6);
    }

    /// <summary>
    /// An empty array removes the key outright, so reading it gives null.
    /// </summary>
    [Fact]
    public void WorkerPhotoIsKeptAndAnEmptyOneRemovesIt()
    {
        Start();
        var preferences = new PreferencesService();
        preferences.SetWorkerImage([1, 2, 3]);
        Assert.Equal([1, 2, 3], preferences.GetWorkerImage());
        preferences.SetWorkerImage([]);
        Assert.Null(preferences.GetWorkerImage());
        Assert.False(Preferences.Default.ContainsKey("worker_image"));
    }

    /// <summary>
    /// With no hours.json, the first call creates it.
    /// </summary>
    [Fact]
    public async Task HoursJsonGivesTodaysStartEndAndPause()
    {
        var phone = Start();
        string file = Path.Combine(phone.Device.AppDataDirectory, "hours.json");
        Worker.todayhours = new Hours();
        await Worker.GetHoursJson();
        Assert.True(File.Exists(file));

        // The two records for today each give their non-empty values: the start and pause come
        // from the first, the end from the third. All three records are loaded.
        string today = DateTime.Now.ToShortDateString();
        File.WriteAllText(file, JsonConvert.SerializeObject(new[]
        {
            new Hours { date = today, start = "07:00", end = "", pause = "0.5" },
            new Hours { date = "01.01.20", start = "05:00", end = "06:00" },
            new Hours { date = today, start = "", end = "15:00", pause = "" },
        }));
        await Worker.GetHoursJson();
        Assert.Equal(("07:00", "15:00", "0.5"), (Worker.todayhours.start, Worker.todayhours.end, Worker.todayhours.pause));
        Assert.Equal(3, Worker.hours.Count);
    }

    /// <summary>
    /// With no pause registered for Petar today, the button is enabled again and nothing is saved.
    /// Once 0.5 is registered, the button turns off and the server's message is saved.
    /// </summary>
    [Fact]
    public async Task WorkerPauseAsksTheServerForTodaysPause()
    {
        Start();
        Worker.enabled_btnPause = false;
        Worker.worker_pause(Petar);
        Until(() => Worker.enabled_btnPause);
        Assert.True(Worker.enabled_btnPause);
        Assert.False(Preferences.Default.ContainsKey("todaypause"));

        Assert.Equal(1, (await new ApiService().RegisterPauseAsync(Petar, "t", "0.5")).status);
        Worker.worker_pause(Petar);
        Until(() => !Worker.enabled_btnPause);
        Assert.Equal("Pauza uspješno prijavljena: 0.5", Preferences.Default.Get("todaypause", ""));
    }

    /// <summary>
    /// The test photo comes out at 600 by 800. Bytes that do not decode are returned as the very
    /// same array.
    /// </summary>
    [Fact]
    public void ImageProcessingTurnsLandscapeToPortraitOf800AndKeepsOtherBytes()
    {
        var service = new ImageProcessingService();
        var portrait = SKBitmap.DecodeBounds(service.ProcessImage(File.ReadAllBytes(Photo("ivan"))));
        Assert.Equal((600, 800), (portrait.Width, portrait.Height));
        byte[] text = "no image"u8.ToArray();
        Assert.Same(text, service.ProcessImage(text));
    }

    /// <summary>
    /// Switching to Croatian gives the neutral text and raises one change with a null name, which
    /// by convention refreshes every binding. The finally block restores the culture, so later
    /// tests see the one they started with.
    /// </summary>
    [Fact]
    public void LocalizationGivesTheNeutralTextsAndTellsBindings()
    {
        var culture = CultureInfo.CurrentUICulture;
        var changed = new List<string?>();
        PropertyChangedEventHandler handler = (sender, e) => changed.Add(e.PropertyName);
        LocalizationResourceManager.Instance.PropertyChanged += handler;
        try
        {
            LocalizationResourceManager.Instance.SetCulture(new CultureInfo("hr"));
            Assert.Equal("U redu", LocalizationResourceManager.Instance["Uredu"]);
            Assert.Equal([null], changed);
        }
        finally
        {
            LocalizationResourceManager.Instance.PropertyChanged -= handler;
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
        }
    }

    /// <summary>
    /// Company 1 gives two partners and caches ids 11 and 12. Company "999" gives none and leaves
    /// that cache in place.
    /// </summary>
    [Fact]
    public async Task PartnersAreCachedAndABadStatusKeepsTheCache()
    {
        Start();
        var service = new PartnersService(new PreferencesService());
        Assert.Equal(["Grad Zagreb", "Hrvatske ceste d.o.o."], (await service.GetPartnersAsync("1")).Select(p => p.Name));
        Assert.Empty(await service.GetPartnersAsync("999"));
        Assert.Equal(["11", "12"], new PreferencesService().GetPartners().Select(p => p.Id));
    }

    /// <summary>
    /// Ending without an open start returns the server's message, and a start on project 999 gets
    /// status 0. With no company saved, there are no projects, so the result is null.
    /// </summary>
    [Fact]
    public async Task ApiServiceGivesTheServersRefusalsAndNeedsACompany()
    {
        Start();
        var api = new ApiService();
        Assert.Equal("Nema otvorenog početka rada.", (await api.RegisterEndWorkAsync(Petar, "1", "11", "t", "45", "16", "/", "101")).msg);
        Assert.Equal(0, (await api.RegisterStartWorkAsync(Petar, "1", "11", "t", "45", "16", "/", "999")).status);
        Assert.Null(await api.GetProjectsAsync());
    }
}
