/*
 * Wraps the COM Task Scheduler so a task can be created, configured and saved by name.
 * WindowsTaskScheduler makes the scheduler object, and CreateNewTask asks it for a new work item
 * and wraps the returned ITask in a Task. Task's setters forward the program, parameters and
 * account straight to that COM item. PrivateData packs a value into the item's work-item data with
 * BinaryFormatter and reads it back through a binder that admits only primitives and strings. Save
 * persists the item through its IPersistFile interface, so it is called after the settings are
 * made.
 */
using System;
using Dalnovik.Diagnostics;
using Dalnovik.Scheduling;

namespace Dalnovik.Scheduling
{
    public class Task
    {
        readonly Win32TaskScheduler.ITask _iTask;

        internal Task(Win32TaskScheduler.ITask iTask)
        {
            _iTask = iTask;
        }

        public string Program
        {
            set { _iTask.SetApplicationName(value); }
        }

        public string Parameters
        {
            set { _iTask.SetParameters(value); }
        }

        public object PrivateData
        {
            set
            {
                // BinaryFormatter writes the value into a memory stream first, because
                // SetWorkItemData takes a length and a raw byte array.
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                var ms = new System.IO.MemoryStream();
                bf.Serialize(ms, value);
                // GetBuffer hands over the stream's whole internal array, which can be longer than
                // the data, so the length argument marks how many of its bytes are real.
                _iTask.SetWorkItemData((UInt16) ms.Length, ms.GetBuffer());
            }
            get
            {
                UInt16 wordCount;
                IntPtr ptrData;
                // The data comes back as a count and a pointer to unmanaged memory, so it is
                // copied into a managed array before deserializing.
                _iTask.GetWorkItemData(out wordCount, out ptrData);

                var objData = new byte[wordCount];
                System.Runtime.InteropServices.Marshal.Copy(ptrData, objData, 0, wordCount);

                var ms = new System.IO.MemoryStream(objData, false);
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // With the binder set before Deserialize, every type named in the stream is
                // checked by PrivateDataBinder.
                bf.Binder = new PrivateDataBinder();

                return bf.Deserialize(ms);
            }
        }

        public void SetAccountInformation(string user, string password)
        {
            _iTask.SetAccountInformation(user, password);
        }

        public void Save()
        {
            var av = (System.Runtime.InteropServices.ComTypes.IPersistFile) _iTask;
            // A null file name with false asks IPersistFile to save to the item's current file
            // without changing which file it remembers.
            av.Save(null, false);
        }

        public void Edit()
        {
            _iTask.EditWorkItem(0, 0);
        }

        /// <summary>
        /// The stored data is read back only as a string or a primitive value, the kinds that
        /// PrivateData is set to; any other type it names is refused.
        /// </summary>
        private sealed class PrivateDataBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // assemblyName is ignored and typeName is resolved on its own, which finds the
                // primitive types and string in the core library.
                var type = Type.GetType(typeName);
                if (type == null || !(type.IsPrimitive || type == typeof(string)))
                {
                    throw new System.Runtime.Serialization.SerializationException("The task's private data names a type that is not allowed: " + typeName);
                }
                return type;
            }
        }
    }

    public class WindowsTaskScheduler : IDisposable
	{
		const string ClassTaskGuidString = "{148BD520-A2AB-11CE-B11F-00AA00530503}";
		const string ITaskGuidString = "{148BD524-A2AB-11CE-B11F-00AA00530503}";
		Win32TaskScheduler.ITaskScheduler _iTaskScheduler;

		public WindowsTaskScheduler()
		{
			var taskScheduler = new Win32TaskScheduler.CTaskScheduler();
			_iTaskScheduler = (Win32TaskScheduler.ITaskScheduler) taskScheduler;
		}

        public void Dispose()
        {
            // Clearing the field after release makes a second Dispose call do nothing;
            // CreateNewTask and DeleteTask need the field still set.
            if (null != _iTaskScheduler)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_iTaskScheduler);
                _iTaskScheduler = null;
            }
        }

        public Task CreateNewTask(string name)
        {
            var ITaskGuid = new Guid(ITaskGuidString);
            var ClassTaskGuid = new Guid(ClassTaskGuidString);
            object task;
            // The two GUID strings are parsed on each call and passed by reference; the new item
            // comes back as a plain object and is cast to ITask.
            _iTaskScheduler.NewWorkItem(name, ref ClassTaskGuid, ref ITaskGuid, out task);
            var iTask = (Win32TaskScheduler.ITask) task;
            return new Task(iTask);
        }

        public void DeleteTask(string name)
        {
            _iTaskScheduler.Delete(name);
        }
	}
}
