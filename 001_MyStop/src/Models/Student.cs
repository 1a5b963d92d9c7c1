/*
 * Student summary used by the app, plus a routine that rebuilds the student list from a
 * ParentRecord. ManageStudents empties the given user's Students and then creates one Student for
 * each entry in parentRec.Students. It copies the name, the record and visible ids, and the
 * matched vehicle. The entry whose RecordID equals SelectedStudentID also becomes the selected
 * student and vehicle on App.user and App.CurrentApp.
 */
namespace MyStop.Models
{
    public class Student

    {
        public int RecordId { get; set; }
        public string StudentId { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        /// <summary>
        /// A missing part leaves a stray space; for example, FirstName "A" with an empty LastName
        /// gives "A ".
        /// </summary>
        public string FullName => string.Format("{0} {1}", this.FirstName, this.LastName);
        public string VehicleId { get; set; } = string.Empty;
        public bool IsWatching { get; set; }

        public Student()
        {
            // New students start as watched.
            this.IsWatching = true;
        }

        public static void ManageStudents(ParentRecord parentRec, User user)
        {
            //remove all existing record to start, then reload with new data set
            user.Students.Clear();

            if (parentRec.Students == null)
            {
                return;
            }

            foreach (var item in parentRec.Students)
            {
                var student = new MyStop.Models.Student
                {
                    FirstName = item.FirstName,
                    LastName = item.LastName,
                    RecordId = item.RecordID,
                    StudentId = item.VisibleID
                };

                // A student with no MatchedBusData gets an empty vehicle id rather than null.
                if (item.MatchedBusData != null)
                {
                    student.VehicleId = item.MatchedBusData.RPVehicleId;
                }
                else
                {
                    student.VehicleId = string.Empty;
                }

                if (App.user?.SelectedStudent != null)
                {
                    App.user.SelectedStudent.RecordId = parentRec.SelectedStudentID;
                }

                if (parentRec.SelectedStudentID == item.RecordID)
                {
                    if (App.user != null)
                    {
                        // The selected student and vehicle are written to both App.user and
                        // App.CurrentApp so the two stay the same.
                        App.user.SelectedStudent = student;
                        App.CurrentApp.CurrentSelectedStudent = student;

                        if (item.MatchedBusData != null)
                        {
                            App.user.SelectedVehicleId = item.MatchedBusData.RPVehicleId;
                        }
                        else
                        {
                            App.user.SelectedVehicleId = string.Empty;
                        }
                        App.CurrentApp.CurrentSelectedVehicleId = App.user.SelectedVehicleId;
                    }
                }

                
                    // The student goes into App.user's collection and is skipped when App.user is
                    // null.
                    App.user?.Students.Add(student);
                
            }
        }
    }
}
