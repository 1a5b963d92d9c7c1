/*
 * Shows every dialog on the main thread, on the page of the first open window, so callers on any
 * thread may await it; the two-button alert is the confirmation with its answer dropped.
 */
using MyStop.Interfaces;

namespace MyStop.Helpers
{
    /// <summary>
    /// Shows alerts on the window's page, on the main thread.
    /// </summary>
    public class AlertService : IAlertService
    {
        public Task ShowAlertAsync(string title, string message, string accept, string cancel) =>
            ShowConfirmationAsync(title, message, accept, cancel);

        public Task ShowAlertAsync(string title, string message, string accept) =>
            MainThread.InvokeOnMainThreadAsync(() => CurrentPage.DisplayAlertAsync(title, message, accept));

        public Task<bool> ShowConfirmationAsync(string title, string message, string accept, string cancel) =>
            MainThread.InvokeOnMainThreadAsync(() => CurrentPage.DisplayAlertAsync(title, message, accept, cancel));

        /// <summary>
        /// With several windows only the first is used, and this fails when no window is open yet.
        /// </summary>
        static Page CurrentPage => Application.Current!.Windows[0].Page!;
    }
}
