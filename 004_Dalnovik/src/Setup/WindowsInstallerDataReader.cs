/*
 * Walks the rows of a WindowsInstallerCommand's view. The first Read executes the view, each Read
 * fetches the next record, and GetString and GetInteger read fields of the current record. Columns
 * are zero-based here and shifted by one to MSI's 1-based fields. Each Read releases the previous
 * record handle before fetching, so only one record is held at a time, and Dispose releases the
 * last one.
 */
using System;
using System.Text;

namespace Dalnovik.Setup
{
    public class WindowsInstallerDataReader : IDisposable
    {
        /// <summary>
        /// Win32 ERROR_NO_MORE_ITEMS, which MsiViewFetch returns after the last row.
        /// </summary>
        private const int NoMoreItems = 259;

        private WindowsInstallerSafeHandle record;
        private WindowsInstallerCommand Command { get; set; }
        private bool Disposed { get; set; }

        private WindowsInstallerSafeHandle Record { get { return record; } set { record = value; } }

        internal WindowsInstallerDataReader(WindowsInstallerCommand command)
        {
            this.Command = command;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool Read()
        {
            CheckDisposed();
            // Command.Handle also throws ObjectDisposedException if the command has been disposed.
            if (Command.Handle.IsInvalid)
            {
                throw new System.Exception("Command not ready.");
            }
            UInt32 ec;
            // A null or invalid record means no row has been fetched yet, so the view is executed
            // first. If a fetch leaves the record invalid, the next call executes the view again.
            if (Record == null || Record.IsInvalid)
            {
                ec = NativeWindowsInstaller.MsiViewExecute(Command.Handle, IntPtr.Zero);
                if (ec != 0)
                {
                    throw new System.Exception("Failed to run command. Error code = " + ec);
                }
            }
            else
            {
                // Releases the previous row's handle before the fetch overwrites the record field.
                Record.Dispose();
            }
            ec = NativeWindowsInstaller.MsiViewFetch(Command.Handle, out record);
            if (ec == NoMoreItems)
            {
                // Running out of rows is a normal false, not an error.
                return false;
            }
            if (ec != 0)
            {
                throw new System.Exception("Failed to get record. Error code = " + ec);
            }
            return true;
        }

        public string GetString(uint column)
        {
            CheckDisposed();
            if(Record.IsInvalid)
            {
                throw new System.Exception("No record fetched.");
            }
            // Shifts to MSI's 1-based fields, so GetString(0) reads field 1.
            column++;
            // Capacity 1 with bufferSize 0 makes the first call only report the length. For a
            // 5-character value it returns ERROR_MORE_DATA with bufferSize 5.
            StringBuilder result = new StringBuilder(string.Empty, 1);
            int bufferSize = 0;
            uint ec = NativeWindowsInstaller.MsiRecordGetString(Record, column, result, ref bufferSize);
            // More data means the buffer was too small and bufferSize now holds the needed length.
            if (ec == NativeWindowsInstaller.ERROR_MORE_DATA)
            {
                // In that example Capacity becomes 5 and bufferSize 6, the extra character
                // counting the terminator, and the second call copies the value.
                result.Capacity = bufferSize++;
                ec = NativeWindowsInstaller.MsiRecordGetString(Record, column, result, ref bufferSize);
            }
            if (ec != 0)
            {
                throw new System.Exception("Failed to read string. Error code = " + ec);
            }
            return result.ToString();
        }

        public int GetInteger(uint column)
        {
            CheckDisposed();
            if(Record.IsInvalid)
            {
                throw new System.Exception("No record fetched.");
            }
            // Same 1-based shift as GetString.
            column++;
            // The native call returns the value itself, so there is no error code to check.
            int i = NativeWindowsInstaller.MsiRecordGetInteger(Record, column);
            return (int)i;
        }

        private void Dispose(bool disposing)
        {
            // As in the command, Disposed is set only when a live record is released.
            if (!Disposed && null != Record && !Record.IsInvalid)
            {
                Record.Dispose();
                this.Disposed = true;
            }
        }

        private void CheckDisposed()
        {
            if (Disposed) throw new ObjectDisposedException("Error disposing object");
        }

        ~WindowsInstallerDataReader()
        {
            Dispose(false);
        }
    }
}
