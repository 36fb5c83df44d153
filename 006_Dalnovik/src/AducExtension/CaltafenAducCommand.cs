namespace DalnoVik.AducExtension
{
	/// <summary>
	/// One menu command as registered under Software\Dalnovik\Caltafen Aduc Commands\&lt;type&gt;\&lt;command&gt;.
	/// </summary>
	public class CaltafenAducCommand
	{
		/// <summary>
		/// The program to run (AssemblyToExecute).
		/// </summary>
		public string Assembly { get; set; }

		/// <summary>
		/// The text of the menu item (CommandText).
		/// </summary>
		public string Command { get; set; }

		/// <summary>
		/// The help text the console shows for the menu item (HelpText).
		/// </summary>
		public string HelpText { get; set; }

		/// <summary>
		/// The argument put before the selected objects (SpecialTag); empty for none.
		/// </summary>
		public string CommandParameter { get; set; }

		/// <summary>
		/// The arguments are written to a file and the program gets "@file".
		/// </summary>
		public bool UseArgumentFile { get; set; }

		/// <summary>
		/// The program runs in a process of its own instead of an application domain of the console.
		/// </summary>
		public bool SeparateProcess { get; set; }

		/// <summary>
		/// The command is offered only when at most one object is selected.
		/// </summary>
		public bool Singleton { get; set; }
	}
}
