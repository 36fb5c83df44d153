/*
 * Design-time support that exposes a KewlPanel's ContainerPanel as ClientPanel, so controls can be
 * dropped into it.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Dalnovik.Gui
{
	public class PrettyPanelDesigner : ParentControlDesigner
	{
		public override void Initialize(IComponent component)
		{
			base.Initialize(component);

			KewlPanel panel = component as KewlPanel;
			EnableDesignMode(panel.ContainerPanel, "ClientPanel");
		}
	}
}
