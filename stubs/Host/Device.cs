// Stand-in for the phone's device services that MAUI's net10.0 assemblies leave unimplemented:
// preferences kept in a file of the device folder, network state, camera, GPS with reverse
// geocoding, the app's folders, named font sizes, and reading a picked file; with the network off,
// the app's HTTP requests fail as on a phone without a connection.
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.Controls.Internals;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tempores.Host;

public sealed class Device : IPreferences, IConnectivity, IMediaPicker, IGeolocation, IGeocoding, IFileSystem, IFontNamedSizeService
{
    readonly string _preferencesFile;
    readonly JObject _preferences;

    public Device(string folder)
    {
        Folder = Directory.CreateDirectory(folder).FullName;
        Directory.CreateDirectory(AppDataDirectory);
        Directory.CreateDirectory(CacheDirectory);
        _preferencesFile = Path.Combine(Folder, "preferences.json");
        _preferences = File.Exists(_preferencesFile) ? JObject.Parse(File.ReadAllText(_preferencesFile)) : new JObject();
    }

    public string Folder { get; }

    /// <summary>The photo the camera takes next (`camera file`); none: the user cancels.</summary>
    public string? CameraPhoto { get; set; }

    /// <summary>The GPS fix (`gps lat lon [place]`); none: no fix.</summary>
    public Microsoft.Maui.Devices.Sensors.Location? Position { get; set; }

    /// <summary>The place name that reverse geocoding gives for the fix.</summary>
    public string? Place { get; set; }

    /// <summary>Makes this device the one that MAUI's Essentials use.</summary>
    public void Install()
    {
        Set(typeof(Preferences), "SetDefault");
        Set(typeof(Connectivity), "SetCurrent");
        Set(typeof(MediaPicker), "SetDefault");
        Set(typeof(Geolocation), "SetDefault");
        Set(typeof(Geocoding), "SetCurrent");
        Set(typeof(FileSystem), "SetCurrent");
        DependencyService.RegisterSingleton<IFontNamedSizeService>(this);
        _current = this;
        PatchFileReadingAndRequests();
    }

    void Set(Type essential, string setter) =>
        essential.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [this]);

    static bool _patched;
    static Device? _current;

    /// <summary>Files that the camera gives are read from the device's storage; requests go out only with the network on.</summary>
    static void PatchFileReadingAndRequests()
    {
        if (_patched)
            return;
        _patched = true;
        var harmony = new Harmony("tempores.host");
        harmony.Patch(
            typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic),
            prefix: new HarmonyMethod(typeof(Device).GetMethod(nameof(OpenRead), BindingFlags.Static | BindingFlags.NonPublic)));
        harmony.Patch(
            typeof(HttpClientHandler).GetMethod("SendAsync", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(HttpRequestMessage), typeof(CancellationToken)]),
            prefix: new HarmonyMethod(typeof(Device).GetMethod(nameof(Send), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    static bool Send(ref Task<HttpResponseMessage> __result)
    {
        // A real HttpClientHandler never looks at MAUI's connectivity; here each request fails
        // with HttpRequestException while NetworkAccess is None, and goes out in any other state
        // or when no device is installed.
        if (_current?.NetworkAccess != NetworkAccess.None)
            return true;
        __result = Task.FromException<HttpResponseMessage>(new HttpRequestException("No network connection"));
        return false;
    }

    static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    // Preferences
    public bool ContainsKey(string key, string? sharedName = null)
    {
        // sharedName is ignored by every preference member here, so all named containers share the
        // one file, where MAUI keeps each named container apart.
        lock (_preferences)
            return _preferences.ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_preferences)
        {
            _preferences.Remove(key);
            Save();
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_preferences)
        {
            _preferences.RemoveAll();
            Save();
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_preferences)
        {
            _preferences[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_preferences)
            return _preferences.TryGetValue(key, out var value) && value.Type != JTokenType.Null ? value.ToObject<T>()! : defaultValue;
    }

    void Save() => File.WriteAllText(_preferencesFile, _preferences.ToString(Formatting.Indented));

    // Connectivity
    public NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;

    public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkAccess == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];

    /// <summary>
    /// Never raised here, even when NetworkAccess is set, whereas MAUI raises it when the network
    /// state changes.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    // Camera
    public bool IsCaptureSupported => true;

    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) =>
        Task.FromResult(CameraPhoto == null ? null : new FileResult(CameraPhoto));

    /// <summary>
    /// The gallery never opens here: picking always gives null, as a cancel would.
    /// </summary>
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);

    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());

    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);

    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());

    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);

    // GPS and geocoding
    public bool IsListeningForeground => false;

    public bool IsEnabled => true;

    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;

    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed;

    public Task<Microsoft.Maui.Devices.Sensors.Location?> GetLastKnownLocationAsync() => Task.FromResult(Position);

    public Task<Microsoft.Maui.Devices.Sensors.Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Position);

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);

    public void StopListeningForeground() { }

    public Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude) =>
        Task.FromResult<IEnumerable<Placemark>>(Place == null ? [] : [new Placemark { FeatureName = Place, Location = new(latitude, longitude) }]);

    public Task<IEnumerable<Microsoft.Maui.Devices.Sensors.Location>> GetLocationsAsync(string address) =>
        Task.FromResult<IEnumerable<Microsoft.Maui.Devices.Sensors.Location>>([]);

    // The app's folders
    public string AppDataDirectory => Path.Combine(Folder, "data");

    public string CacheDirectory => Path.Combine(Folder, "cache");

    /// <summary>
    /// Every package file is missing here, where MAUI opens files bundled with the app.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);

    // Named font sizes
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small or NamedSize.Caption => 12,
        NamedSize.Medium or NamedSize.Body or NamedSize.Subtitle => 16,
        NamedSize.Large or NamedSize.Title => 20,
        _ => 14,
    };
}
