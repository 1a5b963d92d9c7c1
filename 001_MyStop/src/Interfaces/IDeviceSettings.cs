/*
 * Declares device and app queries: appearance, form factor, screen size, version text, session id,
 * push permission, logout confirmation and rating.
 */
using MyStop.Models;


namespace MyStop.Interfaces
{
    public interface IDeviceSettings
    {
        ValueTask<bool> IsDarkModeAsync();
        ValueTask<bool> IsTabletAsync();
        Task<RegistrationInfo> GetDefaultDeviceRegistrationAsync();
        ValueTask<bool> ArePushNotficationsAllowed();
        ValueTask<bool> ConfirmLogoutAsync();
        string GetVersion(bool shortenVersion);
        ValueTask<(int, int)> GetScreenDimensionsAsync();
        Task<bool> PerformAppRatingAsync();
        string GetSessionId();
        string ShortenVersionIfCommitPresent(string version);
        /// <summary>
        /// Static abstract, so it is called through a type parameter constrained to this interface,
        /// not through an instance.
        /// </summary>
        static abstract bool IsVirtual();
    }
}
