/*
 * Runs a message form page: when it appears, the subject picker is filled from the global
 * messaging info and the email is prefilled from the current user. Send clears the status labels,
 * builds a log record from the form and checks it, listing any missing fields. A complete record
 * is sent through the data helper behind a busy indicator, and the outcome is shown in fail or
 * pass colours. On success the form is reset.
 */
using MyStop.Behaviors;
using MyStop.Helpers;
using MyStop.Interfaces;
using MyStop.Models;

namespace MyStop.Views;

public partial class MessagePage : ContentPage
{
    private MessagingInfo messagingInfo;

    public MessagePage()
	{
		InitializeComponent();
        messagingInfo = Globals.MessagingInfo;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // A null messaging info or subject list leaves ItemsSource null, so the picker is empty;
        // this runs on each appearance.
        picSubject.ItemsSource = messagingInfo?.Subjects?.Select(s => s.SubjectName).ToList();
        entEmail.Text = App.user?.ParentRecord?.ElinkUserEmail;
    }

    private async void BtnSend_Clicked(object sender, EventArgs e)
    {
        lblErrorMessage.Text = string.Empty;
        lblErrorMessage.IsVisible = false;
        lblErrorTitle.Text = string.Empty;
        lblErrorTitle.IsVisible = false;

        // Null means validation failed, and IsValid has already shown the missing fields.
        ElinkOpcLogRecord? record = IsValid();
        if (record != null)
        {
            lblErrorTitle.IsVisible = true;
            lblErrorMessage.IsVisible = true;
            IDataHelper dataHelper = ServiceHelper.GetService<IDataHelper>();
            BusyIndicator.Show(BusyIndicator.SendMessage, false);
            OpcResult? result = await dataHelper.SendMessage(record);
            BusyIndicator.Hide();

            // A null result falls to the else branch and is reported as sent.
            if(result?.Error == true)
            {
                lblErrorTitle.TextColor = Globals.FailColor;
                lblErrorMessage.TextColor = Globals.FailColor;
                lblErrorTitle.Text = result.ClientSideErrorTitle;
                lblErrorMessage.Text = result.ClientSideErrorMessage;
            }
            else
            {
                lblErrorTitle.TextColor = Globals.PassColor;
                lblErrorMessage.TextColor = Globals.PassColor;
                lblErrorTitle.Text = "Message Sent";
                lblErrorMessage.Text = string.Empty;
                Clear();
            }
        }
    }

    /// <summary>
    /// Returns null after filling the error labels when any field is missing, otherwise the
    /// populated record.
    /// </summary>
    private ElinkOpcLogRecord? IsValid()
    {
        ElinkOpcLogRecord record = new ElinkOpcLogRecord()
        {
            RequestorName = entParentName.Text,
            RequestorEmail = entEmail.Text,
            RequestorStudents = entStudents.Text,
            RequestorPhone = entPhone.Text,
            MessageSubject = picSubject.SelectedItem?.ToString() ?? string.Empty,
            MessageBody = entMessage.Text
        };

        if (record.MissingFields().Count > 0)
        {
            lblErrorTitle.TextColor = Globals.FailColor;
            lblErrorMessage.TextColor = Globals.FailColor;
            // One missing field gives "field", two or more give "fields".
            lblErrorTitle.Text = "Please fill out missing field" + (record.MissingFields().Count > 1 ? "s" : "");
            lblErrorTitle.IsVisible = true;
            lblErrorMessage.Text = "";
            foreach(string field in record.MissingFields())
            {
                lblErrorMessage.Text += field + "\n";
            }
            lblErrorMessage.IsVisible = true;

            return null;
        }

        return record;
    }

    private void Clear()
    {
        entParentName.Text = string.Empty;
        // The email is refilled from the user rather than cleared, matching OnAppearing.
        entEmail.Text = App.user?.ParentRecord?.ElinkUserEmail;
        entStudents.Text = string.Empty;
        entPhone.Text = string.Empty;
        picSubject.SelectedItem = null;
        entMessage.Text = string.Empty;
    }
}
