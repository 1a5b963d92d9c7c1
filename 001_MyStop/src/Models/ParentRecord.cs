/*
 * Parent data returned after login: session and account IDs, students, notification settings, bus,
 * route and scan details, and preferences. The error fields come from BaseResponse.
 */
using System.Collections.Generic;

namespace MyStop.Models {
    public class ParentRecord : BaseResponse {
		/// <summary>
		/// Both lists start empty, so a new record never begins with a null Students or
		/// NotificationList.
		/// </summary>
		public ParentRecord() {
			Students = new List<StudentRecord>();
			NotificationList = new List<NotificationData>();
		}

        public string SessionID { get; set; }
        public string FamilyID { get; set; }
        public int ParentUserID { get; set; }
        public string LoginGUID { get; set; }
        public string ElinkUserEmail { get; set; }
        public List<StudentRecord> Students { get; set; }
        public List<NotificationData> NotificationList { get; set; }
        public BusData StuBusData { get; set; }
        public RouteData StuRouteData { get; set; }
        public StudentScanData StuScanData { get; set; }
        public int SelectedStudentID { get; set; }
        public string SelectedVehicleID { get; set; }
        public BusData LastVehicleDetails { get; set; }
        public Preferences Preferences { get; set; }
        public double ProximityBusSegment { get; set; }
    }
}
