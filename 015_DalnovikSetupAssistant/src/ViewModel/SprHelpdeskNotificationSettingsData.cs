/*
 * Holds the sender, recipient, subject and body lines of a help desk mail and copies them onto the
 * SPRHelpdeskNotificationSettingsCommand step. BodyText lets a text box edit the body array as one
 * text; Validate checks both addresses before requiring a subject or a body.
 */
using System;
using Dalnovik.SetupAssistant.Extensions;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.Model.Steps;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// The mail the help desk gets: addresses, subject and body lines.
    /// </summary>
    public class SprHelpdeskNotificationSettingsData : DialogData
    {
        private string _from;
        private string _to;
        private string _subject;
        private string[] _body;

        public string From
        {
            get { return _from; }
            set { _from = value; OnPropertyChanged("From"); }
        }

        public string To
        {
            get { return _to; }
            set { _to = value; OnPropertyChanged("To"); }
        }

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; OnPropertyChanged("Subject"); }
        }

        public string[] Body
        {
            get { return _body; }
            // BodyText is derived from Body, so both are notified.
            set { _body = value; OnPropertyChanged("Body"); OnPropertyChanged("BodyText"); }
        }

        /// <summary>
        /// The body as one text, a line for each of its lines, for a text box to edit.
        /// </summary>
        public string BodyText
        {
            get { return Body == null ? string.Empty : string.Join(Environment.NewLine, Body); }
            // Empty text becomes null rather than an empty array. Example: "a\r\nb" becomes ["a",
            // "b"]; a trailing newline leaves a last empty line.
            set { Body = string.IsNullOrEmpty(value) ? null : value.Replace("\r\n", "\n").Split('\n'); }
        }

        public override bool Validate(out string message)
        {
            message = "OK";
            // Checks run in order and stop at the first failure, so a bad From address is reported
            // even if To is bad too.
            if (string.IsNullOrEmpty(From) || !From.IsEmailAddress())
                message = "Invalid From email address";
            else if (string.IsNullOrEmpty(To) || !To.IsEmailAddress())
                message = "Invalid To email address";
            else if (string.IsNullOrEmpty(Subject) && Body == null)
                message = "Enter a subject or a body";
            else
                return true;
            return false;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            // The cast throws when the step is of any other type.
            var command = (SPRHelpdeskNotificationSettingsCommand)stepCommand;
            command.FromEmail = From;
            command.ToEmail = To;
            command.Subject = Subject;
            command.Body = Body;
        }
    }
}
