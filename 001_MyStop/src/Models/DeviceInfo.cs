using Plugin.DeviceInfo;
using Plugin.DeviceInfo.Abstractions;

using Xamarin.Forms;

namespace MyStop.models {
    /// <summary>
    /// Fills its values once on construction; call GetInfo again to refresh them.
    /// </summary>
    public class DeviceInfo {
        public string Model { get; private set; }
        public Platform Platform;
        public string Version { get; private set; }
        public string Id { get; private set; }

        IDeviceID iDId;

        public DeviceInfo() {
            GetInfo();
        }

        public string GenerateAppId(bool usingPhoneId = false, string prefix = null, string suffix = null) {
            return CrossDeviceInfo.Current.GenerateAppId(usingPhoneId, prefix, suffix); 
        }

        public void GetInfo() {
            IDeviceInfo deviceInfo = CrossDeviceInfo.Current;
            Platform = deviceInfo.Platform;
            Model = deviceInfo.Model;
            Version = deviceInfo.Version;

            // On iOS the id goes through the platform IDeviceID service, and a missing
            // registration makes this throw. Other platforms use the plugin id as is.
            switch (Device.RuntimePlatform) {
                case Device.iOS:
                    iDId = DependencyService.Get<IDeviceID>();
                    Id = iDId.DeviceId(deviceInfo.Id);
                    break;
                default:
                    Id = deviceInfo.Id;
                    break;
            }
        }
    }
}
