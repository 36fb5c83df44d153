/*
 * Holds the MSI database handle for one existing file. The constructor only checks that the file
 * exists. Open obtains a read-only handle via MsiOpenDatabaseW, and Close or Dispose releases it
 * through WindowsInstallerSafeHandle. Commands read Handle to open their views, so Open must come
 * before any command runs, and Handle throws once the connection is disposed.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Dalnovik.Setup
{
    public class WindowsInstallerConnection : IDisposable
    {
        private String FileName { get; set; }
        private WindowsInstallerSafeHandle database;

        private WindowsInstallerSafeHandle Database { get { return database; } set { database = value; } }
        private bool Disposed { get; set; }
        internal WindowsInstallerSafeHandle Handle { get { CheckDisposed(); return Database; } }

        public WindowsInstallerConnection(string fileName)
        {
            // Checked here so a missing file fails at construction rather than at Open.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName + " not found.");
            }
            FileName = fileName;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Open()
        {
            CheckDisposed();
            // A second Open on a live handle is refused. After Close the handle is null, so Open
            // may be called again.
            if (Database != null && !Database.IsInvalid)
            {
                throw new InvalidOperationException("Database already opened.");
            }
            // The out argument fills the database field directly. The 0 persist mode opens
            // read-only.
            UInt32 ec = NativeWindowsInstaller.MsiOpenDatabaseW(FileName, 0, out database);
            if (ec != 0)
            {
                throw new System.Exception("Failed to open database. Error code = " + ec);
            }
        }

        public void Close()
        {
            CheckDisposed();
            if (Database != null && !Database.IsInvalid)
            {
                Database.Dispose();
                // Cleared so that Open's check sees no handle and reopening is allowed.
                Database = null;
            }
        }

        private void Dispose(bool disposing)
        {
            // Disposed is set only when a live handle is released. After Close the handle is null,
            // so Dispose leaves the object usable.
            if (!Disposed && Database != null && !Database.IsInvalid)
            {
                Database.Dispose();
                Disposed = true;
            }
        }

        private void CheckDisposed()
        {
            if (Disposed) throw new ObjectDisposedException("Error disposing object");
        }

        ~WindowsInstallerConnection()
        {
            Dispose(false);
        }
    }
}
