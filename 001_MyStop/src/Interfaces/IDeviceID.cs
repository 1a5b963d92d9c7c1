/*
 * Declares one synchronous call that returns a device identifier string.
 */
namespace MyStop.Interfaces
{
    public interface IDeviceID
    {
        string GetDeviceId();
    }
}
