/*
 * Builds the tab bar behaviour of the app shell. On iOS each tab icon is redrawn in the primary or
 * the unselected color when the shell appears or the section changes. The message tab is shown
 * once the cached district messaging info has OpcEnabled set. That info lives in
 * Globals.MessagingInfo, is refreshed when UserTabs appears while online, and is read by the
 * constructor and both handlers.
 */
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using MyStop.Helpers;
using MyStop.Interfaces;
using System.ComponentModel;

namespace MyStop;

public partial class AppShell
{
    /// <summary>
    /// These are fallback colors. The constructor replaces them with the Primary and Gray600
    /// resources when those keys exist.
    /// </summary>
    private Color PrimaryColor = Color.FromArgb("#FF40528f");
    private Color UnSelectedColor = Color.FromArgb("#FF404040");

    public AppShell()
    {
        InitializeComponent();

        if (Resources.TryGetValue("Primary", out var primary))
        {
            PrimaryColor = (Color)primary;
        }

        if (Resources.TryGetValue("Gray600", out var gray))
        {
            UnSelectedColor = (Color)gray;
        }

        if (Globals.MessagingInfo is { OpcEnabled: true })
        {
            shMessage.IsVisible = true;
        }
    }

    private void RedrawTabs()
    {
        // On other platforms the icons are left as they are.
        if (DeviceInfo.Platform != DevicePlatform.iOS) return;

        for (var index = 0; index < MyTabbar.Items.Count; index++)
        {
            // Every tab icon must be a FontImageSource or this cast throws. The glyph and font are
            // copied into a new source, and only the color depends on whether the tab is current.
            var fIcon = (FontImageSource)MyTabbar.Items[index].Icon;

            var currentPage = MyTabbar.CurrentItem == MyTabbar.Items[index];

            MyTabbar.Items[index].Icon = new FontImageSource
            {
                Glyph = fIcon.Glyph,
                FontFamily = fIcon.FontFamily,
                Color = currentPage ? PrimaryColor : UnSelectedColor
            };
        }
    }

    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        if (args.Source == ShellNavigationSource.ShellSectionChanged)
        {
            RedrawTabs();
        }

        base.OnNavigated(args);
    }

    protected override async void OnAppearing()
    {
        RedrawTabs();
        // Each time the shell appears it moves to the Map tab inside UserTabs.
        await Shell.Current.GoToAsync("//UserTabs/Map");
    }

    private async void UserTabs_Appearing(object? sender, EventArgs e)
    {
        // When offline, the previously cached messaging info is kept.
        if (await Utilities.CheckInternet())
        {
            Globals.MessagingInfo = await ServiceHelper.GetService<IDataHelper>().GetDistrictMessagingInfo();
        }

        if (Globals.MessagingInfo is { OpcEnabled: true })
        {
            shMessage.IsVisible = true;
        }
    }

    private async void BindableObject_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The handler is async void, so any failure during the refresh is caught and dropped here.
        try
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName != nameof(CurrentItem)) return;
            // The resume checks whether the Map tab is the one shown.
            App.CurrentApp.IsMapPageInFocus = MyTabbar.CurrentItem?.Title == "Map";
            if (Globals.CheckInternetLogin)
            {
                await Utilities.RefreshAfterInternetAvailable();
            }


            if (!shMessage.IsVisible && Globals.MessagingInfo is { OpcEnabled: true })
            {
                shMessage.IsVisible = true;
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }
}
