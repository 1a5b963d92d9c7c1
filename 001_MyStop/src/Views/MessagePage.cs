/*
 * A page built entirely in code that lets a parent send a message. The constructor builds a
 * scrolling form, fills the subject picker from the given subjects and prefills the parent's
 * email. Send runs Validate, which builds an ElinkOpcLogRecord and lists missing fields. A valid
 * record goes to DataHelper.SendMessage. The result appears in the two feedback labels at the top,
 * in red for errors or green for success, and success resets the form through Clear.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Net.Http;

using Plugin.Connectivity;

using MyStop.Helpers;
using MyStop.models;

namespace MyStop.views {
    public class MessagePage : ContentPage {
        /// <summary>
        /// These two labels show both validation errors and the send result. Their text color is
        /// set again on each use.
        /// </summary>
        Label errorTitle;
        Label errorMessage;
        Label nameLabel;
        Label studentLabel;
        Label emailLabel;
        Label phoneLabel;
        Label subjectLabel;
        Label MessageLabel;

        Picker subjectPicker;
        Entry nameEntry;
        Entry studentEntry;
        Entry emailEntry;
        Entry phoneEntry;
        Editor messageEditor;

        Button sendButton;

        public MessagePage(MessagingInfo info) {
            errorTitle = new Label {
                Margin = new Thickness(0, 10, 0, 0),
                TextColor = Color.Red
            };

            errorMessage = new Label {
                Margin = new Thickness(0, 10, 0, 0),
                TextColor = Color.Red
            };

            nameLabel = new Label {
                Text = "Parent Name",
                Margin = new Thickness(0, 10, 0, 0)
            };

            studentLabel = new Label {
                Text = "Student(s)",
                Margin = new Thickness(0, 10, 0, 0)
            };

            emailLabel = new Label {
                Text = "Email",
                Margin = new Thickness(0, 10, 0, 0)
            };

            phoneLabel = new Label {
                Text = "Phone",
                Margin = new Thickness(0, 10, 0, 0)
            };

            subjectLabel = new Label {
                Text = "Subject",
                Margin = new Thickness(0, 10, 0, 0)
            };

            MessageLabel = new Label {
                Text = "Message",
                Margin = new Thickness(0, 10, 0, 0)
            };

            subjectPicker = new Picker();

            // Caps on typed input: name 80, students 200, email 254, phone 25 and message 254
            // characters.
            nameEntry = new Entry() { MaxLength = 80 };
            studentEntry = new Entry() { MaxLength = 200 };
            emailEntry = new Entry() { Keyboard = Keyboard.Email, MaxLength = 254 };
            phoneEntry = new Entry() { Keyboard = Keyboard.Telephone, MaxLength = 25 };
            messageEditor = new Editor { MaxLength = 254 };
            sendButton = new Button();

            Title = "Messaging";

            if (Device.RuntimePlatform == "iOS") {
                this.Icon = "setupSelected.png";
            }

            // Top padding is 20 on iOS and 0 elsewhere, so iOS gets Thickness(10, 20, 10, 5).
            var top = 0.0;
            switch (Device.RuntimePlatform) {
                case Device.iOS:
                    top = 20;
                    break;
                default:
                    top = 0;
                    break;
            }
            this.Padding = new Thickness(10, top, 10, 5);

            // If info or its Subjects is null, ItemsSource becomes null and the picker offers
            // nothing to choose.
            subjectPicker.ItemsSource = info?.Subjects?.Select(s => s.SubjectName).ToList();

            // Prefilled from the signed-in parent; with no user or record the entry starts empty.
            emailEntry.Text = App.user?.ParentRecord?.ElinkUserEmail;
            messageEditor.HeightRequest = 100;
            sendButton.Text = "Send";
            sendButton.Clicked += SendButton_Clicked;
            // Both labels stay hidden until a validation or send result is shown.
            errorMessage.IsVisible = false;
            errorTitle.IsVisible = false;

            ScrollView sv = new ScrollView();

            sv.Content = new StackLayout {
                Spacing = 0,
                Padding = 10,
                Children = {
                    errorTitle,
                    errorMessage,
                    nameLabel,
                    nameEntry,
                    emailLabel,
                    emailEntry,
                    studentLabel,
                    studentEntry,
                    phoneLabel,
                    phoneEntry,
                    subjectLabel,
                    subjectPicker,
                    MessageLabel,
                    messageEditor,
                    sendButton
                }
            };

            Content = sv;
        }

        async void SendButton_Clicked(object sender, EventArgs e) {
            // Earlier feedback is cleared first, so an old error or success note never sits beside
            // a new attempt.
            errorMessage.Text = "";
            errorMessage.IsVisible = false;
            errorTitle.Text = "";
            errorTitle.IsVisible = false;

            ElinkOpcLogRecord info = Validate();
            // Validate returns null after it has already shown the missing fields, and in that
            // case nothing is sent.
            if (info != null) {
                DataHelper dh = new DataHelper();
                OpcResult response = await dh.SendMessage(info);
                // The server's own title and message are shown in red only when the response has
                // its Error flag set.
                if (response?.Error == true) {
                    errorTitle.TextColor = Color.Red;
                    errorMessage.TextColor = Color.Red;

                    errorTitle.Text = response.ClientSideErrorTitle;
                    errorMessage.Text = response.ClientSideErrorMessage;

                    errorTitle.IsVisible = true;
                    errorMessage.IsVisible = true;
                } else {
                    // On success the title turns green and reads "Message Sent", and the form is
                    // reset.
                    errorTitle.TextColor = Color.Green;
                    errorMessage.TextColor = Color.Green;

                    errorTitle.Text = "Message Sent";
                    errorMessage.Text = "";

                    errorTitle.IsVisible = true;
                    errorMessage.IsVisible = true;

                    Clear();
                }
            }
        }

        protected override void OnDisappearing() {
            // Hides only the message line when the page goes away; the title label keeps its last
            // state.
            errorMessage.Text = "";
            errorMessage.IsVisible = false;

            base.OnDisappearing();
        }

        private ElinkOpcLogRecord Validate() {
            // Built from the current field values; an unselected subject gives a null
            // MessageSubject.
            ElinkOpcLogRecord note = new ElinkOpcLogRecord {
                RequestorName = nameEntry.Text,
                RequestorEmail = emailEntry.Text,
                RequestorStudents = studentEntry.Text,
                RequestorPhone = phoneEntry.Text,
                MessageSubject = subjectPicker.SelectedItem?.ToString(),
                MessageBody = messageEditor.Text
            };

            if (note.MissingFields().Count > 0) {
                errorTitle.TextColor = Color.Red;
                errorMessage.TextColor = Color.Red;

                // Plural when more than one field is missing. For example, two missing fields give
                // "Please fill out missing fields" followed by one line per field.
                errorTitle.Text = "Please fill out missing field" + (note.MissingFields().Count > 1 ? "s" : "");
                errorTitle.IsVisible = true;
                errorMessage.Text = "";

                foreach (string missing in note.MissingFields()) {
                    errorMessage.Text += missing + "\n";
                }
                errorMessage.IsVisible = true;

                return null;
            }

            return note;
        }

        private void Clear() {
            nameEntry.Text = string.Empty;
            // The email goes back to the parent's address rather than empty, which matches the
            // state of a freshly opened page.
            emailEntry.Text = App.user?.ParentRecord?.ElinkUserEmail;
            studentEntry.Text = string.Empty;
            phoneEntry.Text = string.Empty;
            subjectPicker.SelectedItem = null;
            messageEditor.Text = string.Empty;
        }
    }
}
