/*
 * Design-time support that lets controls be placed into a KewlHelpContainer's ClientPanel, exposed
 * under that name.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Dalnovik.Gui
{
	public class KewlHelpPanelDesigner : ParentControlDesigner
	{
		public override void Initialize(IComponent component)
		{
			base.Initialize(component);

			var panel = component as KewlHelpContainer;
			if (panel != null)
				EnableDesignMode(panel.ClientPanel, "ClientPanel");
		}
	}
}
