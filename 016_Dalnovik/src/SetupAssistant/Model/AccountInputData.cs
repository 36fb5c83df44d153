namespace Dalnovik.SetupAssistant.Model
{
	/// <summary>
	/// Holds the account name and password entered for an account.
	/// </summary>
	public class AccountInputData
	{
		/// <summary>
		/// Gets or sets the account name.
		/// </summary>
		/// <value>The name of the account.</value>
		public string AccountName
		{ get; set; }

		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		/// <value>The password.</value>
		public string Password
		{ get; set; }
	}
}
