/*
 * Declares the Task Scheduler 1.0 COM types through which managed code reaches mstask.dll: the
 * CTaskScheduler class, created by its Guid, and the ITaskScheduler and ITask interfaces cast from
 * it and from the work items it returns. A caller creates the scheduler, may point it at another
 * computer, then creates or activates a work item by name, gets back an IUnknown object and casts
 * it to ITask. The runtime binds each method by position, so adding, removing or reordering a
 * member shifts every later slot and sends calls to the wrong native method.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32TaskScheduler
{
    /// <summary>
    /// COM interop for the Task Scheduler 1.0 interfaces of mstask.dll (mstask.h). The methods of
    /// each interface are declared in vtable order, inherited methods first, so a call lands on
    /// the right native slot; parameters of slots nobody calls are plain pointers.
    /// </summary>
    [ComImport, Guid("148BD52A-A2AB-11CE-B11F-00AA00530503")]
    internal class CTaskScheduler
    {
    }

    /// <summary>
    /// The scheduler: creates, opens and deletes work items in the Tasks folder.
    /// </summary>
    [ComImport, Guid("148BD527-A2AB-11CE-B11F-00AA00530503"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITaskScheduler
    {
        void SetTargetComputer([MarshalAs(UnmanagedType.LPWStr)] string computer);

        /// <summary>
        /// Every out IntPtr string of these interfaces is a Unicode string allocated by the native
        /// side; read it with Marshal.PtrToStringUni and free it with Marshal.FreeCoTaskMem.
        /// </summary>
        void GetTargetComputer(out IntPtr computer);

        void Enum([MarshalAs(UnmanagedType.IUnknown)] out object enumWorkItems);

        /// <summary>
        /// riid names the interface the returned object must implement, for example ITask's Guid;
        /// the object comes back untyped and the caller casts it.
        /// </summary>
        void Activate([MarshalAs(UnmanagedType.LPWStr)] string name, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object unknown);

        void Delete([MarshalAs(UnmanagedType.LPWStr)] string name);

        /// <summary>
        /// rclsid is the class of the new work item and riid the interface returned for it, as with
        /// Activate.
        /// </summary>
        void NewWorkItem([MarshalAs(UnmanagedType.LPWStr)] string taskName, ref Guid rclsid, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object unknown);

        void AddWorkItem([MarshalAs(UnmanagedType.LPWStr)] string taskName, [MarshalAs(UnmanagedType.IUnknown)] object workItem);

        void IsOfType([MarshalAs(UnmanagedType.LPWStr)] string name, ref Guid riid);
    }

    /// <summary>
    /// A task work item: the IScheduledWorkItem methods followed by those of ITask.
    /// </summary>
    [ComImport, Guid("148BD524-A2AB-11CE-B11F-00AA00530503"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITask
    {
        // IScheduledWorkItem
        void CreateTrigger(out ushort newTrigger, [MarshalAs(UnmanagedType.IUnknown)] out object trigger);

        void DeleteTrigger(ushort trigger);

        void GetTriggerCount(out ushort count);

        void GetTrigger(ushort trigger, [MarshalAs(UnmanagedType.IUnknown)] out object taskTrigger);

        void GetTriggerString(ushort trigger, out IntPtr triggerString);

        /// <summary>
        /// count goes in as the largest number of run times wanted and comes back as the number
        /// actually returned in taskTimes.
        /// </summary>
        void GetRunTimes(IntPtr begin, IntPtr end, ref ushort count, out IntPtr taskTimes);

        void GetNextRunTime(IntPtr nextRun);

        void SetIdleWait(ushort idleMinutes, ushort deadlineMinutes);

        void GetIdleWait(out ushort idleMinutes, out ushort deadlineMinutes);

        void Run();

        void Terminate();

        void EditWorkItem(uint parentWindow, uint reserved);

        void GetMostRecentRunTime(IntPtr lastRun);

        void GetStatus(out int status);

        void GetExitCode(out uint exitCode);

        void SetComment([MarshalAs(UnmanagedType.LPWStr)] string comment);

        void GetComment(out IntPtr comment);

        void SetCreator([MarshalAs(UnmanagedType.LPWStr)] string creator);

        void GetCreator(out IntPtr creator);

        /// <summary>
        /// SizeParamIndex = 0 makes the marshaler take the array length from dataLength, so the two
        /// must agree.
        /// </summary>
        void SetWorkItemData(ushort dataLength, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] data);

        void GetWorkItemData(out ushort dataLength, out IntPtr data);

        void SetErrorRetryCount(ushort retryCount);

        void GetErrorRetryCount(out ushort retryCount);

        void SetErrorRetryInterval(ushort retryInterval);

        void GetErrorRetryInterval(out ushort retryInterval);

        void SetFlags(uint flags);

        void GetFlags(out uint flags);

        void SetAccountInformation([MarshalAs(UnmanagedType.LPWStr)] string accountName, [MarshalAs(UnmanagedType.LPWStr)] string password);

        /// <summary>
        /// Only the account name comes back; the password given to SetAccountInformation has no
        /// getter.
        /// </summary>
        void GetAccountInformation(out IntPtr accountName);

        // ITask
        void SetApplicationName([MarshalAs(UnmanagedType.LPWStr)] string applicationName);

        void GetApplicationName(out IntPtr applicationName);

        void SetParameters([MarshalAs(UnmanagedType.LPWStr)] string parameters);

        void GetParameters(out IntPtr parameters);

        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string workingDirectory);

        void GetWorkingDirectory(out IntPtr workingDirectory);

        void SetPriority(uint priority);

        void GetPriority(out uint priority);

        void SetTaskFlags(uint flags);

        void GetTaskFlags(out uint flags);

        void SetMaxRunTime(uint maxRunTimeMilliseconds);

        void GetMaxRunTime(out uint maxRunTimeMilliseconds);
    }
}
