/*
 * Holds four read-only strings copied from native null-terminated UTF-16 buffers at construction.
 * Nothing native is kept, so Dispose(bool) has nothing to release and is empty.
 */
using System;

namespace Dalnovik.Interop
{
    public class AdObject : IDisposable
    {
        private string m_strClass;
        private string m_strADsPath;
        private string m_strName;
        private string m_strUPN;

        /// <summary>
        /// The pointers are read only during this call, because each string is copied. The caller
        /// keeps ownership of the native memory.
        /// </summary>
        public unsafe AdObject(char* className, char* adsPath, char* name, char* upn)
        {
            m_strClass = new String(className);
            m_strADsPath = new String(adsPath);
            m_strName = new String(name);
            m_strUPN = new String(upn);
        }

        ~AdObject () { Dispose(false); }

        public string Class
        {
            get { return m_strClass; }
        }

        public string ADsPath
        {
            get { return m_strADsPath; }
        }

        public string Name
        {
            get { return m_strName; }
        }

        public string UPN
        {
            get { return m_strUPN; }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
