/*
 * Keeps App.user.Notifications in line with a district's push settings and stores each toggle
 * through AppSettings. ManagePushNotificationSubscription reads the "1"/other flags in
 * ParentRecord.Preferences. It adds an entry for each enabled type that is missing, removes
 * entries whose feature is off, and clears the list when the district or push is disabled. Entries
 * are keyed by NotificationTypeCode, and stored settings are keyed by the display name from
 * GetNotificationName. The constructors read the stored value, and setting Value writes it back at
 * once.
 */
namespace MyStop.Models
{
    public class PushNotification


    {


        /// <summary>
        /// Holds the cached toggle that Value returns; the getter never re-reads AppSettings.
        /// </summary>
        private bool _Value;
        public void ManagePushNotificationSubscription(ParentRecord parentRec, User user)
        {
            // The user parameter is not read; every change goes to App.user.
            var preferences = parentRec.Preferences;

            // Records the service version even when push is off, and stores an empty string when
            // the record has no Preferences.
            AppSettings.ServiceVersion = parentRec.Preferences?.ServiceVersion ?? string.Empty;

            // Both the district flag and the push flag must be exactly "1"; otherwise the else
            // branch below empties the whole list.
            if (preferences != null && preferences.MSEnabled == "1" && preferences.MSEnablePushNotifications == "1")
            {
                PushNotification? existingPushNotReqBusLate = null;
                PushNotification? existingPushNotStudentScan = null;

               

                //if already exists then check/set the subscribe toggle value 
                if (App.user != null)
                {
                    // Both lookups stay null when there is no App.user, so the later additions are
                    // built but then skipped by the null-conditional calls.
                    existingPushNotReqBusLate = App.user.Notifications.FirstOrDefault(i => i.NotificationTypeCode == (int)PushNotification.NotificationType.BusDelayed);
                    existingPushNotStudentScan = App.user.Notifications.FirstOrDefault(i => i.NotificationTypeCode == (int)PushNotification.NotificationType.StudentScan);
                }

                //LATE BUS
                if (preferences.MSBusLeaveLate == "1")
                {
                    // A new entry is created only when the list has none of this type, so repeated
                    // calls do not add duplicates.
                    if (existingPushNotReqBusLate == null)
                    {
                        if (parentRec != null && parentRec.NotificationList != null)
                        {
                            //user should be forcefully subscribed to this new preference
                            //NOTE: If user was already permanently unsubscribed (by revoking permission), 
                            //then they will not be able to re-subscribe, until the app is restarted using UnregisterForRemoteNotifications   
                            var existingPref = parentRec.NotificationList.FirstOrDefault(j => j.NotificationTypeCode == (int)PushNotification.NotificationType.BusDelayed);

                            //check if there was a saved setting already
                            if (existingPref != null && AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.BusDelayed)) != true)
                            {
                                //reset
                                AppSettings.SetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.BusDelayed), true);
                            }
                        }

                        //noticiation not configured
                        var pushNotReqBusLate = new PushNotification(PushNotification.NotificationType.BusDelayed, AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.BusDelayed)));
                        // The stored setting is passed both as the value and, through the
                        // constructor, as the default, so the entry starts with whatever was just
                        // saved.
                        App.user?.Notifications.Add(pushNotReqBusLate);
                    }
                }
                else if (existingPushNotReqBusLate != null)
                {
                    // The bus-late flag is off, so an entry left over from an earlier call is
                    // removed.
                    App.user?.Notifications.Remove(existingPushNotReqBusLate);
                }

                //STUDENT SCAN
                if (preferences.MSStudentTracking == "1")
                {
                    // Scan alerts need both MSStudentTracking and MSStudentTrackingScans set to
                    // "1"; if either is off, an existing entry is removed.
                    if (preferences.MSStudentTrackingScans == "1")
                    {
                        if (existingPushNotStudentScan == null)
                        {
                            if (parentRec != null && parentRec.NotificationList != null)
                            {
                                //user should be forcefully subscribed to this new preference
                                //NOTE: If user was already permanently unsubscribed (by revoking permission), 
                                //then they will not be able to re-subscribe, until the app is restarted using UnregisterForRemoteNotifications   
                                var existingPref = parentRec.NotificationList.FirstOrDefault(j => j.NotificationTypeCode == (int)PushNotification.NotificationType.StudentScan);

                                //check if there was a saved setting already
                                if (existingPref != null && AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.StudentScan)) != true)
                                {
                                    //reset
                                    AppSettings.SetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.StudentScan), true);
                                }
                            }

                            //noticiation not configured
                            var pushNotificationType = new PushNotification(PushNotification.NotificationType.StudentScan, AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.StudentScan)));
                            // Same pattern as the bus-late entry: the stored toggle is forced to
                            // true only when the server list holds this type and the saved value
                            // is not already true.
                            App.user?.Notifications.Add(pushNotificationType);
                        }
                        
                    }
                    else if (existingPushNotStudentScan != null)
                    {
                        App.user?.Notifications.Remove(existingPushNotStudentScan);
                    }
                }
                else if (existingPushNotStudentScan != null)
                {
                    App.user?.Notifications.Remove(existingPushNotStudentScan);
                }

            }
            else
            {
                //clear
                App.user?.Notifications.Clear();

          }
            
        }

        /// <summary>
        /// Parameterless constructor: the code is 0 and the value false, and no setting is read.
        /// </summary>
        public PushNotification() { }

        public PushNotification(NotificationType notificationType, bool value)
        {
            // The value argument serves only as the default when nothing has been stored under
            // this type's name.
            this._Value = AppSettings.GetNotificationSetting(GetNotificationName((int)notificationType), value);
            NotificationTypeCode = (int)notificationType;
        }

        public PushNotification(NotificationType notificationType)
        {
            // Same as the two-argument constructor, with false as the default.
            this._Value = AppSettings.GetNotificationSetting(GetNotificationName((int)notificationType), false);
            NotificationTypeCode = (int)notificationType;
        }

        public int NotificationTypeCode { get; set; }
        /// <summary>
        /// Setting Value updates the field and persists it in the same step, so a UI toggle bound
        /// to it is saved immediately.
        /// </summary>
        public bool Value
        {
            get
            {
                return this._Value;
            }
            set
            {
                this._Value = value;
                AppSettings.SetNotificationSetting(GetNotificationName(this.NotificationTypeCode), value);
            }
        }

        /// <summary>
        /// Turns a type code into the name used as the settings key. Codes 1 and 3 give fixed
        /// names, and any other code gives an empty string.
        /// </summary>
        public static string GetNotificationName(int notificationTypeCode)
        {
            switch (notificationTypeCode)
            {
                case (int)PushNotification.NotificationType.StudentScan:
                    return "Student Scan";
                case (int)PushNotification.NotificationType.BusDelayed:
                    return "Delayed Bus";
                default:
                    return string.Empty;
            }
        }

        
        /// <summary>
        /// The explicit values are compared with the int codes that the server sends in
        /// NotificationList.
        /// </summary>
        public enum NotificationType
        {
            StudentScan = 1,
            BusDelayed = 3,
        }
    }
}
