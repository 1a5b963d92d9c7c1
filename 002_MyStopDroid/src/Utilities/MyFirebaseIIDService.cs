/*
 * Builds a push-registration record for the device's Firebase token and hands it to DataHelper,
 * tagged with the serial, login GUID, device id and platform so messages can target this device. A
 * token reaches SendRegistrationToServer either from OnTokenRefresh, when Firebase issues a new
 * one, or from Register, called with MainActivity. The refresh path runs only while
 * MainActivity.instance exists, and Register skips a null or empty token. The hub name and key are
 * static fields shared by every call.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Firebase.Iid;
using Java.Net;
using MyStop.Models;
using WindowsAzure.Messaging;
using MyStop.Helpers;
using Android;
using Android.Content.PM;
using Android.Graphics;

namespace MyStop.Droid.Utilities
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "MyFirebaseIIDService";

        public static string[] SENDER_IDS = new string[] { "<firebase-sender-id>" };

        public static string HUB_NAME = "mystopnotificationhub";
        public static string HUB_LISTEN_SECRET = "<hub-listen-key>";
        public static NotificationHub hub;
        public static string Serial;
        public static string LoginId;
        public static string LoginGUID;
        public static int counter = 0;


        public override void OnTokenRefresh()
        {
            if (MainActivity.instance != null)
            {
                var refreshedToken = FirebaseInstanceId.Instance.Token;
                Log.Debug(TAG, "FCM token: " + refreshedToken);
                SendRegistrationToServer(refreshedToken, this);
            }
        }

        // Being async void, callers cannot await it, and an exception after the await is not
        // returned to them.
        public static async void SendRegistrationToServer(string token, Context ctx)
        {
            // When InternalMode is "true" in any letter case, the hub name and key switch to the
            // QA values; they are static, so the switch stays for all later calls in the process.
            if (AppSettings.InternalMode.Equals("true", StringComparison.CurrentCultureIgnoreCase))
            {
                HUB_NAME = "mystopqa";
                HUB_LISTEN_SECRET = "<qa-hub-listen-key>";
            }
            var connectionString = ConnectionString.CreateUsingSharedAccessKeyWithListenAccess(new URI("sb://notifications-ns.example/"), HUB_LISTEN_SECRET);
            hub = new NotificationHub(HUB_NAME, connectionString, ctx);

            var tags = new List<string>();

            if (hub != null)
            {
                var devices = new MyDeviceInfo();
                // Serial comes from the static field and the GUID from AppSettings, so each must
                // be set before registration for its tag to carry a value.
                tags.Add(Serial);
                tags.Add("ixrolia");
                tags.Add("android");
                tags.Add(AppSettings.LoginGuid);
                tags.Add(devices.Id);
                RegistrationInfo info = new RegistrationInfo
                {
                    RegistrationId = token,
                    DeviceId = devices.Id,
                    Tags = tags,
                    DeviceType = devices.Platform.ToString(),
                    NotificationHub = HUB_NAME,
                };

                // NotificationHub in the record carries the name chosen above, so the QA switch
                // also reaches the server.
                await new DataHelper().RegisterForNotification(info);
            }
        }

        internal static void Register(MainActivity mainActivity)
        {
            string token = FirebaseInstanceId.Instance.Token;

            if (!string.IsNullOrEmpty(token))
            {
                Log.Debug(TAG, "FCM token: " + token);
                SendRegistrationToServer(token, mainActivity);
            }
        }
    }
}
