/*
 * Holds a district's phone and email for binding. It reports whether either one is set and builds
 * the sentence that tells parents whom to contact for login details.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MyStop.Models
{
    public class ContactInfoViewModel : ObservableObject
    {
        private string _phoneNumber;
        private string _email;

        public ContactInfoViewModel(string phoneNumber, string email)
        {
            this._phoneNumber = phoneNumber;
            this._email = email;
        }

        public string DistrictPhoneNumber
        {
            get => _phoneNumber;
            set => SetProperty(ref this._phoneNumber, value, nameof(DistrictPhoneNumber));
        }

        public string DistrictEmail
        {
            get => _email;
            set => SetProperty(ref this._email, value, nameof(DistrictEmail));
        }

        public bool IsVisible
        {
            get
            {
                // Hidden only when both values are null or empty; one value alone is enough to
                // show it.
                if (string.IsNullOrEmpty(DistrictEmail) && string.IsNullOrEmpty(DistrictPhoneNumber))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Uses its arguments, not the stored properties. With both values empty it returns "".
        /// With one value it appends just that value. With both it appends "&lt;phone&gt; or
        /// &lt;email&gt;".
        /// </summary>
        public string GetFormattedContactInfo(string phoneNumber, string email)
        {
            string generic = "Please contact school district to get login information at ";

            if (string.IsNullOrEmpty(phoneNumber) && string.IsNullOrEmpty(email))
            {
                return "";
            }

            if (string.IsNullOrEmpty(phoneNumber) && !string.IsNullOrEmpty(email))
            {
                return generic += email;
            }

            if (!string.IsNullOrEmpty(phoneNumber) && string.IsNullOrEmpty(email))
            {
                return generic += phoneNumber;
            }

            return generic += phoneNumber + " or " + email;
        }
    }
}
