using Dalnovik.SetupAssistant.ViewModel;
using Microsoft.Win32;
using System.Globalization;
using Dalnovik.IO;

namespace Dalnovik.SetupAssistant.Model.Steps
{
	/// <summary>
	/// SPR notification settings step, used to setup SPR notifications.
	/// </summary>
	[StepCommand(StepType.SPRNotificationSettings)]
	public class SPRNotificationSettingsCommand : StepBase
	{ 
		/// <summary>
		/// The step reads these HKLM settings back in Validate and writes them in Execute.
		/// </summary>
		const string RegistryRoot = @"SOFTWARE\DalnoVik\Caltafen Password Reset\Server\Mail";
		public const string ServerNameKey =   "ServerName";
		public const string ToEmailKey =      "ToEmail";
		public const string FromEmailKey =    "FromEmail";
		public const string PortNumberKey =   "PortNumber";                

		public SPRNotificationSettingsCommand(Component parentComponent, string path)
			: base(parentComponent, path)
		{
		}

		/// <summary>
		/// Gets or sets the SMTP Server name.
		/// </summary>
		/// <value>The server name.</value>
		public string ServerName
		{
			// A missing key reads as an empty string instead of throwing.
			get { return InputProperties.ContainsKey(ServerNameKey) ? InputProperties[ServerNameKey] : string.Empty; }
			set { InputProperties[ServerNameKey] = value; }
		}

		/// <summary>
		/// Gets or sets email address to help-desk.
		/// </summary>
		/// <value>The email address.</value>
		public string ToEmail
		{
			get { return InputProperties.ContainsKey(ToEmailKey) ? InputProperties[ToEmailKey] : string.Empty; }
			set { InputProperties[ToEmailKey] = value; }
		}

		/// <summary>
		/// Gets or sets email address, that will be in the from field in notifications.
		/// </summary>
		/// <value>The email address.</value>
		public string FromEmail
		{
			get { return InputProperties.ContainsKey(FromEmailKey) ? InputProperties[FromEmailKey] : string.Empty; }
			set { InputProperties[FromEmailKey] = value; }
		}

		/// <summary>
		/// Gets or sets the SMTP port number.
		/// </summary>
		/// <value>The SMTP port number.</value>
		public int PortNumber
		{
			get 
			{ 
				string value = InputProperties.ContainsKey(PortNumberKey) ? InputProperties[PortNumberKey] : string.Empty;
				int portNumber;
				// Empty or non-numeric text falls back to port 25. A negative number parses and is
				// kept.
				if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out portNumber))
					portNumber = 25;
				return portNumber;
			}
			set { InputProperties[PortNumberKey] = value.ToString(CultureInfo.InvariantCulture); }
		}                

		#region StepBase overrides
		/// <summary>
		/// Executes the current step.
		/// </summary>
		protected internal override void Execute()
		{
			// Nothing is written when GetUserInput returns false.
			if (VMServices.GetUserInput(this))
			{                
				// The registry value names differ from the InputProperties keys, except for
				// PortNumber.
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, "SmtpServer", ServerName, true);
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, "AdminEmail", ToEmail, true);
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, "FromEMailAddress", FromEmail, true);
				RegistrySettings.Write(RegistryHive.LocalMachine, RegistryRoot, PortNumberKey, PortNumber, true);                
			}
		}

		/// <summary>
		/// Validates this step.
		/// </summary>
		/// <returns>True if the validation succeeds, otherwise false.</returns>
		protected internal override bool Validate()
		{
			// Overwrites the inputs with the stored values, so anything set earlier is replaced. A
			// missing port reads as 25.
			ServerName = RegistrySettings.ReadString(Hive.LocalMachine, RegistryRoot, "SmtpServer", string.Empty, true);
			ToEmail = RegistrySettings.ReadString(Hive.LocalMachine, RegistryRoot, "AdminEmail", string.Empty, true);
			FromEmail = RegistrySettings.ReadString(Hive.LocalMachine, RegistryRoot, "FromEMailAddress", string.Empty, true);
			PortNumber = RegistrySettings.ReadInt(Hive.LocalMachine, RegistryRoot, PortNumberKey, 25, true);

			// Validation fails until all three text values are non-empty and the port is positive,
			// so an empty registry fails.
			return !string.IsNullOrEmpty(ServerName) && !string.IsNullOrEmpty(ToEmail) && !string.IsNullOrEmpty(FromEmail) && PortNumber > 0;
		}
		#endregion
	}
}
