/*
 * Wraps one Windows background copy job COM object and exposes its properties and operations as
 * .NET members. Instances come from the static factories CreateJob, GetJob and GetJobs. Each
 * factory gets a manager, obtains a job interface and stores it through the private
 * BackgroundCopyJob property; the other members then forward to that interface through the COM
 * interop declarations nested at the end. Failures from job operations become plain Exceptions
 * whose message comes from GetErrorDescription, which retries in US English when the current
 * culture's language is refused. Dispose releases the COM reference, and members that go through
 * the guarded property throw afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Dalnovik.Diagnostics;

namespace Dalnovik.Bits
{
	public partial class BitsJob : IDisposable
	{
		/// <summary>
		/// The wrapped COM job interface. The factories set it through the property setter, and
		/// Dispose(bool) clears it to null after releasing it.
		/// </summary>
		private IBackgroundCopyJob _backgroundCopyJob;
		/// <summary>
		/// Set by Dispose(bool) and never reset, so a disposed wrapper stays unusable.
		/// </summary>
		private bool _disposed;

		/// <summary>
		/// Private, so instances come from the static factories, each of which assigns the job
		/// interface right after construction.
		/// </summary>
		private BitsJob()
		{
		}

		/// <summary>
		/// Gate to the job interface: the getter throws a plain Exception once disposed, so members
		/// that read through it fail instead of calling into a released object. The setter has no
		/// such check; the factories use it in object initializers.
		/// </summary>
		private IBackgroundCopyJob BackgroundCopyJob
		{
			get
			{
				if (_disposed)
					throw new Exception("The object has already been disposed");

				return _backgroundCopyJob;
			}

			set { _backgroundCopyJob = value; }
		}

		/// <summary>
		/// Both get and set go straight to the job and nothing is cached, so two reads can differ
		/// if the job changes in between.
		/// </summary>
		public string Description
		{
			get
			{
				string description;
				BackgroundCopyJob.GetDescription(out description);

				return description;
			}
			set { BackgroundCopyJob.SetDescription(value); }
		}

		public string DisplayName
		{
			get
			{
				string displayName;
				BackgroundCopyJob.GetDisplayName(out displayName);

				return displayName;
			}
			set { BackgroundCopyJob.SetDisplayName(value); }
		}

		/// <summary>
		/// Read-only; each read asks the job for its identifier again rather than keeping the id
		/// the manager returned at creation.
		/// </summary>
		public Guid Id
		{
			get
			{
				Guid identifier;
				BackgroundCopyJob.GetId(out identifier);

				return identifier;
			}
		}

		public BitsJobPriority Priority
		{
			get
			{
				BitsJobPriority newPriority;
				BackgroundCopyJob.GetPriority(out newPriority);

				return newPriority;
			}
			set { BackgroundCopyJob.SetPriority(value); }
		}

		public string Owner
		{
			get
			{
				string owner;
				BackgroundCopyJob.GetOwner(out owner);

				return owner;
			}
		}

		public int PercentComplete
		{
			// Reads Progress more than once and divides in decimal, so the result truncates toward zero.
			// For example, 750 of 1000 bytes gives 75, and 999 of 1000 gives 99. A zero total gives 0.
			get { return Progress.BytesTotal == 0 ? 0 : (int) (100*((decimal) Progress.BytesTransferred/(decimal) Progress.BytesTotal)); }
		}

		/// <summary>
		/// Fetches a fresh BitsJobProgress struct on every read, so each use of Progress inside
		/// PercentComplete is a separate call.
		/// </summary>
		public BitsJobProgress Progress
		{
			get
			{
				BitsJobProgress progressObj;
				BackgroundCopyJob.GetProgress(out progressObj);

				return progressObj;
			}
		}

		/// <summary>
		/// Live value; a state read just before an operation may already be stale when that
		/// operation runs.
		/// </summary>
		public BitsJobState State
		{
			get
			{
				BitsJobState state;
				BackgroundCopyJob.GetState(out state);

				return state;
			}
		}

		/// <summary>
		/// Each of the three time properties fetches the whole BitsJobTimes struct and keeps one
		/// field, joining its two 32-bit halves through ConvertNativeTimeToDateTime into local
		/// time.
		/// </summary>
		public DateTime CreationTime
		{
			get
			{
				BitsJobTimes tmp;
				BackgroundCopyJob.GetTimes(out tmp);
				return ConvertNativeTimeToDateTime(tmp.CreationTime.highDateTime, tmp.CreationTime.lowDateTime);
			}
		}

		public DateTime ModificationTime
		{
			get
			{
				BitsJobTimes tmp;
				BackgroundCopyJob.GetTimes(out tmp);
				return ConvertNativeTimeToDateTime(tmp.ModificationTime.highDateTime,
					tmp.ModificationTime.lowDateTime);
			}
		}

		/// <summary>
		/// A zero field here converts to the FILETIME epoch in local time, not to an empty value.
		/// </summary>
		public DateTime TransferCompletionTime
		{
			get
			{
				BitsJobTimes tmp;
				BackgroundCopyJob.GetTimes(out tmp);
				return ConvertNativeTimeToDateTime(tmp.TransferCompletionTime.highDateTime,
					tmp.TransferCompletionTime.lowDateTime);
			}
		}

		/// <summary>
		/// Calls the interface's GetType(out ...) overload, which is distinct from object.GetType.
		/// </summary>
		public BitsJobType Type
		{
			get
			{
				BitsJobType jobType;
				BackgroundCopyJob.GetType(out jobType);

				return jobType;
			}
		}

		/// <summary>
		/// The service returns an unsigned count, which is cast to int; in an unchecked context a
		/// count above int.MaxValue would come back negative.
		/// </summary>
		public int NumberOfErrors
		{
			get
			{
				uint errorCount;
				_backgroundCopyJob.GetErrorCount(out errorCount);

				return (int) errorCount;
			}
		}

		/// <summary>
		/// Each read fetches a fresh error object from the job and keeps only its HRESULT; the
		/// error context that comes with it is discarded.
		/// </summary>
		public int ErrorCode
		{
			get
			{
				IBackgroundCopyError error;
				_backgroundCopyJob.GetError(out error);

				BitsErrorContext context;
				int errorCode;
				error.GetError(out context, out errorCode);

				return errorCode;
			}
		}

		/// <summary>
		/// Asks for the error text in the language of the current thread's culture, using its LCID.
		/// </summary>
		public string ErrorDescription
		{
			get
			{
				IBackgroundCopyError error;
				_backgroundCopyJob.GetError(out error);

				string description;
				uint languageId = (uint)Thread.CurrentThread.CurrentCulture.LCID;

				try
				{
					error.GetErrorDescription(languageId, out description);
				}
				catch (COMException ex)
				{
					// The code that the log line ties to a missing language. Only this code
					// triggers the single retry with US English (0x0409). Any other COM failure is
					// rethrown, and a failure of the retry itself is not caught.
					if (ex.ErrorCode == -2147023081)
					{
						Tracer.Log("The specified language does not exist, US English will be tried once.");
						error.GetErrorDescription(0x0409, out description);
					}
					else
					{
						throw;
					}
				}
			

				return description;
			}
		}

		/// <summary>
		/// Same lookup and single US English fallback as ErrorDescription, but for the text
		/// describing the error's context.
		/// </summary>
		public string ErrorContextDescription
		{
			get
			{
				IBackgroundCopyError error;
				_backgroundCopyJob.GetError(out error);

				string contextDescription;
				uint languageId = (uint)Thread.CurrentThread.CurrentCulture.LCID;

				try
				{
					error.GetErrorContextDescription(languageId, out contextDescription);
				}
				catch (COMException ex)
				{
					if (ex.ErrorCode == -2147023081)
					{
						Tracer.Log("The specified language does not exist, US English will be tried once.");
						error.GetErrorContextDescription(0x0409, out contextDescription);
					}
					else
					{
						throw;
					}
				}

				return contextDescription;
			}
		}

		/// <summary>
		/// Walks from the job to its current error object, then to the file that error refers to,
		/// and returns that file's local name.
		/// </summary>
		public string ErrorLocalFile
		{
			get
			{
				IBackgroundCopyError error;
				_backgroundCopyJob.GetError(out error);

				IBackgroundCopyFile file;
				error.GetFile(out file);

				string localFile;
				file.GetLocalName(out localFile);

				return localFile;
			}
		}

		/// <summary>
		/// Same walk as ErrorLocalFile, ending at the remote name instead.
		/// </summary>
		public string ErrorRemoteFile
		{
			get
			{
				IBackgroundCopyError error;
				_backgroundCopyJob.GetError(out error);

				IBackgroundCopyFile file;
				error.GetFile(out file);

				string remoteFile;
				file.GetRemoteName(out remoteFile);

				return remoteFile;
			}
		}

		/// <summary>
		/// Probes which manager classes can be created, newest level first. The first one that
		/// constructs decides the result, so a system with several levels reports the highest one.
		/// </summary>
		public static BitsVersions BitsVersion
		{
			get
			{
				Tracer.LogEntrance();

				BitsVersions result;

				try
				{
					// The manager is released at once because it only serves as a test of
					// availability. Any exception, not only a COMException, moves the probe to the
					// next level down.
					var manager = (IBackgroundCopyManager)new BackgroundCopyManager2_0();
					result = BitsVersions.Version20;
					Marshal.ReleaseComObject(manager);
				}
				catch (Exception)
				{
					try
					{
						var manager = (IBackgroundCopyManager)new BackgroundCopyManager1_5();
						result = BitsVersions.Version15;
						Marshal.ReleaseComObject(manager);
					}
					catch (Exception)
					{
						try
						{
							var manager = (IBackgroundCopyManager)new BackgroundCopyManager();
							result = BitsVersions.Version10Or12;
							Marshal.ReleaseComObject(manager);
						}
						catch (Exception)
						{
							// Reached only when all three creations threw.
							result = BitsVersions.None;
						}
					}
				}

				Tracer.LogExit(result);

				return result;
			}
		}

		/// <summary>
		/// After the COM reference is released here, SuppressFinalize keeps the finalizer from
		/// running Dispose(false) again.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Creates a manager and adds a new job with the given display name and type. The jobId out
		/// value is not kept, and COM failures here propagate unchanged, unlike the instance
		/// operations, which translate them.
		/// </summary>
		public static BitsJob CreateJob(string jobName, BitsJobType bitsJobType)
		{
			Tracer.LogEntrance();

			// Create the manager interface
			var manager = (IBackgroundCopyManager) new BackgroundCopyManager();
			Guid jobId;
			IBackgroundCopyJob backgroundCopyJob;

			// Add the job to the queue
			manager.CreateJob(jobName, bitsJobType, out jobId, out backgroundCopyJob);

			// The wrapper now holds the job reference and releases it on Dispose or in its
			// finalizer.
			var bitsJob = new BitsJob {BackgroundCopyJob = backgroundCopyJob};

			Tracer.LogExit();

			return bitsJob;
		}

		/// <summary>
		/// Looks a job up by id. The code maps one specific COM error to an ArgumentException and
		/// rethrows all others.
		/// </summary>
		public static BitsJob GetJob(Guid jobId)
		{
			Tracer.LogEntrance();

			var manager = (IBackgroundCopyManager) new BackgroundCopyManager();

			IBackgroundCopyJob backgroundCopyJob = null;

			try
			{
				manager.GetJob(ref jobId, out backgroundCopyJob);
			}
			catch (COMException cexc)
			{
				// The code that the thrown message describes as no job in the queue matching the
				// id; it becomes an ArgumentException naming the jobId parameter.
				if (cexc.ErrorCode == -2145386495)
				{
					throw new ArgumentException("The job id does not match any jobs in the queue", "jobId");
				}

				throw;
			}

			var bitsJob = new BitsJob {BackgroundCopyJob = backgroundCopyJob};

			Tracer.LogExit();

			return bitsJob;
		}

		/// <summary>
		/// Passes flag 1 to EnumJobs when allUsers is true and 0 otherwise, then wraps every job
		/// the enumerator reports.
		/// </summary>
		public static BitsJob[] GetJobs(bool allUsers)
		{
			Tracer.LogEntrance();

			var manager = (IBackgroundCopyManager) new BackgroundCopyManager();

			// Enumerate the jobs based on the allUsers param
			uint param = 0;
			if (allUsers)
				param = 1;

			IEnumBackgroundCopyJobs enumJobs;
			manager.EnumJobs(param, out enumJobs);

			// Reset the enumerator
			enumJobs.Reset();

			uint jobCount;
			enumJobs.GetCount(out jobCount);

			// Create an array to keep the results
			var jobs = new BitsJob[jobCount];

			// Loop over each job in the queue
			for (var i = 0; i < jobCount; i++)
			{
				uint numJobsFetched;
				IBackgroundCopyJob bcJob;

				// Get the next job
				enumJobs.Next(1, out bcJob, out numJobsFetched);

				// Add it to the array
				jobs[i] = new BitsJob {BackgroundCopyJob = bcJob};
			}

			Tracer.LogExit();

			return jobs;
		}

		/// <summary>
		/// Turns an HRESULT into text through a new manager, in the current culture's language with
		/// one US English fallback, and logs the code, language and result. The instance operations
		/// call this inside their catch blocks, so if this lookup throws, its exception replaces
		/// the one being translated.
		/// </summary>
		public static string GetErrorDescription(int hResult)
		{
			Tracer.LogEntrance();

			var manager = (IBackgroundCopyManager) new BackgroundCopyManager();
			string description;

			Tracer.Log("The error code is '{0}'.", hResult);

			// For the en-US culture the LCID is already 0x0409, so the fallback would repeat the
			// same language id.
			uint languageId = (uint)Thread.CurrentThread.CurrentCulture.LCID;
			Tracer.Log("The language code is '{0}'.", languageId);
			
			try
			{
				manager.GetErrorDescription(hResult, languageId, out description);
			}
			catch (COMException ex)
			{
				if (ex.ErrorCode == -2147023081)
				{
					Tracer.Log("The specified language does not exist, US English will be tried once.");
					manager.GetErrorDescription(hResult, 0x0409, out description);
				}
				else
				{
					throw;
				}
			}

			Tracer.Log("The error description is '{0}'.", description);

			Tracer.LogExit();

			return description;
		}

		/// <summary>
		/// Adds one remote/local pair. A COMException becomes an Exception whose message is the
		/// service's description and whose inner exception is the original. On failure, LogExit is
		/// skipped.
		/// </summary>
		public void AddFile(string remoteFile, string localFile)
		{
			Tracer.LogEntrance();

			try
			{
				BackgroundCopyJob.AddFile(remoteFile, localFile);

				Tracer.Log("Added remote file '{0}' and local file '{1}'.", remoteFile, localFile);
			}
			catch (COMException cexc)
			{
				throw new Exception(GetErrorDescription(cexc.ErrorCode), cexc);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Collects the sequence into one array and passes its length and contents in a single
		/// AddFileSet call; for example, two BitsJobFile items give a count of 2. An empty sequence
		/// still makes the call, with count 0. Exceptions other than COMException, including any
		/// from enumerating files, propagate unchanged.
		/// </summary>
		public void AddFiles(IEnumerable<BitsJobFile> files)
		{
			Tracer.LogEntrance();

			try
			{
				// Copies each BitsJobFile into the marshalled struct. The native layout follows
				// the struct's field order, remote name first, not the order in this initializer.
				var arrFiles = files.Select(file => new FileInfo { LocalName = file.LocalFile, RemoteName = file.RemoteFile }).ToArray();

				BackgroundCopyJob.AddFileSet((uint)arrFiles.Length, arrFiles);

				Tracer.Log("Added remote files");
			}
			catch (COMException cexc)
			{
				throw new Exception(GetErrorDescription(cexc.ErrorCode), cexc);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Built eagerly into an array before returning, so files added to the job after the call
		/// are not included. Each BitsFile wraps one file interface.
		/// </summary>
		public IEnumerable<BitsFile> GetFiles()
		{
			Tracer.LogEntrance();

			IEnumBackgroundCopyFiles fileEnumerator;
			_backgroundCopyJob.EnumFiles(out fileEnumerator);

			uint nfiles;
			fileEnumerator.GetCount(out nfiles);

			Tracer.Log("Number of files are {0}.", nfiles);

			// Sized from the count read before Reset; the loop then fetches one file per Next
			// call.
			var bitsFiles = new BitsFile[nfiles];

			fileEnumerator.Reset();

			for (int i = 0; i < nfiles; ++i)
			{
				IBackgroundCopyFile tmp;
				uint filesFetched;

				fileEnumerator.Next(1, out tmp, out filesFetched);
				bitsFiles[i] = new BitsFile(tmp);
			}

			Tracer.LogExit();

			return bitsFiles;
		}

		/// <summary>
		/// Cancel, Complete, Resume, Suspend and TakeOwnership share one shape: forward through the
		/// guarded property and turn a COMException into an Exception described by
		/// GetErrorDescription.
		/// </summary>
		public void Cancel()
		{
			Tracer.LogEntrance();

			try
			{
				BackgroundCopyJob.Cancel();
			}
			catch (COMException cexc)
			{
				throw new Exception(GetErrorDescription(cexc.ErrorCode), cexc);
			}

			Tracer.LogExit();
		}

		public void Complete()
		{
			Tracer.LogEntrance();

			try
			{
				BackgroundCopyJob.Complete();
			}
			catch (COMException cexc)
			{
				throw new Exception(GetErrorDescription(cexc.ErrorCode), cexc);
			}

			Tracer.LogExit();
		}

		public void Resume()
		{
			Tracer.LogEntrance();

			try
			{
				BackgroundCopyJob.Resume();
			}
			catch (COMException cexc)
			{
				throw new Exception(GetErrorDescription(cexc.ErrorCode), cexc);
			}

			Tracer.LogExit();
		}

		public void Suspend()
		{
			Tracer.LogEntrance();

			try
			{
				BackgroundCopyJob.Suspend();
			}
			catch (COMException cexc)
			{
				throw new Exception(GetErrorDescription(cexc.ErrorCode), cexc);
			}

			Tracer.LogExit();
		}

		public void TakeOwnership()
		{
			Tracer.LogEntrance();

			try
			{
				BackgroundCopyJob.TakeOwnership();
			}
			catch (COMException cexc)
			{
				throw new Exception(GetErrorDescription(cexc.ErrorCode), cexc);
			}

			Tracer.LogExit();
		}

		/// <summary>
		/// Joins the two halves into one FILETIME value. For example, high 1 and low 5 give (1
		/// &lt;&lt; 32) | 5 = 4294967301. High is widened to long before the shift so its bits are
		/// not lost. FromFileTime throws ArgumentOutOfRangeException for a negative value, which is
		/// what a high half of 0x80000000 or more produces.
		/// </summary>
		private static DateTime ConvertNativeTimeToDateTime(uint highDateTime, uint lowDateTime)
		{
			long fileTime = (((long) highDateTime) << 32) | lowDateTime;
			DateTime dt = DateTime.FromFileTime(fileTime);

			return dt;
		}

		protected virtual void Dispose(bool disposing)
		{
			// Releases the COM reference at most once, whether called from Dispose or from the
			// finalizer; a wrapper that got no job from the manager has none to release.
			if (!_disposed && _backgroundCopyJob != null)
			{
				Marshal.ReleaseComObject(_backgroundCopyJob);
				_backgroundCopyJob = null;
			}
			// Set even when there was no reference to release, so the property guard rejects any
			// later use in both cases.
			_disposed = true;
		}

		/// <summary>
		/// Runs only when Dispose was not called, releasing the COM reference from the finalizer
		/// thread.
		/// </summary>
		~BitsJob()
		{
			Dispose(false);
		}

		#region Nested type: BitsJobTimes

		/// <summary>
		/// Three FILETIME pairs in the order GetTimes fills them. Pack 4 matches the native
		/// alignment, so the field order must not change.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct BitsJobTimes
		{
			public FileTime CreationTime;
			public FileTime ModificationTime;
			public FileTime TransferCompletionTime;
		}

		#endregion

		#region Nested type: FileInfo

		/// <summary>
		/// Two wide-string pointers, remote name first, laid out in sequence for the array that
		/// AddFileSet marshals.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct FileInfo
		{
			[MarshalAs(UnmanagedType.LPWStr)] public string RemoteName;
			[MarshalAs(UnmanagedType.LPWStr)] public string LocalName;
		}

		#endregion

		#region Nested type: FileTime

		/// <summary>
		/// Low half first, matching the native FILETIME layout. ConvertNativeTimeToDateTime takes
		/// the halves in the opposite order, high then low.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct FileTime
		{
			public readonly uint lowDateTime;
			public readonly uint highDateTime;
		}

		#endregion

		#region Nested type: IBackgroundCopyCallback

		/// <summary>
		/// Callback interface with three notifications. Like every interface below, it is
		/// IUnknown-based, so its methods bind by position in the native table, not by name.
		/// </summary>
		[ComImport, Guid("97EA99C7-0186-4ad4-8DF9-C5B4E0ED6B22"),
		 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IBackgroundCopyCallback
		{
			/* Callback interface for BITS job state changes/notifications */

			/* HRESULT JobTransferred([in]  IBackgroundCopyJob *pJob); */
			void JobTransferred([In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob);

			/* HRESULT JobError([in]  IBackgroundCopyJob *pJob,[in]  IBackgroundCopyError *pError); */
			void JobError([In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob,
				[In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyError pError);

			/* HRESULT JobModification( [in]  IBackgroundCopyJob *pJob,[in]  DWORD dwReserved); */
			void JobModification([In, MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob,
				[In] uint dwReserved);
		}

		#endregion

		#region Nested type: IBackgroundCopyError

		/// <summary>
		/// Error object returned by the job's GetError. GetError marshals the HRESULT as a plain
		/// int instead of throwing it.
		/// </summary>
		[ComImport, Guid("19c613a0-fcb8-4f28-81ae-897c3d078f81"),
		 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IBackgroundCopyError
		{
			/* Interface for a BITS Job error object */

			/* HRESULT GetError([out]  BG_ERROR_CONTEXT *pContext,[out]  HRESULT *pCode); */

			void GetError(out BitsErrorContext context,
				[MarshalAs(UnmanagedType.Error)] out int errorCode);


			/* HRESULT GetFile([out]  IBackgroundCopyFile **pVal); */
			void GetFile([Out, MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyFile backgroundCopyFile);

			/* HRESULT GetErrorDescription( [in]  DWORD LanguageId, [out]  LPWSTR *pErrorDescription );*/
			void GetErrorDescription(uint languageId,
				[Out, MarshalAs(UnmanagedType.LPWStr)] out string errorDescription);

			/* HRESULT GetErrorContextDescription( [in]  DWORD LanguageId , [out]  LPWSTR *pContextDescription ); */
			void GetErrorContextDescription(uint languageId,
				[Out, MarshalAs(UnmanagedType.LPWStr)] out string contextDescription);

			/* HRESULT GetProtocol([out]  LPWSTR *pProtocol ); */
			void GetProtocol([Out, MarshalAs(UnmanagedType.LPWStr)] out string protocol);
		}

		#endregion

		#region Nested type: IBackgroundCopyJob

		/// <summary>
		/// Methods bind by declaration position, so reordering or inserting a member would send
		/// every later call to the wrong native method.
		/// </summary>
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("37668D37-507E-4160-9316-26306D150B12")]
		private interface IBackgroundCopyJob
		{
			/// <summary>
			/// SizeParamIndex = 0 tells the marshaller that the array length is the first
			/// parameter.
			/// </summary>
			void AddFileSet(uint numberOfFiles, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] FileInfo[] fileInfo);

			void AddFile([MarshalAs(UnmanagedType.LPWStr)] string remoteUrl,
				[MarshalAs(UnmanagedType.LPWStr)] string localName);

			void EnumFiles([MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyFiles enumerator);

			void Suspend();

			void Resume();

			void Cancel();

			void Complete();

			void GetId(out Guid identifier);

			void GetType(out BitsJobType bitsJobType);

			void GetProgress(out BitsJobProgress bitsJobProgress);

			void GetTimes(out BitsJobTimes bitsJobTimes);

			void GetState(out BitsJobState bitsJobState);

			void GetError([MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyError error);

			void GetOwner([MarshalAs(UnmanagedType.LPWStr)] out string owner);

			void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string displayName);

			void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string displayName);

			void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);

			void GetDescription([MarshalAs(UnmanagedType.LPWStr)] out string description);

			void SetPriority(BitsJobPriority bitsJobPriority);

			void GetPriority(out BitsJobPriority bitsJobPriority);

			void SetNotifyFlags([MarshalAs(UnmanagedType.U4)] BitsJobNotificationType bitsJobNotificationType);

			void GetNotifyFlags([Out(), MarshalAs(UnmanagedType.U4)] out uint bitsJobNotificationType);

			void SetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] object notifyInterface);

			void GetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] out object notifyInterface);

			void SetMinimumRetryDelay(uint seconds);

			void GetMinimumRetryDelay(out uint seconds);

			void SetNoProgressTimeout(uint seconds);

			void GetNoProgressTimeout(out uint seconds);

			void GetErrorCount(out uint errors);

			void SetProxySettings(BitsJobProxyUsage proxyUsage, [MarshalAs(UnmanagedType.LPWStr)] string proxyList,
				[MarshalAs(UnmanagedType.LPWStr)] string proxyBypassList);

			void GetProxySettings(out BitsJobProxyUsage proxyUsage, [MarshalAs(UnmanagedType.LPWStr)] out string proxyList,
				[MarshalAs(UnmanagedType.LPWStr)] out string proxyBypassList);

			void TakeOwnership();
		}

		#endregion

		#region Nested type: IBackgroundCopyJob2

		/// <summary>
		/// The base methods are repeated with new, in the same order, because a COM import
		/// interface does not take its base's slots; its own methods must follow them.
		/// </summary>
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("54B50739-686F-45EB-9DFF-D6A9A0FAA9AF")]
		private interface IBackgroundCopyJob2 : IBackgroundCopyJob
		{
			new void AddFileSet(uint numberOfFiles, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] FileInfo[] fileInfo);

			new void AddFile([MarshalAs(UnmanagedType.LPWStr)] string remoteUrl,
				[MarshalAs(UnmanagedType.LPWStr)] string localName);

			new void EnumFiles([MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyFiles enumerator);

			new void Suspend();

			new void Resume();

			new void Cancel();

			new void Complete();

			new void GetId(out Guid identifier);

			new void GetType(out BitsJobType bitsJobType);

			new void GetProgress(out BitsJobProgress bitsJobProgress);

			new void GetTimes(out BitsJobTimes bitsJobTimes);

			new void GetState(out BitsJobState bitsJobState);

			new void GetError([MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyError error);

			new void GetOwner([MarshalAs(UnmanagedType.LPWStr)] out string owner);

			new void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string displayName);

			new void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string displayName);

			new void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);

			new void GetDescription([MarshalAs(UnmanagedType.LPWStr)] out string description);

			new void SetPriority(BitsJobPriority bitsJobPriority);

			new void GetPriority(out BitsJobPriority bitsJobPriority);

			new void SetNotifyFlags([MarshalAs(UnmanagedType.U4)] BitsJobNotificationType bitsJobNotificationType);

			new void GetNotifyFlags([Out(), MarshalAs(UnmanagedType.U4)] out uint bitsJobNotificationType);

			new void SetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] object notifyInterface);

			new void GetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] out object notifyInterface);

			new void SetMinimumRetryDelay(uint seconds);

			new void GetMinimumRetryDelay(out uint seconds);

			new void SetNoProgressTimeout(uint seconds);

			new void GetNoProgressTimeout(out uint seconds);

			new void GetErrorCount(out uint errors);

			new void SetProxySettings(BitsJobProxyUsage proxyUsage, [MarshalAs(UnmanagedType.LPWStr)] string proxyList,
				[MarshalAs(UnmanagedType.LPWStr)] string proxyBypassList);

			new void GetProxySettings(out BitsJobProxyUsage proxyUsage, [MarshalAs(UnmanagedType.LPWStr)] out string proxyList,
				[MarshalAs(UnmanagedType.LPWStr)] out string proxyBypassList);

			new void TakeOwnership();

			/// <summary>
			/// Methods from here on are the ones this interface adds after the base job's slots.
			/// </summary>
			void SetNotifyCmdLine([In, MarshalAs(UnmanagedType.LPWStr)] string program,
				[In, MarshalAs(UnmanagedType.LPWStr)] string parameters);

			void GetNotifyCmdLine([Out, MarshalAs(UnmanagedType.LPWStr)] out string program,
				[Out, MarshalAs(UnmanagedType.LPWStr)] out string parameters);

			void GetReplyProgress(out JobReplyProgress progress);

			/// <summary>
			/// The reply buffer is passed as a raw pointer, so the caller handles its memory.
			/// </summary>
			void GetReplyData([In, Out] IntPtr buffer, out ulong length);

			void SetReplyFileName([In, MarshalAs(UnmanagedType.LPWStr)] string replyFileName);

			void GetReplyFileName([Out, MarshalAs(UnmanagedType.LPWStr)] out string pReplyFileName);

			void RemoveCredentials(BitsAuthenticationTarget target, BitsAuthenticationTarget scheme);
		}

		#endregion

		#region Nested type: IBackgroundCopyManager

		/// <summary>
		/// Entry point for creating, finding and enumerating jobs, and for describing HRESULTs.
		/// </summary>
		[ComImport,
		 Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"),
		 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IBackgroundCopyManager
		{
			/* Interface that creates and provides access to BackgroundCopyJob interfaces */

			/* HRESULT CreateJob([in]  LPCWSTR DisplayName,[in]  BG_JOB_TYPE Type, [out] GUID *pJobId,[out] IBackgroundCopyJob **ppJob); */
			void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string displayName, BitsJobType bitsJobType,
				out Guid jobId, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob job);

			/* HRESULT GetJob([in] REFGUID jobID,[out] IBackgroundCopyJob **ppJob); */
			void GetJob(ref Guid jobId, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob job);

			/* HRESULT EnumJobs([in] DWORD dwFlags, [out] IEnumBackgroundCopyJobs **ppEnumerator); */
			void EnumJobs(uint flags, [MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyJobs enumerator);

			/* HRESULT GetErrorDescription([in] HRESULT hResult,[in] DWORD LanguageId,[out, string] LPWSTR *pErrorDescription ); */
			void GetErrorDescription([MarshalAs(UnmanagedType.Error)] int hResult, uint languageId,
				[MarshalAs(UnmanagedType.LPWStr)] out string errorDescription);
		}
		#endregion

		#region Nested type: IEnumBackgroundCopyFiles

		/// <summary>
		/// Next is declared with a single out interface, so it can receive only one file per call;
		/// GetFiles always asks for 1.
		/// </summary>
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("CA51E165-C365-424C-8D41-24AAA4FF3C40")]
		private interface IEnumBackgroundCopyFiles
		{
			void Next(uint numberOfFilesToGet, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyFile backgroundCopyFile,
				out uint numberOfFilesFetched);

			void Skip(uint numberOfFilesToSkip);
			void Reset();

			void Clone([MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyFiles enumeration);

			void GetCount(out uint numberOfFilesInEnumeration);
		}

		#endregion

		#region Nested type: IEnumBackgroundCopyJobs

		/// <summary>
		/// Same single-item Next shape as the file enumerator; GetJobs always requests 1.
		/// </summary>
		[ComImport, Guid("1AF4F612-3B71-466F-8F58-7B6F73AC57AD"),
		 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IEnumBackgroundCopyJobs
		{
			/* Methods for enumerating BackgroundCopyJob interfaces */

			/* HRESULT Next([in]  ULONG celt, [out] IBackgroundCopyJob **rgelt, [out] ULONG *pceltFetched); */
			void Next(uint numberOfJobsRequested, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob backgroundCopyJob,
				out uint numberOfJobsFetched);

			/* HRESULT Skip([in]  ULONG celt); */
			void Skip(uint numberOfJobsToSkip);

			/* HRESULT Reset(); */
			void Reset();


			/* HRESULT Clone([out] IEnumBackgroundCopyJobs **ppenum); */
			void Clone([MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyJobs enumeration);

			/* HRESULT GetCount([out]  ULONG *pulCount); */
			void GetCount(out uint numberOfItems);
		}

		#endregion

		#region Nested type: JobReplyProgress

		/// <summary>
		/// Two 64-bit byte counts with Pack 8, matching the native alignment of 64-bit fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		private struct JobReplyProgress
		{
			public readonly ulong BytesTotal;
			public readonly ulong BytesTransferred;
		}

		#endregion
	}
}
