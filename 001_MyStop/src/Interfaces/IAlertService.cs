/*
 * Declares awaitable dialog calls: two alert overloads, one with and one without a cancel label,
 * plus a confirmation that yields a bool.
 */
namespace MyStop.Interfaces
{
    public interface IAlertService
    {
        Task ShowAlertAsync(string title, string message, string accept, string cancel);
        Task ShowAlertAsync(string title, string message, string accept);
        Task<bool> ShowConfirmationAsync(string title, string message, string accept, string cancel);
    }

}
