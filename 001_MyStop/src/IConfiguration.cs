/*
 * Declares the platform services that shared code calls: device ID lookup, a progress HUD with an
 * optional message, showing the main page and logging out, registering for notifications by tag,
 * saving text to a file, dialing a number, and reading package and version info.
 */
namespace MyStop
{
    public interface IDeviceID
    {
        string DeviceId(string deviceId);

    }

    public interface IHud
    {
        void Show();
        void Show(string message);
        void Dismiss();
    }

    public interface ILoginManager
    {
        void ShowMainPage();
        void Logout();
        void RegisterForNotifications(string tag);
    }

    public interface ISaveFile
    {
        void SaveText(string fileName, string content);
    }

    public interface IDialer
    {
        bool Dial(string number);
    }

    public interface IInfoService
    {
        string PackageName { get; }
        string AppVersionName { get; }
        string AppVersionCode { get; }
    }
}
