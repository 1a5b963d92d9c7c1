/*
 * Carries the data for messages from parents: MessagingInfo holds the enable flags and subject
 * list, OpcResult the service's answer, and ElinkOpcLogRecord one written message. MissingFields
 * checks a record before it is sent, collecting a display label for each blank field and for an
 * email that fails the address pattern, so every problem is reported at once rather than one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Sentry;

namespace MyStop.Models
{
    public class MessagingInfo
    {
        public bool OpcEnabled { get; set; }
        public bool AllowAnonymous { get; set; }
        /// <summary>
        /// Has no initializer, so it is null unless the caller or the service fills it.
        /// </summary>
        public List<ElinkOpcMessageSubject> Subjects { get; set; }
    }
    public class ElinkOpcMessageSubject
    {
        public int RecordId { get; set; }
        public string SubjectName { get; set; }
        public bool Active { get; set; }
    }
    public class OpcResult
    {
        public bool Error { get; set; }
        //Error returned by web service
        public string ClientSideErrorTitle { get; set; }
        public string ClientSideErrorMessage { get; set; }
    }
    public class ElinkOpcLogRecord
    {
        public DateTime RequestDate { get; set; }
        public string RequestorName { get; set; }
        public string RequestorStudents { get; set; }
        public string RequestorEmail { get; set; }
        public string RequestorPhone { get; set; }
        public string DestinationEmail { get; set; }
        public string IpAddress { get; set; }
        public string MessageSubject { get; set; }
        public string MessageBody { get; set; }
        public bool SendCopy { get; set; }
        /// <summary>
        /// Returns the labels of every missing or invalid field for display; an empty list means
        /// the form can be sent.
        /// </summary>
        public List<string> MissingFields()
        {
            // Labels go in form order; for example, a record filled in except for the phone gives
            // just ["Phone Number"], and a fully blank one gives all six labels.
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(RequestorName))
            {
                errors.Add("Parent Name");
            }
            // The pattern runs only on non-blank text, so IsValid never gets null; "a@b" is
            // non-blank but fails because the domain needs a dot, so it still adds "Valid Email".
            if (string.IsNullOrWhiteSpace(RequestorEmail) || IsValid(RequestorEmail) == false)
            {
                errors.Add("Valid Email");
            }
            if (string.IsNullOrWhiteSpace(RequestorStudents))
            {
                errors.Add("Students");
            }
            // The phone number is only required to be non-blank; its format is not checked.
            if (string.IsNullOrWhiteSpace(RequestorPhone))
            {
                errors.Add("Phone Number");
            }
            if (string.IsNullOrWhiteSpace(MessageSubject))
            {
                errors.Add("Subject");
            }
            if (string.IsNullOrWhiteSpace(MessageBody))
            {
                errors.Add("Message");
            }
            return errors;
        }

        /// <summary>
        /// Any regex failure, including a parse error, is reported to Sentry and treated as an
        /// invalid address rather than thrown.
        /// </summary>
        private bool IsValid(string emailaddress)
        {
            try
            {
                // The same pattern as EmailValidatorBehavior's, written as two joined strings: a
                // quoted local part, or one that starts and ends with a letter or digit with no
                // two dots in a row, then a bracketed dotted address or dotted labels.
                string strRegex = "^(?(\")(\".+?(?<!\\\\)\"@)|(([0-9a-z]((\\.(?!\\.))|[-!#\\$%&'\\*\\+/=\\?\\^`\\{\\}\\|~\\w])*)(?<=[0-9a-z])@))" +
              @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";
                Regex regex = new Regex(strRegex, RegexOptions.IgnoreCase);
                return regex.IsMatch(emailaddress);
            }
            catch (FormatException ex)
            {
                SentrySdk.CaptureException(ex);
                return false;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                return false;
            }
        }
    }
}
