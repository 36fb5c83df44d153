/*
 * Lets a control return help text for a point inside it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
    public interface IHelpEnabledControl
    {
        string GetHelp(Point point);
    }
}
