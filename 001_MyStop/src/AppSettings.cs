/*
 * Keeps the app's persistent settings as static properties. Each property reads and writes one
 * MAUI Preferences entry named by a private key constant and falls back to a fixed default when
 * the entry is absent. The exception is Password, which lives in SecureStorage and is moved there
 * from Preferences the first time it is read. Other code, such as App.Logout, OnSleep and
 * OnResume, writes these values directly, so a change to a key or a default affects every caller
 * at once.
 */
using Microsoft.Maui.Storage;

namespace MyStop
{
    public static class AppSettings
    {
        /// <summary>
        /// Fallback that string getters return when their Preferences entry has never been written.
        /// </summary>
        private static readonly string SettingsDefault = string.Empty;
        /// <summary>
        /// Each constant is the Preferences key for one setting, so renaming a value makes entries
        /// saved under the old key unreachable.
        /// </summary>
        private const string UserSettingsKey = "user_settings_key";
        private const string SchoolDistrictSettingsKey = "SchoolDistrictKey";
        private const string PasswordSettingsKey = "password_settings_key";
        private const string ApiUrlSettingsKey = "ApiUrlSettingsKey";
        private const string LastKnownLatKey = "LastKnownLatKey";
        private const string LastKnownLonKey = "LastKnownLonKey";
        private const string SerialKey = "SerialKey";
        private const string LoginGuidKey = "LoginGuidKey";
        private const string InternalModeKey = "InternalModeKey";
        private const string ServiceVersionKey = "ServiceVersionKey";
        private const string DistrictRecordIdKey = "DistrictRecordIdKey";
        private const string IsSchoolDistrictFoundKey = "IsSchoolDistrictFoundKey";
        private const string AppSleepDateTimeKey = "AppSleepDateTimeKey";
        private const string AppResumeDateTimeKey = "AppResumeDateTimeKey";
        private const string RouteShiftMinutesKey = "RouteShiftMinutesKey";
        private const string RouteShiftStartDateTimeKey = "RouteShiftStartDateTimeKey";
        private const string RouteShiftEndDateTimeKey = "RouteShiftEndDateTimeKey";
        private const string AndroidLocationPermissionCheckedKey = "AndroidLocationPermissionCheckedKey";

        /// <summary>
        /// The caller supplies the key, so any Preferences entry can be read or written as a bool
        /// here; a missing entry returns the given default, false unless another is passed.
        /// </summary>
        public static bool GetNotificationSetting(string setting, bool value = false) => Microsoft.Maui.Storage.Preferences.Default.Get(setting, value);
        public static void SetNotificationSetting(string setting, bool value) => Microsoft.Maui.Storage.Preferences.Default.Set(setting, value);

        public static string LoginID
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(UserSettingsKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(UserSettingsKey, value);
        }

        public static string Password
        {
            get
            {
                // Blocks on the async SecureStorage call so the property can stay synchronous; a
                // missing entry yields null.
                var stored = SecureStorage.Default.GetAsync(PasswordSettingsKey).GetAwaiter().GetResult();
                // The move runs only when SecureStorage has nothing and Preferences still holds
                // the key. For example, with "abc" in Preferences, the first read copies it to
                // SecureStorage and deletes it from Preferences, and later reads take the
                // SecureStorage branch.
                if (stored is null && Microsoft.Maui.Storage.Preferences.Default.ContainsKey(PasswordSettingsKey))
                {
                    // Move a value kept by earlier versions into secure storage
                    var legacy = Microsoft.Maui.Storage.Preferences.Default.Get(PasswordSettingsKey, SettingsDefault);
                    Microsoft.Maui.Storage.Preferences.Default.Remove(PasswordSettingsKey);
                    // An empty value is not copied, but the Preferences entry is still removed
                    // above.
                    if (!string.IsNullOrEmpty(legacy))
                    {
                        SecureStorage.Default.SetAsync(PasswordSettingsKey, legacy).GetAwaiter().GetResult();
                    }
                    // Returning the moved value directly avoids a second SecureStorage read in the
                    // same call.
                    stored = legacy;
                }
                return stored ?? SettingsDefault;
            }
            set
            {
                // Removing the Preferences copy first stops the getter from later moving an older
                // value back after this setter clears SecureStorage.
                Microsoft.Maui.Storage.Preferences.Default.Remove(PasswordSettingsKey);
                // Null or empty deletes the secure entry rather than storing it, which is how
                // App.Logout clears the password.
                if (string.IsNullOrEmpty(value))
                {
                    SecureStorage.Default.Remove(PasswordSettingsKey);
                }
                else
                {
                    SecureStorage.Default.SetAsync(PasswordSettingsKey, value).GetAwaiter().GetResult();
                }
            }
        }

