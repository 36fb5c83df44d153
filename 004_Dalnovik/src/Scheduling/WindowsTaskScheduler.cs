using System;
using Win32TaskScheduler;
using System.Runtime.InteropServices;

namespace Dalnovik.Scheduling
{
    /// <summary>
    /// Class representing the Windows Task Scheduler
    /// </summary>
    public class WindowsTaskScheduler : IDisposable
    {
        /// <summary>
        /// These are passed to NewWorkItem as the interface and class identifiers of the new work
        /// item.
        /// </summary>
        private const string iTaskGuidString = "{148BD524-A2AB-11CE-B11F-00AA00530503}";
        private const string classTaskGuidString = "{148BD520-A2AB-11CE-B11F-00AA00530503}";

        private ITaskScheduler iTaskScheduler;
                
        /// <summary>
        /// Construct an instance of a Windows Task Scheduler
        /// </summary>
        public WindowsTaskScheduler()
        {
            CTaskScheduler sch = new CTaskScheduler();
            // The cast queries the COM object for its ITaskScheduler interface.
            iTaskScheduler = (ITaskScheduler)sch;
        }
        /// <summary>
        /// Create a new task
        /// </summary>
        /// <param name="name">Name of the task</param>
        /// <returns>The new task.</returns>
        public Task CreateNewTask(string name)
        {
            Guid iid_ITask = new Guid(iTaskGuidString);
            Guid clsid = new Guid(classTaskGuidString);

            Object newTask;
            // The new work item is not written to disk until Task.Save is called.
            iTaskScheduler.NewWorkItem(name, ref clsid, ref iid_ITask, out newTask);

            return new Task((ITask)newTask);
        }

        /// <summary>
        /// Deletes a task
        /// </summary>
        /// <param name="name">Name of the task to delete</param>
        public void DeleteTask(string name)
        {
            iTaskScheduler.Delete(name);
        }
        #region IDisposable Members
        /// <summary>
        /// Release resources associated with this object
        /// </summary>
        public void Dispose()
        {
            // Releases the COM reference; after this, every other member fails on the null field.
            Marshal.ReleaseComObject(this.iTaskScheduler);
            this.iTaskScheduler = null;
        }
        #endregion
    }
}
