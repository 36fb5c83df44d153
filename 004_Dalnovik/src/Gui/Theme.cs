using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dalnovik.Gui
{
    [Serializable()]
    public class Theme
    {
        public Color BackGroundLight;
        public Color DarkGray;
        public Color LightGray;
        public string Name;
        public Color CaltafenGray;

        /// <summary>
        /// Arguments come in a different order from the fields: green, dark gray, gray, light gray,
        /// then CaltafenGray.
        /// </summary>
        public Theme(string name, Color caltafenGreen, Color darkGray, Color gray, Color lightGray, Color caltafenGray)
        {
            CaltafenGreen = caltafenGreen;
            Name = name;
            DarkGray = darkGray;
            Gray = gray;
            LightGray = lightGray;
            CaltafenGray = caltafenGray;
        }

        public Color Gray { get; private set; }

        public Color CaltafenGreen { get; set; }

        /// <summary>
        /// Lists and combo boxes that show a theme display its Name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