        public static string SchoolDistrict
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(SchoolDistrictSettingsKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(SchoolDistrictSettingsKey, value);
        }

        public static string ApiUrl
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(ApiUrlSettingsKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(ApiUrlSettingsKey, value);
        }

        public static string LastKnownLatitude
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(LastKnownLatKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(LastKnownLatKey, value);
        }

        public static string LastKnownLongitude
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(LastKnownLonKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(LastKnownLonKey, value);
        }
        public static string Serial
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(SerialKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(SerialKey, value);
        }

        public static string LoginGuid
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(LoginGuidKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(LoginGuidKey, value);
        }

        public static string InternalMode
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(InternalModeKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(InternalModeKey, value);
        }

        public static string ServiceVersion
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(ServiceVersionKey, SettingsDefault);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(ServiceVersionKey, value);
        }

        public static int DistrictRecordId
        {
            // Reads 0 when no district id has been saved.
            get => Microsoft.Maui.Storage.Preferences.Default.Get(DistrictRecordIdKey, 0);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(DistrictRecordIdKey, value);
        }

        public static bool IsSchoolDistrictFound
        {
            // Defaults to true when unset; App.Logout writes false explicitly, so after a logout
            // the stored false wins over this default.
            get => Microsoft.Maui.Storage.Preferences.Default.Get(IsSchoolDistrictFoundKey, true);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(IsSchoolDistrictFoundKey, value);
        }

        public static DateTime AppSleepDateTime
        {
            // With no saved value, the default is the time of the read, not a fixed past time, so
            // code comparing the sleep and resume times sees "now" until OnSleep and OnResume have
            // written them.
            get => Microsoft.Maui.Storage.Preferences.Default.Get(AppSleepDateTimeKey, DateTime.Now);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(AppSleepDateTimeKey, value);
        }

        public static DateTime AppResumeDateTime
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(AppResumeDateTimeKey, DateTime.Now);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(AppResumeDateTimeKey, value);
        }

        public static int RouteShiftMinutes
        {
            // Reads 0 minutes when no shift length has been saved.
            get => Microsoft.Maui.Storage.Preferences.Default.Get(RouteShiftMinutesKey, 0);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(RouteShiftMinutesKey, value);
        }

        public static string RouteShiftStartDateTime
        {
            // Start and end are kept as strings. The default is today's midnight formatted by
            // DateTime.ToString with the current culture, so parsing it back depends on that same
            // culture.
            get => Microsoft.Maui.Storage.Preferences.Default.Get(RouteShiftStartDateTimeKey, DateTime.Now.Date.ToString());
            set => Microsoft.Maui.Storage.Preferences.Default.Set(RouteShiftStartDateTimeKey, value);
        }

        public static string RouteShiftEndDateTime
        {
            get => Microsoft.Maui.Storage.Preferences.Default.Get(RouteShiftEndDateTimeKey, DateTime.Now.Date.ToString());
            set => Microsoft.Maui.Storage.Preferences.Default.Set(RouteShiftEndDateTimeKey, value);
        }

        public static bool AndroidLocationPermissionChecked
        {
            // Reads false until something records that the Android location permission was
            // checked.
            get => Microsoft.Maui.Storage.Preferences.Default.Get(AndroidLocationPermissionCheckedKey, false);
            set => Microsoft.Maui.Storage.Preferences.Default.Set(AndroidLocationPermissionCheckedKey, value);
        }
    }
}
