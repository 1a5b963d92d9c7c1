using MyStop.Helpers;
using MyStop.Interfaces;

namespace MyStop.Models {
    /// <summary>
    /// Fills its values once on construction; call GetInfo again to refresh them.
    /// </summary>
    public class MyDeviceInfo {
        public string Model { get; private set; }
        public DevicePlatform Platform;
        public string Version { get; private set; }
        public string Id { get; private set; }

        IDeviceID iDId;

        public MyDeviceInfo() {
            GetInfo();
        }

        public void GetInfo() {
            IDeviceInfo deviceInfo = DeviceInfo.Current;
            Platform = deviceInfo.Platform;
            Model = deviceInfo.Model;
            Version = deviceInfo.VersionString;

            // The id comes from the platform IDeviceID service; MAUI has no device id of its own.
            iDId = ServiceHelper.GetService<IDeviceID>();
            Id = iDId.GetDeviceId();
        }
    }
}
