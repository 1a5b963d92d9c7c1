/*
 * Shows and hides a shared loading overlay with a status message, using the IHud service that
 * ServiceHelper resolves. The public message strings are ready-made texts for callers to pass to
 * Show. Both Show and Hide queue their work on the main thread, so callers on background threads
 * can use them too. Each call resolves the IHud service again, and no state is kept between a Show
 * and its matching Hide.
 */
using MyStop.Interfaces;

namespace MyStop.Helpers
{
    public static class BusyIndicator
    {
        public static readonly string LoadingMessage = "Loading...";
        public static readonly string ServiceVersionMessage = "Getting service version...";
        public static readonly string ClosestSchoolMessage = "Getting closest school districts...";
        public static readonly string SchoolListMessage = "Getting list of school districts...";
        public static readonly string LoggingInMessage = "Logging in";
        public static readonly string RefreshingData = "Refreshing data...";
        public static readonly string ProcessingData = "Processing Data...";
        public static readonly string SetupData = "Refreshing Setup...";
        public static readonly string SavingEmail = "Saving email...";
        public static readonly string CheckServiceURLMessage = "Checking service url connections for all districts";
        public static readonly string ChangingPassword = "Changing Password...";
        public static readonly string SendMessage = "Sending message...";

        public static void Show(string displayMessage = "", bool blockHUD = false)
        {
            // When blockHUD is true, Show does nothing at all. Hide has no such flag, so a later
            // Hide call still dismisses any overlay that is open.
            if (blockHUD)
            {
                return;
            }

            // A null or empty message falls back to LoadingMessage, so Show() with no arguments
            // displays "Loading...".
            if (string.IsNullOrEmpty(displayMessage))
            {
                displayMessage = LoadingMessage;
            }

            // BeginInvokeOnMainThread queues the call and returns at once, so the overlay may not
            // be visible yet when Show returns.
            MainThread.BeginInvokeOnMainThread(() => { ServiceHelper.GetService<IHud>().Show(displayMessage); });
        }

        public static void Hide()
        {
            MainThread.BeginInvokeOnMainThread(() => { ServiceHelper.GetService<IHud>().Dismiss(); });
        }
    }
}
