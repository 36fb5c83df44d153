using System.Windows.Forms;

namespace Dalnovik.Gui
{
	/// <summary>
	/// Given to MenuManager by the program that shows help; every menu link is handed over with its
	/// help text when it is rendered.
	/// </summary>
	public interface IHelpProvider
	{
		void SetHelpText(Control control, string helpText);
	}
}
