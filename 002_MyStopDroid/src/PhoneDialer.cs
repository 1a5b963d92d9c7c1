/*
 * Opens the phone dialer with a number already filled in, using the main activity as the context.
 * Dial reports false when there is no activity or when neither an intent handler nor telephony is
 * found.
 */
using System;
using System.Linq;
using Android.Telephony;
using MyStop;
using Android.App;
using Android.Content;
using Android.Net;

namespace MyStop.Droid
{
	public class PhoneDialer : IDialer
	{
		public bool Dial(string number)
		{
			var context = MainActivity.instance;
			if (context == null)
				return false;
			
			var intent = new Intent(Android.Content.Intent.ActionDial);
			intent.SetData(Android.Net.Uri.Parse("tel:" + number));
			if (IsIntentAvailable(context, intent))
			{
				context.StartActivity(intent);
				return true;
			}

			return false;
		}

		public static bool IsIntentAvailable(Context context, Intent intent)
		{
			Android.Content.PM.PackageManager packageManager = context.PackageManager;

			// Any service or activity that matches the intent is enough; otherwise a device whose
			// phone type is not None still counts as able to dial.
			var list = packageManager.QueryIntentServices(intent, 0).Union(packageManager.QueryIntentActivities(intent, 0));
			if (list.Any())
				return true;

			TelephonyManager manager = TelephonyManager.FromContext(context);
			return manager.PhoneType != PhoneType.None;
		}
	}
}
