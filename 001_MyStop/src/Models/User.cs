/*
 * Session state for a signed-in parent. It holds the login flag, the session id, the selected
 * student and vehicle, and observable collections of notifications, students and scans. The
 * constructor creates only three collections; ScansGrouped, ParentRecord and SelectedStudent stay
 * null until they are assigned. The two StudentById overloads search Students by RecordId or by
 * the text StudentId and return null when nothing matches.
 */
using System.Collections.ObjectModel;
using MyStop.Helpers;

namespace MyStop.Models
{
    
    public class User

    {
        public bool IsLoggedIn { get; set; }
        public Student SelectedStudent { get; set; }
        public ObservableCollection<PushNotification> Notifications { get; set; }
        public ObservableCollection<Student> Students { get; set; }
        public ObservableCollection<Scan> Scans { get; set; }
        public string SessionId { get; set; } = string.Empty;
        public string userid { get; set; } = string.Empty; //save the student id, needed in post
        public string SelectedVehicleId { get; set; } = string.Empty;

        /// <summary>
        /// Not created by the constructor, so it is null until it is assigned.
        /// </summary>
        public ObservableCollection<Grouping<string, Scan>> ScansGrouped { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public ParentRecord ParentRecord { get; set; }

        public User()
        {
            Notifications = new ObservableCollection<PushNotification>();
            Students = new ObservableCollection<Student>();
            Scans = new ObservableCollection<Scan>();
        }

        public Student StudentById(int Id)
        {
            // The int overload matches RecordId.
            return Students.FirstOrDefault(s => s.RecordId.Equals(Id));
        }

        public Student StudentById(string Id)
        {
            // The string overload matches StudentId with string.Equals, which is ordinal and
            // case-sensitive.
            return Students.FirstOrDefault(s => s.StudentId.Equals(Id));
        }
    }

}
