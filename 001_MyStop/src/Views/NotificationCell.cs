/*
 * List cell showing a notification's Description next to a switch bound to its Value. Once
 * App.current.IsSetupLoaded is true, toggling the switch saves the whole App.user.Notifications
 * list to the server. Failures are reported as an "errorsaving" message through MessagingCenter
 * with a SetupPage sender.
 */
using System;
using Plugin.Connectivity;
using Xamarin.Forms;
using MyStop.models;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using System.Threading;
using System.Diagnostics;

namespace MyStop.views
{
    public class NotificationCell : ViewCell
    {
        CancellationTokenSource cts;

        public NotificationCell()
        {
            var abiLabel = new Label();
            abiLabel.SetBinding(Label.TextProperty, "Description");
            abiLabel.HorizontalTextAlignment = TextAlignment.Start;

            var switch_ = new Switch();
            switch_.SetBinding(Switch.IsToggledProperty, "Value");
            switch_.HorizontalOptions = LayoutOptions.EndAndExpand;
            switch_.Toggled += (object sender, ToggledEventArgs args) =>
            {
                // Setting Value through the binding can also raise Toggled while the list is
                // filled; this check keeps such changes from triggering a save before setup has
                // loaded.
                if (App.current.IsSetupLoaded)
                {
                    SaveNotificationSubscription();
                }
            };

            var mainGrid = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(0, 15, 0, 0) };
            var hGrid = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 15 };

            hGrid.Children.Add(abiLabel);
            hGrid.Children.Add(switch_);

            mainGrid.Children.Add(hGrid);
            View = mainGrid;
        }

        /// <summary>
        /// Builds one NotificationData per entry in App.user.Notifications, each tagged with this
        /// device's Id, and sends them in a single SaveNotifSettings call; in each of the three
        /// outcomes the overlay is dismissed on the main thread.
        /// </summary>
        private async void SaveNotificationSubscription()
        {
            var hud = DependencyService.Get<IHud>();
            if (hud != null)
                hud.Show(resources.AppStrings.Save);

            List<NotificationData> listNotif = new List<NotificationData>();
            var device_info = new DeviceInfo();

            try
            {
                // Every notification is sent, not only the toggled one, so the server gets the
                // full current state each time.
                foreach (PushNotification notif in App.user.Notifications)
                {
                    var n = new NotificationData
                    {
                        DeviceId = device_info.Id,
                        IsNotificationEnabled = notif.Value,
                        NotificationTypeCode = notif.NotificationTypeCode
                    };

                    listNotif.Add(n);
                }

                var dh = new Helpers.DataHelper();

                HttpResponseMessage response = await dh.SaveNotifSettings(listNotif);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (hud != null)
                            hud.Dismiss();
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (hud != null)
                            hud.Dismiss();

                        //if error, send results to user
                        MessagingCenter.Send<SetupPage, string>(new SetupPage(), "errorsaving", response.ReasonPhrase);
                    });
                }
            }
            catch (Exception e)
            {
                // Any exception in the loop or the request, such as one from a null App.user, is
                // logged to App Center and replaced by a fixed message rather than escaping this
                // async void method.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (hud != null)
                        hud.Dismiss();

                    //if error, send results to user
                    MessagingCenter.Send<SetupPage, string>(new SetupPage(), "errorsaving", "Unable to save the notification settings.");
                });
            }
        }
    }
}
