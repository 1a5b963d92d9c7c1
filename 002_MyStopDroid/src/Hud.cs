/*
 * Shows and hides one shared full-screen progress overlay over the main activity, and does nothing
 * while that activity is missing or destroyed. Both Show overloads leave an existing dialog in
 * place, so repeated calls never stack overlays or replace the first message. Dismiss acts only on
 * a dialog that is still showing.
 */
using AndroidHUD;
using Android.App;
using Android.Content;
using Android.Views.InputMethods;

namespace MyStop.Droid
{
	public class Hud: IHud, MyStop.Interfaces.IHud
	{
		public void Show()
		{
			if (MainActivity.instance is null || MainActivity.instance.IsDestroyed)
				return;

            if (AndroidHUD.AndHUD.Shared.CurrentDialog != null)
				return;
            
			AndroidHUD.AndHUD.Shared.Show(MainActivity.instance, "", -1, AndroidHUD.MaskType.Clear);
		}

		public void Show(string message)
		{
			if (MainActivity.instance is null || MainActivity.instance.IsDestroyed)
				return;

            if (AndroidHUD.AndHUD.Shared.CurrentDialog != null)
				return;
            
			AndroidHUD.AndHUD.Shared.Show(MainActivity.instance, message, -1, AndroidHUD.MaskType.Clear);
		}

		public void Dismiss()
		{
			if (MainActivity.instance is null || MainActivity.instance.IsDestroyed)
				return;

			if (AndroidHUD.AndHUD.Shared.CurrentDialog != null && AndroidHUD.AndHUD.Shared.CurrentDialog.IsShowing)
			{
				AndroidHUD.AndHUD.Shared.Dismiss(MainActivity.instance);
			}
		}
	}
}
