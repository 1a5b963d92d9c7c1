namespace MyStop.Helpers
{
    /// <summary>
    /// Resolves the app's registered services from the running platform application.
    /// </summary>
    public static class ServiceHelper
    {
        public static T GetService<T>() => Current.GetService<T>();

        public static IServiceProvider Current => IPlatformApplication.Current!.Services;
    }
}
