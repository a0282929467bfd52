/*
 * Drives the app as a user would, through Phone text commands such as tap, type, pick, answer,
 * back, camera, gps, date, wait and network. Each test asserts on the screen text that Run or
 * Screen returns, which shows the page, its controls, alerts and one "- " line per entry. The test
 * sets up preferences through Start or LoggedIn, and Today builds the two that WorkerPage restores
 * today's entries from. Pref reads the saved results back after an action.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace Tempores.Tests;

/// <summary>One test a job of ../shared/JOBS.md, driven on the phone stand-in as the user would.</summary>
public class JobTests : AppTest
{
    /// <summary>Today's entries as WorkerPage saves them, with the day's start before them all.</summary>
    public static object Today(params (string Type, string Time, string Project)[] entries) => new
    {
        work_day_start = "06:00",
        today_entries = JsonConvert.SerializeObject(entries.Select(e => new { e.Type, TimeText = e.Time, e.Time, ProjectId = e.Project, DisplayText = e.Type })),
    };

    /// <summary>
    /// Regex.Escape makes the text count as a literal, so a "|" or "." in it matches only itself.
    /// </summary>
    static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

    /// <summary>
    /// With no preferences, the name label shows the missing-data error and both buttons are
    /// disabled. A second phone on the same folder shows that tapping the snackbar's "U redu" opens
    /// the settings.
    /// </summary>
    [Fact]
    public void MainScreenWithoutDataShowsTheErrorAndItsSnackbarOpensSettings()
    {
        var screen = Start().Screen();
        Assert.Contains("Label #lblName: Podaci nisu dostupni. Obratite se razvojnom timu:", screen);
        Assert.Contains("Border #btnLogin (disabled)", screen);
        Assert.Contains("Border #btnHours (disabled)", screen);
        Assert.Contains("[snackbar] Prosljedujemo zahtjev", screen);
        Assert.Contains("== SettingsPage ==", Start().Run("tap U redu"));
    }

    /// <summary>
    /// With only the OIB saved, the main screen fetches the worker from the server and saves the
    /// surname, address and company, plus the company's partners.
    /// </summary>
    [Fact]
    public void MainScreenFetchesTheMissingWorkerAndCachesThePartners()
    {
        var screen = Start(new { oib = Ivan }).Screen();
        Assert.Contains("Label #lblName: Radnik: Ivan Horvat / OIB: 12345678903 / Gradnja Horvat d.o.o.", screen);
        Assert.Equal(("Horvat", "Ilica 10", "1"), (Pref("prezime"), Pref("adresa"), Pref("company_id")));
        Assert.Contains("Hrvatske ceste d.o.o.", Pref("partners"));
    }

    /// <summary>
    /// A save without a surname gets the required-field alert. The second save stores the worker as
    /// the server gives it: the typed "ivan" and "horvat" are saved as "Ivan" and "Horvat", along
    /// with the address, company and a new token.
    /// </summary>
    [Fact]
    public void SaveSettingsWantsEveryFieldThenStoresTheWorkerFromTheServer()
    {
        var phone = Start();
        phone.Run("tap U redu");
        phone.Run("type txtIme ivan");
        phone.Run("type txtOIB " + Ivan);
        Assert.Contains("[alert] Upozorenje: Obavezan podatak pri registraciji [U redu]", phone.Run("tap Spremi"));
        phone.Run("answer U redu");
        phone.Run("type txtPrezime horvat");
        var screen = phone.Run("tap Spremi");
        Assert.Contains("[alert] Settings: Postavke su uspješno spremljene", screen);
        Assert.Contains("Label #lblToken: Firebase uspjeh", screen);
        Assert.NotEmpty(Pref("token"));
        Assert.Equal(("Ivan", "Horvat", Ivan, "Ilica 10", "1", "Gradnja Horvat d.o.o."), (Pref("ime"), Pref("prezime"), Pref("oib"), Pref("adresa"), Pref("company_id"), Pref("companyname")));
    }

    /// <summary>
    /// An unknown OIB shows the server's refusal and keeps the saved token "t".
    /// </summary>
    [Fact]
    public void SaveSettingsWithAnUnknownOibShowsTheServersMessage()
    {
        var phone = Start(new { ime = "Ana", prezime = "Ban", oib = "99999999999", token = "t" });
        phone.Run("tap Postavke OIB");
        Assert.Contains("[alert] Settings: Postavke nisu u potpunosti spremljene / Radnik nije pronađen.", phone.Run("tap Spremi"));
        Assert.Equal("t", Pref("token"));
        phone.Dispose();
        // With no token saved and no network, the token can't be had: the save fails with its message.
        phone = Start(new { token = "" });
        phone.Run("tap Postavke OIB");
        phone.Run("network off");
        Assert.Contains("[alert] Settings: Postavke nisu u potpunosti spremljene / No network connection", phone.Run("tap Spremi"));
    }

    /// <summary>
    /// Picking English rebuilds the shell on MainPage and saves "en". After a restart the snackbar
    /// button reads "OK" instead of "U redu", so that is what gets tapped.
    /// </summary>
    [Fact]
    public void ChosenLanguageRebuildsTheShellAndHoldsAfterARestart()
    {
        var phone = Start();
        phone.Run("tap U redu");
        var screen = phone.Run("pick languagePicker English");
        Assert.Contains("== MainPage ==", screen);
        Assert.Contains("Label: Face authentication", screen);
        Assert.Equal("en", Pref("language"));
        phone.Dispose();
        phone = Start();
        Assert.Contains("Label: Face authentication", phone.Screen());
        phone.Run("tap OK");
        Assert.Contains("Label: Gesichtserkennung", phone.Run("pick languagePicker Deutsch"));
        phone.Run("tap OK");
        Assert.Contains("Label: Autentifikacija lica", phone.Run("pick languagePicker Hrvatski"));
    }

    [Fact]
    public void ChosenThemeSetsTheAppThemeTheLogoAndTheSetting()
    {
        var phone = Start();
        phone.Run("tap U redu");
        Assert.Contains("Image #logo: temporeslogodark.png", phone.Run("pick selecttheme Tamna"));
        Assert.Equal((AppTheme.Dark, "Tamna"), (Application.Current!.UserAppTheme, Pref("Tema")));
        Assert.Contains("Image #logo: temporeslogo.png", phone.Run("pick selecttheme Svijetla"));
        Assert.Equal((AppTheme.Light, "Svijetla"), (Application.Current!.UserAppTheme, Pref("Tema")));
    }

    [Fact]
    public void FaceLoginWithTheWorkersPhotoOpensTheWorkerPageAndKeepsThePhoto()
    {
        var screen = LoggedIn(Ivan).Screen();
        Assert.Contains("Image #workerimage: (photo)", screen);
        Assert.NotEmpty(Pref("worker_image"));
    }

    /// <summary>
    /// Project 101 is preselected as "Obnova škole Trnje", and 07:00 to 11:30 gives a total of
    /// 04:30.
    /// </summary>
    [Fact]
    public void WorkerPageShowsTheWorkerThePickersAndTodaysEntries()
    {
        var phone = LoggedIn(Ivan, new { partner = "Grad Zagreb", last_selected_project = "101" }, Today(("start", "07:00", "101"), ("end", "11:30", "101")));
        var screen = phone.Screen();
        Assert.Contains("Label #lblName: Ivan Horvat", screen);
        Assert.Contains("Picker #partnerPicker: [Grad Zagreb | Hrvatske ceste d.o.o.] selected: Grad Zagreb", screen);
        Assert.Contains("Picker #projectPicker: [Cesta Sesvete | Obnova škole Trnje | Dvorana Dubrava] selected: Obnova škole Trnje", screen);
        Assert.Contains("- end | 11:30", screen);
        Assert.Contains("Label #lblTotalHours: 04:30", screen);
        phone.Dispose();
        // A new worker saves the settings; the main screen, shown without the network, caches no partners.
        phone = Start(new { ime = "", prezime = "", oib = "", company_id = "", partners = "" });
        phone.Run("tap U redu");
        phone.Run("type txtIme Ivan");
        phone.Run("type txtPrezime Horvat");
        phone.Run("type txtOIB " + Ivan);
        phone.Run("tap Spremi");
        phone.Run("answer U redu");
        phone.Run("network off");
        phone.Run("back");
        phone.Run("answer Ne");
        phone.Run("network on");
        phone.Run("camera " + Photo("ivan"));
        Assert.Contains("Picker #partnerPicker: [Grad Zagreb | Hrvatske ceste d.o.o.]", phone.Run("tap btnLogin"));
    }

    /// <summary>
    /// With the GPS set, the first start asks for a project and the second for a partner. The third
    /// start registers, disables the project picker and saves Grad Zagreb's partner id "11".
    /// </summary>
    [Fact]
    public void StartWantsProjectAndPartnerThenRegistersAndLocksTheProject()
    {
        var phone = LoggedIn(Ivan);
        phone.Run("gps 45.8 15.97 Trnjanska 5");
        Assert.Contains("[alert] Upozorenje: Molimo unesite OIB i odaberite projekat prije slanja zahtjeva.", phone.Run("tap btnStart"));
        phone.Run("answer U redu");
        phone.Run("pick projectPicker Obnova škole Trnje");
        Assert.Contains("[alert] Upozorenje: Odaberite partnera", phone.Run("tap btnStart"));
        phone.Run("answer U redu");
        phone.Run("pick partnerPicker Grad Zagreb");
        Assert.Contains("[alert] Početak rada: Da li želite započeti operaciju? [Da] [Ne]", phone.Run("tap btnStart"));
        var screen = phone.Run("answer Da");
        Assert.Contains("selected: Obnova škole Trnje (disabled)", screen);
        Assert.Matches(@"- Početak radnog vremena \| Obnova škole Trnje \| \d\d:\d\d", screen);
        Assert.Equal("11", Pref("partner_id"));
    }

    /// <summary>
    /// Project 102 is Cesta Sesvete. Ending on a project re-enables the picker: the newline after
    /// the name rules out "(disabled)". Ending the day leaves four entries and sets
    /// work_day_completed. The next start clears them, leaving only its own start.
    /// </summary>
    [Fact]
    public void EndAsksHowToEndRegistersAndAnEndedDayIsClearedAtTheNextStart()
    {
        var phone = LoggedIn(Ivan, new { partner = "Grad Zagreb", last_selected_project = "102" });
        phone.Run("gps 45.8 15.97");
        phone.Run("tap btnStart");
        phone.Run("answer Da");
        Assert.Contains("[action sheet] Kraj rada: [Kraj rada na datom projektu] [Završetak radnog vremena] [Odustani]", phone.Run("tap btnEnd"));
        var screen = phone.Run("answer Kraj rada na datom projektu");
        Assert.Contains("selected: Cesta Sesvete\n", screen);
        Assert.Matches(@"- Završetak radnog vremena \| Cesta Sesvete \| \d\d:\d\d", screen);
        phone.Run("tap btnStart");
        phone.Run("answer Da");
        phone.Run("tap btnEnd");
        screen = phone.Run("answer Završetak radnog vremena");
        Assert.Equal((4, "true"), (Count(screen, "- "), Pref("work_day_completed")));
        phone.Run("tap btnStart");
        screen = phone.Run("answer Da");
        Assert.Equal((1, 1), (Count(screen, "- "), Count(screen, "- Početak radnog vremena")));
    }

    /// <summary>
    /// The pause is typed with a comma and shown as 1.5. Subtracting it, 08:00 to 12:00 is 4:00
    /// less 1:30, which gives 02:30.
    /// </summary>
    [Fact]
    public void PauseAsksForHoursAndIsTakenOffTheTotal()
    {
        var phone = LoggedIn(Ivan, Today(("start", "08:00", "101"), ("end", "12:00", "101")));
        var screen = phone.Run("tap btnPause");
        Assert.Contains("-- popup PausePopup --", screen);
        Assert.Contains("Label: Trajanje pauze", screen);
        phone.Run("tap Odustani");
        phone.Run("tap btnPause");
        phone.Run("type txtPause 1,5");
        screen = phone.Run("tap U redu");
        Assert.Equal(1, Count(screen, "- Pauza | Cesta Sesvete | 1.5"));
        Assert.Contains("Label #lblTotalHours: 02:30", screen);
        phone.Dispose();
        // Shown again, the pause keeps its place as the newest entry.
        screen = LoggedIn(Ivan).Screen();
        Assert.Matches(@"- Pauza \| Cesta Sesvete \| 1\.5\n *- end \| 12:00\n *- start \| 08:00", screen);
        Assert.Contains("Label #lblTotalHours: 02:30", screen);
    }

    /// <summary>
    /// Project 101 has 4 h (07:00 to 11:00) and project 102 has 2 h (11:00 to 13:00), so 6:00 less
    /// the 0:45 pause gives 05:15. The pause is split in proportion to each project's time, 30 and
    /// 15 minutes, giving 03:30 and 01:45.
    /// </summary>
    [Fact]
    public void TappingTheTotalShowsTheTimePerProjectWithThePauseSplit()
    {
        // Saved newest first, as the page saves them: the next project starts in the minute the first one ends.
        var phone = LoggedIn(Ivan, Today(("pause", "0.75", "101"), ("end", "13:00", "102"), ("start", "11:00", "102"), ("end", "11:00", "101"), ("start", "07:00", "101")));
        var screen = phone.Run("tap lblTotalHours");
        Assert.Contains("[alert] Radnih Sati: Total: 05:15 /  / Obnova škole Trnje: 03:30 / Cesta Sesvete: 01:45 /  [U redu]", screen);
        phone.Dispose();
        // A project started and ended at once, and the next one started in the same minute, gets none of the hours.
        phone = LoggedIn(Ivan, Today(("end", "14:00", "102"), ("start", "10:00", "102"), ("end", "10:00", "101"), ("start", "10:00", "101")));
        Assert.Contains("[alert] Radnih Sati: Total: 04:00 /  / Obnova škole Trnje: 00:00 / Cesta Sesvete: 04:00 /  [U redu]", phone.Run("tap lblTotalHours"));
    }

    /// <summary>
    /// Marija's three days come from the server and total 21:00. The day three days ago runs 08:00
    /// to 16:00 with a 0.5 pause. The period from 30 to 20 days ago holds one 06:00 day, and the
    /// paid 13:30 plus the unpaid 07:30 makes up the 21:00.
    /// </summary>
    [Fact]
    public void HoursScreenListsTheDaysAndFiltersThem()
    {
        var phone = LoggedIn(Marija);
        var screen = phone.Run("tap btnPodaci");
        Assert.Contains("== DataPage ==", screen);
        Assert.Contains($"- {DateTime.Today.AddDays(-3):dd.MM.yy} | 08:00 | 16:00 | 0.5", screen);
        Assert.Contains("Label #lblTotalHours: 21:00", screen);
        phone.Run($"date dpOdDatuma {DateTime.Today.AddDays(-30):yyyy-MM-dd}");
        phone.Run($"date dpDoDatuma {DateTime.Today.AddDays(-20):yyyy-MM-dd}");
        screen = phone.Run("tap Period");
        Assert.Equal(1, Count(screen, "- "));
        Assert.Contains("Label #lblTotalHours: 06:00", screen);
        Assert.Contains("Label #lblTotalHours: 13:30", phone.Run("tap btnPlaceno"));
        Assert.Contains("Label #lblTotalHours: 07:30", phone.Run("tap btnNeplaceno"));
        Assert.Equal(3, Count(phone.Run("tap btnSve"), "- "));
        // Without the network the days can't be had: the error is shown and the filters show none.
        phone.Run("network off");
        phone.Run("back");
        phone.Run("answer Ne");
        Assert.Contains("[alert] Greška: No network connection [U redu]", phone.Run("tap btnHours"));
        phone.Run("answer U redu");
        Assert.Contains("Label #lblTotalHours: 00:00", phone.Run("tap btnPlaceno"));
    }

    /// <summary>
    /// The widget first shows the cached "hours" value, then a waiting mark after the tap, then
    /// Petar's month total from the server, which it also saves.
    /// </summary>
    [Fact]
    public void WidgetShowsTheCachedTotalThenOnATapTheMonthTotalFromTheServer()
    {
        var shown = Start(WorkerSettings(Petar), new { hours = "12:34" }).Run("widget").Split('\n');
        Assert.Equal("widget: 12:34", shown[0]);
        Assert.Equal("widget tapped: ⏳ ...", shown[1]);
        // The expected total is 7:30 only when the date four days back still falls in this month;
        // otherwise it is 0:00.
        string month = DateTime.Today.AddDays(-4).Month == DateTime.Today.Month ? "7:30" : "0:00";
        Assert.Equal(("widget: " + month, month), (shown[2], Pref("hours")));
    }

    /// <summary>
    /// Every page asks before exiting. Ne stays on MainPage, and Da quits the app.
    /// </summary>
    [Fact]
    public void BackAsksWhetherToExitOnEveryPage()
    {
        var phone = LoggedIn(Ivan);
        Assert.Contains("[alert] IZLAZ: Da li zelite zatvoriti aplikaciju [Da] [Ne]", phone.Run("back"));
        Assert.Contains("== MainPage ==", phone.Run("answer Ne"));
        phone.Run("back");
        Assert.Contains("== MainPage ==", phone.Run("answer Ne"));
        phone.Run("tap btnHours");
        phone.Run("back");
        Assert.Contains("== MainPage ==", phone.Run("answer Ne"));
        phone.Run("tap Postavke OIB");
        phone.Run("back");
        Assert.Contains("(the app has quit)", phone.Run("answer Da"));
    }
}
