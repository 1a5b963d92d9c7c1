using System.Collections.Generic;

namespace MyStop.Models {
    /// <summary>
    /// The collections start empty. MatchedRoute and MatchedBusData stay null until a route is
    /// matched.
    /// </summary>
    public class StudentRecord {
        public StudentRecord() {
            Addresses = new List<StudentAddress>();
            Routes = new List<StudentRoute>();
            StudentScans = new List<StudentScanData>();
        }

        public int RecordID { get; set; }
        public string VisibleID { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }

        /// <summary>
        /// This collection is serialized when the user logs in. They is used to find the matched route for the given student
        /// </summary>
        /// <value>The routes.</value>
        public List<StudentRoute> Routes { get; set; }

        /// <summary>
        /// NOT SERIALIZED - This collection houses the matched or true route for a given student
        /// </summary>
        /// <value>The matched route.</value>
        public RouteData MatchedRoute { get; set; }

        /// <summary>
        /// NOT SERIALIZED - Houses the bus data for the matched route for a given student
        /// </summary>
        /// <value>The matched bus data.</value>
        public BusData MatchedBusData { get; set; }

        public List<StudentAddress> Addresses { get; set; }
        public List<StudentScanData> StudentScans { get; set; }
    }
}
