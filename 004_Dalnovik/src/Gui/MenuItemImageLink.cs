/*
 * An ImageLink that remembers which MenuItem created it.
 */
namespace Dalnovik.Gui
{
    public class MenuItemImageLink : ImageLink
    {
        public MenuItem MenuItem
        {
            get;
            set;
        }
    }
}
