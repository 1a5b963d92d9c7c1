// The phone stand-in: starts MyStop as Android would (MauiProgram, App, its window, OnStart) and
// plays the platform's part: main thread, Essentials, platform services and alerts. The screen
// is printed as text after each change.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Networking;
using MyStop.Interfaces;

namespace MyStop.Device;

public record PhoneSettings(string DirectoryUrl, string DataFolder, Location Position, string StreetsFile, bool Offline = false);

public sealed partial class Phone : IPlatformApplication
{
    static readonly object OutputGate = new();

    public static void Say(string line)
    {
        lock (OutputGate)
        {
            Console.WriteLine(line);
        }
    }

    /// <summary>A value made once per device folder and kept there.</summary>
    public static string KeptValue(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        if (!File.Exists(path))
        {
            File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        }
        return File.ReadAllText(path);
    }

    readonly PhoneSettings settings;
    readonly PhoneConnectivity connectivity = new();
    readonly MainLoop loop = new();

    public IServiceProvider Services { get; private set; } = null!;
    public IApplication Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    Phone(PhoneSettings settings) => this.settings = settings;

    public static Phone Start(PhoneSettings settings)
    {
        Directory.CreateDirectory(settings.DataFolder);
        Requests.Watch();
        var phone = new Phone(settings);
        phone.loop.Idle += phone.PrintIfChanged;
        phone.InstallPlatform();
        phone.loop.InvokeAsync(phone.Boot).GetAwaiter().GetResult();
        return phone;
    }

    void InstallPlatform()
    {
        DispatcherProvider.SetCurrent(loop);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new Func<bool>(() => loop.IsMainThread), new Action<Action>(loop.Post)]);

        Essentials.Install(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", new PhonePreferences(new JsonStore(Path.Combine(settings.DataFolder, "preferences.json"))));
        Essentials.Install(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", new PhoneSecureStorage(new JsonStore(Path.Combine(settings.DataFolder, "securestorage.json"))));
        connectivity.Set(settings.Offline ? NetworkAccess.None : NetworkAccess.Internet);
        Essentials.Install(typeof(Connectivity), "SetCurrent", connectivity);
        Essentials.Install(typeof(Geolocation), "SetDefault", new PhoneGeolocation(settings.Position));
        Essentials.Install(typeof(Geocoding), "SetCurrent", new PhoneGeocoding(ReadStreets(settings.StreetsFile)));
        Essentials.Install(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
        Essentials.Install(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
        Essentials.Install(typeof(Microsoft.Maui.ApplicationModel.Communication.PhoneDialer), "SetDefault", new PhoneDialer());
        Essentials.Install(typeof(Microsoft.Maui.ApplicationModel.Communication.Email), "SetDefault", new PhoneEmail());
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new PhoneFontSizes());
    }

    /// <summary>Android's sizes for the named font sizes.</summary>
    sealed class PhoneFontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            _ => 14,
        };
    }

    static List<PhoneGeocoding.Street> ReadStreets(string path) =>
        File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<List<PhoneGeocoding.Street>>(File.ReadAllText(path)) ?? [] : [];

    void Boot()
    {
        var mauiApp = MauiProgram.CreateMauiApp();

        var platform = new ServiceCollection();
        platform.AddSingleton<IHud, PhoneHud>();
        platform.AddSingleton<ISaveFileManager>(new PhoneSaveFile(settings.DataFolder));
        platform.AddSingleton<IPushNotificationManager>(new PhonePushNotificationManager(settings.DataFolder));
        platform.AddSingleton<IDeviceID>(new PhoneDeviceId(settings.DataFolder));
        platform.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => ShowAlert);
        platform.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (_, _) => ShowActionSheet);
        Services = new LayeredServices(platform.BuildServiceProvider(), mauiApp.Services);
        IPlatformApplication.Current = this;

        var app = (MyStop.App)Services.GetRequiredService<IApplication>();
        Application = app;
        app.AzureBaseUrl = settings.DirectoryUrl;

        var context = new MauiContext(Services);
        // The window opens on the app's first page.
        Say(lastScreen = DescribeScreen(app.MainPage));
        Window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
        Window.Handler = new PhoneWindowHandler(context);
        // A page that is shown is drawn, however soon it is replaced.
        Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page))
            {
                PrintIfChanged();
            }
        };
        Window.ModalPushed += (_, _) => PrintIfChanged();
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        // Answers at once without waiting for a tap: true when the alert has an accept button,
        // false otherwise. In MAUI the task completes only when the user chooses.
        Say($"[alert] {alert.Title}: {alert.Message} [{alert.Accept ?? alert.Cancel}]");
        return Task.FromResult(alert.Accept != null);
    }

    Task<string> ShowActionSheet(Page page, ActionSheetArguments sheet)
    {
        Say($"[sheet] {sheet.Title}: {string.Join(" | ", sheet.Buttons)}");
        // Always picks the cancel button, with no user choice; the task gives null when the sheet
        // has no cancel button.
        return Task.FromResult(sheet.Cancel);
    }

    /// <summary>The window's platform side: it only holds the context the window's services come from.</summary>
    sealed class PhoneWindowHandler : ElementHandler<IWindow, object>
    {
        public PhoneWindowHandler(IMauiContext context) : base(new PropertyMapper<IWindow, PhoneWindowHandler>())
        {
            SetMauiContext(context);
        }

        /// <summary>
        /// No native window is made; the platform element is a bare object.
        /// </summary>
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>The platform's services first, then the app's.</summary>
    sealed class LayeredServices(ServiceProvider platform, IServiceProvider app) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => platform.GetService(serviceType) ?? app.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            platform.GetKeyedService(serviceType, serviceKey) ?? (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceType);
    }
}
