/*
 * Plain data holder for one student address. Its numeric position fields and linked ids are
 * nullable ints, so a missing value stays null instead of becoming 0. Its text fields start as
 * empty strings, and the constructor sets nothing more.
 */
namespace MyStop.Models
{
    public class StudentAddress
    {

        #region "Properties"
        public int RecordID { get; set; }
        public int StudentID { get; set; }
        public string AddressType { get; set; } = string.Empty;
        public string HouseNumber { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string ApartmentBox { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string ZipCode { get; set; } = string.Empty;
        /// <summary>
        /// X, Y, DisplayX and DisplayY are nullable ints, so they hold whole numbers only.
        /// </summary>
        public int? X { get; set; }
        public int? Y { get; set; }
        public int? AddressChecksum { get; set; }
        public int? DisplayX { get; set; }
        public int? DisplayY { get; set; }
        public string ManualLocation { get; set; } = string.Empty;
        public int? ClonedFromID { get; set; }
        public int? ChangeRequestAddressID { get; set; }
        #endregion

        #region "Constructor"
        public StudentAddress()
        { }
        #endregion
    }
}
