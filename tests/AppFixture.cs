using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Tempores.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tempores.Tests;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<ServerFixture>;

/// <summary>Runs the server stand-in for the tests (stubs/setup.sh has pointed the names here).</summary>
public sealed class ServerFixture : IDisposable
{
    /// <summary>
    /// Walks up from the test binary's folder, one parent at a time, until it reaches a folder that
    /// holds Tempores.slnx.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    readonly Process _server;

    public ServerFixture()
    {
        // Reads the build configuration of this test assembly, so the server dll is taken from the
        // bin folder of the same configuration.
        string configuration = typeof(ServerFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        _server = Process.Start("dotnet", [Path.Combine(Root, "stubs/Server/bin", configuration, "net10.0/Tempores.Server.dll"), "--certs", Path.Combine(Root, "stubs/.certs")]);
        using var http = new HttpClient();
        // Polls at most 100 times, 200 ms apart (about 20 seconds), and stops early if the process
        // has exited. The first GET that gets any response returns, since only a failed connection
        // makes GetAsync throw.
        for (int i = 0; i < 100 && !_server.HasExited; i++)
        {
            try
            {
                http.GetAsync("https://timesheet.example/").Wait();
                return;
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }
        // A constructor that throws leaves no fixture for anyone to dispose, so the process is
        // stopped here first.
        Dispose();
        throw new InvalidOperationException("the server stand-in did not answer (run stubs/setup.sh; is port 443 free?)");
    }

    public void Dispose()
    {
        if (!_server.HasExited)
            _server.Kill();
        // Waits even after Kill, so the process has ended before the fixture is gone.
        _server.WaitForExit();
    }

    static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "Tempores.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}

/// <summary>Starts the app on the phone stand-in, on a new device with the given preferences.</summary>
[Collection("app")]
public abstract class AppTest : IDisposable
{
    public const string Ivan = "12345678903", Marija = "98765432106", Petar = "11122233344";
    readonly List<Phone> _phones = new();

    protected string DeviceFolder { get; } = Path.Combine(Path.GetTempPath(), "tempores-tests", Guid.NewGuid().ToString("N"));

    protected static string Photo(string name) => Path.Combine(ServerFixture.Root, "stubs/photos", name + ".jpg");

    /// <summary>
    /// Any OIB other than Ivan's or Marija's gets Petar's names and company 1.
    /// </summary>
    protected static object WorkerSettings(string oib) => oib switch
    {
        Ivan => new { oib, ime = "Ivan", prezime = "Horvat", company_id = "1", companyname = "Gradnja Horvat d.o.o." },
        Marija => new { oib, ime = "Marija", prezime = "Kovač", company_id = "2", companyname = "Elektro Split d.o.o." },
        _ => new { oib, ime = "Petar", prezime = "Babić", company_id = "1", companyname = "Gradnja Horvat d.o.o." },
    };

    /// <summary>
    /// Merges into the preferences already saved, so a later Start in the same test keeps the
    /// earlier values, and keys given later override earlier ones.
    /// </summary>
    protected Phone Start(params object[] preferences)
    {
        Directory.CreateDirectory(DeviceFolder);
        var saved = File.Exists(Prefs) ? JObject.Parse(File.ReadAllText(Prefs)) : new JObject();
        foreach (var preference in preferences)
            saved.Merge(JObject.FromObject(preference));
        File.WriteAllText(Prefs, saved.ToString());
        var phone = new Phone(DeviceFolder);
        _phones.Add(phone);
        return phone;
    }

    /// <summary>Logs in with the face: the worker page of that worker.</summary>
    protected Phone LoggedIn(string oib, params object[] preferences)
    {
        // The worker settings come first, so the extra preferences can override them.
        var phone = Start([WorkerSettings(oib), .. preferences]);
        // Ivan gets his own photo and every other worker gets Marija's.
        phone.Run("camera " + Photo(oib == Ivan ? "ivan" : "marija"));
        Assert.Contains("== WorkerPage ==", phone.Run("tap btnLogin"));
        return phone;
    }

    string Prefs => Path.Combine(DeviceFolder, "preferences.json");

    /// <summary>
    /// A missing key reads as an empty string.
    /// </summary>
    protected string Pref(string key) => (string?)JObject.Parse(File.ReadAllText(Prefs))[key] ?? "";

    public void Dispose()
    {
        // The phones are disposed before their crashes are checked and before the folder they use
        // is deleted.
        _phones.ForEach(p => p.Dispose());
        Assert.All(_phones, p => Assert.Empty(p.Crashes));
        if (Directory.Exists(DeviceFolder))
            Directory.Delete(DeviceFolder, true);
    }
}
