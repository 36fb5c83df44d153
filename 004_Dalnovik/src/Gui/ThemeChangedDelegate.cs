namespace Dalnovik.Gui
{
	/// <summary>
	/// ThemeManager.ThemeChanged: the theme that is current now.
	/// </summary>
	public delegate void ThemeChangedDelegate(Theme theme);
}
