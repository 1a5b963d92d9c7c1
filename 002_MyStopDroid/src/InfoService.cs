/*
 * Reads the installed app's version name and package name through the main activity, and returns
 * an empty string when the activity, its package manager or its package info is not available.
 */
namespace MyStop.Droid
{
	public class InfoService : MyStop.IInfoService
	{
		public string AppVersionCode
		{
			get
			{
				var activity = MainActivity.instance;
				// Package info is fetched once to test it for null and again to read the name;
				// flag 0 asks for no optional fields.
				if (activity != null && activity.PackageManager != null &&
					activity.PackageManager.GetPackageInfo(activity.PackageName, 0) != null)
				{
					return activity.PackageManager.GetPackageInfo(activity.PackageName, 0).VersionName;
				}
				return "";
			}
		}

		public string AppVersionName
		{
			get
			{
				var activity = MainActivity.instance;
				if (activity != null && activity.PackageManager != null &&
					activity.PackageManager.GetPackageInfo(activity.PackageName, 0) != null)
				{
					return activity.PackageManager.GetPackageInfo(activity.PackageName, 0).VersionName;
				}
				return "";
			}
		}

		public string PackageName
		{
			get
			{
				var activity = MainActivity.instance;
				if (activity != null)
				{
					return MainActivity.instance.PackageName;
				}
				return "";
			}
		}
	}
}
