// Stand-in for Sentry.Maui (not served here): UseSentry and its options, handed on to the real
// core Sentry SDK. While the DSN is a placeholder the SDK is not started and events go nowhere.
using Sentry.Maui;

namespace Sentry.Maui
{
    public class SentryMauiOptions : SentryOptions
    {
        /// <summary>The phone stand-in has no screen to capture.</summary>
        public bool AttachScreenshot { get; set; }
    }
}

namespace Microsoft.Maui.Hosting
{
    public static class SentryMauiAppBuilderExtensions
    {
        public static MauiAppBuilder UseSentry(this MauiAppBuilder builder, Action<SentryMauiOptions> configureOptions)
        {
            var options = new SentryMauiOptions();
            configureOptions(options);
            if (Uri.TryCreate(options.Dsn, UriKind.Absolute, out _))
            {
                Sentry.SentrySdk.Init(options);
            }
            return builder;
        }
    }
}
