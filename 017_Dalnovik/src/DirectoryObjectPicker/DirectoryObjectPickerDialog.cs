/*
 * Shows the Windows directory object picker through COM and turns what the user picks into
 * DirectoryObject values. ShowDialog, inherited from CommonDialog, calls RunDialog. RunDialog has
 * GetScopes and CreateScope build scope records from the location and object-type properties,
 * copies them into unmanaged memory, then initializes and opens the picker. On confirmation,
 * ReadSelection reads the selection list from the returned data object into SelectedObjects. The
 * constructor calls Reset, and SelectedObjects keeps its last value until the next confirmed pick
 * or Reset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Dalnovik.DirectoryObjectPicker
{
    /// <summary>
    /// The Windows dialog for picking users or computers in Active Directory (the object picker of
    /// objsel.dll). ShowDialog returns OK when objects were picked; SelectedObjects holds them.
    /// </summary>
    public class DirectoryObjectPickerDialog : CommonDialog
    {
        /// <summary>
        /// Clipboard format name that ReadSelection registers to ask the returned data object for
        /// the selection list.
        /// </summary>
        private const string SelectionListFormat = "CFSTR_DSOP_DS_SELECTION_LIST";
        /// <summary>
        /// Flag values that CreateScope and RunDialog combine with bitwise OR into
        /// DsopScopeInitInfo and DsopInitInfo.
        /// </summary>
        private const int StartingScope = 0x1;
        private const int WantProviderLdap = 0x4;
        private const int DefaultFilterUsers = 0x40;
        private const int DefaultFilterComputers = 0x100;
        private const int UplevelFilterUsers = 0x2;
        private const int UplevelFilterComputers = 0x800;
        /// <summary>
        /// These two are uint because their high bit is set, which an int constant cannot hold;
        /// this matches the uint Downlevel field.
        /// </summary>
        private const uint DownlevelFilterUsers = 0x80000001;
        private const uint DownlevelFilterComputers = 0x80000008;
        private const int MultiSelectOption = 0x1;
        private const int SelectionCancelled = 1;

        public DirectoryObjectPickerDialog()
        {
            Reset();
        }

        /// <summary>
        /// Becomes the starting scope; the AllowedLocations bits that are not in it form a second
        /// scope.
        /// </summary>
        public Locations DefaultLocations { get; set; }

        public Locations AllowedLocations { get; set; }

        /// <summary>
        /// Goes into the default filter flags of each scope, while AllowedObjectTypes decides which
        /// filters are offered at all.
        /// </summary>
        public ObjectTypes DefaultObjectTypes { get; set; }

        public ObjectTypes AllowedObjectTypes { get; set; }

        public bool MultiSelect { get; set; }

        /// <summary>
        /// Reset makes this an empty array, so it is not null before the first pick.
        /// </summary>
        public DirectoryObject[] SelectedObjects { get; private set; }

        public override void Reset()
        {
            DefaultLocations = Locations.JoinedDomain;
            AllowedLocations = Locations.All;
            DefaultObjectTypes = ObjectTypes.Users;
            AllowedObjectTypes = ObjectTypes.Users;
            MultiSelect = false;
            SelectedObjects = new DirectoryObject[0];
        }

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            // Creating the ComImport class makes the COM object, and the cast obtains its
            // IDsObjectPicker interface.
            var picker = (IDsObjectPicker)new DsObjectPicker();
            var scopes = GetScopes();
            var scopeSize = Marshal.SizeOf(typeof(DsopScopeInitInfo));
            // The scope records lie back to back in a single block of scopeSize times the count;
            // GetScopes always returns at least one record.
            var scopeBuffer = Marshal.AllocHGlobal(scopeSize * scopes.Count);
            try
            {
                for (var index = 0; index < scopes.Count; index++)
                {
                    // fDeleteOld is false because the block was just allocated and holds no
                    // earlier structure to free.
                    Marshal.StructureToPtr(scopes[index], new IntPtr(scopeBuffer.ToInt64() + index * scopeSize), false);
                }

                var initInfo = new DsopInitInfo
                {
                    Size = Marshal.SizeOf(typeof(DsopInitInfo)),
                    ScopeCount = scopes.Count,
                    Scopes = scopeBuffer,
                    Options = MultiSelect ? MultiSelectOption : 0
                };
                // Initialize has to succeed before InvokeDialog; a failing HRESULT is thrown here
                // as an exception.
                Marshal.ThrowExceptionForHR(picker.Initialize(ref initInfo));

                ComTypes.IDataObject selection;
                var result = picker.InvokeDialog(hwndOwner, out selection);
                Marshal.ThrowExceptionForHR(result);
                // A cancel returns 1 (S_FALSE), which is not a failure code, so
                // ThrowExceptionForHR lets it through and it is tested here instead.
                if (result == SelectionCancelled || selection == null)
                {
                    return false;
                }

                SelectedObjects = ReadSelection(selection);
                return true;
            }
            finally
            {
                // Runs on a pick, on a cancel and on an exception, freeing the scope block and
                // releasing the COM object.
                Marshal.FreeHGlobal(scopeBuffer);
                Marshal.ReleaseComObject(picker);
            }
        }

        /// <summary>
        /// The default locations are the starting scope; the other allowed locations follow.
        /// </summary>
        private List<DsopScopeInitInfo> GetScopes()
        {
            var scopes = new List<DsopScopeInitInfo> { CreateScope(DefaultLocations, StartingScope) };
            // Example: JoinedDomain (0x6) as the default and All (0x3FF) as allowed leave 0x3F9
            // for a second scope; when every allowed bit is already a default, only the starting
            // scope is returned.
            var otherLocations = AllowedLocations & ~DefaultLocations;
            if (otherLocations != 0)
            {
                scopes.Add(CreateScope(otherLocations, 0));
            }

            return scopes;
        }

        private DsopScopeInitInfo CreateScope(Locations locations, int scopeFlags)
        {
            // The Locations bits are passed unchanged as the scope type, and every scope asks for
            // LDAP paths.
            var scope = new DsopScopeInitInfo
            {
                Size = Marshal.SizeOf(typeof(DsopScopeInitInfo)),
                ScopeType = (int)locations,
                ScopeFlags = scopeFlags | WantProviderLdap
            };
            // Example: default Users and allowed Users|Computers on the starting scope give
            // ScopeFlags 0x45, UplevelBothModes 0x802 and Downlevel 0x80000009; the second scope
            // differs only in lacking the starting flag.
            if ((DefaultObjectTypes & ObjectTypes.Users) != 0) scope.ScopeFlags |= DefaultFilterUsers;
            if ((DefaultObjectTypes & ObjectTypes.Computers) != 0) scope.ScopeFlags |= DefaultFilterComputers;
            if ((AllowedObjectTypes & ObjectTypes.Users) != 0)
            {
                scope.UplevelBothModes |= UplevelFilterUsers;
                scope.Downlevel |= DownlevelFilterUsers;
            }

            if ((AllowedObjectTypes & ObjectTypes.Computers) != 0)
            {
                scope.UplevelBothModes |= UplevelFilterComputers;
                scope.Downlevel |= DownlevelFilterComputers;
            }

            return scope;
        }

        /// <summary>
        /// Reads the DS_SELECTION_LIST the dialog hands back: a count, a count of fetched
        /// attributes, then one DS_SELECTION per object.
        /// </summary>
        private static DirectoryObject[] ReadSelection(ComTypes.IDataObject selection)
        {
            var format = new ComTypes.FORMATETC
            {
                cfFormat = (short)NativeMethods.RegisterClipboardFormat(SelectionListFormat),
                dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = ComTypes.TYMED.TYMED_HGLOBAL
            };
            ComTypes.STGMEDIUM medium;
            selection.GetData(ref format, out medium);
            // The medium holds an HGLOBAL, which has to be locked to get a readable pointer.
            var list = NativeMethods.GlobalLock(medium.unionmember);
            try
            {
                // The list begins with the item count and then the fetched-attribute count, two
                // ints, so item n starts at 8 plus n times itemSize bytes.
                var count = Marshal.ReadInt32(list);
                var objects = new DirectoryObject[count];
                var itemSize = Marshal.SizeOf(typeof(DsSelection));
                for (var index = 0; index < count; index++)
                {
                    var item = (DsSelection)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 2 * sizeof(int) + index * itemSize), typeof(DsSelection));
                    // PtrToStructure copies the strings into managed strings, so these objects
                    // stay valid after the medium is released below.
                    objects[index] = new DirectoryObject(item.Name, item.Upn, item.AdsPath);
                }

                return objects;
            }
            finally
            {
                // The block is unlocked before ReleaseStgMedium frees it.
                NativeMethods.GlobalUnlock(medium.unionmember);
                NativeMethods.ReleaseStgMedium(ref medium);
            }
        }

        // objsel.h
        [ComImport, Guid("17D6CCD8-3B7B-11D2-B9E0-00C04FD8DBF7")]
        private class DsObjectPicker
        {
        }

        /// <summary>
        /// Inherits IUnknown only, so the methods have to keep their native vtable order.
        /// </summary>
        [ComImport, Guid("0C87E64E-3B7A-11D2-B9E0-00C04FD8DBF7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDsObjectPicker
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so RunDialog can tell a cancel
            /// (1) from success (0).
            /// </summary>
            [PreserveSig]
            int Initialize(ref DsopInitInfo initInfo);

            [PreserveSig]
            int InvokeDialog(IntPtr hwndParent, out ComTypes.IDataObject selections);
        }

        /// <summary>
        /// DSOP_INIT_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DsopInitInfo
        {
            public int Size;
            /// <summary>
            /// RunDialog leaves TargetComputer null and fetches no attributes, so these last two
            /// fields stay zero.
            /// </summary>
            public string TargetComputer;
            public int ScopeCount;
            public IntPtr Scopes;
            public int Options;
            public int AttributesToFetchCount;
            public IntPtr AttributeNames;
        }

        /// <summary>
        /// DSOP_SCOPE_INIT_INFO with its DSOP_FILTER_FLAGS (DSOP_UPLEVEL_FILTER_FLAGS and the
        /// downlevel flags) laid out inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DsopScopeInitInfo
        {
            /// <summary>
            /// Fields follow the native layout in order; inserting or reordering one shifts every
            /// later offset the picker reads.
            /// </summary>
            public int Size;
            public int ScopeType;
            public int ScopeFlags;
            public int UplevelBothModes;
            public int UplevelMixedModeOnly;
            public int UplevelNativeModeOnly;
            public uint Downlevel;
            public string DcName;
            public string AdsPath;
            public int Result;
        }

        /// <summary>
        /// DS_SELECTION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DsSelection
        {
            /// <summary>
            /// Field order has to match the native DS_SELECTION; ReadSelection uses only Name,
            /// AdsPath and Upn.
            /// </summary>
            public string Name;
            public string AdsPath;
            public string Class;
            public string Upn;
            public IntPtr FetchedAttributes;
            public int ScopeType;
        }

        /// <summary>
        /// The Win32 and OLE calls that ReadSelection uses to get and free the selection data.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern uint RegisterClipboardFormat(string format);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GlobalLock(IntPtr memory);

            [DllImport("kernel32.dll")]
            public static extern bool GlobalUnlock(IntPtr memory);

            [DllImport("ole32.dll")]
            public static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM medium);
        }
    }
}
