/*
 * Hosts the Xamarin.Forms app on Android and acts as the native side of login and
 * push-notification calls. OnCreate publishes the activity in a static property that the other
 * platform services read. It then initializes Forms, maps and app links, checks Google Play
 * services, shows any notification text from the launch intent, and loads the shared app.
 * OnDestroy clears that property and dismisses any overlay still showing.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Util;
using Plugin.DeviceInfo;
using Xamarin.Forms;
using Android.Gms.Common;
using Xamarin.Forms.Platform.Android.AppLinks;
using XLabs.Platform.Droid;

namespace MyStop.Droid
{
    
    /// <summary>
    /// Lets view links with this scheme and host open the activity from a browser or another app.
    /// </summary>
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
              Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
              DataScheme = "ixrolia.garbero",
              DataHost = "mystop"
              )]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsApplicationActivity, ILoginManager, MyStop.Interfaces.IPushNotificationManager
    {
        public const string TAG = "MainActivity";

        // Set in OnCreate and cleared in OnDestroy only while it still points at this activity, so
        // every reader has to check it for null.
        public static MainActivity instance { get; private set; }

        public static MainActivity CurrentActivity
        {
            get { return instance; }
        }


        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Assigned before Forms starts and the app loads, so services called during startup
            // already find the activity.
            instance = this;

			Xamarin.Forms.Forms.Init(this, bundle);
            Xamarin.FormsMaps.Init(this, bundle);
            AndroidAppLinks.Init(this);

            DependencyService.Register<XLabs.Platform.Services.Geolocation.Geolocator>();

			if (this.Intent.Extras != null)
			{
				foreach (var key in this.Intent.Extras.KeySet())
				{
					if (key != null)
					{
						var value = this.Intent.Extras.GetString(key);
						Log.Debug(TAG, "Key: {0} Value: {1}", key, value);
					}
				}
			}
			// The result is unused here. On failure the user sees a dialog, and an unsupported
			// device also finishes the activity.
			IsPlayServicesAvailable();

			// A launch from a notification carries its text in this extra, and the text is shown
			// in a dialog over the app loaded next.
			string msg = this.Intent.GetStringExtra("notification");
            if (!string.IsNullOrEmpty(msg))
            {
                CreateAndShowDialog(msg, "My Stop");
			}
			LoadApplication(new App());
        }

		public bool IsPlayServicesAvailable()
		{
			int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
			if (resultCode != ConnectionResult.Success)
			{
				if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
				{
					var errorCode = GoogleApiAvailability.Instance.GetErrorString(resultCode);
					if (!string.IsNullOrEmpty(errorCode))
					{
						// Upper-casing makes the match on Google's error name case-insensitive;
						// any other resolvable error is shown by its raw name.
						if (errorCode.ToUpper() == "SERVICE_VERSION_UPDATE_REQUIRED")
						{
							CreateAndShowDialog("Please update your Google Play Services app", "MyStop");
						}
						else 
						{
							CreateAndShowDialog(errorCode, "MyStop");
						}
					}
				}
				else
				{
					CreateAndShowDialog("This device is not supported", "MyStop");
					Finish();
				}
				return false;
			}
			return true;
		}

        void CreateAndShowDialog(string message, string title)
        {
            try
            {
                var builder = new AlertDialog.Builder(this);
                builder.SetMessage(message);
                builder.SetTitle(title);
				var alert = builder.Create();
				// The button closes its own dialog through the captured alert; any exception while
				// building or showing the dialog is caught and dropped.
				alert.SetButton("Ok", (Object, e) => {
					alert.Dismiss();
				});
                alert.Show();
            }
            catch (Exception)
            {
            }
        }

        public override void OnBackPressed()
        {
            // The current shared app has no back-navigation gate, so the press always goes back.
            base.OnBackPressed();
        }

		public void ShowMainPage()
		{
			App.CurrentApp.MainPage = App.CurrentApp.GetShell();
		}

		public void Logout()
		{
			App.Logout();
		}

		public void RegisterForNotifications(string tag)
		{
			// The Firebase service reads these static values, so both must be set before Register
			// is called.
			Utilities.MyFirebaseIIDService.Serial = tag;
			Utilities.MyFirebaseIIDService.LoginGUID = AppSettings.LoginGuid;
			Utilities.MyFirebaseIIDService.Register(this);
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		protected override void OnDestroy()
		{
			// Cleared first, unless a newer activity has taken its place, so services see no
			// activity while it is being torn down, and any overlay still on screen is dismissed.
			if (instance == this)
				instance = null;

			if (AndroidHUD.AndHUD.Shared != null && AndroidHUD.AndHUD.Shared.CurrentDialog != null && AndroidHUD.AndHUD.Shared.CurrentDialog.IsShowing)
			{
				AndroidHUD.AndHUD.Shared.Dismiss(this);
			}
			base.OnDestroy();
		}
	}
}
