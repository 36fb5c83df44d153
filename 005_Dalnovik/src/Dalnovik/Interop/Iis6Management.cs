/*
 * Declares a public class whose only member is a parameterless constructor.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Principal;
using System.Windows.Forms;

namespace Dalnovik.Interop
{
    public class Iis6Management
    {
        public Iis6Management()
        {}
    }
}
