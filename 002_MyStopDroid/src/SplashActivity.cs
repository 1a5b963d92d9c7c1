/*
 * Launcher activity that shows a splash layout for about a second and then opens MainActivity,
 * forwarding any notification text it was started with. NoHistory keeps the splash out of the back
 * stack, so pressing back from MainActivity does not return here.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Content.PM;
using System.Timers;
using System.Threading.Tasks;

namespace MyStop.Droid
{
    [Activity(MainLauncher = true, NoHistory = true, Theme = "@android:style/Theme.NoTitleBar",
      ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation
      )]
    public class SplashActivity : Activity
    {
        /// <summary>
        /// Declared async void, so the framework does not wait for it; OnCreate returns at the
        /// first await and the rest runs later on the UI thread.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            await Task.Run(() =>
            {
                System.Threading.Thread.Sleep(10);
            });
            SetContentView(Resource.Layout.Splash);
            // This delay is the visible splash time; the layout is already set before it starts.
            await Task.Delay(1000);
            // The user may have left the splash during the wait.
            if (IsFinishing)
                return;
            var data = Intent.GetStringExtra("notification");
            if (!string.IsNullOrEmpty(data))
            {
                // ClearTop clears any activities above an existing MainActivity in the task, and
                // the text is forwarded under the same "notification" key it arrived with, which
                // MyFirebaseMessagingService sets.
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.PutExtra("notification", data);
                StartActivity(intent);
            }
            else
            {
                StartActivity(typeof(MainActivity));
            }

        }
    }
}
