/*
 * Holds the help-desk notification e-mail settings (subject, recipient, sender and body lines) in
 * a LocalMachine registry key. Validate first loads any stored values into the step's input
 * properties and into Body. It reports the step done when recipient and sender are set and there
 * is either a subject or a body. Execute shows these values to the user through
 * VMServices.GetUserInput and writes all four back only if the user confirms.
 */
using Microsoft.Win32;
using Dalnovik.IO;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model.Steps
{
	[StepCommand(StepType.SPRHelpdeskNotificationSettings)]
	public class SPRHelpdeskNotificationSettingsCommand : StepBase
	{
		public const string BodyKey = "Body";

		public const string FromEmailKey = "FromEmail";

		/// <summary>
		/// The registry value names are Subject, ToEMailAddress, FromEMailAddress and Body, so the
		/// two address values do not use the ToEmail and FromEmail input keys.
		/// </summary>
		private const string RegistryRoot = @"SOFTWARE\DalnoVik\Caltafen Password Reset\Server\HelpDesk";

		public const string SubjectNameKey = "Subject";

		public const string ToEmailKey = "ToEmail";

		public SPRHelpdeskNotificationSettingsCommand(Component parentComponent, string path)
			: base(parentComponent, path)
		{
		}


        public string Subject
		{
			// A missing key reads as an empty string, so callers never get null; the setter adds
			// the key or overwrites it.
			get { return InputProperties.ContainsKey(SubjectNameKey) ? InputProperties[SubjectNameKey] : string.Empty; }
			set { InputProperties[SubjectNameKey] = value; }
		}


        /// <summary>
        /// Not kept in the input properties, unlike the other fields: read from and written to the
        /// registry, and taken from the input property Body that an answer file gives.
        /// </summary>
        public string[] Body { get; set; }


        public string ToEmail
		{
			get { return InputProperties.ContainsKey(ToEmailKey) ? InputProperties[ToEmailKey] : string.Empty; }
			set { InputProperties[ToEmailKey] = value; }
		}

		public string FromEmail
		{
			get { return InputProperties.ContainsKey(FromEmailKey) ? InputProperties[FromEmailKey] : string.Empty; }
			set { InputProperties[FromEmailKey] = value; }
		}

		protected internal override void Execute()
		{
			var ok = VMServices.GetUserInput(this);
			if (ok)
			{
				// An answer file gives the body as the input property Body, a line for each of its lines.
				if (InputProperties.ContainsKey(BodyKey))
					Body = InputProperties[BodyKey].Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None);
				// Nothing is written unless the user confirms. Without a Body input, Body keeps
				// whatever was assigned to it before; with one, "\r\n" is matched before "\n", so
				// "a\r\nb\nc" gives three lines.
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, SubjectNameKey, Subject);
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, "ToEMailAddress", ToEmail);
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, "FromEMailAddress", FromEmail);
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, BodyKey, Body);
			}
		}

		protected internal override bool Validate()
		{
			Subject = RegistrySettings.ReadString(Hive.LocalMachine, RegistryRoot, SubjectNameKey, string.Empty);
			ToEmail = RegistrySettings.ReadString(Hive.LocalMachine, RegistryRoot, "ToEMailAddress", string.Empty);
			FromEmail = RegistrySettings.ReadString(Hive.LocalMachine, RegistryRoot, "FromEMailAddress", string.Empty);
			Body = RegistrySettings.ReadStringArray(Hive.LocalMachine, RegistryRoot, BodyKey);
			// An empty subject with a stored body and both addresses set gives true; a missing
			// sender gives false whatever else is set.
			return (!string.IsNullOrEmpty(Subject) || Body != null) && !string.IsNullOrEmpty(ToEmail) &&
			       !string.IsNullOrEmpty(FromEmail);
		}
	}
}
