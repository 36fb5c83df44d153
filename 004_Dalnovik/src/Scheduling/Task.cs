using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Win32TaskScheduler;

namespace Dalnovik.Scheduling
{
    /// <summary>
    /// Object that represents a Windows Task.
    /// These objects can ONLY be obtained from the Task Scheduler and not
    /// created independently.
    /// </summary>
    public class Task
    {
        /// <summary>
        /// The constructor is internal to the assembly so that only
        /// the Task scheduler may create Task objects.
        /// </summary>
        /// <param name="iTask">The Task.</param>
        internal Task(ITask iTask)
        {
            this.iTask = iTask;
        }

        /// <summary>
        /// An external program to run at the times specified by the task.
        /// </summary>
        public string Program
        {
            set
            {
                iTask.SetApplicationName(value);
            }
        }

        /// <summary>
        /// Parameters that are to be given to the program's command line when it's launched.
        /// </summary>
        public string Parameters
        {
            set
            {
                iTask.SetParameters(value);
            }
        }

        /// <summary>
        /// Set the account under which the task is to run
        /// </summary>
        /// <param name="user">Name of the user</param>
        /// <param name="password">Password of the user</param>
        public void SetAccountInformation(string user, string password)
        {
            iTask.SetAccountInformation(user, password);
        }

        /// <summary>
        /// Save any changes made to the Task object to disk.
        /// </summary>
        public void Save()
        {
            IPersistFile file = (IPersistFile)iTask;
            file.Save(null, false);
        }

        /// <summary>
        /// Data that belongs to the task, and can be set by the user
        /// </summary>
        public object PrivateData
        {
            get
            {
                //Get the byte array and convert it back to object format
                ushort dataLength;
                IntPtr pData;

                //Get private data
                iTask.GetWorkItemData(out dataLength, out pData);

                byte[] buffer = new byte[dataLength];
                Marshal.Copy(pData, buffer, 0, dataLength);
                System.IO.MemoryStream dataStream = new System.IO.MemoryStream(buffer, false);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter dataFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                dataFormatter.Binder = new PrivateDataBinder();
                return dataFormatter.Deserialize(dataStream);
            }
            set
            {
                //Write the data to a memorystream and set the output byte array
                //from this buffer. A serializer will come in handy here.....
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter dataFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                System.IO.MemoryStream dataStream = new System.IO.MemoryStream();
                dataFormatter.Serialize(dataStream, value);
                iTask.SetWorkItemData((ushort)dataStream.Length, dataStream.GetBuffer());
            }
        }

        /// <summary>
        /// Launch the standard scheduled task properties dialog box.
        /// </summary>
        public void Edit()
        {
            iTask.EditWorkItem(0, 0);
        }

        private readonly ITask iTask;

        /// <summary>
        /// The stored data is read back only as a string or a primitive value, the kinds that
        /// PrivateData is set to; any other type it names is refused.
        /// </summary>
        private sealed class PrivateDataBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName);
                if (type == null || !(type.IsPrimitive || type == typeof(string)))
                {
                    throw new System.Runtime.Serialization.SerializationException("The task's private data names a type that is not allowed: " + typeName);
                }
                return type;
            }
        }
    }
}
