/*
 * Turns incoming Firebase messages into an Android notification and an in-app dialog.
 * OnMessageReceived takes the text from the notification payload, or else from the data payload's
 * "message" key, and SendNotification drops it unless LoginID differs from the empty string and
 * the text is non-empty. CreateNotification builds a notification through NotificationCompat
 * before Android O or through a notification channel on O and later, both opening SplashActivity
 * with the text attached, and then DialogNotify shows the same text in an alert over MainActivity.
 * The static counter is shared by all notifications as both badge number and notification id.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Firebase.Messaging;
using System;
using Android.Graphics;
using MyStop.Models;
using System.Xml.Serialization;
using System.IO;
using System.Timers;

namespace MyStop.Droid.Utilities
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "MyFirebaseMsgService";
        public static int counter;


        public override void OnMessageReceived(RemoteMessage message)
        {
            Log.Debug(TAG, "From: " + message.From);

            // Check if message contains a notification payload.
            if (message.GetNotification() != null)
            {
                Log.Debug(TAG, "Notification Message Body: " + message.GetNotification().Body);
                SendNotification(message.GetNotification().Body);
                // Returning here means a message carrying both payloads shows only the
                // notification body.
                return;
            }

            // Check if message contains a data payload.
            if (message.Data != null)
            {
                // Data messages without a "message" key produce nothing.
                if (message.Data.ContainsKey("message"))
                {
                    Log.Debug(TAG, "Notification Message: " + message.Data["message"]);
                    SendNotification(message.Data["message"]);
                }
            }
        }

        void SendNotification(string messageBody)
        {
            if (AppSettings.LoginID != "" && !string.IsNullOrEmpty(messageBody))
            {
                // Only this exact, case-sensitive text sets the password-changed flag, which makes
                // the dialog's Ok button log the user out.
                if (messageBody.Equals("Your password has changed"))
                {
                    CreateNotification(this, "My Stop", messageBody, true);
                } else {
                    CreateNotification(this, "MyStop", messageBody, false);
                }
            }
        }


        void CreateNotification(Context context, string title, string desc, bool isPasswordChanged)
        {
            if (Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
            {
                NotificationManager notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
                Intent intent = new Intent(this, typeof(SplashActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.PutExtra("notification", desc);
                // Request code 0 with UpdateCurrent makes every notification share one
                // PendingIntent whose extra is overwritten by the newest text, so tapping an older
                // notification opens the splash with the latest message.
                PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent);

                var builder = new NotificationCompat.Builder(this);
                // Text over 35 characters also gets BigTextStyle so the expanded view shows it in
                // full; the collapsed content text is the same either way.
                if (desc.Length > 35)
                {
                    NotificationCompat.BigTextStyle bigTextStyle = new NotificationCompat.BigTextStyle();
                    bigTextStyle.BigText(desc);
                    builder.SetStyle(bigTextStyle);
                    builder.SetContentText(desc);
                }
                else {
                    builder.SetContentText(desc);
                }
                builder.SetLargeIcon(BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.icon));
                builder.SetSmallIcon(Resource.Drawable.white_buses);
                builder.SetContentTitle(title);
                builder.SetAutoCancel(true);
                // Only the vibrate default, so the phone vibrates while the explicit sound below
                // is played.
                builder.SetDefaults((int)NotificationDefaults.Vibrate);
                // The badge shows the counter before the increment, while Notify uses the value
                // after it: counter 99 shows 99, becomes 100, is reset to 1 and posts with id 1,
                // replacing any notification still showing with that id.
                builder.SetNumber(counter);
                builder.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification));
                builder.SetContentIntent(pendingIntent);
                counter++;
                if (counter > 99) { counter = 1; }
                if (notificationManager != null)
                    notificationManager.Notify(counter, builder.Build());
            }
            else
            {

                // On O and later the title comes from this object's default "My Stop", not from
                // the title argument, which only the dialog uses.
                PushNotificationMessage message = new PushNotificationMessage();
                if (!string.IsNullOrEmpty(desc))
                {
                    NotificationManager notificationManager = NotificationManager.FromContext(this);
                    Intent intent = new Intent(this, typeof(SplashActivity));
                    intent.AddFlags(ActivityFlags.ClearTop);
                    intent.PutExtra("notification", desc);
                    PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent);

                    // The channel id is the package name; the channel is created on first use and
                    // reused afterwards, and Android keeps a channel's sound and vibration
                    // settings once created, so changes here reach only devices where it does not
                    // yet exist.
                    var channelId = this.PackageName;
                    NotificationChannel channel = notificationManager.GetNotificationChannel(channelId);
                    if (channel == null)
                    {
                        channel = new NotificationChannel(channelId, "MyStop Notifications", NotificationImportance.Default);
                        channel.EnableVibration(true);
                        channel.EnableLights(true);
                        if (!channel.CanShowBadge())
                        {
                            channel.SetShowBadge(true);
                        }
                        channel.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification), new AudioAttributes.Builder()
                                   .SetUsage(AudioUsageKind.Notification)
                                   .Build());
                        channel.LockscreenVisibility = NotificationVisibility.Public;
                        notificationManager.CreateNotificationChannel(channel);
                    }
                    var builder = new Notification.Builder(this, channel.Id);

                    if (desc.Length > 35)
                    {
                        Notification.BigTextStyle bigTextStyle = new Notification.BigTextStyle();
                        bigTextStyle.BigText(desc);
                        builder.SetStyle(bigTextStyle);
                        builder.SetContentText(desc);
                    }
                    else {
                        builder.SetContentText(desc);
                    }
                    builder.SetLargeIcon(BitmapFactory.DecodeResource(Resources, Resource.Drawable.icon));
                    builder.SetSmallIcon(Resource.Drawable.white_buses);
                    builder.SetContentTitle(message.Title);
                    builder.SetAutoCancel(true);
                    builder.SetBadgeIconType(NotificationBadgeIconType.Small);
                    builder.SetNumber(counter);
                    builder.SetContentIntent(pendingIntent);
                    counter++;
                    if(counter > 99) { counter = 1; }
                    if (notificationManager != null)
                        notificationManager.Notify(counter, builder.Build());
                }
            }

            // The dialog is shown after either branch, including when no notification was posted.
            DialogNotify(title, desc, isPasswordChanged);

        }

        // Only exceptions raised while posting to the UI thread, such as a null
        // MainActivity.instance, are caught; the lambda itself runs later on the UI thread,
        // outside this try.
        protected void DialogNotify(string title, string message, bool isPasswordChanged)
        {
            try
            {
                MainActivity.instance.RunOnUiThread(() =>
                {
                    AlertDialog.Builder alertDialog = new AlertDialog.Builder(MainActivity.instance);
                    AlertDialog alert = alertDialog.Create();
                    alert.SetTitle(title);
                    alert.SetButton("Ok", (c, ev) =>
                    {
                        alert.Dismiss();
                        // The logout runs only after the user presses Ok, and only for the
                        // password-changed message.
                        if (isPasswordChanged)
                        {
                            App.Logout();
                        }
                    });

                    alert.SetMessage(message);
                    alert.Show();

                });
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Only Title is read in this file, and only its constructor default.
    /// </summary>
    public class PushNotificationMessage
    {
        public string Message { get; set; }
        public string Title { get; set; }
        public int IconId { get; set; }

        public PushNotificationMessage()
        {
            Title = "My Stop";
        }
    }
}
