// Part of the phone stand-in: what Android supplies to MAUI Essentials, handed to MAUI through the
// internal SetDefault/SetCurrent hooks the platforms use.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace MyStop.Device;

static class Essentials
{
    public static void Install(Type essential, string hook, object implementation) =>
        essential.GetMethod(hook, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [implementation]);
}

/// <summary>Key-value pairs kept as JSON in one file of the device folder.</summary>
class JsonStore(string path)
{
    readonly object gate = new();
    Dictionary<string, JsonElement> values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new()
        : new();

    public bool ContainsKey(string key)
    {
        lock (gate) return values.ContainsKey(key);
    }

    public bool TryGet<T>(string key, out T value)
    {
        lock (gate)
        {
            if (values.TryGetValue(key, out var element))
            {
                value = element.Deserialize<T>()!;
                return true;
            }
        }
        value = default!;
        return false;
    }

    public void Set<T>(string key, T value)
    {
        lock (gate)
        {
            values[key] = JsonSerializer.SerializeToElement(value);
            Save();
        }
    }

    public bool Remove(string key)
    {
        lock (gate)
        {
            var removed = values.Remove(key);
            Save();
            return removed;
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            values.Clear();
            Save();
        }
    }

    void Save() => File.WriteAllText(path, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
}

class PhonePreferences(JsonStore store) : IPreferences
{
    static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null) => store.ContainsKey(Key(key, sharedName));
    public void Remove(string key, string? sharedName = null) => store.Remove(Key(key, sharedName));
    /// <summary>
    /// Clearing ignores sharedName and empties the whole preferences file, unlike MAUI's
    /// Preferences.Clear(sharedName), which clears only the named container.
    /// </summary>
    public void Clear(string? sharedName = null) => store.Clear();
    public void Set<T>(string key, T value, string? sharedName = null) => store.Set(Key(key, sharedName), value);
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        store.TryGet<T>(Key(key, sharedName), out var value) ? value : defaultValue;
}

class PhoneSecureStorage(JsonStore store) : ISecureStorage
{
    /// <summary>
    /// Values go into the JSON file as plain text, whereas MAUI's SecureStorage on Android encrypts
    /// them.
    /// </summary>
    public Task<string?> GetAsync(string key) => Task.FromResult(store.TryGet<string>(key, out var value) ? value : null);
    public Task SetAsync(string key, string value)
    {
        store.Set(key, value);
        return Task.CompletedTask;
    }
    public bool Remove(string key) => store.Remove(key);
    public void RemoveAll() => store.Clear();
}

class PhoneConnectivity : IConnectivity
{
    NetworkAccess access = NetworkAccess.Internet;

    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        access == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];

    public NetworkAccess NetworkAccess => access;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public void Set(NetworkAccess value)
    {
        access = value;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(access, ConnectionProfiles));
    }
}

/// <summary>The phone's position, from the MYSTOP_LOCATION setting.</summary>
class PhoneGeolocation(Location position) : IGeolocation
{
    public bool IsListeningForeground => false;
    public bool IsEnabled => true;
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed;

    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult<Location?>(Fix());
    /// <summary>
    /// The request's accuracy and timeout and the cancellation token are ignored: the fix is always
    /// the configured position, stamped with the current time.
    /// </summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult<Location?>(Fix());
    /// <summary>
    /// Listening never starts here and LocationChanged is never raised, unlike MAUI, where
    /// foreground listening reports position changes.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
    public void StopListeningForeground() { }

    Location Fix() => new(position.Latitude, position.Longitude, DateTimeOffset.Now);
}

/// <summary>Reverse geocoding from a file of named streets, each a line of points.</summary>
class PhoneGeocoding(List<PhoneGeocoding.Street> streets) : IGeocoding
{
    public record Street(string Name, string Locality, double[][] Points);

    const double MaxKm = 0.2;

    /// <summary>
    /// Instead of asking a platform geocoder, this returns at most one placemark: the street whose
    /// line passes within 0.2 km of the point, or none.
    /// </summary>
    public Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
    {
        var here = new Point(longitude, latitude);
        var nearest = streets
            .Select(street => (street, km: street.Points.Zip(street.Points.Skip(1),
                (a, b) => MapHelper.GetLatLongDistance(here, new Point(a[1], a[0]), new Point(b[1], b[0]), out _)).DefaultIfEmpty(double.MaxValue).Min()))
            .Where(s => s.km <= MaxKm)
            .OrderBy(s => s.km)
            .Select(s => new Placemark { Thoroughfare = s.street.Name, Locality = s.street.Locality, Location = new Location(latitude, longitude) })
            .Take(1);
        return Task.FromResult(nearest);
    }

    public Task<IEnumerable<Location>> GetLocationsAsync(string address) =>
        Task.FromResult(streets.Where(s => address.Contains(s.Name, StringComparison.OrdinalIgnoreCase))
            .Select(s => new Location(s.Points[0][0], s.Points[0][1])));

    static readonly MyStop.Helpers.MapHelper MapHelper = new();
}

class PhoneAppInfo : IAppInfo
{
    static readonly Version AppVersion = typeof(MyStop.App).Assembly.GetName().Version ?? new Version(1, 0);

    public string PackageName => "mystop";
    public string Name => "MyStop";
    public string VersionString => AppVersion.ToString(3);
    public Version Version => AppVersion;
    public string BuildString => AppVersion.ToString();
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Only prints a line, where MAUI opens the app's system settings page.
    /// </summary>
    public void ShowSettingsUI() => Phone.Say("[settings] app settings opened");
}

class PhoneDeviceInfo : IDeviceInfo
{
    public string Model => "phone stand-in";
    public string Manufacturer => "MyStop";
    public string Name => "phone";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

class PhoneDialer : IPhoneDialer
{
    public bool IsSupported => true;
    public void Open(string number) => Phone.Say("[dialer] calling " + number);
}

class PhoneEmail : IEmail
{
    public bool IsComposeSupported => true;

    public Task ComposeAsync(EmailMessage? message)
    {
        Phone.Say($"[email] new message to {string.Join(", ", message?.To ?? [])}, subject \"{message?.Subject}\"");
        return Task.CompletedTask;
    }
}
