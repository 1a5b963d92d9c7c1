/*
 * Builds the MAUI app. It sets up Sentry error reporting, the community toolkit and maps, and
 * replaces the standard Map handler with CustomMapHandler. It also adds the fonts under alias
 * names and registers three helper services as singletons.
 */
using CommunityToolkit.Maui;
using Microsoft.Maui.Controls.Maps;
using MyStop.Helpers;
using MyStop.Interfaces;
using Sentry;
using Sentry.Maui;

namespace MyStop
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            
                builder.UseMauiApp<App>().UseSentry(options =>
            {
                options.Dsn = "<SENTRY_DSN>";
            
                options.AttachScreenshot = true;
                
                // Reports managed exceptions, and native exceptions on Android and iOS.
                options.IsGlobalModeEnabled = true;

                // Including source context in StackTrace for deeper insights in stacktraces when debugging.
                options.StackTraceMode = StackTraceMode.Enhanced;
                
                // Don't sent Server Failed Request Errors to sentry
                options.CaptureFailedRequests = false;
                
                // Track user session
                options.AutoSessionTracking = true;

                // About one in ten transactions is sampled for performance tracing.
                options.TracesSampleRate = 0.1;

                // The hook returns each event unchanged, so every captured event is sent.
                options.SetBeforeSend((sentryEvent, hint) =>
                {
                    return sentryEvent;
                });
            }).UseMauiCommunityToolkit().UseMauiMaps()
                .ConfigureMauiHandlers(handlers =>
                {
                    // Map controls are built by CustomMapHandler instead of the default handler.
                    handlers.AddHandler(typeof(Microsoft.Maui.Controls.Maps.Map), typeof(CustomMapHandler));
                }).ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that FontFamily values refer to.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                    fonts.AddFont("materialdesignicons-webfont.ttf", "MaterialDesignIcons");
                });

            // Each helper is a singleton, so one shared instance serves the whole app lifetime.
            builder.Services.AddSingleton<IDataHelper, DataHelper>();
            builder.Services.AddSingleton<IAlertService, AlertService>();
            builder.Services.AddSingleton<IMapHelper, MapHelper>();

            return builder.Build();
        }
    }
}
