/*
 * Static settings and flags that pages read and write directly; nothing here is stored or locked,
 * so each launch starts from these initial values and any thread sees the last value written.
 */
using Microsoft.Maui.Maps;
using MyStop.Models;

namespace MyStop.Helpers
{
    /// <summary>
    /// App-wide values shared between pages for the current run.
    /// </summary>
    public static class Globals
    {
        public static bool BlockHUD { get; set; }
        public static bool CheckInternetLogin { get; set; }
        public static string DistrictEmail { get; set; } = string.Empty;
        public static string DistrictPhoneNumber { get; set; } = string.Empty;
        public static Color FailColor { get; set; } = Colors.Red;
        public static Color PassColor { get; set; } = Colors.Green;
        public static bool ForceResetMapScale { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until something assigns it.
        /// </summary>
        public static MessagingInfo MessagingInfo { get; set; }
        public static Distance ResetMapScale { get; set; } = Distance.FromMeters(500);
    }
}
