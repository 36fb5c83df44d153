/*
 * Sets bit 0x00080000 in the local computer account's userAccountControl attribute, the setting
 * its error message calls trusted for delegation, and Validate reports whether that bit is set.
 * Execute reads the current value through ComputerIdentity, ORs the bit in so every other flag is
 * kept, and commits through the account's DirectoryEntry. A permission failure is rethrown with a
 * message that names the current user and the computer.
 */
using System;
using System.DirectoryServices;
using System.Globalization;
using Dalnovik.Diagnostics;
using Dalnovik.Identity;

namespace Dalnovik.SetupAssistant.Model
{
	[StepCommand(StepType.TrustedForDelegation)]
	public class TrustedForDelegationCommand : StepBase
	{
		public TrustedForDelegationCommand(Component parentComponent, string path)
			: base(parentComponent, path)
		{
		}

		protected internal override void Execute()
		{
			Tracer.LogEntrance();

			var computer = ComputerIdentity.FromLocal();

			var uac = (int) computer.GetAttribute("userAccountControl");
			using (DirectoryEntry compDE = computer.GetDirectoryEntry())
			{
				// OR keeps the existing flags: 0x1000 becomes 0x81000, and a value that already
				// holds the bit is written back unchanged.
				compDE.Properties["userAccountControl"].Value = (uac | 0x00080000);
				try
				{
					compDE.CommitChanges();
				}
				catch (UnauthorizedAccessException ex)
				{
					var user = UserIdentity.FromCurrent();
					var message =
						string.Format(
							CultureInfo.InvariantCulture,
							"User '{0}' does not have permission to make computer '{1}' trusted for delegation: '{2}'.",
							user.SamCompatibleName, computer.DistinguishedName, ex.Message);
					var ex2 = new UnauthorizedAccessException(message);
					Tracer.LogExit(ex);
					// The new exception replaces the original, whose text survives only inside the
					// new message.
					throw ex2;
				}
			}
			Tracer.LogExit();
		}

		protected internal override bool Validate()
		{
			Tracer.LogEntrance();
			var configured = IsConfigured();
			return Tracer.LogExit(configured);
		}


		protected bool IsConfigured()
		{
			var configured = false;
			var computer = ComputerIdentity.FromLocal();

			var uac = (int) computer.GetAttribute("userAccountControl");
			// Only this one bit is checked; the other flags in the value don't matter.
			if ((uac & 0x00080000) == 0x00080000) configured = true;

			return configured;
		}
	}
}
