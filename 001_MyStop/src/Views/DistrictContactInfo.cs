/*
 * Builds, in code, a page that shows a school district's phone number and email address as
 * link-styled buttons, plus a Cancel button. The phone and email rows are added only when the view
 * model has non-blank values for them. Tapping the phone goes through a platform IDialer from
 * DependencyService, tapping the email opens a mailto URI, and Cancel pops a modal page, so the
 * page is meant to be pushed with PushModalAsync. It also drives the shared
 * AppSettings.IsSchoolDistrictFound flag: true while the page is built and shown, false once it
 * disappears.
 */
using System;
using Xamarin.Forms;
using MyStop.models;
using MyStop.Helpers;
using System.Net.Http;
using Newtonsoft.Json;
using MyStop.WebServices;
using MyStop.resources;

namespace MyStop.views
{
    public class DistrictContactInfo : ContentPage
    {
        /// <summary>
        /// Kept so the click handlers read the phone and email from the view model at tap time
        /// rather than from the button text.
        /// </summary>
        private ContactInfoViewModel _contactVm = null;

        public DistrictContactInfo(ContactInfoViewModel viewModel)
        {
			var topPadding = 0.0;
			if (Device.RuntimePlatform == Device.iOS)
			{
				topPadding = 20;
			}
			Padding = new Thickness(10, topPadding, 10, 5);
            // Set here as well as in OnAppearing, so the flag is already true while the
            // constructor runs, before the page is first shown.
            AppSettings.IsSchoolDistrictFound = true;
            _contactVm = viewModel;
            Title = "Contact Information";


            var header = new Label
            {
                Text = "Contact Information",
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 60
            };

            var PhoneNumberlabel = new Label
            {
                Text = "Phone Number",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            var PhoneNumberBtn = new Button
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                BackgroundColor = Color.Transparent,
                BorderWidth = 0,
                BorderColor = Color.Transparent,
                TextColor = Color.FromHex("#4581ed"),
                Text = viewModel.DistrictPhoneNumber,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            PhoneNumberBtn.Clicked += phoneBtn_Clicked;

			var EmailAddressLbl = new Label
			{
				Text = "Email Address",
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
			var EmailBtn = new Button
			{
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				BackgroundColor = Color.Transparent,
				BorderWidth = 0,
				BorderColor = Color.Transparent,
				TextColor = Color.FromHex("#4581ed"),
				Text = viewModel.DistrictEmail,
				HorizontalOptions = LayoutOptions.StartAndExpand
			};
            EmailBtn.Clicked += emailBtn_Clicked;

			var cancelBtn = new Button
			{
				Text = "Cancel",
				HorizontalOptions = LayoutOptions.Center,
				CornerRadius = 5
			};
			cancelBtn.Clicked += backButton_Clicked;

            var leftPanel = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(0, 10, 0, 0) ,Spacing=10};

            leftPanel.Children.Add(header);
            // Rows are added only for non-blank values; for example, a blank phone and a set email
            // give header, email label, email button, Cancel.
            if(!String.IsNullOrWhiteSpace(viewModel.DistrictPhoneNumber))
            {
                leftPanel.Children.Add(PhoneNumberlabel);
                leftPanel.Children.Add(PhoneNumberBtn);
            }
            if (!String.IsNullOrWhiteSpace(viewModel.DistrictEmail))
            {
                leftPanel.Children.Add(EmailAddressLbl);
                leftPanel.Children.Add(EmailBtn);
            }
            leftPanel.Children.Add(cancelBtn);

            Content = leftPanel;
        }

        private void backButton_Clicked(Object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private void phoneBtn_Clicked(Object sender, EventArgs e)
        {
            // DependencyService.Get returns null when no platform implementation is registered; in
            // that case the tap does nothing.
            var dialer = DependencyService.Get<IDialer>();
            if (dialer != null)
            {
                dialer.Dial(_contactVm.DistrictPhoneNumber);
            }
        }

        private void emailBtn_Clicked(Object sender, EventArgs e)
        {
            // The address is appended as is, so characters that make an invalid URI make the Uri
            // constructor throw here.
            Device.OpenUri(new Uri("mailto:" + _contactVm.DistrictEmail));
        }

        protected override void OnAppearing()
        {
            AppSettings.IsSchoolDistrictFound = true;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Cleared whenever the page disappears; OnAppearing sets it again if the page comes
            // back.
            AppSettings.IsSchoolDistrictFound = false;
            base.OnDisappearing();
        }
    }
}
