/*
 * Opens a directory object picker limited to users or to computers, starting in the joined domain,
 * and converts the picked entries to ADObject values holding name, UPN and path. Every public
 * method calls the one private helper, and the single-object variants return null when nothing is
 * picked.
 */
using Dalnovik.DirectoryObjectPicker;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Dalnovik.SetupAssistant.Services
{
    public static class DirectoryBrowserServices
    {
        public static IEnumerable<ADObject> SelectADUsers(IWin32Window parent)
        {
            return SelectADObject(Locations.JoinedDomain, ObjectTypes.Users, true, parent).Select(s => new ADObject(s.Name, s.Upn, s.Path));
        }
        public static ADObject SelectADUser(IWin32Window parent)
        {
            // The dialog still allows several picks here, but only the first selected entry is
            // kept.
            var objectFromDirectory = SelectADObject(Locations.JoinedDomain, ObjectTypes.Users, true, parent).FirstOrDefault();
            if (objectFromDirectory == null) return null;
            return new ADObject(objectFromDirectory.Name, objectFromDirectory.Upn, objectFromDirectory.Path);
        }
        public static IEnumerable<ADObject> SelectADComputers(IWin32Window parent)
        {
            return SelectADObject(Locations.JoinedDomain, ObjectTypes.Computers, true, parent).Select(s => new ADObject(s.Name, s.Upn, s.Path));
        }
        public static ADObject SelectADComputer(IWin32Window parent)
        {
            var objectFromDirectory = SelectADObject(Locations.JoinedDomain, ObjectTypes.Computers, true, parent).FirstOrDefault();
            if (objectFromDirectory == null) return null;
            return new ADObject(objectFromDirectory.Name, objectFromDirectory.Upn, objectFromDirectory.Path);
        }
        private static IEnumerable<DirectoryObject> SelectADObject(Locations locations, ObjectTypes objectTypes, bool allowMultiSelect, IWin32Window parent)
        {
            // Both the default and the allowed object types are set to the requested kind, so the
            // user cannot switch kinds, but any location may be browsed.
            using (var dialog = new DirectoryObjectPickerDialog
            {
                DefaultLocations = locations,
                AllowedLocations = Locations.All,
                MultiSelect = allowMultiSelect,
                DefaultObjectTypes = objectTypes,
                AllowedObjectTypes = objectTypes
            })
            {
                dialog.ShowDialog(parent);
                // The selection is read inside the using block, before the dialog is disposed.
                return dialog.SelectedObjects;
            }
        }
    }
}
