// The phone stand-in's entry point. Settings come from environment variables:
//   MYSTOP_DIRECTORY_URL  the directory service the app asks for districts (App.AzureBaseUrl)
//   MYSTOP_DEVICE_DATA    the folder that keeps this phone's preferences and secure storage
//   MYSTOP_LOCATION       the phone's position, "latitude,longitude"
//   MYSTOP_STREETS        the street file for reverse geocoding (streets.json beside the program)
//   MYSTOP_OFFLINE        1 to start with no network
using System.Globalization;
using Microsoft.Maui.Devices.Sensors;
using MyStop.Device;

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

var position = Setting("MYSTOP_LOCATION", "44.9800,-93.2650").Split(',');
var settings = new PhoneSettings(
    Setting("MYSTOP_DIRECTORY_URL", "http://127.0.0.1:5080/api/"),
    Setting("MYSTOP_DEVICE_DATA", Path.Combine(Path.GetTempPath(), "mystop-device")),
    new Location(double.Parse(position[0], CultureInfo.InvariantCulture), double.Parse(position[1], CultureInfo.InvariantCulture)),
    Setting("MYSTOP_STREETS", Path.Combine(AppContext.BaseDirectory, "streets.json")),
    Setting("MYSTOP_OFFLINE", "0") == "1");

var phone = Phone.Start(settings);
await phone.RunCommands(Console.In);
