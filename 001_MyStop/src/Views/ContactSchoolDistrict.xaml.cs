/*
 * Shows the school district's contact email and phone number and lets the user act on them. Both
 * values are copied from Globals when the page is built. Each time the page appears, it fills in
 * whichever values exist and hides the caption and value for any that are missing. Tapping a value
 * opens the device dialer or email composer, and the cancel button pops the page off the modal
 * stack, so the page must be shown modally.
 */
using MyStop.Helpers;
using MyStop.Resources.dic;
using System.Diagnostics.CodeAnalysis;

namespace MyStop.Views;

/// <summary>
/// Class representing the school district contact detail information panel
/// </summary>
public partial class ContactSchoolDistrict : ContentPage
{
    private string _strEmailAddress;
    private string _strPhoneNumber;

    public ContactSchoolDistrict()
    {
        InitializeComponent();

        // The values are read only here, so OnAppearing shows them as they were when this page
        // instance was created.
        _strEmailAddress = Globals.DistrictEmail;
        _strPhoneNumber = Globals.DistrictPhoneNumber;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // A null or empty address hides both the caption and the value, so no empty row is left on
        // screen.
        if (!string.IsNullOrEmpty(_strEmailAddress))
        {
            lblEmailAddress.Text = _strEmailAddress;
        }
        else
        {
            lblEmailAddressLabel.IsVisible = false;
            lblEmailAddress.IsVisible = false;
        }


        if (!string.IsNullOrEmpty(_strPhoneNumber))
        {
            lblPhoneNumber.Text = _strPhoneNumber;
        }
        else
        {
            lblPhoneNumber.IsVisible = false;
            lblPhoneNumberLabel.IsVisible = false;
        }
    }

    private async void BtnCancel_Clicked (object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private void PhoneNumber_Tapped(object sender, TappedEventArgs e)
    {
        // On devices without a dialer the tap does nothing, and no message is shown.
        if (Microsoft.Maui.ApplicationModel.Communication.PhoneDialer.Default.IsSupported)
        {
            Microsoft.Maui.ApplicationModel.Communication.PhoneDialer.Default.Open(_strPhoneNumber);
        }
    }

    private async void EmailAddress_Tapped(object sender, TappedEventArgs e)
    {
        if (Microsoft.Maui.ApplicationModel.Communication.Email.Default.IsComposeSupported)
        {
            // The draft has an empty subject and body and a single recipient; the user fills in
            // the rest in the device's mail app.
            var message = new Microsoft.Maui.ApplicationModel.Communication.EmailMessage
            {
                Subject = string.Empty,
                Body = string.Empty,
                BodyFormat = Microsoft.Maui.ApplicationModel.Communication.EmailBodyFormat.PlainText,
                To = new List<string> { _strEmailAddress }
            };

            await Microsoft.Maui.ApplicationModel.Communication.Email.Default.ComposeAsync(message);
        }
    }
}
