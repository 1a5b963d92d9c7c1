/*
 * Declares a show and dismiss pair; Show's message defaults to empty.
 */
namespace MyStop.Interfaces
{
    public interface IHud
    {
        void Show(string message = "");
        void Dismiss();
    }
}
