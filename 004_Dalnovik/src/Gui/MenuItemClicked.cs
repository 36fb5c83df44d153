namespace Dalnovik.Gui
{
	/// <summary>
	/// Called by MenuManager with the name of the menu item the user clicked.
	/// </summary>
	public delegate void MenuItemClicked(string itemName);
}
