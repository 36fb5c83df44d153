/*
 * Builds a native table of _DSOP_SCOPE_INIT_INFO entries, 40 bytes each, with one entry per
 * AddLocation call. Each entry comes from turning Location and ObjectFilter bits into numbers at
 * fixed offsets. m_numScopes counts the filled entries and sets where the next one goes. The
 * AdObject list in m_entries is exposed through Entries. SafeRelease and Dispose free the table
 * with Module1.DSFREE.
 */
using System;
using System.Collections.Generic;

namespace Dalnovik.Interop
{
    public partial class ObjectPicker: IDisposable
    {
        /// <summary>
        /// Each value is a distinct bit, so callers combine values with | and AddLocation tests
        /// every bit separately.
        /// </summary>
        public enum ObjectFilter
        {
	        WellKnownPrincipals = 64,
	        BuiltinGroups = 32,
	        UniversalGroups = 16,
	        GlobalGroups = 8,
	        LocalGroups = 4,
	        Computers = 2,
	        Users = 1,
        }

        public enum Location
        {
	        GlobalCatalog = 16,
	        DownlevelTrustedDomains = 8,
	        UplevelTrustedDomains = 4,
	        Enterprise = 2,
	        LocalComputer = 1,
        }

        private bool m_multiSelect;
        private int m_numScopes;
        /// <summary>
        /// Freed only through Module1.DSFREE, then reset to null so a second release does nothing.
        /// </summary>
        private unsafe _DSOP_SCOPE_INIT_INFO* m_pScopeInit;
        private List<AdObject> m_entries;

        /// <summary>
        /// Clear drops the references without disposing the AdObject items. Nulling the pointer
        /// after freeing keeps a later call or the finalizer from freeing the table twice.
        /// </summary>
        private unsafe void SafeRelease()
        {
            if (m_entries != null)
            {
                m_entries.Clear();
                IDisposable disposable = m_entries as IDisposable;
                if (disposable != null)
                    disposable.Dispose();

                m_entries = null;
            }

            if (m_pScopeInit != (_DSOP_SCOPE_INIT_INFO*)0)
            {
                Module1.DSFREE(m_pScopeInit);
                m_pScopeInit = (_DSOP_SCOPE_INIT_INFO*)0;
            }
        }

        public bool MultiSelect
        {
            set { m_multiSelect = value; }
        }

        /// <summary>
        /// Returns the live list rather than a copy; it is null after disposal.
        /// </summary>
        public List<AdObject> Entries
        {
            get { return m_entries; }
        }

        /// <summary>
        /// Precondition: m_pScopeInit must already point to room for m_numScopes + 1 entries,
        /// because the new entry is written at byte m_numScopes * 40. Offset 0 receives the entry
        /// size, which matches that stride.
        /// </summary>
        public unsafe void AddLocation(Location location, ObjectFilter filter)
        {
            byte* pScope = (byte*)m_pScopeInit + m_numScopes * 40;

            *(int*)pScope = 40;

            // Only the first set bit, in the order Enterprise, GlobalCatalog,
            // DownlevelTrustedDomains, UplevelTrustedDomains, LocalComputer, sets the scope type.
            // For example, Enterprise | GlobalCatalog (18) writes 14. A location with none of
            // these bits leaves offset 4 unchanged.
            if ((location & Location.Enterprise) == Location.Enterprise)
                *(int*)(pScope + 4) = 14;
            else if ((location & Location.GlobalCatalog) == Location.GlobalCatalog)
                *(int*)(pScope + 4) = 16;
            else if ((location & Location.DownlevelTrustedDomains) == Location.DownlevelTrustedDomains)
                *(int*)(pScope + 4) = 64;
            else if ((location & Location.UplevelTrustedDomains) == Location.UplevelTrustedDomains)
                *(int*)(pScope + 4) = 32;
            else if ((location & Location.LocalComputer) == Location.LocalComputer)
                *(int*)(pScope + 4) = 1;

            // Each filter bit adds to three separate fields in the same entry; using += instead of
            // |= relies on the entry starting at zero and on each bit being added once. The
            // downlevel values at offset 24 all carry the same high bit, so they are ORed.
            if ((filter & ObjectFilter.Users) == ObjectFilter.Users)
            {
                *(int*)(pScope + 12) += 2;
                *(int*)(pScope + 24) |= -2147483647;
                *(int*)(pScope + 8) += 64;
            }

            if ((filter & ObjectFilter.Computers) == ObjectFilter.Computers)
            {
                *(int*)(pScope + 12) += 2048;
                *(int*)(pScope + 24) |= -2147483640;
                *(int*)(pScope + 8) += 256;
            }

            if ((filter & ObjectFilter.LocalGroups) == ObjectFilter.LocalGroups)
            {
                *(int*)(pScope + 12) += 512;
                *(int*)(pScope + 24) |= -2147483646;
            }

            if ((filter & ObjectFilter.GlobalGroups) == ObjectFilter.GlobalGroups)
            {
                *(int*)(pScope + 12) += 128;
                *(int*)(pScope + 24) |= -2147483644;
            }

            if ((filter & ObjectFilter.UniversalGroups) == ObjectFilter.UniversalGroups)
                *(int*)(pScope + 12) += 32;

            if ((filter & ObjectFilter.BuiltinGroups) == ObjectFilter.BuiltinGroups)
                *(int*)(pScope + 12) += 4;

            if ((filter & ObjectFilter.WellKnownPrincipals) == ObjectFilter.WellKnownPrincipals)
                *(int*)(pScope + 12) += 8;

            // True for any filter with a bit from LocalGroups upward. Users | Computers (3) adds
            // nothing here. Users | GlobalGroups (9) gives offset 8 the value 64 + 128 = 192 and
            // offset 12 the value 2 + 128 = 130.
            if ((int)filter >= 4)
                *(int*)(pScope + 8) += 128;

            // Only the first entry gets this extra 1, added to the same field that its filter
            // values were just summed into.
            if (m_numScopes == 0)
                *(int*)((byte*)m_pScopeInit + 8) += 1;

            m_numScopes++;
        }

        public void ShowDialog()
        {
            ShowDialog(IntPtr.Zero);
        }

        ~ObjectPicker() { Dispose(false); }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                SafeRelease();
            }
            else
            {
                if (m_pScopeInit != (_DSOP_SCOPE_INIT_INFO*)0)
                {
                    Module1.DSFREE(m_pScopeInit);
                    m_pScopeInit = (_DSOP_SCOPE_INIT_INFO*)0;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
