// Part of the phone stand-in: the services the Android head supplies to the shared code.
using MyStop.Helpers;
using MyStop.Interfaces;
using MyStop.Models;

namespace MyStop.Device;

class PhoneHud : IHud
{
    public void Show(string message = "") => Phone.Say("[busy] " + message);
    public void Dismiss() { }
}

/// <summary>Appends to a file in the device folder, as the Android head's SaveFile does.</summary>
class PhoneSaveFile(string folder) : ISaveFileManager
{
    public void SaveText(string fileName, string content)
    {
        File.AppendAllText(Path.Combine(folder, fileName), content);
        Phone.Say("[file] wrote " + fileName);
    }
}

/// <summary>A device id made once and kept in the device folder.</summary>
class PhoneDeviceId(string folder) : IDeviceID
{
    public string GetDeviceId() => Phone.KeptValue(folder, "device-id");
}

/// <summary>
/// The platform's push registration: takes this device's push token and sends it to the district's
/// service with the tags the Android head registers under.
/// </summary>
class PhonePushNotificationManager(string folder) : IPushNotificationManager
{
    public const string HubName = "mystopnotificationhub";

    public async void RegisterForNotifications(string tag)
    {
        var device = new MyDeviceInfo();
        var info = new RegistrationInfo
        {
            RegistrationId = Phone.KeptValue(folder, "push-token"),
            DeviceId = device.Id,
            DeviceType = device.Platform.ToString(),
            NotificationHub = HubName,
            Tags = [tag, "ixrolia", "android", AppSettings.LoginGuid, device.Id],
        };
        await ServiceHelper.GetService<IDataHelper>().RegisterForNotification(info);
        Phone.Say("[push] registered for " + tag);
    }
}
