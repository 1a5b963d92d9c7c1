namespace MyStop.Helpers
{
    /// <summary>
    /// Service versions that changed what the app may call, compared with the version the
    /// district's service reports (AppSettings.ServiceVersion).
    /// </summary>
    public static class Versioning
    {
        public static readonly Version V10151271 = new(1, 0, 15127, 1);
        public static readonly Version V19 = new(1, 9);
        public static readonly Version V20160841 = new(2, 0, 16084, 1);
        public static readonly Version V21161131 = new(2, 1, 16113, 1);

        /// <summary>
        /// False while the service version is unknown or not a version number.
        /// </summary>
        public static bool IsNewerThan(Version version) =>
            Version.TryParse(AppSettings.ServiceVersion, out var serviceVersion) && serviceVersion > version;
    }
}
