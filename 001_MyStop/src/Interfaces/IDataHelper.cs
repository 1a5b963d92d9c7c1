/*
 * Declares the app's data and account contract: login and password flows, email and user name
 * recovery, setup, scan, bus and vehicle fetches, notification registration and settings, and
 * message sending. Many fetch and update members return the raw HttpResponseMessage, so callers
 * must check the status and read the body themselves. Others return parsed models, and a few are
 * synchronous checks on strings or on host reachability.
 */
using MyStop.Models;

namespace MyStop.Interfaces
{
    public interface IDataHelper
    {
        Task<bool> CanAutoLoginAsync(string userName, string password);

        /// <summary>
        /// Only the new password is passed, so the implementation must already know which account
        /// to change.
        /// </summary>
        Task<HttpResponseMessage> ChangePassword(string newPassword);
        bool CheckIfHostReachable();
        bool ContainsUnicodeCharacter(string input);
        string Encrypt(string value);
        Task FilterScanListSync(ParentRecord parentRec, User user);
        Task<ContactInfoViewModel> GetDistrictContactInfo();
        Task<MessagingInfo> GetDistrictMessagingInfo();
        Task<HttpResponseMessage> GetLatestScans();
        Task<HttpResponseMessage> GetLatestSetupData();
        Task<string> GetPasswordRetrievalInfo();
        Task<HttpResponseMessage> GetRecentBusData(string rpVehicleId);
        Task InitMyStopData(string userName, string password);
        bool IsRouteRefreshReqd(int studentId);
        Task PopulateServiceVersion();
        Task<HttpResponseMessage> RefreshVehicleData();
        Task RegisterForNotification(RegistrationInfo regInfo);
        Task<HttpResponseMessage> RetrieveUserName(string email);
        Task<HttpResponseMessage> SaveNotificationSettings(List<NotificationData> notificationList);
        Task<OpcResult> SendMessage(ElinkOpcLogRecord record);
        Task SilentLoginToMystop(string userName, string password);

        Task<HttpResponseMessage> UpdateEmail(string email, string userGuid);
        Task<HttpResponseMessage> VerifyForgotPasswordInfo(string userName, string email);
    }

}
