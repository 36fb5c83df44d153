/*
 * Collects an SMTP server name, a sender address and a port, with the port defaulting to 25. Once
 * Validate accepts the values, they are copied onto a SmtpConfigurationCommand.
 */
#region using

using System.Diagnostics.CodeAnalysis;

using Dalnovik.SetupAssistant.Model;

#endregion

namespace Dalnovik.SetupAssistant.ViewModel
{
	internal class SmtpConfigurationData : DialogData
	{
		private string _serverName;
		private string _from;
		private int _port;

		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		public string ServerName
		{
			get
			{
				return _serverName;
			}
			set
			{
				if (value != _serverName)
				{
					_serverName = value;
					OnPropertyChanged("ServerName");
				}
			}
		}

		public string From
		{
			get
			{
				return _from;
			}
			set
			{
				if (value != _from)
				{
					_from = value;
					OnPropertyChanged("From");
				}
			}
		}

		public int Port
		{
			get
			{
				return _port;
			}
			set
			{
				if (value != _port)
				{
					_port = value;
					OnPropertyChanged("Port");
				}
			}
		}

		public SmtpConfigurationData()
		{
			Port = 25;
		}

		public override bool Validate(out string message)
		{
			// One message covers all three failures. Example: with the server and From set, a Port
			// of 0 or 70000 fails the 1 to 65535 range check.
			message = "The server name, from address and portnumber is required";
			if (string.IsNullOrEmpty(ServerName) || (Port < 1 || Port > 65535) || string.IsNullOrEmpty(From))
				return false;
			return true;
		}

		public override void SetUserInput(StepBase stepBase)
		{
			// The cast throws InvalidCastException for any other step type.
			var command = (SmtpConfigurationCommand)stepBase;
			command.ServerName = ServerName;
			command.PortNumber = Port;
			command.From = From;
		}
	}
}
