using System.Windows.Controls;

namespace Dalnovik.SetupAssistant.View
{
	/// <summary>
	/// Base of the dialog contents that are user controls of their own (SelectDatabase).
	/// </summary>
	public class UserControlBase : UserControl
	{
	}
}
