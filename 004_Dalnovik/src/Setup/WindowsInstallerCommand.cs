/*
 * Prepares a query against a WindowsInstallerConnection. Executing it opens an MSI view, whose
 * handle a WindowsInstallerDataReader then uses to run the query and fetch rows. The connection
 * must be open when ExecuteReader runs, and the view handle is released when the command is
 * disposed or finalized.
 */
using System;

namespace Dalnovik.Setup
{
    public class WindowsInstallerCommand : IDisposable
    {
        private WindowsInstallerSafeHandle view;

        private String Command { get; set; }
        private WindowsInstallerConnection Connection { get; set; }
        private bool Disposed { get; set; }
        private WindowsInstallerSafeHandle View { get { return view; } set { view = value; } }
        /// <summary>
        /// Throws once the command is disposed, so readers fail immediately instead of using a
        /// released view.
        /// </summary>
        internal WindowsInstallerSafeHandle Handle { get { CheckDisposed(); return View; } }

        public WindowsInstallerCommand(string command, WindowsInstallerConnection conn)
        {
            Command = command;
            Connection = conn;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public WindowsInstallerDataReader ExecuteReader()
        {
            CheckDisposed();
            // Checked first so that an unopened connection gives a clear message instead of an MSI
            // error code.
            if (Connection.Handle.IsInvalid)
            {
                throw new System.Exception("Database connection not opened.");
            }
            // Writes straight into the view field, so calling this again replaces the stored
            // handle.
            UInt32 ec = NativeWindowsInstaller.MsiDatabaseOpenView(Connection.Handle, Command, out view);
            if (ec != 0)
            {
                throw new System.Exception("Failed to create command. Error code = " + ec);
            }
            return new WindowsInstallerDataReader(this);
        }

        private void Dispose(bool disposing)
        {
            // Disposed becomes true only when a live view is released. A command that never opened
            // a view still passes CheckDisposed afterwards.
            if (!Disposed && null != View && !View.IsInvalid)
            {
                View.Dispose();
                this.Disposed = true;
            }
        }

        private void CheckDisposed()
        {
            if (Disposed) throw new ObjectDisposedException("Error disposing object");
        }

        ~WindowsInstallerCommand()
        {
            Dispose(false);
        }
    }
}
